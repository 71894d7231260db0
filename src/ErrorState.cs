/*
 * Shows the error's message to the operator, then logs that exception and each inner one to the
 * error log. The state waits on its worker until a GUI button cancels it. If logging fails, a
 * message box reports it and the state keeps running.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using EOLTester.Properties;

namespace EOLTester
{
    public class ErrorState : State
    {
        private readonly Exception _error;

        public ErrorState(Exception error)
        {
            _error = error;
        }

        protected override void UpdateUIEntry()
        {
            base.UpdateUIEntry();

            GUI.Inst.ShowInstruction("Hiba történt:" + Environment.NewLine + _error.Message, true);
            GUI.Inst.SetButtonTexts("ÉRTEM", "");
        }

        protected override void Do()
        {
            try
            {
                ExportError();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error during exporting to the error log: " + ex.Message);
            }

            // Do must not return on its own; only a listener's CancelAsync ends this state and
            // lets the state machine move on.
            while (!_worker.CancellationPending)
                Helper.Wait(1, _worker);
        }

        void ExportError()
        {
            Exception curError = _error;
            List<string> logContent = new List<string>();
            // For an error with one inner exception, the entries are: outer message, outer stack
            // lines, inner message, inner stack lines. A null stack trace adds one empty line.
            if (curError != null)
                do
                {
                    logContent.Add(curError.Message);
                    logContent.AddRange((curError.StackTrace ?? "").Replace("\r", "").Split('\n'));
                    curError = curError.InnerException;
                } while (curError != null);

            Logger.Inst.LogEntry(logContent.ToArray(), "Error");
        }

        private struct ExceptionInfo
        {
            public string message;
            public string stackTrace;

            public ExceptionInfo(string message, string stackTrace)
            {
                this.message = message;
                this.stackTrace = stackTrace;
            }
        }
    }
}
