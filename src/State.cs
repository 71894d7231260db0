/*
 * Base class for every tester step. Each state owns a BackgroundWorker that runs the subclass's
 * Do, and it subscribes to the GUI's buttons and combo box when it is created. Enter refreshes the
 * UI and starts the worker. Every GUI event cancels the worker, first recording a back or exit
 * request where needed. On completion, the state either shuts down shared resources (on exit) or
 * records an unhandled error and updates the UI. It then unsubscribes and raises EventFinished for
 * the state machine.
 */
using System;
using System.ComponentModel;

namespace EOLTester
{
    public abstract class State
    {
        #region Variables

        /// <summary>
        /// Raised once per run with a null sender and null args; the handler reads StateError and
        /// the request flags instead.
        /// </summary>
        public EventHandler EventFinished;

        protected readonly BackgroundWorker _worker;
        protected string _stateInfo;

        public Exception StateError { get; private set; }
        public bool IsBackRequest { get; private set; }
        public bool IsExitRequest { get; private set; }
        #endregion

        protected string leftButtonText = "";
        protected string rightButtonText = "";
        protected string[] comboBoxEntries = new string[] {};

        #region Public and protected methods

        protected State()
        {
            // Cancellation support is required because every listener ends the state through
            // CancelAsync, and the Do loops poll CancellationPending.
            _worker = new BackgroundWorker {WorkerSupportsCancellation = true};
            _worker.DoWork += DoWorkHandler;
            _worker.RunWorkerCompleted += RunWorkerCompletedHandler;
            
            // Listening starts at construction, so a created state reacts to GUI events even
            // before Enter.
            GUI.Inst.ExitButtonPressed += ExitButtonListener;
            GUI.Inst.LeftButtonPressed += LeftButtonListener;
            GUI.Inst.RightButtonPressed += RightButtonListener;
            GUI.Inst.ComboBoxItemSelected += ComboBoxItemListener;
        }

        protected virtual void HandleComboBoxSelectedText(string selectedText)
        {
        }

        private void ComboBoxItemListener(object sender, string e)
        {
            HandleComboBoxSelectedText(e);
            _worker.CancelAsync();
        }

        protected virtual void RightButtonListener(object sender, EventArgs e)
        {
            IsBackRequest = true;
            _worker.CancelAsync();
        }

        protected virtual void LeftButtonListener(object sender, EventArgs e)
        {
            _worker.CancelAsync();
        }

        protected void ExitButtonListener(object sender, EventArgs e)
        {
            IsExitRequest = true;
            _worker.CancelAsync();
        }

        internal void Enter()
        {
            // A second Enter while the worker is still running is ignored.
            if (!_worker.IsBusy)
            {
                UpdateUIEntry();
                _worker.RunWorkerAsync();
            }
        }

        private void DoWorkHandler(object sender, DoWorkEventArgs e)
        {
            Do();
        }

        protected abstract void Do();

        /// <summary>
        /// Measurement exceptions and other exceptions can happen.
        /// Measurement exceptions are usually deviations by define targets. They require to run back a measurement.
        /// Other exceptions either signify unsuccessful running or hardware failures
        /// 
        /// All exceptions may also mean a failing candidate.
        /// </summary>
        /// <param name="ex"></param>
        protected virtual void HandleError(Exception ex)
        {
            StateError = ex;
        }

        void RunWorkerCompletedHandler(object sender, RunWorkerCompletedEventArgs e)
        {
            // On exit, shared resources are disposed and any error from Do is not recorded, so no
            // error state follows.
            if (IsExitRequest)
            {
                ShutdownResources();
            }
            else
            {
                // An exception thrown in Do reaches this handler as e.Error rather than being
                // raised on the worker thread.
                if(e.Error != null)
                    HandleError(e.Error);

                UpdateUIExit();
            }
				
            // Unhooking before raising EventFinished stops this finished state from reacting to
            // button presses meant for the next state.
            UnhookStateListeners();
            EventFinished?.Invoke(null, null);
        }

		protected virtual void UpdateUIEntry()
		{
            GUI.Inst.Log(GetType().Name);
            GUI.Inst.UpdateInfos();
            GUI.Inst.SetButtonTexts(leftButtonText, rightButtonText);
            GUI.Inst.SetLeftButtonEnabled(true);
            GUI.Inst.SetRightButtonEnabled(true);
            GUI.Inst.SetComboBoxItems(new string[] {});
        }

        protected virtual void UpdateUIExit()
        {
            if(_stateInfo != null)
                GUI.Inst.Log(_stateInfo);
        }

        protected virtual void UnhookStateListeners()
        {
            //Unsubscribe listeners
            GUI.Inst.ExitButtonPressed -= ExitButtonListener;
            GUI.Inst.LeftButtonPressed -= LeftButtonListener;
            GUI.Inst.RightButtonPressed -= RightButtonListener;
            GUI.Inst.ComboBoxItemSelected -= ComboBoxItemListener;
        }

        void ShutdownResources()
        {
            // Each disposal is attempted separately so that one failure does not stop the rest,
            // and the GUI is closed last.
            try
            {
                AD2.Inst.Dispose();
            }
            catch
            {
            }

            try
            {
                PDB.Inst.Dispose();
            }
            catch
            {
            }

            try
            {
                RDB.Inst.Dispose();
            }
            catch
            {
            }

            try
            {
                GUI.Inst.Close();
            }
            catch
            {
            }
        }
        #endregion

    }
}
