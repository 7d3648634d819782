/*
 * Keeps the host application's two add-in docked windows (browser view and property view) in step
 * with host events. It also prepares each display's event handling as displays are created, opened
 * and activated. Window visibility is stored in the registry under a key chosen by mode (run or
 * build) and by whether a display is open, while position and size are stored under one shared key
 * per window title. Display activation, procbook activation and mode changes restore that state,
 * and deactivation and leaving a mode save it. HideDockedWindows only raises a flag, and the next
 * OnIdle call does the restore. Most handlers return early while mConnect.IgnoreEvents is set, and
 * the ones that change that flag or IgnoreUpdates put back the captured value in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Drawing;
using System.Windows.Forms;
using OSIsoft.AFModeler.HelperRoutines;
using OSIsoft.PB.AF2;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using PBObjLib;

namespace OSIsoft.AFModeler
{
    internal partial class AppEventHandler : IDisposable
    {
        #region General stuff
        /// <summary>
        /// Registry subkeys for per-mode visibility, each ending in a backslash so a window title
        /// can be appended directly, e.g. ksRegRunModeNoDisplay + title gives
        /// "AFDisplayBuilder\RunMode-NoDisplay\" followed by the title.
        /// </summary>
        private const string ksRegRunModeNoDisplay = "AFDisplayBuilder\\RunMode-NoDisplay\\";
        private const string ksRegBuildModeNoDisplay = "AFDisplayBuilder\\BuildMode-NoDisplay\\";
        private const string ksRegRunModeModel = "AFDisplayBuilder\\RunMode-Model\\";
        private const string ksRegBuildModeModel = "AFDisplayBuilder\\BuildMode-Model\\";
        private const string ksRegRunModeNonModel = "AFDisplayBuilder\\RunMode-NonModel\\";
        private const string ksRegBuildModeNonModel = "AFDisplayBuilder\\BuildMode-NonModel\\";

        /// <summary>
        /// Delegates held so Dispose can detach the same instances from the host's events; each one
        /// left null is skipped there.
        /// </summary>
        private EApplication_NewDisplayEventHandler displayNewDisplayEventHandler;
        private EApplication_OpenDisplayEventHandler displayOpenDisplayEventHandler;
        private EApplication_OnIdleEventHandler onIdleDisplayEventHandler;
        private EApplication_DisplayActivateEventHandler displayActivateEventHandler;
        private EApplication_DisplayDeactivateEventHandler displayDeactivateEventHandler;
        private EApplication_AfterModeChangeEventHandler afterModeChangeEventHandler;
        private EApplication_BeforeModeChangeEventHandler beforeModeChangeEventHandler;
        private EApplication_ProcbookActivateEventHandler procBookActivateEventHandler;
        private EApplication_ProcbookDeactivateEventHandler procBookDeactivateEventHandler;

        private bool disposed = false;
        /// <summary>
        /// Shared host connection used by every method; Dispose sets it to null, after which the
        /// public members throw ObjectDisposedException before touching it.
        /// </summary>
        private Connect mConnect = null;

        private bool mShowEventDebug = false;

        /// <summary>
        /// Set by HideDockedWindows and consumed (reset to false) by CheckDockedWindowsState on the
        /// next idle call, so one request causes one restore.
        /// </summary>
        private bool mbCheckDockedWindowState = false;
        private bool mbShowDockedStatus = false;

        /// <summary>
        /// Registers the instance with memory tracking, which Dispose undoes, then subscribes to
        /// host events.
        /// </summary>
        public AppEventHandler(Connect connect)
        {
            AFUtilities.TrackMemoryAddInstance(GetType().Name);

            try
            {
                this.mConnect = connect;

                bool ignoreAsserts = Connect.m_bIgnoreAsserts;

                // A failure here is shown in a message box and not rethrown, so the object can
                // exist with only some events attached; Dispose detaches only the delegates that
                // are non-null.
                EstablishEvents();
            }
            catch (Exception exc)
            {
                MessageBox.Show("AppEventHandler constructor:" + exc.ToString(), "AF Display Builder Add-in");
            }
        } // Constructor

        #endregion

        #region Docked window stuff

        /// <summary>
        /// True only when both parts are non-empty and the registry key formed by concatenating
        /// them exists; no separator is added, so RegKeyName must end in a backslash.
        /// </summary>
        private bool DockWindowRegEntriesExist(string RegKeyName, string dockedWindowName)
        {
            if (string.IsNullOrEmpty(RegKeyName))
            {
                return false;
            }

            if (string.IsNullOrEmpty(dockedWindowName))
            {
                return false;
            }

            return (HelperClass.RegistryKeyExists(RegKeyName + dockedWindowName));
        }

        /// <summary>
        /// Probes all six mode/display subkeys in a fixed order and returns true on the first one
        /// that exists for this window name.
        /// </summary>
        public bool DockedWindowRegEntriesExist(string dockedWindowName)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(ToString());
            }

            if (!mConnect.mCreateMenusAndDockedWindows)
            {
                return false;
            }
            if (string.IsNullOrEmpty(dockedWindowName))
            {
                return false;
            }

            string RegKeyName;
            // Order: build-mode keys (Model, NonModel, NoDisplay) first, then the run-mode ones;
            // only existence matters, so the order changes cost but not the result.
            RegKeyName = ksRegBuildModeModel;
            if (DockWindowRegEntriesExist(RegKeyName, dockedWindowName))
            {
                return true;
            }

            RegKeyName = ksRegBuildModeNonModel;
            if (DockWindowRegEntriesExist(RegKeyName, dockedWindowName))
            {
                return true;
            }

            RegKeyName = ksRegBuildModeNoDisplay;
            if (DockWindowRegEntriesExist(RegKeyName, dockedWindowName))
            {
                return true;
            }

            RegKeyName = ksRegRunModeModel;
            if (DockWindowRegEntriesExist(RegKeyName, dockedWindowName))
            {
                return true;
            }

            RegKeyName = ksRegRunModeNonModel;
            if (DockWindowRegEntriesExist(RegKeyName, dockedWindowName))
            {
                return true;
            }

            RegKeyName = ksRegRunModeNoDisplay;
            if (DockWindowRegEntriesExist(RegKeyName, dockedWindowName))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Shared worker for RestoreDockedWindowState (bGet true) and SaveDockedWindowState (bGet
        /// false); it picks the subkey from the current mode and whether a display is present.
        /// </summary>
        public void GetSaveCommandBarDockedWindowSettings(bool bGet, Display display)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(ToString());
            }

            if (!mConnect.mCreateMenusAndDockedWindows)
            {
                return;
            }

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            try
            {
                string RegKeyName = null;

                bool bRunMode = mConnect.RunMode;  // save locally since API thru com

                // A null display falls back to the active one, so the NoDisplay keys are used only
                // when no display is active either.
                if (display == null)
                {
                    display = mConnect.ActiveDisplay;
                }

                // Selection example: run mode with no active display gives ksRegRunModeNoDisplay;
                // build mode with a display gives ksRegBuildModeNonModel. The Model keys are never
                // chosen here.
                if (bRunMode && display == null)
                {
                    RegKeyName = ksRegRunModeNoDisplay;
                }
                else if (!bRunMode && display == null)
                {
                    RegKeyName = ksRegBuildModeNoDisplay;
                }
                else
                {
                    if (bRunMode)
                    {
                        RegKeyName = ksRegRunModeNonModel;
                    }
                    else
                    {
                        RegKeyName = ksRegBuildModeNonModel;
                    }
                }

                // The wait cursor set above is put back in the finally block even if the registry
                // or COM calls throw.
                if (bGet)
                {
                    GetRegistryDockedWindows(RegKeyName, bRunMode);
                }
                else
                {
                    SaveRegistryDockedWindows(RegKeyName);
                }
            }
            finally
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }
        }

        /// <summary>
        /// Reads the "Visible" value under RegKeyName + barName, returning false when menus and
        /// docked windows are disabled or the key is missing.
        /// </summary>
        private bool GetBarVisibility(string RegKeyName, string barName, bool bRunMode)
        {
            if (!mConnect.mCreateMenusAndDockedWindows)
            {
                return false;
            }

            if (!DockWindowRegEntriesExist(RegKeyName, barName))
            {
                return false;
            }

            return (HelperClass.GetBool(RegKeyName + barName, "Visible", false));
        }

        /// <summary>
        /// Same lookup as GetBarVisibility for a docked window: a missing key means hidden, so a
        /// window with no saved state for the current mode starts hidden on restore.
        /// </summary>
        private bool GetDockedWindowVisibility(string RegKeyName, string dockedWindowName)
        {
            if (!mConnect.mCreateMenusAndDockedWindows)
            {
                return false;
            }

            if (!DockWindowRegEntriesExist(RegKeyName, dockedWindowName))
            {
                return false;
            }
            return (HelperClass.GetBool(RegKeyName + dockedWindowName, "Visible", false));
        }

        // Save the dockable window to the registry
        private void SaveRegistryDockedWindows(string RegKeyName)
        {
            bool bShowDockStatus = mbShowDockedStatus;

            if (!mConnect.mCreateMenusAndDockedWindows)
            {
                return;
            }



            // Host collections are 1-based, hence i from 1 to Count inclusive; only the windows
            // titled as the browser or property view are saved.
            for (int i = 1; i <= mConnect.PBApp.DockWindows.Count; i++)
            {
                PBObjLib.PBDockWindow dw = mConnect.PBApp.DockWindows.Item(i);

                if (dw != null)
                {
                    if (dw.Title == mConnect.BrowserViewName || dw.Title == mConnect.PropertyViewName)
                    {
                        Point location = new Point(dw.Left, dw.Top);
                        Size size = new Size(dw.Width, dw.Height);

                        // Geometry and dock position go under the mode-independent
                        // "AFDisplayBuilder\" + title key and are written only while visible, so
                        // hiding a window keeps its last visible geometry.
                        if (dw.Visible)
                        {
                            HelperClass.SavePositionInformation("AFDisplayBuilder\\" + dw.Title, location, size);
                            HelperClass.SaveRegistryString("AFDisplayBuilder\\" + dw.Title, "Position", dw.Position.ToString());
                        }
                        // Visibility is written under the mode-specific key every time, visible or
                        // not.
                        HelperClass.SaveBool(RegKeyName + dw.Title, "Visible", dw.Visible);

                        bShowDockStatus = mbShowDockedStatus;
                    }
                }
                // Each COM window reference is released on every pass, including ones whose title
                // did not match.
                MyMarshalRelease.ComRelease(dw);
            }
        }

        /// <summary>
        /// Deferred restore run from OnIdle: acts only when HideDockedWindows has set the flag,
        /// then picks NonModel keys if any display is open and NoDisplay keys otherwise, for the
        /// current mode.
        /// </summary>
        private void CheckDockedWindowsState()
        {
            if (!mConnect.mCreateMenusAndDockedWindows)
            {
                return;
            }

            if (mbCheckDockedWindowState)
            {
                bool bRunMode = mConnect.RunMode;
                bool bDisplay = false;

                // The flag is cleared before the restore, so an exception below does not cause
                // another attempt on the next idle call.
                mbCheckDockedWindowState = false;
                string RegKeyName = string.Empty;

                if (mConnect.Displays.Count > 0)
                {
                    for (int i = 1; i <= mConnect.Displays.Count; i++)
                    {
                        Display display = mConnect.Displays.Item(i);
                    }
                    if (bRunMode)
                    {
                        RegKeyName = ksRegRunModeNonModel;
                    }
                    else
                    {
                        RegKeyName = ksRegBuildModeNonModel;
                    }
                }
                else
                {
                    if (bRunMode)
                    {
                        RegKeyName = ksRegRunModeNoDisplay;
                    }
                    else if (!bRunMode)
                    {
                        RegKeyName = ksRegBuildModeNoDisplay;
                    }
                }
                GetRegistryDockedWindows(RegKeyName, bRunMode);
            }
        }

        /// <summary>
        /// Does not hide anything directly; it sets the flag so the next OnIdle reloads visibility
        /// from the registry for the current mode.
        /// </summary>
        public void HideDockedWindows()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(ToString());
            }

            if (!mConnect.mCreateMenusAndDockedWindows)
            {
                return;
            }

            mbCheckDockedWindowState = true;
        }

        /// <summary>
        /// Maps a stored enum name such as "pbBarLeft" to its pbBarPosition; any other string,
        /// including null, returns defaultPosition unchanged.
        /// </summary>
        private pbBarPosition GetBarPosition(string inPosition, pbBarPosition defaultPosition)
        {
            pbBarPosition barPosition = defaultPosition;

            switch (inPosition)
            {
                case "pbBarBottom":
                    if (barPosition != pbBarPosition.pbBarBottom)
                    {
                        barPosition = pbBarPosition.pbBarBottom;
                    }
                    break;
                case "pbBarFloating":
                    if (barPosition != pbBarPosition.pbBarFloating)
                    {
                        barPosition = pbBarPosition.pbBarFloating;
                    }
                    break;
                case "pbBarLeft":
                    if (barPosition != pbBarPosition.pbBarLeft)
                    {
                        barPosition = pbBarPosition.pbBarLeft;
                    }
                    break;
                case "pbBarRight":
                    if (barPosition != pbBarPosition.pbBarRight)
                    {
                        barPosition = pbBarPosition.pbBarRight;
                    }
                    break;
                case "pbBarTop":
                    if (barPosition != pbBarPosition.pbBarTop)
                    {
                        barPosition = pbBarPosition.pbBarTop;
                    }
                    break;
                default:
                    break;
            }

            return barPosition;
        }

        /// <summary>
        /// Applies the saved dock position, floating location and size from the shared
        /// "AFDisplayBuilder\" + title key. Returns true when that key exists and false otherwise;
        /// visibility is not read here.
        /// </summary>
        internal bool GetRegistryDockedWindowsPosition(PBDockWindow dw, bool bSetVisibleFirst)
        {
            if (dw == null)
            {
                return false;
            }

            bool bVisible = dw.Visible;

            try
            {
                // The prefix already ends in a backslash, so this tests the shared geometry key
                // rather than a per-mode one.
                if (DockWindowRegEntriesExist("AFDisplayBuilder\\", dw.Title))
                {
                    if (bSetVisibleFirst)
                    {
                        dw.Visible = true;   // need to be visible since we get the width/height below
                    }
                    Point inLocation = new Point(dw.Left, dw.Top);
                    Size size = new Size(dw.Width, dw.Height);
                    // Current values act as defaults: if no location, size or "Position" is
                    // stored, the window's own values come back. Because Position.ToString()
                    // yields names like "pbDockRight", the switch below then keeps the current
                    // dock.
                    string defaultPosition = dw.Position.ToString();

                    HelperClass.GetPositionInformation("AFDisplayBuilder\\" + dw.Title, ref inLocation, ref size);

                    // set Position first
                    switch (HelperClass.GetRegistryString("AFDisplayBuilder\\" + dw.Title, "Position", defaultPosition))
                    {
                        case "pbDockBottom":
                            if (dw.Position != pbDockPosition.pbDockBottom)
                            {
                                dw.Position = pbDockPosition.pbDockBottom;
                            }
                            break;
                        case "pbDockFloating":
                            if (dw.Position != pbDockPosition.pbDockFloating)
                            {
                                dw.Position = pbDockPosition.pbDockFloating;
                            }
                            break;
                        case "pbDockLeft":
                            if (dw.Position != pbDockPosition.pbDockLeft)
                            {
                                dw.Position = pbDockPosition.pbDockLeft;
                            }
                            break;
                        case "pbDockRight":
                            if (dw.Position != pbDockPosition.pbDockRight)
                            {
                                dw.Position = pbDockPosition.pbDockRight;
                            }
                            break;
                        case "pbDockTop":
                            if (dw.Position != pbDockPosition.pbDockTop)
                            {
                                dw.Position = pbDockPosition.pbDockTop;
                            }
                            break;
                        // Any unrecognised stored string docks the window on the left.
                        default:
                            if (dw.Position != pbDockPosition.pbDockLeft)
                            {
                                dw.Position = pbDockPosition.pbDockLeft;
                            }
                            break;
                    }

                    // Left and Top are applied only for floating windows, after the position is
                    // set; docked windows take their place from the dock.
                    if (dw.Position == pbDockPosition.pbDockFloating)
                    {
                        if (dw.Left != inLocation.X)
                        {
                            dw.Left = inLocation.X;
                        }
                        if (dw.Top != inLocation.Y)
                        {
                            dw.Top = inLocation.Y;
                        }
                    }

                    // must set width height previous to visibile false, else memory leak
                    //   and width/height after as well
                    if (dw.Width != size.Width)
                    {
                        dw.Width = size.Width;
                        if (dw.Width > size.Width)  // bad sizing 1st try
                        {
                            // Compensates once for an overshoot: saved width 300, host reports 310
                            // after the set, so 300 - (310 - 300) = 290 is requested. Height is
                            // handled the same way below.
                            dw.Width = size.Width - (dw.Width - size.Width);
                        }
                    }
                    if (dw.Height != size.Height)
                    {
                        dw.Height = size.Height;
                        if (dw.Height > size.Height)  // bad sizing 1st try
                        {
                            dw.Height = size.Height - (dw.Height - size.Height);
                        }
                    }
                    // The finally block still runs after this return, so a temporarily shown
                    // window is put back to its earlier visibility.
                    return true;
                }
            }
            finally
            {
                // Restores the visibility captured on entry, even on exceptions, when
                // bSetVisibleFirst made the window visible.
                if (bSetVisibleFirst)
                {
                    dw.Visible = bVisible;  // and put it back to this since not here before
                }
            }
            return false;
        }

        /// <summary>
        /// Restore counterpart of SaveRegistryDockedWindows for the browser and property views:
        /// visibility from the mode-specific key, then geometry from the shared key.
        /// </summary>
        private void GetRegistryDockedWindows(string RegKeyName, bool bRunMode)
        {
            bool bShowDockStatus = mbShowDockedStatus;
            if (!mConnect.mCreateMenusAndDockedWindows)
            {
                return;
            }

            for (int i = 1; i <= mConnect.PBApp.DockWindows.Count; i++)
            {
                PBObjLib.PBDockWindow dw = mConnect.PBApp.DockWindows.Item(i);

                if (dw != null)
                {
                    if (dw.Title == mConnect.BrowserViewName || dw.Title == mConnect.PropertyViewName)
                    {
                        // Visibility is set before the geometry is applied, and bSetVisibleFirst
                        // is false, so a hidden window stays hidden while its size is applied.
                        dw.Visible = GetDockedWindowVisibility(RegKeyName, dw.Title);
                        GetRegistryDockedWindowsPosition(dw, false);
                    }
                    MyMarshalRelease.ComRelease(dw);
                }
            }
        }

        /// <summary>
        /// Public entry that reloads the docked window state for the given display, or for the
        /// active display when null.
        /// </summary>
        public void RestoreDockedWindowState(Display display)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(ToString());
            }

            if (!mConnect.mCreateMenusAndDockedWindows)
            {
                return;
            }

            GetSaveCommandBarDockedWindowSettings(true, display);
        }

        /// <summary>
        /// Public entry that stores the current docked window state under the key for the current
        /// mode and display state.
        /// </summary>
        public void SaveDockedWindowState(Display display)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(ToString());
            }

            if (!mConnect.mCreateMenusAndDockedWindows)
            {
                return;
            }

            GetSaveCommandBarDockedWindowSettings(false, display);
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Prepares a newly created display: display events are set up and its handler's events
        /// attached; then docked windows are restored and a selection change is reported.
        /// </summary>
        private void New(Display display)
        {
            if (display == null)
            {
                return;
            }
            if (mConnect.IgnoreEvents)
            {
                return;
            }

            // Captured after the early return, so normally false; the finally block writes it back
            // whatever the try did.
            bool ignoreEvents = mConnect.IgnoreEvents;
            bool bShowEventDebug = mShowEventDebug;

            try
            {
                // The handler lookup depends on this call having registered one for the display; a
                // null handler is skipped.
                mConnect.SetupDisplayEvents(display);

                #region setup display events
                DisplayEventHandler deh = mConnect.FindDisplayEventHandler(display);
                if (deh != null)
                {
                    deh.EstablishEvents();
                }
                #endregion

            }
            catch (Exception z)
            {
                MessageBox.Show(z.ToString(), "AF Display Builder Add-in");
            }
            finally
            {
                // Runs even after a reported exception, so docked window state and selection are
                // refreshed for the new display in every case past the guards.
                mConnect.SetIgnoreEvents(ignoreEvents);
                RestoreDockedWindowState(display);
                mConnect.SelectionChanged(display);
            }
        }

        /// <summary>
        /// Internal entry to the same path the open-display event uses, with a disposed check
        /// first.
        /// </summary>
        internal void LocalOpen(Display display)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(ToString());
            }
            Open(display);
        }

        /// <summary>
        /// Does nothing for a null display or while events are ignored; otherwise all work is in
        /// SetupDisplay, and any exception is shown rather than thrown back to the host.
        /// </summary>
        private void Open(Display display)
        {
            if (display == null)
            {
                return;
            }
            if (mConnect.IgnoreEvents)
            {
                return;
            }

            bool bShowEventDebug = mShowEventDebug;

            try
            {
                SetupDisplay(display);
            }
            catch (Exception z)
            {
                MessageBox.Show(z.ToString(), "AF Display Builder Add-in");
            }
        }

        /// <summary>
        /// Idle tick: gives every open display's handler its OnIdleCall, then runs any pending
        /// docked window restore.
        /// </summary>
        private void OnIdle()
        {
            if (mConnect.IgnoreEvents)
            {
                return;
            }

            Displays displays = null;
            try
            {
                displays = mConnect.Displays;
                if (displays != null)
                {
                    for (int i = 1; i <= displays.Count; i++)
                    {
                        Display display = displays.Item(i);
                        if (display != null)
                        {
                            DisplayEventHandler deh = mConnect.FindDisplayEventHandler(display);
                            if (deh != null)
                            {
                                // An exception from one display's handler is swallowed so the
                                // remaining displays still get their idle call.
                                try
                                {
                                    deh.OnIdleCall();
                                }
                                catch (Exception)
                                {
                                    bool ignoreAsserts = Connect.m_bIgnoreAsserts;
                                }
                            }
                            // Each display reference is released after use, whether or not a
                            // handler was found.
                            MyMarshalRelease.ComRelease(display);
                        }
                    } // for i
                }

                // Runs after the display loop, so a pending restore sees the current count of open
                // displays.
                CheckDockedWindowsState();
            }
            catch (Exception)
            {
                bool ignoreAsserts = Connect.m_bIgnoreAsserts;
            }
            finally
            {
                // The collection reference is released in finally, including when it is null or an
                // exception occurred.
                MyMarshalRelease.ComRelease(displays);
            }
        }

        /// <summary>
        /// On procbook activation, restores docked windows for the active display and reports a
        /// selection change with no display.
        /// </summary>
        private void ProcbookActivate(ProcBook procBook)
        {
            if (mConnect.IgnoreEvents)
            {
                return;
            }

            // IgnoreEvents is set true in the try only to be put back in the finally, so the
            // restore and selection change below run with the original (cleared) flag.
            bool ignoreEvents = mConnect.IgnoreEvents;
            bool bShowEventDebug = mShowEventDebug;

            try
            {
                mConnect.SetIgnoreEvents(true);
            }
            catch (Exception z)
            {
                MessageBox.Show(z.ToString(), "AF Display Builder Add-in");
            }
            finally
            {
                mConnect.SetIgnoreEvents(ignoreEvents);
                RestoreDockedWindowState(mConnect.ActiveDisplay);
                mConnect.SelectionChanged(null);
            }
        }

        /// <summary>
        /// Stores the docked window state for the active display when a procbook loses focus;
        /// unlike the other handlers it does not check IgnoreEvents.
        /// </summary>
        private void ProcbookDeactivate(ProcBook procBook)
        {
            // Save the docked window state

            SaveDockedWindowState(mConnect.ActiveDisplay);
        }

        /// <summary>
        /// Same pattern as ProcbookActivate but for a specific display: restore docked windows for
        /// it and report it as the selection.
        /// </summary>
        private void DisplayActivate(Display display)
        {
            if (display == null)
            {
                return;
            }
            if (mConnect.IgnoreEvents)
            {
                return;
            }

            bool ignoreEvents = mConnect.IgnoreEvents;
            bool bShowEventDebug = mShowEventDebug;

            try
            {
                mConnect.SetIgnoreEvents(true);
            }
            catch (Exception z)
            {
                MessageBox.Show(z.ToString(), "AF Display Builder Add-in");
            }
            finally
            {
                mConnect.SetIgnoreEvents(ignoreEvents);
                RestoreDockedWindowState(display);
                mConnect.SelectionChanged(display);
            }
        }

        /// <summary>
        /// Saves docked window state for the display losing focus; when it is the last open display
        /// (count 1 or less) the selection is cleared with events suppressed.
        /// </summary>
        private void DisplayDeactivate(Display display)
        {
            if (display == null)
            {
                return;
            }
            if (mConnect.IgnoreEvents)
            {
                return;
            }

            bool ignoreEvents = mConnect.IgnoreEvents;
            bool bShowEventDebug = mShowEventDebug;

            try
            {
                SaveDockedWindowState(display);
                // With IgnoreEvents set, the SelectionChanged(null) call below is made while other
                // handlers here return early.
                if (mConnect.Displays.Count <= 1)
                {
                    mConnect.SetIgnoreEvents(true);
                    mConnect.SelectionChanged(null);
                }
            }
            catch (Exception z)
            {
                MessageBox.Show(z.Message, "AF Display Builder Add-in");
            }
            finally
            {
                // Puts the flag back even if saving or clearing the selection threw; only the
                // message text is shown on error.
                mConnect.SetIgnoreEvents(ignoreEvents);
            }
        }

        /// <summary>
        /// Saves docked window state for the mode being left so it can be restored when that mode
        /// is entered again.
        /// </summary>
        private void BeforeModeChange(ref bool bCancel)  // leaving mode
        {
            // Set before anything else, so this handler never cancels the mode change, including
            // when it returns early or the save throws.
            bCancel = false;
            if (mConnect.IgnoreEvents)
            {
                return;
            }

            bool bShowEventDebug = mShowEventDebug;

            try
            {
                SaveDockedWindowState(mConnect.ActiveDisplay);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// After a mode switch, restores docked windows for the new mode, notifies every display
        /// handler, and clears collected data when entering build mode if the dataset collects only
        /// in run mode.
        /// </summary>
        private void AfterModeChange(bool modeFlag)  // finally entering new mode if true then run mode
        {
            if (mConnect.IgnoreEvents)
            {
                return;
            }

            bool bShowEventDebug = mShowEventDebug;

            // Updates are suppressed for the restore and the per-handler ModeChange calls, then
            // the earlier value is put back in the finally block.
            bool bIgnoreUpdates = mConnect.IgnoreUpdates;
            mConnect.IgnoreUpdates = true;
            try
            {
                RestoreDockedWindowState(mConnect.ActiveDisplay);
                ArrayList handlers = mConnect.GetDisplayHandlers();
                if (handlers != null && 0 < handlers.Count)
                {
                    for (int i = 0; i < handlers.Count; i++)
                    {
                        DisplayEventHandler deh = handlers[i] as DisplayEventHandler;
                        if (deh != null)
                        {
                            deh.ModeChange(modeFlag);
                        }
                    }
                }
                if (!modeFlag && mConnect.Dataset.CollectDataInRunModeOnly) // leaving runmode, i.e. entering build mode
                {
                    mConnect.Dataset.RemoveAllData();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                mConnect.IgnoreUpdates = bIgnoreUpdates;
            }

            // Called after IgnoreUpdates has been put back, outside the try, so an exception in
            // the try does not skip it.
            mConnect.UpdatePropertyView();
        }

        /// <summary>
        /// Internal entry to the display activate path, with a disposed check first.
        /// </summary>
        internal void LocalDisplayActivate(Display display)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(ToString());
            }

            DisplayActivate(display);
        }

        /// <summary>
        /// Internal entry to the display deactivate path, with a disposed check first.
        /// </summary>
        internal void LocalDisplayDeactivate(Display display)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(ToString());
            }

            DisplayDeactivate(display);
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Finalizer path: calls Dispose only if it has not run yet, which detaches events and
        /// drops the tracking entry.
        /// </summary>
        ~AppEventHandler()
        {
            if (!this.disposed)
            {
                Dispose();
            }
        }

        /// <summary>
        /// A second call returns at once. The first call detaches each subscribed delegate from the
        /// host application, clears all references, marks the object disposed and suppresses
        /// finalization.
        /// </summary>
        public void Dispose()
        {
            if (this.disposed)
            {
                return;
            }
            // Pairs with the TrackMemoryAddInstance call in the constructor.
            AFUtilities.TrackMemoryRemoveInstance(GetType().Name);

            if (this.displayNewDisplayEventHandler != null)
            {
                this.mConnect.PBApp.NewDisplay -= displayNewDisplayEventHandler;
            }
            if (this.displayOpenDisplayEventHandler != null)
            {
                this.mConnect.PBApp.OpenDisplay -= displayOpenDisplayEventHandler;
            }
            if (this.onIdleDisplayEventHandler != null)
            {
                this.mConnect.PBApp.OnIdle -= onIdleDisplayEventHandler;
            }
            if (this.displayActivateEventHandler != null)
            {
                this.mConnect.PBApp.DisplayActivate -= displayActivateEventHandler;
            }
            if (this.displayDeactivateEventHandler != null)
            {
                this.mConnect.PBApp.DisplayDeactivate -= displayDeactivateEventHandler;
            }
            if (this.afterModeChangeEventHandler != null)
            {
                this.mConnect.PBApp.AfterModeChange -= this.afterModeChangeEventHandler;
            }
            if (this.beforeModeChangeEventHandler != null)
            {
                this.mConnect.PBApp.BeforeModeChange -= this.beforeModeChangeEventHandler;
            }
            if (this.procBookActivateEventHandler != null)
            {
                this.mConnect.PBApp.ProcbookActivate -= this.procBookActivateEventHandler;
            }
            if (this.procBookDeactivateEventHandler != null)
            {
                this.mConnect.PBApp.ProcbookDeactivate -= this.procBookDeactivateEventHandler;
            }

            // Clearing the delegates and mConnect after detaching leaves no path back to the host;
            // later public calls hit the disposed check.
            this.displayNewDisplayEventHandler = null;
            this.displayOpenDisplayEventHandler = null;
            this.onIdleDisplayEventHandler = null;
            this.displayActivateEventHandler = null;
            this.displayDeactivateEventHandler = null;
            this.afterModeChangeEventHandler = null;
            this.beforeModeChangeEventHandler = null;
            this.procBookActivateEventHandler = null;
            this.procBookDeactivateEventHandler = null;
            this.mConnect = null;
            this.disposed = true;
            System.GC.SuppressFinalize(this);
        }

        #endregion



        /// <summary>
        /// Runs AFDataSet.VerifyPISystemName over every symbol on the display and returns true if
        /// any call returned true; errors leave the result false for that symbol.
        /// </summary>
        internal bool FixValueSymbols(Display display)
        {
            Symbols symbols = null;
            bool bResult = false;

            try
            {
                // One dictionary is passed by ref to every call, so whatever a call records in it
                // is visible to the calls for later symbols.
                HybridDictionary hybridDictionary = new HybridDictionary();
                symbols = display.Symbols;
                for (int i = 1; i <= symbols.Count; i++)
                {
                    Symbol symbol = null;
                    // Per-symbol exceptions are swallowed so the scan goes on; the symbol is
                    // released after its try either way.
                    try
                    {
                        symbol = symbols.Item(i);

                        if (AFDataSet.VerifyPISystemName(this.mConnect, display, symbol, ref hybridDictionary))
                        {
                            bResult = true;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    MyMarshalRelease.ComRelease(symbol);
                } // for i
            }
            catch (Exception)
            {
            }
            finally
            {
                MyMarshalRelease.ComRelease(symbols);
            }
            return bResult;
        }

        /// <summary>
        /// Full preparation of an opened display: check symbols, attach display events, restore
        /// docked windows, then hook element events for each symbol bound to an element.
        /// </summary>
        internal void SetupDisplay(Display display)
        {
            if (display == null)
            {
                return;
            }

            bool ignoreEvents = mConnect.IgnoreEvents;
            bool bShowEventDebug = mShowEventDebug;
            bool bGoodSetup = true;
            DisplayEventHandler deh = null;

            // Updates are suppressed and the wait cursor shown for the whole setup; both are
            // restored at the end of the finally block.
            bool bIgnoreUpdates = mConnect.IgnoreUpdates;
            mConnect.IgnoreUpdates = true;
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            try
            {

                // Any symbol reported by FixValueSymbols marks the display as modified, as the
                // inline comment says.
                if (FixValueSymbols(display))
                {
                    display.Modified = true;  // pull in point server names, we assume there is some physical change here
                }

                #region addin specific stuff
                // The handler is looked up right after this call, which is expected to have
                // created it for the display.
                mConnect.SetupDisplayEvents(display);

                #region setup display events
                deh = mConnect.FindDisplayEventHandler(display);
                deh.EstablishEvents();
                #endregion

                #endregion

            }
            catch (Exception z)
            {
                MessageBox.Show(z.ToString(), "AF Display Builder Add-in");
            }
            finally
            {
                // Everything in finally runs even when setup threw and the error was shown, so
                // docked windows and selection are still refreshed.
                mConnect.SetIgnoreEvents(ignoreEvents);
                if (bGoodSetup)
                {
                    RestoreDockedWindowState(display);
                }
                // Element events are hooked only when a handler was found; each symbol with a
                // resolved element is passed to SetupElementEvents.
                if (deh != null)
                {
                    Symbols symbols = display.Symbols;
                    for (int i = 1; i <= symbols.Count; i++)
                    {
                        IDualSymbol x = symbols.Item(i);
                        AFElement element = deh.GetElement((Symbol)x);
                        if (element != null)
                        {
                            // A symbol is released here only when it has no element or
                            // SetupElementEvents returned false; on true its reference is not
                            // released here.
                            if (!deh.SetupElementEvents(element, x))
                            {
                                MyMarshalRelease.ComRelease(x);
                            }
                        }
                        else
                        {
                            MyMarshalRelease.ComRelease(x);
                        }
                    }
                    MyMarshalRelease.ComRelease(symbols);
                }
                // Selection is reported before IgnoreUpdates is put back, while updates are still
                // suppressed.
                mConnect.SelectionChanged(display);
                mConnect.IgnoreUpdates = bIgnoreUpdates;

                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }
        }
    } // class AppEventHandler
} // namespace OSIsoft.AFModeler
