/*
 * Attaches nine ProcessBook application events to this class's handler methods through the
 * application object mConnect.PBApp: new and opened displays, idle, display activation and
 * deactivation, the two mode changes, and ProcessBook activation and deactivation. Each delegate
 * is stored in a field of the partial class before it is added. The same delegate instances
 * therefore remain reachable after subscription.
 */
using PBObjLib;

namespace OSIsoft.AFModeler
{
    internal partial class AppEventHandler
    {
        /// <summary>
        /// Subscribes the handlers to ProcessBook's application events; Dispose removes them.
        /// </summary>
        private void EstablishEvents()
        {
            // mConnect and its PBApp must already be set when this runs; a null application throws
            // here before any handler is attached. A second call would add every handler again, so
            // each event would reach its method twice, and the fields would keep only the newer
            // delegates.
            displayNewDisplayEventHandler = new EApplication_NewDisplayEventHandler(New);
            mConnect.PBApp.NewDisplay += displayNewDisplayEventHandler;
            displayOpenDisplayEventHandler = new EApplication_OpenDisplayEventHandler(Open);
            mConnect.PBApp.OpenDisplay += displayOpenDisplayEventHandler;
            onIdleDisplayEventHandler = new EApplication_OnIdleEventHandler(OnIdle);
            mConnect.PBApp.OnIdle += onIdleDisplayEventHandler;
            displayActivateEventHandler = new EApplication_DisplayActivateEventHandler(DisplayActivate);
            mConnect.PBApp.DisplayActivate += displayActivateEventHandler;
            displayDeactivateEventHandler = new EApplication_DisplayDeactivateEventHandler(DisplayDeactivate);
            mConnect.PBApp.DisplayDeactivate += displayDeactivateEventHandler;
            afterModeChangeEventHandler = new EApplication_AfterModeChangeEventHandler(AfterModeChange);
            mConnect.PBApp.AfterModeChange += afterModeChangeEventHandler;
            beforeModeChangeEventHandler = new EApplication_BeforeModeChangeEventHandler(BeforeModeChange);
            mConnect.PBApp.BeforeModeChange += beforeModeChangeEventHandler;
            procBookActivateEventHandler = new EApplication_ProcbookActivateEventHandler(ProcbookActivate);
            mConnect.PBApp.ProcbookActivate += procBookActivateEventHandler;
            procBookDeactivateEventHandler = new EApplication_ProcbookDeactivateEventHandler(ProcbookDeactivate);
            mConnect.PBApp.ProcbookDeactivate += procBookDeactivateEventHandler;
        }
    }
}
