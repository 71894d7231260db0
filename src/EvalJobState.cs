/*
 * Closes a test run. On creation it marks the candidate result as failed if any result property is
 * still empty. When entered, it shows the evaluation and switches the device power off. It stores
 * the result if a serial was read, then waits for the operator to continue.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

namespace EOLTester
{
    public class EvalJobState : State
    {
        public EvalJobState()
        {
            // Runs in the constructor, so the check happens when the state machine creates this
            // state, before Enter shows the result.
            Verify();
        }

        #region Protected methods

        protected override void UpdateUIEntry()
        {
            base.UpdateUIEntry();

            GUI.Inst.ShowEvalResult(RDB.Inst.CandidateResult);
            GUI.Inst.SetButtonTexts("TOVÁBB", "");
        }

        protected override void Do()
        {
            AD2.Inst.SwitchMainPower(AD2.MainPowerState.OFF, _worker);
            // A failure while clearing outputs is ignored so that the result is still logged.
            try
            {
                AD2.Inst.ClearDouts(PDB.Inst.AD2DoutPinBitfieldsSum);
            }
            catch
            {
            }

            // A run without a serial, such as one aborted early, is shown but not stored.
            if (RDB.Inst.CandidateResult.Serial != null)
            {
                RDB.Inst.LogResult();
            }

            while (!_worker.CancellationPending)
            {
                Helper.Wait(1, _worker);
            }
        }

        protected override void UpdateUIExit()
        {
            base.UpdateUIExit();

            GUI.Inst.StopShowEvalResult();
        }
        #endregion

        #region Private methods. Evaluation.

        private void Verify()
        {
            if (RDB.Inst.CandidateResult.Error == null)
            {
                string missingProperties = "";
                foreach (PropertyInfo pi in typeof(RDB.CandidateResultClass).GetProperties())
                {
                    // Each null property other than Error adds its own entry; for example, a null
                    // Serial adds "Serial: eredmény hiányzik;". An error that is already recorded
                    // skips this check.
                    if (pi.Name != "Error" && pi.GetValue(RDB.Inst.CandidateResult) == null)
                        missingProperties += pi.Name + ": eredmény hiányzik;";
                }

                if (missingProperties != "")
                    RDB.Inst.CandidateResult.Error = new MeasurementException(new Exception(missingProperties), GetType().Name);
            }
        }
        #endregion
    }
}
