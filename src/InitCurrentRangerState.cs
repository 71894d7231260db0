/*
 * Shows an instruction to switch on the CurrentRanger, then keeps calling its Init until a call
 * returns without throwing or the worker is cancelled.
 */
namespace EOLTester
{
    public class InitCurrentRangerState : State
    {
        protected override void UpdateUIEntry()
        {
            base.UpdateUIEntry();
            GUI.Inst.ShowInstruction("Kapcsold be a Current Ranger-t!", ack: false);
        }

        protected override void Do()
        {
            while (!_worker.CancellationPending)
            {
                try
                {
                    // Any exception is swallowed and the call retried at once, with no delay or
                    // attempt limit.
                    CurrentRanger.Inst.Init(_worker);
                }
                catch
                {
                    //próbálkozzon újra sorosporttal
                    continue;
                }
                break;
            }
        }

    }
}
