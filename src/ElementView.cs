using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.EventFrame;
using OSIsoft.AF.UI;
using PBObjLib;
using OSIsoft.PB.FoundationAFControls;
using OSIsoft.PB.FoundationAFControls.ActiveXBaseControl;
using OSIsoft.PB.Utilities;
using OSIsoft.AFModeler.Win32;
using System.Runtime.InteropServices;

namespace OSIsoft.AFModeler
{
    //=============================================================================
    /// <summary>
    /// Class that controls behavior of Element View contents
    /// </summary>
    //=============================================================================
    internal class ElementView : IDisposable, EPBDockWindow
    {
        private const int CONTEXT_MENU_LOCATE = 1;
        // constants for menu items
        private const int CONTEXT_MENU_LOCATE_ELEMENT = 2;
        private const int CONTEXT_MENU_LOCATE_ATTRIBUTE = 3;

        /// <summary>
        /// Associated object
        /// </summary>
        private Connect mConnect;

        /// <summary>
        /// Dual dock window object
        /// </summary>
        private IDualDockWindow mDockWindow;

        /// <summary>
        /// The ElementBrowser control.
        /// </summary>
        private ctlBrowserView browserControl;
        private AFCtlEventHandler mElementSelectedEvent;
        private AFCtlEventHandler mElementDoubleClickEvent;
        private CancelEventHandler mMenuOpeningEvent;
        private HelpEventHandler mHelpPressedEvent;
        private AFCtlEventHandler mReconnect;
        private OSIsoft.PB.Utilities.Events.ConnectionPoint cpDockWindow = null;
        private DisplayUpgrader mDisplayUpgrader = null;
        private bool disposed;

        /// <summary>
        /// Gets or sets the control view.
        /// </summary>
        /// <value>The control view.</value>
        private IDualControlView ControlView { get; set; }

        /// <summary>
        /// Gets the element browser.
        /// </summary>
        /// <value>The element browser.</value>
        private ctlBrowserView BrowserControl
        {
            // The control is created on first access inside ControlView, which CreateElementView
            // sets only when the dock window was added. PISystem, Database, SetUpgraded,
            // SetDisplayActive and ConnectStatus all go through here.
            get
            {
                if (browserControl == null)
                {
                    browserControl = (ctlBrowserView)ControlView.CreateControl("FoundationAFControls.ctlBrowserView");
                    browserControl.Connect = mConnect;
                }
                return browserControl;
            }
            // The outgoing control has its Connect cleared before it is replaced. Assigning null
            // therefore makes the next read create a fresh control.
            set
            {
                if (browserControl != null)
                {
                    browserControl.Connect = null;
                }
                browserControl = value;
            }
        }

        public DisplayUpgrader DisplayUpgrader
        {
            get { return mDisplayUpgrader; }
            set { mDisplayUpgrader = value; }
        }

        public PISystem PISystem
        {
            get { return BrowserControl.afSystem; }
        }

        public AFDatabase Database
        {
            get { return BrowserControl.Database; }
            set { BrowserControl.Database = value; }
        }

        /// <summary>
        /// Requires DisplayUpgrader to have been assigned, because there is no null check before
        /// the call.
        /// </summary>
        public void DisplayOpen(Display display)
        {
            mDisplayUpgrader.UpgradeDisplayIfNeeded(display);
        }

        /// <summary>
        /// hash list of files that are loaded into this display
        /// used to track what files to upgrade and save out
        /// 
        /// hash is key = filename without path, value = full path filename
        /// 
        /// this is used for Open and Save As Both of these methods
        /// </summary>
        private System.Collections.Generic.Dictionary<String, String> oLoadedFiles =
            new System.Collections.Generic.Dictionary<String, String>();
        //=============================================================================
        /// <summary>
        /// Constructor for the class.
        /// </summary>
        /// <param name="connect">The main AppElementModeler class</param>
        /// <returns>Reference to a class instance</returns>
        //=============================================================================
        public ElementView(Connect connect)
        {
            // Failures are shown in a message box and not rethrown, so an instance can exist
            // without a dock window or control view.
            AFUtilities.TrackMemoryAddInstance(this.GetType().Name);
            try
            {
                mConnect = connect;

                // Create the docked element browser
                CreateElementView();
            }
            catch (Exception e)
            {
                MessageBox.Show("ElementView constructor:" + e.ToString(), Resources.TITLE_AF_MODELER_ADDIN);
            }
        }

        //=============================================================================
        /// <summary>
        /// Create the object's docked window
        /// </summary>
        //=============================================================================
        private void CreateElementView()
        {
            // Create Element View Dock Window
            mDockWindow = null;
            try
            {
                mDockWindow = mConnect.PBApp.DockWindows.Add(
                    pbDockWindowType.pbUserControl,
                    mConnect.BrowserViewName,
                    pbDockPosition.pbDockFromLeft,
                    false);
                if (mDockWindow != null)
                {
                    // if they don't have any entries on record for the element
                    // browser dock window start the browser as hidden,
                    // docked from the left and enlarged
                    if (!mConnect.DockedWindowRegEntriesExist(mConnect.BrowserViewName))
                    {
                        mDockWindow.Visible = false;
                        mDockWindow.Position = pbDockPosition.pbDockFromLeft;
                        // The default size grows by half in width and a quarter in height. For
                        // example, 200 x 400 becomes 300 x 500. The int casts truncate any
                        // fraction.
                        mDockWindow.Width = (int) (mDockWindow.Width * 1.5);
                        mDockWindow.Height = (int)(mDockWindow.Height * 1.25);
                    }
                    else
                    {
                        mConnect.GetRegistryDockedWindowsPosition(mDockWindow, false);
                    }
                    // The window starts hidden in both cases. Browser events are wired only when
                    // the host first calls EPBDockWindow.Show.
                    mDockWindow.Visible = false;

                    // Create a ConnectionPoint for DockWindow events.
                    cpDockWindow = new OSIsoft.PB.Utilities.Events.ConnectionPoint(
                        mDockWindow, this, typeof(EPBDockWindow));
                   
                    // The connection point routes the dock window's events to this object's
                    // EPBDockWindow members. The control view created here is where BrowserControl
                    // later creates its control.
                    ControlView = (IDualControlView)(mDockWindow.Views.Add(
                        pbViewType.pbControlView, mConnect.BrowserViewName));
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("CreatePropertyView:" + e.ToString(), Resources.TITLE_AF_MODELER_ADDIN);
            }
        }

        /// <summary>
        /// Moves the ElementView to the right edge of the work area
        /// of the monitor nearest to it.
        /// </summary>
        private void AdjustInitialPosition()
        {
            if (mDockWindow == null) { return; }

            try
            {
                // MonitorFromRect takes edges, not a size, so right and bottom are left plus width
                // and top plus height.
                RECT rcWork = new RECT();
                RECT rc = new RECT();
                rc.left = mDockWindow.Left;
                rc.right = mDockWindow.Left + mDockWindow.Width;
                rc.top = mDockWindow.Top;
                rc.bottom = mDockWindow.Top + mDockWindow.Height;

                MONITORINFO monitorInfo = new MONITORINFO();
                monitorInfo.cbSize = (uint)Marshal.SizeOf(monitorInfo);

                uint hMonitor = User32.MonitorFromRect(ref rc, User32.MONITOR_DEFAULTTONEAREST);

                // If the monitor's details cannot be read, the work area from SPI_GETWORKAREA is
                // used, which covers the primary monitor.
                if (User32.GetMonitorInfo(hMonitor, ref monitorInfo))
                {
                    rcWork = monitorInfo.rcWork;
                }
                else
                {
                    User32.SystemParametersInfo(User32.SPI_GETWORKAREA, 0, ref rcWork, 0);                 
                }

                // The right edge is placed 8 pixels inside the work area. For example, a work-area
                // right of 1920 and a width of 300 give Left = 1612. Any exception leaves the
                // position unchanged.
                mDockWindow.Left = rcWork.right - (mDockWindow.Width + 8);
            }
            catch (Exception) { }
        }

        //=============================================================================
        /// <summary>
        /// Accessor / Mutator for disposed
        /// </summary>
        //=============================================================================
        public bool Disposed
        {
            get
            {
                return disposed;
            }
            // Setting this to true turns later Dispose calls and the finalizer's Dispose into
            // no-ops.
            set
            {
                disposed = value;
            }
        }
        //=============================================================================
        /// <summary>
        /// Destructor for this object
        /// </summary>
        //=============================================================================
        ~ElementView()
        {
            // Any exception from Dispose is swallowed so that it cannot escape the finalizer.
            if (!disposed)
            {
                try
                {
                    Dispose();
                }
                catch (Exception) {}
            }
        }
        //=============================================================================
        /// <summary>
        /// Disposes of resources in use
        /// </summary>
        //=============================================================================
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            // mConnect is still needed to remove the dock window, so it is cleared only after that
            // and after the event unhooks below.
            AFUtilities.TrackMemoryRemoveInstance(this.GetType().Name);

            // Remove the docked windows
            mConnect.PBApp.DockWindows.Remove(mConnect.BrowserViewName);

            // Dispose controls.
            if (browserControl != null && mElementSelectedEvent != null)
            {
                // Handlers are assigned only in the first EPBDockWindow.Show, so each may still be
                // null if the window was never shown. Each one is therefore checked separately.
                browserControl.ElementSelected -= mElementSelectedEvent;
            }

            if (browserControl != null && mMenuOpeningEvent != null)
            {
                browserControl.MenuOpening -= mMenuOpeningEvent;
            }
            if (browserControl != null && mElementDoubleClickEvent != null)
            {
                browserControl.ElementDoubleClick -= mElementDoubleClickEvent;
            }
            if (browserControl != null && mHelpPressedEvent != null)
            {
                browserControl.HelpRequested -= mHelpPressedEvent;
            }
            if (browserControl != null && mReconnect != null)
            {
                browserControl.Reconnect -= mReconnect;
            }
            mElementSelectedEvent = null;
            mMenuOpeningEvent = null;
            mElementDoubleClickEvent = null;
            mHelpPressedEvent = null;
            mReconnect = null;

            if (mDisplayUpgrader != null)
            {
                mDisplayUpgrader.Dispose();
            }
            mDisplayUpgrader = null;

            browserControl = null;
            mConnect = null;

            // Dispose of the ConnectionPoint
            if (cpDockWindow != null)
            {
                cpDockWindow.Dispose();
            }

            disposed = true;
            GC.SuppressFinalize(this);
        }

        //=============================================================================
        /// <summary>
        /// Called when Af object is selected.
        /// </summary>
        /// <param name="sender">Object sending the event</param>
        /// <param name="e">Arguments for the event</param>
        //=============================================================================
        private void AFObjectSelected(Object sender, AFCtlEventArgs e)
        {
            // Only AFBaseElement selections update the property view, and they do so without
            // bringing it into view.
            AFBaseElement afElement = e.afObject as AFBaseElement;
            if (afElement == null)
            {
                return;
            }

            UpdatePropertyView(afElement.Attributes, false);
        }

        //=============================================================================
        /// <summary>
        /// Called when Af object is selected and user wants element displayed
        /// </summary>
        /// <param name="sender">Object sending the event</param>
        /// <param name="e">Arguments for the event</param>
        //=============================================================================
        private void AFObjectDoubleClick(Object sender, AFCtlEventArgs e)
        {
            AFBaseElement afElement = e.afObject as AFBaseElement;
            if (afElement == null)
            {
                return;
            }
            // A double click also locates the element on the active display and brings the
            // property view into view. A message box appears when no matching symbol is found.
            ShowElement(afElement, true);

            UpdatePropertyView(afElement.Attributes, true);
        }

        //=============================================================================
        /// <summary>
        /// Event handler for upcoming contextMenu display.
        /// The list can be altered.
        /// </summary>
        /// <param name="sender">The object raising the event.</param>
        /// <param name="e">The event data.</param>
        //=============================================================================
        private void OnMenuOpening(Object sender, CancelEventArgs e)
        {
        }

        /// <summary>
        /// Suppresses help when the user presses the Help button or F1.
        /// </summary>
        private void OnHelpPressed(Object sender, HelpEventArgs hlpevent)
        {
            // Marking the request handled means the host shows no help.
            hlpevent.Handled = true;
        }

        /// <summary>
        /// Centers the symbol by scrolling the display.
        /// </summary>
        /// <param name="symbol">Symbol to center</param>
        /// <param name="display">Displayr to scroll</param>
        public static void CenterSymbol(Symbol symbol, Display display)
        {
            // Scrolls only when the symbol crosses the display's left or right edge, or when the
            // vertical test below holds. Horizontally the offset lines up the two centres. For
            // example, display Left 0 and Width 1000 with symbol Left 1200 and Width 100 give 1200
            // - (500 - 50) = 750. That moves the display's centre to 1250, the symbol's centre.
            if (symbol == null || display == null) { return; }
            MyRectangle symbolRect = AFUtilities.SymbolRect(symbol);
            MyRectangle displayRect = AFUtilities.ViewRect(display);            
            int xforward = 0;
            int yforward = 0;
            if (symbolRect.Left < displayRect.Left ||
                symbolRect.Right > displayRect.Right)
            {
                xforward = Math.Abs(displayRect.Left - symbolRect.Left);
                if (displayRect.Left > symbolRect.Left)
                {
                    xforward += (displayRect.Width / 2) - (symbolRect.Width / 2);
                    xforward *= -1;
                }
                else
                {
                    xforward -= (displayRect.Width / 2) - (symbolRect.Width / 2);
                }
            }
            if (symbolRect.Top > displayRect.Top ||
                symbolRect.Bottom < displayRect.Bottom)
            {
                // The vertical offset uses the tops and half-heights. Its sign is set by comparing
                // the display top with the symbol's own Top rather than with symbolRect.
                yforward = Math.Abs(displayRect.Top - symbolRect.Top);
                if (displayRect.Top < symbol.Top)
                {
                    yforward += (displayRect.Height / 2) - (symbolRect.Height / 2);
                    yforward *= -1;
                }
                else
                {
                    yforward -= (displayRect.Height / 2) - (symbolRect.Height / 2);
                }
            }
            // No scroll call is made when neither offset changed.
            if (xforward != 0 || yforward != 0)
            {
                IDualDisplay disp = display;
                if (disp != null)
                {
                    disp.Scroll(xforward, yforward);
                }
            }
        }

        //=============================================================================
        /// <summary>
        /// Find the symbol on the supplied connect active display. Select and center it.
        /// This is the entry point called by ctlElementTree.
        /// bWrapped is ignored.
        /// </summary>
        /// <param name="symbol">Symbol of interest</param>
        /// <returns>true if symbol was found in this active display.</returns>
        //=============================================================================
        public bool FindAndSelectObject(AFObject afObject, Connect connect)
        {
            // bWrapped is discarded here. The result only says whether a symbol was found on
            // connect's active display.
            if (connect == null) { return false; }

            bool bWrapped = false;
            Symbol symbol = FindAndSelectObject(afObject, connect, null, out bWrapped);
            return symbol != null;
        }
        //=============================================================================
        /// <summary>
        /// Find the symbol on the supplied connect active display. Select and center it.
        /// This is called by UpdateElementView when user clicks the refresh equipment tree button
        /// </summary>
        /// <param name="symbol">Symbol of interest</param>
        /// <returns>the symbol or null if not found in this active display.</returns>
        //=============================================================================
        public Symbol FindAndSelectObject(AFObject afObject, Connect connect, Symbol lastSymbol, out bool bWrapped)
        {
            Display disp = connect.ActiveDisplay;
            return FindAndSelectObject(afObject, connect, disp, lastSymbol, out bWrapped);
        }

        public static void SelectSymbols(Display display, ArrayList symbolList)
        {
            if (display == null || symbolList == null) return;
            SelectedSymbols selSymbols = display.SelectedSymbols;
            for (int i = 0; i < symbolList.Count; ++i)
            {
                try
                {
                    // Entries that are not non-empty strings are skipped. The first Add that
                    // throws stops the loop and keeps the symbols already selected.
                    string item = symbolList[i] as string;
                    if (item != null && item.Length > 0)
                    {
                        selSymbols.Add(item);
                    }
                }
                catch (Exception)
                {
                    break;
                }
            }
        }

        //=============================================================================
        /// <summary>
        /// Find the symbol on the supplied Display. Select and center it.
        /// bMoreSymbols tells caller whether there is another node to find.
        /// </summary>
        /// <param name="symbol">Symbol of interest</param>
        /// <returns>true if symbol was found in the supplied Display.</returns>
        //=============================================================================
        internal Symbol FindAndSelectObject(AFObject afObject, Connect connect, Display disp, Symbol lastSymbol, out bool bWrapped)
        {
            // bWrapped stays false whenever no search runs. Only elements and attributes are
            // searched, and any other object returns null.
            bWrapped = false;
            if (connect == null)
            {
                return null;
            }
            if (disp == null)
            {
                return null;
            }

            Symbol symbol = null;
            try
            {
                AFElement afElement = null;
                AFAttribute afAttribute = null;
                AFTransfer efTransfer = null;
                if (afObject is AFTransfer)
                {
                    efTransfer = afObject as AFTransfer;
                }
                else if (afObject is AFElement)
                {
                    afElement = afObject as AFElement;
                }
                else if (afObject is AFAttribute)
                {
                    afAttribute = afObject as AFAttribute;
                }

                if (afElement != null)
                {
                    symbol = AFUtilities.FindElement(
                        connect, disp, afElement, lastSymbol, out bWrapped);
                    // The last symbol is recorded for element searches even when nothing was
                    // found, so a null symbol is stored as well.
                    connect.SetLastSymbol(symbol, afElement);
                }
                else if (afAttribute != null)
                {
                    symbol = AFUtilities.FindAttribute(
                        connect, disp, afAttribute, lastSymbol, out bWrapped);
                }

                if (symbol != null)
                {
                    DisplayEventHandler displayHandler = connect.FindDisplayEventHandler(disp);
                    if (displayHandler != null)
                    {
                        displayHandler.SelectSymbol(symbol);
                    }
                    CenterSymbol(symbol, disp);
                    // The property view is updated here only when the display has no
                    // DisplayEventHandler.
                    if (displayHandler == null)
                    {
                        if (connect.ElementView != null)
                        {
                            if (afElement != null)
                            {
                                connect.ElementView.UpdatePropertyView(
                                    afElement.Attributes, false);
                            }
                            else
                            {
                                connect.ElementView.UpdatePropertyView(afAttribute, false);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are shown rather than thrown. The returned symbol is whatever had been
                // found before the failure.
                MessageBox.Show("OnEquipItemSelected:" + ex.ToString(), Resources.TITLE_AF_MODELER_ADDIN);
            }
            return symbol;
        }

        //=============================================================================
        /// <summary>
        /// Gets called when the user selects an attribute in the Element Browser
        /// and wants to see where it's being used in the display.
        /// </summary>
        /// <param name="attr">Attribute</param>
        /// <param name="show">show display?</param>
        //=============================================================================
        internal void UpdatePropertyView(AFAttribute attr, bool show)
        {
            // A single attribute is wrapped in a list so that both overloads share one path.
            AFAttributeList list = new AFAttributeList();
            list.Add(attr);
            UpdatePropertyView(list, show);
        }

        //=============================================================================
        /// <summary>
        /// Gets called when the user selects an element in the Element Browser
        /// and wants to see where it's being used in the display. 
        /// </summary>
        /// <param name="attr">Attribute list</param>
        /// <param name="show">show display?</param>
        //=============================================================================
        internal void UpdatePropertyView(AFNamedCollection<AFAttribute> list, bool show)
        {
            // Throws once disposed. This runs before mConnect is touched, since Dispose clears
            // mConnect.
            if (disposed)
            {
                throw new ObjectDisposedException(this.ToString());
            }

            mConnect.PropertyView.setObject(list);

            if (show)
            {
                // Show the PropertyView dockedwindow.
                mConnect.ShowPropertyView(true);
            }
        }

        //=============================================================================
        /// <summary>
        /// Accessor / Mutator for Property View visibility
        /// </summary>
        //=============================================================================
        public bool Visible
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException(this.ToString());
                }
                // Both reading and writing throw once disposed. mDockWindow is null if creating
                // the dock window failed.
                return (mDockWindow.Visible);
            }
            set
            {
                if (disposed)
                {
                    throw new ObjectDisposedException(this.ToString());
                }
                mDockWindow.Visible = value;
            }
        }

        //=============================================================================
        /// <summary>
        /// Insert an item in the right click context menu carefully
        /// Check to see if we added once before (because we get right click menu multiple times
        /// In particular if the Item was there originally we want to add it after that one!
        /// </summary>
        //=============================================================================
        private bool InsertMenuItem(
            ToolStrip MenuHandle,
            AFMenu.MenuCommand insertBeforeID,
            AFMenu.MenuCommand menuId,
            string sText,
            string sId,
            bool bSeparator
)
        {
            // Only a menu that is not an AFMenu gets the new items, and an AFMenu is left
            // unchanged. When requested, the separator is added before the item. MergeIndex
            // carries the command id, and the method always returns true.
            AFMenu afMenu = MenuHandle as AFMenu;
            if (afMenu == null)
            {
                if (bSeparator)
                {
                    ToolStripSeparator separator = 
                        new ToolStripSeparator();
                    MenuHandle.Items.Add(separator);
                }
                ToolStripItem item = MenuHandle.Items.Add(sText);
                item.Name = sId;
                item.MergeIndex = (int)menuId;
            }
            return true;
        }

        //=============================================================================
        /// <summary>
        /// check for existence of Properties and Refresh menu items
        /// </summary>
        //=============================================================================
        private bool PropertiesMenuItemExists(
            int MenuHandle
)
        {
            // cbSize must be set before GetMenuItemInfo is called. MIIM_ID asks only for the
            // identifier. Passing false for the by-position flag makes 38 a command identifier
            // rather than a position, and the result is whether that item was found.
            MENUITEMINFO miinfo = new MENUITEMINFO();
            miinfo.cbSize = (uint)Marshal.SizeOf(miinfo);
                const uint MIIM_ID = 0x2;
                miinfo.mask = MIIM_ID;
                int PROPERTIES_ITEM = 38;
                return User32.GetMenuItemInfo(new IntPtr(MenuHandle), 
                    (uint)PROPERTIES_ITEM, false, ref miinfo);
           }

        /// <summary>
        /// A null element does nothing. The message box appears only when bShowMessageBox is true
        /// and no symbol was found.
        /// </summary>
        internal void ShowElement(AFBaseElement element, bool bShowMessageBox)
        {
            if (element != null)
            {
                if (!FindAndSelectObject(element, mConnect) && bShowMessageBox)
                {
                    MessageBox.Show(
                        Resources.MSG_UNABLE_TO_LOCATE_ELEMENT, 
                        Resources.MSG_UNABLE_TO_LOCATE_ELEMENT_TITLE, 
                        MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
        }

        public void SetUpgraded(bool upgraded)
        {
            BrowserControl.SetUpgraded(upgraded);
        }

        public void SetDisplayActive(bool active)
        {
            BrowserControl.SetDisplayActive(active);
        }

        #region EPBDockWindow Members

        /// <summary>
        /// Called when a Docked Window is showing or hiding
        /// and its visibility can be controlled by the hosting application.
        /// Implements EPBDockWindow
        /// </summary>
        /// <param name="Show">true if the Web Browser is to become visible.</param>
        /// <param name="Pinned">true if the docked window is being pinned down.</param>
        void EPBDockWindow.Show(bool Show, bool Pinned)
        {
            // we're visible, so if withness the controls, don't need to wait anymore
			if (!controlsInitialized)
			{
				// This block runs only on the first Show. The database is loaded and handed to the
				// browser before any handler is attached. controlsInitialized is set last, so an
				// exception here makes the next Show retry the whole setup.
				mConnect.InitializeDatabase();
				BrowserControl.Database = mConnect.Database;

				// The delegates are kept in fields so that Dispose can detach exactly these
				// instances.
				mElementSelectedEvent = AFObjectSelected;
				mMenuOpeningEvent = OnMenuOpening;
				mElementDoubleClickEvent = AFObjectDoubleClick;
				mHelpPressedEvent = OnHelpPressed;
				mReconnect = new AFCtlEventHandler(BrowserControl_Reconnect);

				// Attach events to browser.
				BrowserControl.ElementSelected += mElementSelectedEvent;
				BrowserControl.MenuOpening += mMenuOpeningEvent;
				BrowserControl.ElementDoubleClick += mElementDoubleClickEvent;
				BrowserControl.HelpRequested += mHelpPressedEvent;
				BrowserControl.Reconnect += mReconnect;

				controlsInitialized = true;
			}
        }

		private void BrowserControl_Reconnect(Object sender, AFCtlEventArgs e)
			{
			       // The result of LoginPopup(true) is passed to the browser as its connection
			       // status.
			       ConnectStatus(mConnect.LoginPopup(true));
			}

		internal void ConnectStatus(bool status)
			{
				BrowserControl.ConnectStatus(status);
			}

        /// <summary>
        /// Set only by the first successful Show and never reset.
        /// </summary>
        private bool controlsInitialized = false;
        #endregion

    }
}
