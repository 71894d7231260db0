/*
 * Sleeps for a number of milliseconds. When a worker is given, it sleeps in 50 ms slices and stops
 * early on cancellation.
 */
using System.ComponentModel;

namespace EOLTester
{
    public static class Helper
    {
        const int CANCEL_POLL_PERIOD = 50;
        public static void Wait(int timeout, BackgroundWorker worker)
        {
            if (worker == null)
            { 
                System.Threading.Thread.Sleep(timeout);
                return;
            }
            // Example: 125 ms gives two 50 ms slices and then 25 ms. Cancellation skips the
            // remaining time.
            for (int i = 0; !worker.CancellationPending && i < timeout / CANCEL_POLL_PERIOD; i++)
            {
                System.Threading.Thread.Sleep(CANCEL_POLL_PERIOD);
            }
            if (!worker.CancellationPending)
            {
                System.Threading.Thread.Sleep(timeout % CANCEL_POLL_PERIOD);
            }
        }
    }
}
