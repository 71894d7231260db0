/*
 * Drives the tester's workflow. It creates each state, attaches to EventFinished, enters the
 * state, and on finish picks a successor based on that state's flags. An exit request ends the
 * application's message loop. An error in a CheckState goes through GetBackState, while an error
 * elsewhere shows an ErrorState and remembers the failed state. Otherwise, back requests use
 * GetBackState, and everything else follows GetNextState's fixed sequence, which loops from label
 * printing back to waiting for the next device.
 */
using System;
using System.Windows.Forms;

namespace EOLTester
{
    public class StateMachine
    {
        private State currentState;
        private readonly ApplicationContext applicationContext;

        public StateMachine(ApplicationContext applicationContext)
        {
            this.applicationContext = applicationContext;

            currentState = new InitDBState();
            currentState.EventFinished += StateFinished;
            currentState.Enter();
        }

        private void StateFinished(object sender, EventArgs e)
        {
            // Checked first because the finished state has already shut down the shared resources,
            // so no successor may be created.
            if (currentState.IsExitRequest)
            {
                applicationContext.ExitThread();
                return;
            }

            currentState.EventFinished -= StateFinished;

            if (currentState.StateError != null)
            {
                if (currentState is CheckState)
                    currentState = GetBackState(currentState);
                else
                {
                    // Kept so that, when the ErrorState finishes, GetNextState can go to the back
                    // state of the failed one.
                    prevState = currentState;
                    currentState = new ErrorState(currentState.StateError);
                }
            }
            else
            {
                // CheckState's right button records an error instead of setting IsBackRequest, so
                // cancelled checks take the error branch above.
                currentState = currentState.IsBackRequest
                    ? GetBackState(currentState)
                    : GetNextState(currentState);
            }

            // Attached before Enter because Enter starts the worker whose completion raises
            // EventFinished.
            currentState.EventFinished += StateFinished;
            currentState.Enter();
        }

		private State GetNextState(State refState)
        {
            switch (refState)
            {
                case InitDBState _:
                    return new InitPrinterState();
                case InitPrinterState _:
                    return new InitAD2State();
                case InitAD2State _:
                    return new InitCurrentMeterState();
                case InitCurrentMeterState _:
                    return new IdentUserState();
                case IdentUserState _:
                    return new IdentCandidateTypeState();
                case IdentCandidateTypeState _:
                    return new WaitForStartState();
                case WaitForStartState _:
                    return new InitJobState();
                case InitJobState _:
                    return new CheckBatteryChargerDisplayFullState();
                case CheckBatteryChargerDisplayFullState _:
                    return new CheckBatteryChargerDisplayChargingState();
                case CheckBatteryChargerDisplayChargingState _:
                    return new CheckConnectorState();
                case CheckConnectorState _:
                    return new ConfigUcState();
                case ConfigUcState _:
                    return new CheckUcDisplayState();
                case CheckUcDisplayState _:
                    return new ConfigGsmState();
                case ConfigGsmState _:
                    return new ConfigUc2State();
                case ConfigUc2State _:
                    return new CheckActivationState();
                case CheckActivationState _:
                    return new CheckTriggerState();
                case CheckTriggerState _:
                    return new EvalJobState();
                case EvalJobState _:
                    return new PrintLabelState();
                case PrintLabelState _:
                    return new WaitForStartState();
                case ErrorState _:
                    // Example: InitPrinterState fails and the operator acknowledges the error.
                    // GetBackState then hits its default case and creates a fresh InitPrinterState
                    // to retry.
                    return GetBackState(prevState);
                default:
                    throw new NotImplementedException($"Can't go further from {refState}");


            }
        }

	    private State GetBackState(State refState)
	    {
		    switch (refState)
		    {
			    case IdentCandidateTypeState _:
                    return new IdentUserState();
			    case WaitForStartState _:
                    // With only one candidate type, type selection is skipped and going back
                    // returns to user identification.
                    return PDB.POSSIBLE_CANDIDATE_NAMES.Length == 1 ? new IdentUserState() : new IdentCandidateTypeState();
				case InitJobState _:
			    case CheckBatteryChargerDisplayChargingState _:
			    case CheckBatteryChargerDisplayFullState _:
			    case CheckConnectorState _:
			    case ConfigUcState _:
			    case CheckUcDisplayState _:
			    case ConfigGsmState _:
			    case ConfigUc2State _:
			    case CheckActivationState _:
			    case CheckTriggerState _:
                    // Any error or cancel during the job goes straight to evaluation, which
                    // records the failed result.
                    return new EvalJobState();
			    case EvalJobState _:
			    case PrintLabelState _:
                    return new WaitForStartState();
                default:
				    // States without a back target are recreated as fresh instances of the same
				    // type, so they run again; this requires a public parameterless constructor.
				    return (State) Activator.CreateInstance(refState.GetType());
			}
        }
	    private State prevState;
	}
}
