/*
 * Checks that the device under test activates: it counts the device's server history, switches
 * main power off, then polls the server every five seconds until a new message appears or the
 * worker is cancelled. The newest message must report ACTIVE and enough GSM signal, and its
 * coordinates and signal strength are stored on the candidate result.
 */
using System;
using System.Linq;

namespace EOLTester
{
    public class CheckActivationState : CheckState
    {
        /// <summary>
        /// Minimum GSM signal strength in percent, also used by the trigger check.
        /// </summary>
        internal const int MIN_SIGNAL_STRENGTH = 20;

        public CheckActivationState()
        {
        }

        protected override void UpdateUIEntry()
        {
            base.UpdateUIEntry();
            GUI.Inst.ShowInstruction("Szedd le az eszközt -> indítsd be -> várj amíg elalszik!", false);
        }

        protected override void Do()
        {
            // The baseline is read before power is cut, so the message the device sends afterwards
            // counts as new.
            int n = Server.GetDeviceHistory(RDB.Inst.CandidateResult.Serial.Value).Count;
            AD2.Inst.SwitchMainPower(AD2.MainPowerState.OFF, this._worker);
            // If cancellation arrives first, the method returns without storing anything or
            // throwing.
            while (!_worker.CancellationPending)
            {
                var deviceHistory = Server.GetDeviceHistory(RDB.Inst.CandidateResult.Serial.Value);
                if (deviceHistory.Count > n)
                {
                    //az utolsó küldés az aktiválódás
                    Console.Beep();
                    var dto = deviceHistory.Last();
                    if (dto.status != "ACTIVE") throw new Exception("Az aktiválódásról küldött üzenet állapota \"" + dto.status + "\" \"ACTIVE\" helyett");
                    RDB.Inst.CandidateResult.Longitude = dto.longitude;
                    RDB.Inst.CandidateResult.Latitude = dto.latitude;
                    RDB.Inst.CandidateResult.ActivationSignalStrengthGsm = dto.signalStrength;
                    // Compared after storing, so a failing value is still kept on the result.
                    if (RDB.Inst.CandidateResult.ActivationSignalStrengthGsm < MIN_SIGNAL_STRENGTH) throw new Exception($"A mért {RDB.Inst.CandidateResult.ActivationSignalStrengthGsm}%-os GSM térerő kisebb a minimális {MIN_SIGNAL_STRENGTH}%-nál");
                    break;
                }
                Helper.Wait(5000, _worker);
            }
        }
    }
}
