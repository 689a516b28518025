/*
 * Carries the outcome of one drawer-open request: states before and after, open time when
 * measured, workstation details and any caught exception message.
 */
namespace Solnovio.FennoBex
{
    public class CashDrawer_EventInfo
    {
        public CashDrawerState StartState;
        public CashDrawerState EndState;
        public decimal? OpenDuration;
        public CashDrawer_WorkstationInfo WorkstationInfo;

        public bool ExceptionOccured;
        public string ExceptionMessage;

        public CashDrawer_EventInfo()
        {
            StartState = CashDrawerState.Unknown;
            EndState = CashDrawerState.Unknown;
            ExceptionOccured = false;
        }


    }
}
