/*
 * Asks the operator to connect the device, powers the battery charger board, and then waits until
 * a GUI button cancels the worker.
 */
using EOLTester.Properties;

namespace EOLTester
{
  public class WaitForStartState : State
  {
    #region Constructors

    public WaitForStartState()
    { }
    #endregion

    protected override void UpdateUIEntry()
    {
        base.UpdateUIEntry();
      
        GUI.Inst.ShowInstruction($"Csatlakoztasd {RDB.Inst.CandidateType}-t a teszterhez!", false);
        GUI.Inst.ShowPicture(Resources.logo_RENRELOR);
        // The back button is hidden when there is exactly one candidate type and one possible
        // user.
        string rightBut = PDB.POSSIBLE_CANDIDATE_NAMES.Length == 1 && PDB.Inst.PossibleUsers.Length == 1 ? "" : "VISSZA" ;
        GUI.Inst.SetButtonTexts("KÉSZ", rightBut);
    }

    protected override void Do()
    {
      //We need this to power the batterychargerboard
      AD2.Inst.SwitchMainPower(AD2.MainPowerState.CHARGER_ON_BOARD, _worker);

      // Spins without waiting until cancellation, unlike the Helper.Wait loops in other states.
      do
      {
      } while (!_worker.CancellationPending);
    }
  }
}
