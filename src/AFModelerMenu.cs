namespace OSIsoft.AFModeler {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Windows.Forms;
    using PBObjLib; // ProcessBook core
    using OSIsoft.AFModeler.HelperRoutines; // for HelperClass.GenerateDisplayName
    using OSIsoft.AF.UI; // to bring up ElementSearchDialog
    using OSIsoft.AF.Asset;
    using OSIsoft.AF.Modeling;
    using OSIsoft.AF;
    using OSIsoft.AF.Time;
    using System.Collections.Specialized;

    /// <summary>
    /// Summary description for AFModelerMenu.
    /// </summary>
    class AFModelerMenu : System.IDisposable {
        // Reserved-menu-name range constants.
        private const int kMenuBarFirst      =    1;
        /// <summary>
        /// Only the first six command bars are scanned. Both the create and reset loops stop at
        /// whichever is smaller: this value or the number of bars ProcessBook reports.
        /// </summary>
        private const int kMenuBarLast       =    6;

        // The following are menu ids that must match top-level menus in connect.dsr,
        // only if the menu location needs to be determined at runtime. Generally checking
        // command bar controls caption is sufficient to place items at runtime,
        // but in a few cases the context menu popup text conflicts with main menus
        // This should NOT be the general solution, but a workaround as a last resort.
        // When using these ids, make sure they have the negative value symetry between
        // Connect.dsr, IDs.txt, and AFModelerMenu.cs.
        const int kMenuFileNone         = -2147483645; // (0xC0000003)
        /// <summary>
        /// Each group lists the Id values of one top-level popup (File, Edit, Tools) in the
        /// different ProcessBook states. UpdatePopupMenu and ResetPopupMenu accept a popup only
        /// when its Id is in these groups.
        /// </summary>
        const int kMenuFileBook         = -2147483630; // (0xC0000012)
        const int kMenuFileDisp         = -2147483615; // (0xC0000021)
        const int kMenuFileBookView     = -2147483571; // (0xC000004D)
        const int kMenuFileDispView     = -2147483563; // (0xC0000055)
        const int kMenuFileEmbed        = -2147483589; // (0xC000003B)

        const int kMenuEditNone         = -2147483643; // (0xC0000005)
        const int kMenuEditBook         = -2147483628; // (0xC0000014)
        const int kMenuEditDisp         = -2147483613; // (0xC0000023)
        const int kMenuEditBookView     = -2147483569; // (0xC000004F)
        const int kMenuEditDispView     = -2147483561; // (0xC0000057)
        const int kMenuEditEmbed        = -2147483587; // (0xC000003D)

        const int kMenuToolsNone        = -2147483638; // (0xC000000A)
        const int kMenuToolsBook        = -2147483623; // (0xC0000019)
        const int kMenuToolsDisp        = -2147483608; // (0xC0000028)
        const int kMenuToolsBookView    = -2147483566; // (0xC0000052)
        const int kMenuToolsDispView    = -2147483558; // (0xC000005A)
        const int kMenuToolsEmbed       = -2147483582; // (0xC0000042)

        /// <summary>
        /// These are the Id values of existing controls inside a popup. They act as insert-location
        /// markers: finding one tells the scan which menu the popup is and where the add-in's items
        /// go.
        /// </summary>
        const int kMenuFileInsertId     = 57606;
        const int kMenuEditInsertId     = 57857;
        /// <summary>
        /// The Edit popup of the read-only views carries this marker instead of kMenuEditInsertId.
        /// The add-in's Edit items are then appended at the end of the popup, not placed before it.
        /// </summary>
        const int kMenuEditInsertReadOnlyId = 57642;
        const int kMenuToolsInsertId    = 32801;

        /// <summary>
        /// A single delegate is shared by every button. Dispose can unsubscribe with the same
        /// instance it subscribed with, so it must stay the same object for the life of this class.
        /// </summary>
        PBObjLib.ECommandBarButtonEvents_ClickEventHandler eventHandler = null;
        private bool disposed = false;

        // help button ids used to invoke help on a menu button
        // see Help\Help6.h
        private const int kiHelpToolsMenu = 1009;
        /// <summary>
        /// Some ids share a value, so those commands open the same help topic. A value of 0 passed
        /// to MakeButton or UpdateMenuItem means no help is attached.
        /// </summary>
        private const int kiHelpPreferences = 1041;
        private const int kiHelpFindAttribute = 1007;
        private const int kiHelpFindElement = 1066;
        private const int kiHelpFindTransfer = 1083;
        private const int kiHelpFindNext = 1007;
        private const int kiHelpUndoCheckOut = 1057;
        private const int kiHelpCheckIn = 1057;
        private const int kiHelpAssignDisplayToModel = 1061;
        private const int kiHelpImportModel = 1060;
        private const int kiHelpNewModel = 1059;
        private const int kiHelpRefreshDatabase = 1059;

        // Cached result of the AF SDK version check
        private static bool mCompatibilityVersionChecked = false;
        private static bool mCompatibilityVersion = false;

        /// <summary>
        /// This holds a COM reference. It is released before being replaced by a new search and
        /// again in Dispose. FindNext relies on it together with mLastSymbolFoundObject.
        /// </summary>
        PBObjLib.Symbol mLastSymbolFound = null;   // stores the last symbol found by a search
        OSIsoft.AF.AFObject mLastSymbolFoundObject = null;
        Connect mConnect = null;

        /// <summary>
        /// Collection which stores the DisplayEventHandlers. The collection is a key/value pair
        /// of Display/DisplayEventHandler.
        /// </summary>
        System.Collections.Specialized.HybridDictionary dispEventHandlers = null;
        System.Collections.ArrayList buttonEvents = null;

        // This is used to help cleanup Displays that are closed
        System.Collections.ArrayList mRemovedDisplays = null;

        /// <summary>
        /// Creates the menu handler; bCreateMenus adds the add-in's items to ProcessBook's menus.
        /// </summary>
        public AFModelerMenu(Connect connect, bool bCreateMenus) {
            // Paired with TrackMemoryRemoveInstance in Dispose.
            AFUtilities.TrackMemoryAddInstance(this.GetType().Name);
            mConnect = connect;
            dispEventHandlers = new System.Collections.Specialized.HybridDictionary();
            buttonEvents = new System.Collections.ArrayList();
            mRemovedDisplays = new System.Collections.ArrayList();
            // The delegate must exist before CreateAFMenu runs, because every button created there
            // subscribes it through EstablishEvent.
            eventHandler = new ECommandBarButtonEvents_ClickEventHandler(Click);
            if (bCreateMenus) {
                CreateAFMenu();
            }
        }

        /// <summary>
        /// Disposes every live handler and empties the collection. Any exception is swallowed, so a
        /// failing handler can stop the loop and leave the rest undisposed.
        /// </summary>
        private void DisposeDisplayHandlers() {
            try {
                DisplayEventHandler dispHandler = null;
                foreach (System.Collections.DictionaryEntry de in dispEventHandlers) {
                    dispHandler = (DisplayEventHandler)de.Value;
                    if (dispHandler != null) {
                        dispHandler.Dispose();
                    }
                }
                dispEventHandlers.Clear();
            } catch (System.Exception ex) {
                // Ignore, we're at the end of our life and just trying to clean up resources
                System.Diagnostics.Debug.WriteLine("Exception in AFModelerMenu.DisposeDisplayHandlers: " + ex.ToString());
            }
        }

        /// <summary>
        /// Runs only if Dispose was never called, because Dispose suppresses finalization.
        /// </summary>
        ~AFModelerMenu() {
            if (!disposed) {
                Dispose();
            }
        }

        /// <summary>
        /// The order matters. Clicks are unhooked first so no menu action runs during teardown. The
        /// disposed flag is set last, because ResetMenus and CleanupRemovedDisplayHandlers throw
        /// ObjectDisposedException once it is true. A second call returns immediately.
        /// </summary>
        public void Dispose() {
            if (disposed) {
                return;
            }
            AFUtilities.TrackMemoryRemoveInstance(this.GetType().Name);
            for (int ii = 0; ii < buttonEvents.Count; ii++) {
                ECommandBarButtonEvents_Event item = (ECommandBarButtonEvents_Event)buttonEvents[ii];
                item.Click -= eventHandler;
            }
            buttonEvents.Clear();
            ResetMenus();
            DisposeDisplayHandlers();
            CleanupRemovedDisplayHandlers();
            MyMarshalRelease.ComRelease(mLastSymbolFound);
            mLastSymbolFound = null;
            mLastSymbolFoundObject = null;
            mConnect = null;

            disposed = true;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Removes the specified display from the collection. The DisplayEventHandler
        /// for this display will be queued up for cleanup.
        /// </summary>
        /// <param Name="disp">The display, the key into the collection whose display
        /// will be removed.</param>
        public void RemoveDisplayFromCollection(PBObjLib.Display disp) {
            if (disposed) {
                throw new System.ObjectDisposedException(this.ToString());
            }
            if (!dispEventHandlers.Contains(disp)) {
                return;
            }
            // The handler is not disposed here. It may be running code inside a ProcessBook
            // callback, so it is queued for CleanupRemovedDisplayHandlers. A null entry is dropped
            // without queuing.
            DisplayEventHandler dispHandler = dispEventHandlers[disp] as DisplayEventHandler;
            if (dispHandler != null) {
                mRemovedDisplays.Add(dispHandler);
            }
            dispEventHandlers.Remove(disp);
            return;
        }

        /// <summary>
        /// This returns the set of DisplayEventHandlers as the values
        /// in the returned ArrayList. This is the value of the key/value
        /// pairs in the collection.
        /// </summary>
        public System.Collections.ArrayList GetDisplayHandlers() {
            // Returns a new list, so callers can change the collection while walking the result.
            if (disposed) {
                throw new System.ObjectDisposedException(this.ToString());
            }
            System.Collections.ArrayList returnList = new System.Collections.ArrayList();
            foreach (System.Collections.DictionaryEntry de in dispEventHandlers) {
                returnList.Add(de.Value);
            }
            return returnList;
        }

        /// <summary>
        /// Removes the display from the collection, queues up the display to 
        /// be cleaned up later (this may need to be done after the ending of
        /// a ProcessBookEvent, so this is deferred,) then resets the
        /// display event handlers by calling setup again. This method
        /// adds a new DisplayEventHandler for the specified display.
        /// </summary>
        /// <param Name="disp"></param>
        /// <returns></returns>
        internal DisplayEventHandler RepairDisplayEventHandler(PBObjLib.Display disp) {
            if (disposed) {
                throw new System.ObjectDisposedException(this.ToString());
            }
            // Returns null and changes nothing when the display has no handler. Otherwise the old
            // handler is replaced and the new one is returned with its events established.
            DisplayEventHandler oldHandler = FindDisplayEventHandler(disp);
            // if the handler is null, we never saw a EVENT INITIALIZED NORMAL happen here.
            // we may not have a dataset in this case, so just ignore this.
            if (oldHandler != null) {
                // The steps must stay in this order. Remove queues the old handler, cleanup
                // disposes it, and setup can then add a new one, because SetupDisplayEvents skips
                // displays that already have a handler.
                RemoveDisplayFromCollection(disp);
                // This disposes everything in the queue, including handlers queued earlier for
                // other displays.
                CleanupRemovedDisplayHandlers(); // need to give the handler to the cleanup queue.
                SetupDisplayEvents(disp);
                DisplayEventHandler dispHandler = FindDisplayEventHandler(disp);
                // This should never be null
                if (dispHandler != null) {
                    dispHandler.EstablishEvents();
                }
                return dispHandler;
            }

            return oldHandler;
        }

        /// <summary>
        /// Create a new DisplayEventHandler and add it to our collection
        /// of DisplayHandlers.  NOTE: that the handler must be added to
        /// our book (the connect object), before being added to our
        /// list of event handlers
        /// </summary>
        /// <param Name="disp">The display for which we're adding event handler for</param>
        public void SetupDisplayEvents(PBObjLib.Display disp) {
            if (disposed) {
                throw new System.ObjectDisposedException(this.ToString());
            }
            try {
                // Repeated calls for the same display keep the existing handler, which makes this
                // idempotent. Exceptions are swallowed and are only written to debug output when
                // Connect.m_bIgnoreAsserts is set.
                if (FindDisplayEventHandler(disp) == null) {
                    DisplayEventHandler displayEventHandler = new DisplayEventHandler(mConnect, disp);
                    dispEventHandlers.Add(disp, displayEventHandler);
                }
            } catch (System.Exception ex) {
                if (Connect.m_bIgnoreAsserts) {
                    System.Diagnostics.Debug.WriteLine("SetupDisplayEvents: Exception: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Given a Display this method will return the associated DisplayEventHandler or null if there isn't one
        /// </summary>
        public DisplayEventHandler FindDisplayEventHandler(PBObjLib.Display disp) {
            if (disposed) {
                throw new System.ObjectDisposedException(this.ToString());
            }
            // The Display object itself is the key, so lookups only match the same object
            // reference or one that compares equal to it.
            if (!dispEventHandlers.Contains(disp)) {
                return null;
            }
            DisplayEventHandler ret = null;
            try {
                ret = dispEventHandlers[disp] as DisplayEventHandler;
                return ret;
            } catch (System.Exception ex) {
                if (Connect.m_bIgnoreAsserts) {
                    System.Diagnostics.Debug.WriteLine(ex.Message);
                }
            }

            return null;
        }


        /// <summary>
        /// Attaches the OnClick method to the clicked PBCommandBarButton
        /// </summary>
        private void EstablishEvent(PBCommandBarButton cbc) {
            try {
                // Every subscribed button is kept in buttonEvents so Dispose can unsubscribe it. A
                // failure is reported in a message box and is not rethrown.
                ECommandBarButtonEvents_Event objEvent = cbc;
                objEvent.Click += eventHandler;
                buttonEvents.Add(objEvent);
            } catch (System.Exception ex) {
                System.Windows.Forms.MessageBox.Show("AFUtilities.EstablishEvent error=" + ex.ToString(), "AF Display Builder Add-in");
            }
        }

        /// <summary>
        /// Generates a string for the display name for the specified model
        /// This method uses AFModeler.HelperRoutines.HelperClass.GenerateDisplayName
        /// (since it will be called on a non-configuration-change basis)
        /// </summary>
        private string GenerateDisplayName(AFModel aModel) {
            // A null model gives an empty name instead of reaching HelperClass.
            if (aModel == null) {
                return string.Empty;
            }
            return HelperClass.GenerateDisplayName(aModel, mConnect);
        }

        /// <summary>
        /// This method searches the database for Asset elements, and searches the
        /// display for the elements. This dialog supports support multi-select.
        /// When a single element is selected from the set found, the display will zoom
        /// into the symbol, or otherwise select the symbol(s) and scroll them into view
        /// NOTE that the PBObjLib.Display search by Name, while we can be searching
        /// for duplicated object Names, this code relies on the fact that we have a unique
        /// Name, that being the Path.
        /// </summary>
        private void FindElement() {
            // Any previous search result is dropped first. A cancelled or failed search therefore
            // leaves Find Next with nothing to continue.
            MyMarshalRelease.ComRelease(mLastSymbolFound);
            mLastSymbolFound = null;
            mLastSymbolFoundObject = null;

            // The finally block restores the default cursor on every exit path, including the
            // early returns.
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            ElementSearchDialog elementSearchDialog = null;
            PBObjLib.Display disp = mConnect.ActiveDisplay;
            PBObjLib.SelectedSymbols pbSelectedSymbols = null;
            PBObjLib.Symbols pbSymbols = null;

            try {
                OSIsoft.AF.AFDatabase pisysDatabase = mConnect.Database;
                if (null == pisysDatabase) {
                    return;
                }

                elementSearchDialog = new ElementSearchDialog();
                elementSearchDialog.MultiSelect = true;
                elementSearchDialog.RootElement = null;
                // Cancelling the dialog leaves the display's current selection untouched.
                if (DialogResult.OK == elementSearchDialog.ShowDialog(pisysDatabase)) {
                    if (disp != null) {
                        if (elementSearchDialog.Elements != null) {
                            pbSelectedSymbols = disp.SelectedSymbols;
                            if (pbSelectedSymbols != null) {
                                // The selection is cleared first so that only the matches end up
                                // selected.
                                pbSelectedSymbols.RemoveAll();
                            }
                            // Only a single-item result is remembered for Find Next. The
                            // multi-item branch selects every match and leaves mLastSymbolFound
                            // null.
                            if (elementSearchDialog.Elements.Count == 1) {
                                AFObject objFound = elementSearchDialog.Elements[0];
                                bool bFirstMatch = false;
                                mLastSymbolFound = mConnect.FindAndSelectObject(objFound, null, out bFirstMatch);
                                if (mLastSymbolFound == null) {
                                    AFElement afEle = (objFound as AFElement);
                                    System.Windows.Forms.MessageBox.Show(mConnect.ResourceStr("MSG_UNABLE_TO_LOCATE_OBJECT_IN_THE_DISPLAY") + afEle.Name,
                                        "AF Display Builder Add-in");
                                    return;
                                }
                                mLastSymbolFoundObject = objFound;
                            } else if (elementSearchDialog.Elements.Count > 1) {
                                bool noSymbolsFound = true;
                                DisplayEventHandler displayHandler = mConnect.FindDisplayEventHandler(disp);
                                if (displayHandler != null) {
                                    // The Hashtable is used as a set for fast membership tests.
                                    // Add throws on a duplicate element, and that exception is
                                    // caught and shown by Click.
                                    Hashtable elementsFound = new System.Collections.Hashtable();
                                    for (int ii = 0; ii < elementSearchDialog.Elements.Count; ii++) {
                                        AFElement ele = elementSearchDialog.Elements[ii];
                                        if (ele != null) {
                                            elementsFound.Add(ele, null);
                                        }
                                    }
                                    pbSymbols = disp.Symbols;
                                    if (pbSymbols != null) {
                                        // ProcessBook collections are 1-based, so indexes run from
                                        // 1 to Count inclusive.
                                        for (int i = 1; i <= pbSymbols.Count; i++) {
                                            PBObjLib.Symbol symbol = pbSymbols.Item(i);
                                            if (symbol != null) {
                                                AFElement symbolEle = displayHandler.GetElement(symbol);
                                                if (symbolEle != null && elementsFound.Contains(symbolEle)) {
                                                    symbol.Selected = true;
                                                    noSymbolsFound = false;
                                                }
                                                // Each symbol is released once it has been
                                                // inspected. Its Selected flag has already been set
                                                // on the display by then.
                                                MyMarshalRelease.ComRelease(symbol);
                                            }
                                        }
                                    }
                                }
                                // This is also true when the display has no event handler, because
                                // no symbols were checked.
                                if (noSymbolsFound) {
                                    System.Windows.Forms.MessageBox.Show(mConnect.ResourceStr("MSG_UNABLE_TO_LOCATE_OBJECTS_IN_THE_DISPLAY"),
                                        "AF Display Builder Add-in");
                                    return;
                                }
                                // The selection was changed in code, so Connect is told
                                // explicitly.
                                mConnect.SelectionChanged(disp);
                            }
                        }
                    } else {
                        System.Windows.Forms.MessageBox.Show(mConnect.ResourceStr("NO_ACTIVE_DISPLAY"), "AF Display Builder Add-in");
                    }
                }
            } finally {
                MyMarshalRelease.ComRelease(pbSymbols);
                MyMarshalRelease.ComRelease(pbSelectedSymbols);
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                if (elementSearchDialog != null) {
                    elementSearchDialog.Dispose();
                    elementSearchDialog = null;
                }
            }
        }

        /// <summary>
        /// This method continues the last search on the display.  It will select
        /// the next element and scroll it into view.
        /// </summary>
        private void FindNext() {
            // Without an active display nothing is searched. Without a previous single-item search
            // the call does nothing.
            if (mConnect.ActiveDisplay == null) {
                System.Windows.Forms.MessageBox.Show(mConnect.ResourceStr("NO_ACTIVE_DISPLAY"), "AF Display Builder Add-in");
                return;
            }
            if (mLastSymbolFound != null && mLastSymbolFoundObject != null) {
                bool bFirstMatch = false;
                // The previous match is passed as the starting point, and the result replaces it
                // as the new starting point.
                mLastSymbolFound = mConnect.FindAndSelectObject(mLastSymbolFoundObject, mLastSymbolFound, out bFirstMatch);
            }
        }

        /// <summary>
        /// This method searches the database for attributes, and searches the
        /// display for symbols that use them. When a single attribute is selected,
        /// the matching symbol is selected; when several are selected, every
        /// symbol using one of them is selected.
        /// </summary>
        private void FindAttribute() {
            // Any previous search result is dropped first, as in FindElement.
            MyMarshalRelease.ComRelease(mLastSymbolFound);
            mLastSymbolFound = null;
            mLastSymbolFoundObject = null;

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            AttributeSearchDialog attributeSearchDialog = null;
            PBObjLib.Display disp = mConnect.ActiveDisplay;
            PBObjLib.SelectedSymbols pbSelectedSymbols = null;
            PBObjLib.Symbols pbSymbols = null;

            try {
                OSIsoft.AF.AFDatabase pisysDatabase = mConnect.Database;
                if (null == pisysDatabase) {
                    return;
                }

                attributeSearchDialog = new AttributeSearchDialog();
                attributeSearchDialog.MultiSelect = true;
                attributeSearchDialog.Database = pisysDatabase;
                if (DialogResult.OK == attributeSearchDialog.ShowDialog()) {
                    if (disp != null) {
                        if (attributeSearchDialog.Attributes != null) {
                            pbSelectedSymbols = disp.SelectedSymbols;
                            if (pbSelectedSymbols != null) {
                                pbSelectedSymbols.RemoveAll();
                            }
                            if (attributeSearchDialog.Attributes.Count == 1) {
                                AFObject objFound = attributeSearchDialog.Attributes[0];
                                bool bFirstMatch = false;
                                mLastSymbolFound = mConnect.FindAndSelectObject(objFound, null, out bFirstMatch);
                                if (mLastSymbolFound == null) {
                                    AFAttribute afAttr = (objFound as AFAttribute);
                                    AFBaseElement element = afAttr.Element;
                                    System.Windows.Forms.MessageBox.Show(mConnect.ResourceStr("MSG_UNABLE_TO_LOCATE_OBJECT_IN_THE_DISPLAY") + element.Name + "->" + afAttr.Name,
                                        "AF Display Builder Add-in");
                                    return;
                                }
                                mLastSymbolFoundObject = objFound;
                            } else if (attributeSearchDialog.Attributes.Count > 1) {
                                bool noSymbolsFound = true;
                                DisplayEventHandler displayHandler = mConnect.FindDisplayEventHandler(disp);
                                if (displayHandler != null) {
                                    // This is a set of the chosen attributes. A duplicate
                                    // attribute makes Add throw, as in FindElement.
                                    Hashtable attributesFound = new System.Collections.Hashtable();
                                    for (int ii = 0; ii < attributeSearchDialog.Attributes.Count; ii++) {
                                        AFAttribute attr = attributeSearchDialog.Attributes[ii];
                                        if (attr != null) {
                                            attributesFound.Add(attr, null);
                                        }
                                    }
                                    pbSymbols = disp.Symbols;
                                    if (pbSymbols != null) {
                                        for (int i = 1; i <= pbSymbols.Count; i++) {
                                            PBObjLib.Symbol symbol = pbSymbols.Item(i);
                                            if (symbol != null) {
                                                System.Collections.ArrayList attrList = new System.Collections.ArrayList();
                                                // A symbol can use several attributes. The loop
                                                // stops at the first attribute in the set, since one
                                                // match is enough to select the symbol.
                                                mConnect.Dataset.GetAttributes(symbol, ref attrList);
                                                if (attrList != null) {
                                                    for (int j = 0; j < attrList.Count; j++) {
                                                        AFAttribute symbolAttr = attrList[j] as AFAttribute;
                                                        if (symbolAttr != null && attributesFound.Contains(symbolAttr)) {
                                                            symbol.Selected = true;
                                                            noSymbolsFound = false;
                                                            break;
                                                        }
                                                    }
                                                }
                                                MyMarshalRelease.ComRelease(symbol);
                                            }
                                        }
                                    }
                                }
                                if (noSymbolsFound) {
                                    System.Windows.Forms.MessageBox.Show(mConnect.ResourceStr("MSG_UNABLE_TO_LOCATE_OBJECTS_IN_THE_DISPLAY"),
                                        "AF Display Builder Add-in");
                                    return;
                                }
                                // The selection was changed in code, so Connect is told
                                // explicitly.
                                mConnect.SelectionChanged(disp);
                            }
                        }
                    } else {
                        System.Windows.Forms.MessageBox.Show(mConnect.ResourceStr("NO_ACTIVE_DISPLAY"), "AF Display Builder Add-in");
                    }
                }
            } finally {
                MyMarshalRelease.ComRelease(pbSymbols);
                MyMarshalRelease.ComRelease(pbSelectedSymbols);
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                if (attributeSearchDialog != null) {
                    attributeSearchDialog.Dispose();
                    attributeSearchDialog = null;
                }
            }
        }

        /// <summary>
        /// This method will cleanup the display event handlers that represent
        /// ProcessBook displays that the user has closed. At the time of the close
        /// these handlers cannot be GC'ed, cause they may be in the middle of executing
        /// code from inside a Process Book callback (like selection change, Display
        /// close, etc..., so they are queued up, and we cleanup here.
        /// </summary>
        internal void CleanupRemovedDisplayHandlers() {
            if (disposed) {
                throw new System.ObjectDisposedException(this.ToString());
            }
            // Each Dispose runs in its own try block, so one failing handler does not stop the
            // rest. The queue is cleared whether or not the disposals succeed.
            for (int ii = 0; ii < mRemovedDisplays.Count; ii++) {
                DisplayEventHandler displayHandler = mRemovedDisplays[ii] as DisplayEventHandler;
                try {
                    if (displayHandler != null) {
                        displayHandler.Dispose();
                    }
                } catch (System.Exception ex) {
                    if (Connect.m_bIgnoreAsserts) {
                        System.Diagnostics.Debug.WriteLine(ex.Message);
                    }
                }
            }
            if (mRemovedDisplays.Count > 0) {
                // A memory dump is written only when at least one handler was cleaned up.
                AFUtilities.TrackMemoryDump("CleanupRemovedDisplayHandlers");
            }
            mRemovedDisplays.Clear();
        }

        /// <summary>
        /// Called when a menu button is clicked in our Add-In AFDiagram menu's.
        /// We handle this event to perform the menu item's function.
        /// </summary>
        private void Click(PBCommandBarButton commandBarButton, ref bool cancelDefault) {
            try {
                // This is where queued handlers are disposed: a menu click runs outside the
                // ProcessBook callback that queued them.
                CleanupRemovedDisplayHandlers();

                // ProcessBook's default handling is cancelled for every button routed here, even
                // one whose caption matches no branch below.
                cancelDefault = true;

                // AFDiagram "AF" menu buttons.
                // Refresh the database after the user confirms.
                if (commandBarButton.Caption == mConnect.ResourceStr("REFRESH_DATABASE_AF_MENU_ITEM")) {
                    try {
                        DialogResult result = System.Windows.Forms.MessageBox.Show(mConnect.ResourceStr("MSG_REFRESH_DATBASE_WARNING"),
                            mConnect.ResourceStr("REFRESH_DATBASE_CAPTION"), System.Windows.Forms.MessageBoxButtons.YesNo,
                            System.Windows.Forms.MessageBoxIcon.Question);
                        if (result == System.Windows.Forms.DialogResult.Yes) {
                            mConnect.RefreshDatabase();
                        }
                    } catch (System.Exception ex) {
                        System.Windows.Forms.MessageBox.Show("Error refreshing the AF Database. Error: " + ex.Message, "AF Display Builder Add-in");
                    }
                }

                // AFDiagram "Tools" menu buttons.
                // Pop up the preferences dialog
                else if (commandBarButton.Caption == mConnect.ResourceStr("PREFERENCES_MENU_ITEM")) {
                    this.Preferences();
                }

                // AFDiagram "Find Elements" menu buttons.
                // Use the ElementSearchDialog to pick the elements
                // Set mLastSymbolFound to that symbol
                else if (commandBarButton.Caption == mConnect.ResourceStr("FIND_ELEMENT_MENU_ITEM")) {
                    FindElement();
                }

                // AFDiagram "Find Attribute" menu buttons.
                // Just like find elements, but for attributes
                // Set mLastSymbolFound to that symbol
                // Set mLastSymbolFoundObject to the matching attribute
                else if (commandBarButton.Caption == mConnect.ResourceStr("FIND_ATTRIBUTE_MENU_ITEM")) {
                    FindAttribute();
                }

                // AFDiagram "Find Next" menu buttons.
                // This grabs the last found symbol and attribute and then
                // call Connect.FindAndSelectObject again
                else if (commandBarButton.Caption == mConnect.ResourceStr("EDIT_FIND_NEXT_MENU_ITEM")) {
                    FindNext();
                }
            } catch (System.Exception ex) {
                // The caption is read again here. If commandBarButton is null, this line throws
                // from inside the catch block.
                System.Windows.Forms.MessageBox.Show("Menu action (" + commandBarButton.Caption + "(has caused the following error:(" + ex.Message + ")))", "AF Display Builder Add-in");
            }
        }

        /// <summary>
        /// The Preferences item has been selected from the Tools menu.
        /// Shows the preferences dialog.
        /// </summary>
        private void Preferences() {
            Preferences pd = new Preferences(mConnect);

            pd.ShowDialog();
            pd.Dispose();
        }

        /// <summary>
        /// Remove the AFDiagram "AF" menu from the Process Book "File" menu.
        /// </summary>
        private void ResetFileMenu(PBCommandBarControls cmdBarControls) {
            // AFDiagram "File" menu buttons.
            MyMarshalRelease.DeleteCommandBarControl(cmdBarControls, mConnect.ResourceStr("REFRESH_DATABASE_AF_MENU_ITEM"));                                    // refresh database
        }

        /// <summary>
        /// Remove the AFDiagram "Tools" menu from the Process Book "Tools" menu.
        /// </summary>
        private void ResetToolsMenu(PBCommandBarControls cmdBarControls) {
            // AFDiagram "Tools" menu buttons.
            MyMarshalRelease.DeleteCommandBarControl(cmdBarControls, mConnect.ResourceStr("PREFERENCES_MENU_ITEM"));                                                // Preferences
        }

        /// <summary>
        /// Remove the AFDiagram "AF" menu from the Process Book "Edit" menu.
        /// </summary>
        private void ResetEditMenu(PBCommandBarControls cmdBarControls) {
            // AFDiagram "Edit" menu buttons.
            MyMarshalRelease.DeleteCommandBarControl(cmdBarControls, mConnect.ResourceStr("FIND_ELEMENT_MENU_ITEM"));          // find element
            MyMarshalRelease.DeleteCommandBarControl(cmdBarControls, mConnect.ResourceStr("FIND_ATTRIBUTE_MENU_ITEM"));         // find attribute
            MyMarshalRelease.DeleteCommandBarControl(cmdBarControls, mConnect.ResourceStr("EDIT_FIND_NEXT_MENU_ITEM"));        // edit find next
        }

        /// <summary>
        /// Removes the add-in's menu items from the built-in ProcessBook menus.
        /// </summary>
        public void ResetMenus() {
            if (disposed) {
                throw new System.ObjectDisposedException(this.ToString());
            }
            PBObjLib.PBCommandBars pbCmdBars = mConnect.CommandBars;
            if (pbCmdBars == null) {
                return;
            }

            // Scan through all the menus and menu items, call ResetPopupMenu for each popup menu found.
            for (int ii = kMenuBarFirst; ii <= pbCmdBars.Count && ii <= kMenuBarLast; ii++) {
                PBCommandBar cmdBar = pbCmdBars.Item(ii);
                if (cmdBar != null) {
                    if ((cmdBar.Type == pbBarType.pbBarTypeMenuBar) && cmdBar.BuiltIn) {
                        PBCommandBarControls cmdBarControls = cmdBar.Controls;
                        for (int jj = 1; jj <= cmdBarControls.Count; jj++) {
                            PBCommandBarPopup menuPopup = (cmdBarControls.Item(jj) as PBCommandBarPopup);
                            if (menuPopup != null) {
                                ResetPopupMenu(menuPopup);
                            }
                        }
                        MyMarshalRelease.ComRelease(cmdBarControls);
                    }
                    MyMarshalRelease.ComRelease(cmdBar);
                }
            }
            MyMarshalRelease.ComRelease(pbCmdBars);
        }

        /// <summary>
        /// Remove the AFModelerMenu "AF" main menu and sub menu items from the specified popup menu.
        /// </summary>
        private void ResetPopupMenu(PBCommandBarPopup menuPopup) {
            // This Id list must stay identical to the one in UpdatePopupMenu. Otherwise items
            // added to a popup are not removed from it.
            if (menuPopup == null ||
                !menuPopup.BuiltIn ||
                ((menuPopup.Id != kMenuFileDisp) && (menuPopup.Id != kMenuFileDispView) && (menuPopup.Id != kMenuFileEmbed) && (menuPopup.Id != kMenuFileNone) && (menuPopup.Id != kMenuFileBook) && (menuPopup.Id != kMenuFileBookView) &&
                 (menuPopup.Id != kMenuEditDisp) && (menuPopup.Id != kMenuEditDispView) && (menuPopup.Id != kMenuEditEmbed) &&
                 (menuPopup.Id != kMenuToolsDisp) && (menuPopup.Id != kMenuToolsDispView) && (menuPopup.Id != kMenuToolsEmbed) && (menuPopup.Id != kMenuToolsNone) && (menuPopup.Id != kMenuToolsBook) && (menuPopup.Id != kMenuToolsBookView))) {
                return;
            }

            // Scan through all the items in the popup, when found, call the reset method for the appropriate menu type
            PBCommandBarControls menuControls = menuPopup.Controls;
            // Only the first marker found is acted on, and the method returns at once. One popup
            // is treated as exactly one menu type.
            for (int i = 1; i <= menuControls.Count; i++) {
                PBCommandBarControl menuControl = menuControls.Item(i);
                if (menuControl != null) {
                    if (menuControl.Id == kMenuFileInsertId) {
                        ResetFileMenu(menuControls);
                        return;
                    } else if (menuControl.Id == kMenuEditInsertReadOnlyId) {
                        ResetEditMenu(menuControls);
                        return;
                    } else if (menuControl.Id == kMenuToolsInsertId) {
                        ResetToolsMenu(menuControls);
                        return;
                    }
                }
                MyMarshalRelease.ComRelease(menuControl);
            }
            MyMarshalRelease.ComRelease(menuControls);
        }

        /// <summary>
        /// If a control with this caption already exists, it is reused and updated instead of
        /// adding a duplicate. Each call subscribes the click handler again through EstablishEvent.
        /// </summary>
        private IDualCommandBarButton MakeButton(PBCommandBarControls controls, string btnCaption, string beforeBtn, string btnToolTip, int helpId) {
            PBCommandBarControl control = null;
            PBCommandBarButton button = null;

            control = controls.Item(btnCaption);
            if (control == null) {
                if (beforeBtn != null) {
                    control = controls.Item(beforeBtn);
                    // The new button is inserted at the index of the control captioned beforeBtn,
                    // which places it just ahead of that control.
                    button = (PBCommandBarButton)controls.Add(pbControlType.pbControlTypeButton, 1, string.Empty, control.Index, true);
                } else {
                    button = (PBCommandBarButton)controls.Add(pbControlType.pbControlTypeButton, 1, string.Empty, null, true);
                }
            } else {
                button = (PBCommandBarButton)control;
            }
            button.Caption = btnCaption;
            button.Enabled = true;
            button.DescriptionText = btnToolTip;
            button.ToolTipText = btnToolTip;
            if (helpId != 0) {
                button.HelpFile = Connect.HelpFile;
                button.HelpContextId = helpId;
            }
            EstablishEvent(button);

            return button;
        }

        // Create/update the AFModelerMenu "Tools" menu using the ProcessBook "Tools" menu insert location marker
        private void UpdateToolsMenu(PBCommandBarControls cmdBarControls, PBCommandBarControl cbcInsert) {
            PBCommandBarControl cbcBefore = cbcInsert;

            // AFManaged "Tools" menu buttons.

            try {
                // PREFERENCES
                MakeButton(cmdBarControls, mConnect.ResourceStr("PREFERENCES_MENU_ITEM"), null, mConnect.ResourceStr("PREFERENCES_TOOLTIP"), kiHelpPreferences);
            } catch { }
        }

        /// <summary>
        /// Returns the button, or the passed-in before control when no button was produced. Each
        /// call then inserts ahead of the previous one, so the items end up in the reverse of the
        /// order of the calls.
        /// </summary>
        private PBCommandBarControl UpdateMenuItem(PBCommandBarControls controls, string resource,
            PBCommandBarControl before, bool bEnabled, string descriptionText, string tooltipText, int helpId) {
            string caption = mConnect.ResourceStr(resource);
            PBCommandBarButton button = null;
            PBCommandBarControl control = controls.Item(caption);
            if (control == null) {
                if (before != null) {
                    button = (PBCommandBarButton)controls.Add(pbControlType.pbControlTypeButton, 
                        1, string.Empty, before.Index, true);
                } else {
                    button = (PBCommandBarButton)controls.Add(pbControlType.pbControlTypeButton, 
                        1, string.Empty, null, true);
                }
            } else {
                button = (PBCommandBarButton)control;
            }
            // An existing button is updated only where descriptionText or tooltipText is non-null.
            // A null argument keeps the current text.
            if (button != null) {
                button.Caption = caption;
                button.Enabled = bEnabled;
                EstablishEvent(button);
                before = (PBCommandBarControl)button;
                if (descriptionText != null) {
                    button.DescriptionText = descriptionText;
                }
                if (tooltipText != null) {
                    button.ToolTipText = tooltipText;
                }
                if (helpId != 0) {
                    button.HelpFile = Connect.HelpFile;
                    button.HelpContextId = helpId;
                }
            }
            return before;
        }

        // Create/update the AFModelerMenu "AF" menu using the ProcessBook "Edit" menu insert location marker
        private void UpdateEditMenu(PBCommandBarControls cmdBarControls, PBCommandBarControl cbcInsert) {
            // Items are added in reverse order. For example, Find Next goes before the marker,
            // Find Attribute before Find Next, and Find Element before Find Attribute. The menu
            // then reads Find Element, Find Attribute, Find Next, marker.
            PBCommandBarControl cbcBefore = cbcInsert;
            try {
                // FIND NEXT
                cbcBefore = UpdateMenuItem(cmdBarControls, "EDIT_FIND_NEXT_MENU_ITEM", cbcBefore, true, null, null, kiHelpFindNext);

                // FIND ATTRIBUTES
                cbcBefore = UpdateMenuItem(cmdBarControls, "FIND_ATTRIBUTE_MENU_ITEM", cbcBefore, true, null, null, kiHelpFindAttribute);

                // FIND ELEMENTS
                cbcBefore = UpdateMenuItem(cmdBarControls, "FIND_ELEMENT_MENU_ITEM", cbcBefore, true, null, null, kiHelpFindElement);
                // Find Element is the topmost of the three, so the separator appears above the
                // whole group. A failure part way through is ignored and leaves whatever was
                // already added.
                cbcBefore.BeginGroup = true;
            } catch (System.Exception) {
            }
        }

        /// <summary>
        /// The major version is the text before the first dot. For example, "3.1" gives "3", and 3
        /// is at least 2, so the result is true. A version with no dot gives false. A non-numeric
        /// major part throws, and the failure is treated as false.
        /// </summary>
        internal static bool CompatibilityVersion {
            get {
                if (mCompatibilityVersionChecked) {
                    return mCompatibilityVersion;
                }
                try {
                    // The flag is set before the work that can throw, so a failed check is not
                    // repeated.
                    mCompatibilityVersionChecked = true;
                    PISystems systems = new PISystems();
                    if (systems != null) {
                        string sdkVersion = systems.Version;
                        if (!string.IsNullOrEmpty(sdkVersion)) {
                            int dotIndex = sdkVersion.IndexOf('.');
                            if (dotIndex >= 0) {
                                string sFirstVersion = sdkVersion.Substring(0, dotIndex);
                                int majorVersion = int.Parse(sFirstVersion);
                                if (majorVersion >= 2) {
                                    mCompatibilityVersion = true;
                                }
                            }
                        }
                    }
                } catch (System.Exception ex) {
                    // Ignore failure, the version is treated as not compatible
                    System.Diagnostics.Debug.WriteLine("Exception in AFModelerMenu.CompatibilityVersion: " + ex.ToString());
                }
                return mCompatibilityVersion;
            }
        }

        /// <summary>
        /// This is not cached: each call creates a new PISystems.
        /// </summary>
        internal static string AFSDKVersion() {
            PISystems systems = new PISystems();
            if (systems != null) {
                return systems.Version;
            }
            return string.Empty;
        }

        // Create/update the AFModelerMenu "AF" menu using the ProcessBook "File" menu insert location marker
        private void UpdateFileMenu(PBCommandBarControls cmdBarControls, PBCommandBarControl cbcInsert, bool readOnly) {
            PBCommandBarControl cbcBefore = cbcInsert;

            // AFManaged "File" menu buttons.

            // FILE - REFRESH DATABASE (requires AFSDK 2.x)
            string toolTip = string.Empty;
            PISystems systems = new PISystems();
            // The refresh item is added only when the SDK passes CompatibilityVersion. Otherwise
            // the File menu gets no add-in items.
            if (CompatibilityVersion) {
                toolTip = mConnect.ResourceStr("REFRESH_DATABASE_TOOLTIP");
                cbcBefore = UpdateMenuItem(cmdBarControls, "REFRESH_DATABASE_AF_MENU_ITEM", cbcBefore, 
                    true, 
                    toolTip, toolTip, 
                    kiHelpRefreshDatabase);
            }
            // If the refresh item was not added, cbcBefore is still the insert marker. The group
            // separator is then set on the marker itself.
            if (cbcBefore != null) {
                cbcBefore.BeginGroup = true;
            }

        }

        /// <summary>
        /// Scan through all of the menus, looking for the AF Diagram effected menus
        /// </summary>
        private void CreateAFMenu() {
            // Mirrors ResetMenus, using the same bounds and filters, with Update instead of Reset.
            PBObjLib.PBCommandBars pbCmdBars = mConnect.CommandBars;
            if (pbCmdBars == null) {
                return;
            }

            // Scan through all the menus and menu items, call UpdatePopupMenu for each popup menu found.
            for (int ii = kMenuBarFirst; ii <= pbCmdBars.Count && ii <= kMenuBarLast; ii++) {
                PBCommandBar cmdBar = pbCmdBars.Item(ii);
                if (cmdBar != null) {
                    if ((cmdBar.Type == pbBarType.pbBarTypeMenuBar) && cmdBar.BuiltIn) {
                        PBCommandBarControls cmdBarControls = cmdBar.Controls;
                        for (int jj = 1; jj <= cmdBarControls.Count; jj++) {
                            PBCommandBarPopup menuPopup = (cmdBarControls.Item(jj) as PBCommandBarPopup);
                            if (menuPopup != null) {
                                UpdatePopupMenu(menuPopup);
                            }
                        }
                        MyMarshalRelease.ComRelease(cmdBarControls);
                    }
                    MyMarshalRelease.ComRelease(cmdBar);
                }
            }
            MyMarshalRelease.ComRelease(pbCmdBars);
        }

        /// <summary>
        /// Create/update the AF Diagram menu for the specified popup menu.
        /// </summary>
        /// <param name="menuPopup"> Pop-up menu identifier.</param>
        private void UpdatePopupMenu(PBCommandBarPopup menuPopup) {
            if (menuPopup == null ||
                !menuPopup.BuiltIn ||
                ((menuPopup.Id != kMenuFileDisp) && (menuPopup.Id != kMenuFileDispView) && (menuPopup.Id != kMenuFileEmbed) && (menuPopup.Id != kMenuFileNone) && (menuPopup.Id != kMenuFileBook) && (menuPopup.Id != kMenuFileBookView) &&
                 (menuPopup.Id != kMenuEditDisp) && (menuPopup.Id != kMenuEditDispView) && (menuPopup.Id != kMenuEditEmbed) &&
                 (menuPopup.Id != kMenuToolsDisp) && (menuPopup.Id != kMenuToolsDispView) && (menuPopup.Id != kMenuToolsEmbed) && (menuPopup.Id != kMenuToolsNone) && (menuPopup.Id != kMenuToolsBook) && (menuPopup.Id != kMenuToolsBookView))) {
                return;
            }

            // The read-only views are those in which File or Edit carries a view Id. Their Edit
            // popup uses the read-only marker.
            bool bReadOnly = ((menuPopup.Id == kMenuFileDispView) || (menuPopup.Id == kMenuFileBookView) || (menuPopup.Id == kMenuEditDispView));

            // Scan through all the items in the popup, when found, call UpdateMenu for the appropriate menu type
            PBCommandBarControls menuControls = menuPopup.Controls;
            for (int i = 1; i <= menuControls.Count; i++) {
                PBCommandBarControl menuControl = menuControls.Item(i);
                if (menuControl != null) {
                    if (menuControl.Id == kMenuFileInsertId) {
                        UpdateFileMenu(menuControls, menuControl, bReadOnly);
                        return;
                    } else if ((bReadOnly == false) && (menuControl.Id == kMenuEditInsertId)) {
                        UpdateEditMenu(menuControls, menuControl);
                        return;
                    } else if ((bReadOnly == true) && (menuControl.Id == kMenuEditInsertReadOnlyId)) {
                        UpdateEditMenu(menuControls, null);
                        return;
                    } else if (menuControl.Id == kMenuToolsInsertId) {
                        UpdateToolsMenu(menuControls, menuControl);
                        return;
                    }
                }
                // Controls that are not markers are released. The loop returns before reaching
                // this line for a marker control.
                MyMarshalRelease.ComRelease(menuControl);
            }
            MyMarshalRelease.ComRelease(menuControls);
        }

        /// <summary>
        /// The symbol that was found when the last search was performed.
        /// </summary>
        public PBObjLib.Symbol LastSymbolFound {
            get {
                return mLastSymbolFound;
            }
            set {
                mLastSymbolFound = value;
            }
        }

        /// <summary>
        /// The previous object that we searched on to locate mLastSymbolFound
        /// </summary>
        public OSIsoft.AF.AFObject LastSymbolFoundObject {
            get {
                return mLastSymbolFoundObject;
            }
            set {
                mLastSymbolFoundObject = value;
            }
        }
    }
}
