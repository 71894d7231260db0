using System;

namespace EOLTester
{
    public abstract class CheckState : State
    {
        #region Constants

        protected const string DEFAULT_INSTRUCTION = "Teszt folyamatban...";
        #endregion

        public CheckState()
        {

        }

        protected override void UpdateUIEntry()
        {
            base.UpdateUIEntry();

            GUI.Inst.ShowInstruction(DEFAULT_INSTRUCTION, false);
            GUI.Inst.SetButtonTexts("", "VISSZA");
        }

        /// <summary>
        /// An error may either mean that the device under test is bad or an exception happened during running the code itself
        /// </summary>
        /// <param name="ex"></param>
        protected override void HandleError(Exception ex)
        {
            // Location is this state's type name.
            MeasurementException measException = new MeasurementException(ex, GetType().Name);
            base.HandleError(measException);
            // A set Error makes EvalJobState skip its missing-result check.
            RDB.Inst.CandidateResult.Error = measException;
        }

        protected override void RightButtonListener(object sender, EventArgs e)
        {
            // Replaces the base handler, so IsBackRequest stays false; the abort becomes a
            // candidate error before cancellation.
            HandleError(new Exception("A teszt meg lett szakítva"));
            _worker.CancelAsync();
        }
    }
}
