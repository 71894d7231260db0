/*
 * Checks the device's trigger message after the electromagnet is switched off, polling the server
 * history every five seconds until a message beyond the baseline count arrives or the worker is
 * cancelled. The newest message must report OFF and meet the shared minimum GSM signal. Its
 * coordinates update the candidate result, and the resulting position must fall inside a fixed
 * tolerance band around the configured factory location, otherwise an exception reports each
 * axis's deviation as a percentage of that axis's tolerance.
 */
using System;
using System.Linq;

namespace EOLTester
{
    public class CheckTriggerState : CheckState
    {
        public CheckTriggerState()
        {
        }

        protected override void UpdateUIEntry()
        {
            base.UpdateUIEntry();
            GUI.Inst.ShowInstruction("Vedd le az eszközről a mágnest!", false);
        }
        protected override void Do()
        {
            // Counted before the magnet is released, so only messages sent after the release are
            // treated as new.
            int n = Server.GetDeviceHistory(RDB.Inst.CandidateResult.Serial.Value).Count;
            AD2.Inst.SwitchElectromagnet(false);
            while (!_worker.CancellationPending)
            {
                var deviceHistory = Server.GetDeviceHistory(RDB.Inst.CandidateResult.Serial.Value);
                if (deviceHistory.Count > n)
                {
                    //az utolsó küldés a 'kioldás'
                    Console.Beep();
                    var dto = deviceHistory.Last();
                    if (dto.status != "OFF") throw new Exception("A fogásról küldött üzenet állapota \"" + dto.status + "\" \"OFF\" helyett");
                    
                    // Coordinates are overwritten only when present, so values stored by the
                    // activation check survive a message without them.
                    if (dto.longitude.HasValue) RDB.Inst.CandidateResult.Longitude = dto.longitude;
                    if (dto.latitude.HasValue) RDB.Inst.CandidateResult.Latitude = dto.latitude;
                    RDB.Inst.CandidateResult.TriggerSignalStrengthGsm = dto.signalStrength;
                    if (RDB.Inst.CandidateResult.TriggerSignalStrengthGsm < CheckActivationState.MIN_SIGNAL_STRENGTH) throw new Exception($"A mért {RDB.Inst.CandidateResult.TriggerSignalStrengthGsm}%-os GSM térerő kisebb a minimális {CheckActivationState.MIN_SIGNAL_STRENGTH}%-nál");

                    var lng = RDB.Inst.CandidateResult.Longitude;
                    var lat = RDB.Inst.CandidateResult.Latitude;
                    // With either coordinate missing, the position check is skipped and the test
                    // passes on status and signal alone.
                    if (lng != null && lat != null)
                    {
                        if ((lng < (PDB.Inst.FactoryLocationLongitude - 0.00027))
                        || (lng > (PDB.Inst.FactoryLocationLongitude + 0.00027))
                        || (lat < (PDB.Inst.FactoryLocationLatitude - 0.00018))
                        || (lat > (PDB.Inst.FactoryLocationLatitude + 0.00018)))
                        {
                            // For example, a longitude 0.00054 off the factory value gives 200%.
                            // The other axis may still report under 100% because only one axis
                            // needs to fall outside the band.
                            double lngError = 100.0 * Math.Abs(PDB.Inst.FactoryLocationLongitude - lng.Value) / 0.00027;
                            double latError = 100.0 * Math.Abs(PDB.Inst.FactoryLocationLatitude - lat.Value) / 0.00018;
                            throw new Exception($"A GPS szenzor által szolgáltatott helyadatok pontatlanok. (Hosszúsági hiba: {lngError}%, Szélességi hiba: {latError}%");
                        }
                    }
                    break;
                }
                Helper.Wait(5000, _worker);
            }
        }
    }
}
