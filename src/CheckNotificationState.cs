/*
 * Checks that a device reports activation to the server after main power is cut. It reads the
 * server history length for the candidate's serial, switches power off, then polls the history
 * every five seconds until it grows or the worker is cancelled.
 */
using System.Linq;

namespace EOLTester
{
    public class CheckNotificationState : CheckState
    {
        public CheckNotificationState() { }

        protected override void UpdateUIEntry()
        {
            base.UpdateUIEntry();
            GUI.Inst.ShowInstruction("Szedd le az eszközt -> indítsd be -> várj amíg elalszik!", false);
        }

        protected override void Do()
        {
            // Baseline count: only entries added after it count as the new message. For example, 3
            // entries now and 4 later means the fourth is checked.
            int deviceHistoryOriginalLength = Server.GetDeviceHistory(RDB.Inst.CandidateResult.Serial.Value).Count;

            AD2.Inst.SwitchMainPower(AD2.MainPowerState.OFF, _worker);

            while (!_worker.CancellationPending)
            {
                // letoltjuk, megnezzuk masoslenien van-e,  ha igen az utolso elem-e a status = active
                var deviceHistory = Server.GetDeviceHistory(RDB.Inst.CandidateResult.Serial.Value);
                if (deviceHistory.Count > deviceHistoryOriginalLength)
                {
                    var lastMessage = deviceHistory.Last();
                    // Any status other than ACTIVE fails the check; otherwise the message's
                    // coordinates are stored on the result.
                    if (lastMessage.status != "ACTIVE")
                    {
                        throw new System.Exception($"Az aktiválódásról küldött üzenet állapota \"{lastMessage.status}\" \"ACTIVE\" helyett");
                    }
                    else
                    {
                        RDB.Inst.CandidateResult.Longitude = lastMessage.longitude;
                        RDB.Inst.CandidateResult.Latitude = lastMessage.latitude;
                    }
                    break;
                }
                Helper.Wait(5000, _worker);
            }
        }
    }
}
