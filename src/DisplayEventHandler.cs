using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Drawing;

using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Modeling;
using OSIsoft.AF.UI;
using OSIsoft.AF.UnitsOfMeasure;
using OSIsoft.AFModeler.HelperRoutines;
using OSIsoft.PB.AF2;
using PBObjLib;
using PBSymLib;
using pbSYMBOLTYPE = PBObjLib.pbSYMBOLTYPE;
using IDualAttachment = PBObjLib.IDualAttachment;
using SvgConverter;

namespace OSIsoft.AFModeler
{
    /// <summary>
    /// The class that handles the event handling for ProcessBook.
    /// </summary>
    internal class DisplayEventHandler : IDisposable
    {
        /// <summary>
        /// An enumeration for the type of connection that is being made in AF.
        /// </summary>
        protected enum ConnectionExtensionType
        {
            /// <summary>
            /// The source and destination elements are unknown.
            /// </summary>
            Unknown,
            /// <summary>
            /// The source element is to the left of the destination element.
            /// </summary>
            Left,
            /// <summary>
            /// The source element is to the right of the destination element.
            /// </summary>
            Right,
            /// <summary>
            /// The source element is above the destination element.
            /// </summary>
            Up,
            /// <summary>
            /// The source element is below the destination element.
            /// </summary>
            Down,
            /// <summary>
            /// The source and destination element are in the same x and y positions.
            /// </summary>
            Center
        }

        /// <summary>
        /// Last element passed to UpdatePropertyView(AFBaseElement) while a property view existed;
        /// the parameterless UpdatePropertyView sends its attributes again, which OnOleDrop relies
        /// on after a drop.
        /// </summary>
        private OSIsoft.AF.Asset.AFBaseElement propertyViewElement = null;
        /// <summary>
        /// Set at the end of Dispose; most internal members, and the PBDisplay property, check it
        /// and throw ObjectDisposedException once it is true.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// The delegates are kept in fields so UnregisterEvents can detach the same instances
        /// EstablishEvents attached, and can tell from a null field which ones were never attached.
        /// </summary>
        private EDisplay_ToolTipTextEventHandler ToolTipTextEvent = null;
        private EDisplay_TerminateEventHandler terminateEvent = null;
        private EDisplay_OpenEventHandler openEvent = null;
        private EDisplay_SelectionChangeEventHandler selectionChangeEvent = null;
        private EDisplay_OnOleDropEventHandler onOleDropEvent = null;
        private EDisplay_BeforeSymbolAddedEventHandler beforeSymbolAddedEvent;
        private EDisplay_AfterSymbolAddedEventHandler afterSymbolAddedEvent = null;
        private EDisplay_BeforeRightClickEventHandler beforeRightClickEvent = null;
        private EDisplay_BeforeDoubleClickEventHandler beforeDoubleClickEvent = null;
        private EDisplay_BeforeSymbolDeleteEventHandler beforeSymbolDeleteEvent = null;
        private EDisplay_ActivateEventHandler activateEvent = null;
        private EDisplay_DeactivateEventHandler deactivateEvent = null;

        private const int kiExtensionSize = 10;
        private const int kiExtensionTolerance = 5;
        private const int kiMinimumRect = 10;
        private const int kiSubElementOffset = 1;
        /// <summary>
        /// Written to BackgroundColor by UpdateLabel (when asked) and by the attribute overload of
        /// CreateLabel for every label they create.
        /// </summary>
        private const int kiTransparentBackgroundColor = -1;
        private const string kpszPIPersistClipboardName = "AFControlsIPIPersistFormat";
        private const double kfRatioMinimum = 0d;
        private const double kfRatioMaximum = 1d;
        private const double kfRatioCenter = 0.5;
        private const double kfDeadband = 0.1f;

        /// <summary>
        /// Anchor used by UpdateSymbolPosition for centering: when set, a symbol is centered on
        /// this symbol; when null, on the rectangle passed in. LayoutLabels and the SymbolInfo
        /// overload of UpdateSymbolPosition set it only for a moment and restore the previous value
        /// in finally blocks.
        /// </summary>
        private Symbol mCenterSymbol;
        /// <summary>
        /// Element symbol picked in BeforeSymbolAdded when a composite with no element of its own
        /// is about to be added; it holds a COM reference across the two events until
        /// AfterSymbolAdded moves it into the new symbol and releases it.
        /// </summary>
        private Symbol mMoveSymbol;
        /// <summary>
        /// Raw window coordinates of the last right-click, recorded by BeforeRightClick and
        /// converted to display coordinates by RightClickXPosition and RightClickYPosition.
        /// </summary>
        private int mRightClickXPos;
        private int mRightClickYPos;
        /// <summary>
        /// While true, AfterSymbolAttached and BeforeSymbolDetached return at once; set around the
        /// attachments this class makes itself so attached labels and value symbols are not
        /// repaired a second time.
        /// </summary>
        private bool mbIgnoreAttachmentEvents;
        /// <summary>
        /// Backing value for IgnoreElementEvents, whose setter also copies the value to every
        /// ElementEventHandler currently in mElementEventHandlers.
        /// </summary>
        private bool mbIgnoreElementEvents;
        private bool mShowDebug;
        /// <summary>
        /// When true, a double-click makes BeforeDoubleClick write out every symbol on the display
        /// through AFUtilities.WriteLineSymbol.
        /// </summary>
        private bool mShowDebugSymbolList;
        private bool mShowEventDebug;
        private bool mShowEventEnteredDebug;
        private bool mShowToolTipEvents;
        /// <summary>
        /// Guards EstablishEvents and UnregisterEvents so the display's events are attached at most
        /// once and detached only while attached.
        /// </summary>
        private bool mbEventsEstablished;
        /// <summary>
        /// Makes Cleanup run only once, since both Dispose and DisplayTerminate call it.
        /// </summary>
        private bool mbCleanupAlreadyCalled;
        /// <summary>
        /// Element or attribute chosen by ParseString during a drop; OnIdleCall later hands it to
        /// the property view and clears it, so the property view is updated once after the whole
        /// drop rather than for each symbol.
        /// </summary>
        private AFObject mIdlePropertyObject;
        private Display mDisplay;
        private Connect mConnect;
        /// <summary>
        /// Maps each AFElement to the single ElementEventHandler that tracks that element's symbols
        /// on this display; a second symbol for the same element is added to the existing handler
        /// instead of creating a new one.
        /// </summary>
        private HybridDictionary mElementEventHandlers = new HybridDictionary();
        /// <summary>
        /// Caches elements under their UniqueID, filled by SetupElementEvents and the GetElement
        /// overloads and emptied entry by entry in RemoveElementFromCollection.
        /// </summary>
        private HybridDictionary mElementMap = new HybridDictionary();
        /// <summary>
        /// Names, not COM references, of the symbols selected when SaveSelectedList ran, so nothing
        /// has to be released; RestoreSelectedList re-selects them by name.
        /// </summary>
        private ArrayList mSelectedList = new ArrayList();
        /// <summary>
        /// Label symbols added by AfterSymbolAdded, kept unreleased until OnIdleCall runs
        /// PostProcessSymbolAdded, which repairs each one, releases it and clears the list.
        /// </summary>
        private ArrayList mPostProcessSymbolAddedList = new ArrayList();

        // Constructor.
        public DisplayEventHandler(Connect connect, Display disp)
        {
            // Only records the display and Connect and registers the instance with
            // TrackMemoryAddInstance, paired with TrackMemoryRemoveInstance in Dispose; events are
            // not attached here, so EstablishEvents has to be called afterwards. Any exception is
            // swallowed.
            try
            {
                AFUtilities.TrackMemoryAddInstance(GetType().Name);
                mDisplay = disp;
                mConnect = connect;
            }
            catch (Exception exception)
            {
            }
        }

        /// <summary>
        /// Detaches every handler whose field is set and clears the fields. It returns at once
        /// unless events are established, so the repeated calls from Cleanup and DisplayTerminate
        /// are harmless.
        /// </summary>
        private void UnregisterEvents()
        {
            // remove event "handlers"
            if (!mbEventsEstablished)
            {
                return;
            }
            try
            {
                // The flag is cleared before any handler is detached, so if a removal throws
                // partway, later calls still return early instead of trying again.
                mbEventsEstablished = false;
                if (ToolTipTextEvent != null)
                {
                    PBDisplay.ToolTipText -= ToolTipTextEvent;
                }
                if (terminateEvent != null)
                {
                    PBDisplay.Terminate -= terminateEvent;
                }
                if (openEvent != null)
                {
                    PBDisplay.Open -= openEvent;
                }
                if (selectionChangeEvent != null)
                {
                    PBDisplay.SelectionChange -= selectionChangeEvent;
                }
                if (onOleDropEvent != null)
                {
                    PBDisplay.OnOleDrop -= onOleDropEvent;
                }
                if (beforeSymbolAddedEvent != null)
                {
                    PBDisplay.BeforeSymbolAdded -= beforeSymbolAddedEvent;
                }
                if (afterSymbolAddedEvent != null)
                {
                    PBDisplay.AfterSymbolAdded -= afterSymbolAddedEvent;
                }
                if (beforeRightClickEvent != null)
                {
                    PBDisplay.BeforeRightClick -= beforeRightClickEvent;
                }
                if (beforeDoubleClickEvent != null)
                {
                    PBDisplay.BeforeDoubleClick -= beforeDoubleClickEvent;
                }
                if (beforeSymbolDeleteEvent != null)
                {
                    PBDisplay.BeforeSymbolDelete -= beforeSymbolDeleteEvent;
                }
                // other events
                EDisplay_Event eventHandler = PBDisplay;
                // Activate and Deactivate are attached through an EDisplay_Event reference to the
                // display, so they are detached the same way; the null check skips this when the
                // display reference is null.
                if (eventHandler != null)
                {
                    if (activateEvent != null)
                    {
                        eventHandler.Activate -= activateEvent;
                    }
                    if (deactivateEvent != null)
                    {
                        eventHandler.Deactivate -= deactivateEvent;
                    }
                }
                // Clearing every field lets a later EstablishEvents build fresh delegates, and
                // makes a second UnregisterEvents find nothing to remove.
                ToolTipTextEvent = null;
                terminateEvent = null;
                openEvent = null;
                selectionChangeEvent = null;
                onOleDropEvent = null;
                beforeSymbolAddedEvent = null;
                afterSymbolAddedEvent = null;
                beforeRightClickEvent = null;
                beforeDoubleClickEvent = null;
                beforeSymbolDeleteEvent = null;
                activateEvent = null;
                deactivateEvent = null;
            }
            catch (System.Exception exception)
            {
                // A failure is reported to the user in a message box instead of being thrown into
                // the host's event code.
                MessageBox.Show(exception.Message, "AF Display Builder Add-in");
            }
        }

        /// <summary>
        /// Subscribes the handlers to the display's events, once; UnregisterEvents removes them.
        /// </summary>
        internal void EstablishEvents()
        {
            // A second call while attached does nothing, so no handler is attached twice.
            if (mbEventsEstablished)
            {
                return;
            }
            try
            {
                // The flag is set before the first subscription; if a subscription throws, the
                // error is shown and the flag stays true, so UnregisterEvents can still detach
                // whichever fields were set.
                mbEventsEstablished = true;
                ToolTipTextEvent = new EDisplay_ToolTipTextEventHandler(ToolTipText);
                PBDisplay.ToolTipText += ToolTipTextEvent;
                terminateEvent = new EDisplay_TerminateEventHandler(DisplayTerminate);
                PBDisplay.Terminate += terminateEvent;
                openEvent = new EDisplay_OpenEventHandler(Open);
                PBDisplay.Open += openEvent;
                selectionChangeEvent = new EDisplay_SelectionChangeEventHandler(SelectionChange);
                PBDisplay.SelectionChange += selectionChangeEvent;
                onOleDropEvent = new EDisplay_OnOleDropEventHandler(OnOleDrop);
                PBDisplay.OnOleDrop += onOleDropEvent;
                beforeSymbolAddedEvent = new EDisplay_BeforeSymbolAddedEventHandler(BeforeSymbolAdded);
                PBDisplay.BeforeSymbolAdded += beforeSymbolAddedEvent;
                afterSymbolAddedEvent = new EDisplay_AfterSymbolAddedEventHandler(AfterSymbolAdded);
                PBDisplay.AfterSymbolAdded += afterSymbolAddedEvent;
                beforeRightClickEvent = new EDisplay_BeforeRightClickEventHandler(BeforeRightClick);
                PBDisplay.BeforeRightClick += beforeRightClickEvent;
                beforeDoubleClickEvent = new EDisplay_BeforeDoubleClickEventHandler(BeforeDoubleClick);
                PBDisplay.BeforeDoubleClick += beforeDoubleClickEvent;
                beforeSymbolDeleteEvent = new EDisplay_BeforeSymbolDeleteEventHandler(BeforeSymbolDelete);
                PBDisplay.BeforeSymbolDelete += beforeSymbolDeleteEvent;
                // other events
                EDisplay_Event eventHandler = PBDisplay;
                activateEvent = new EDisplay_ActivateEventHandler(DisplayActivate);
                eventHandler.Activate += activateEvent;
                deactivateEvent = new EDisplay_DeactivateEventHandler(DisplayDeactivate);
                eventHandler.Deactivate += deactivateEvent;
            }
            catch (System.Exception exception)
            {
                MessageBox.Show(exception.Message, "AF Display Builder Add-in");
            }
        }

        /// <summary>
        /// Destructor.
        /// </summary>
        ~DisplayEventHandler()
        {
            // The finalizer runs the same teardown as Dispose when Dispose was not called earlier;
            // the disposed check keeps it from running twice.
            if (!disposed)
            {
                Dispose();
            }
        }

        /// <summary>
        /// Removes the memory-tracking entry, runs Cleanup (detaching events and disposing element
        /// handlers), drops the display and Connect references and marks the object disposed, after
        /// which PBDisplay and most internal members throw ObjectDisposedException. A second call
        /// returns at once.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;

            AFUtilities.TrackMemoryRemoveInstance(GetType().Name);
            this.Cleanup();
            mDisplay = null;
            mConnect = null;
            disposed = true;

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs before the host adds a symbol. A composite with no element of its own becomes a
        /// promotion when exactly one element symbol is selected (after the user agrees) and is
        /// cancelled when more than one is selected; a symbol already bound to an element gets its
        /// named values and bindings refreshed. The symbol argument is released in finally.
        /// </summary>
        private void BeforeSymbolAdded(Symbol symbol, ref bool CancelDefault)
        {
            // release old one, in case.
            MyMarshalRelease.ComRelease(mMoveSymbol);
            mMoveSymbol = null;

            // The whole handler is skipped while element events are ignored; otherwise the current
            // value is saved so finally can restore it after it is forced to true below.
            if (!IgnoreElementEvents)
            {
                bool bIgnoreElementEvents = IgnoreElementEvents;

                try
                {
                    if (mConnect.IgnoreEvents)
                    {
                        return;
                    }

                    AFElement element = GetElement(symbol);

                    bool bComposite = AFUtilities.IsComposite(symbol);

                    if ((element == null) && bComposite)
                    {
                        // Counts element symbols in the current selection; the loop stops once a
                        // second one is found, because that alone decides that the add is
                        // cancelled.
                        int iSelected = 0;

                        SelectedSymbols selSymbols = PBDisplay.SelectedSymbols;

                        // SelectedSymbols is 1-based, so indexes run from 1 to Count.
                        for (int i = 1; i <= selSymbols.Count; i++)
                        {
                            Symbol symPtr = selSymbols.Item(i);

                            if (symPtr != null)
                            {
                                if (AFUtilities.SymbolIsAnElement(symPtr))
                                {
                                    iSelected++;

                                    // The first element symbol is kept in mMoveSymbol without
                                    // being released; any later one, and every non-element symbol,
                                    // is released at once.
                                    if (mMoveSymbol == null)
                                    {
                                        mMoveSymbol = symPtr;
                                    }
                                    else
                                    {
                                        MyMarshalRelease.ComRelease(symPtr);
                                    }
                                }
                                else
                                {
                                    MyMarshalRelease.ComRelease(symPtr);
                                }
                                if (iSelected > 1)
                                {
                                    break;
                                }
                            }
                        }
                        MyMarshalRelease.ComRelease(selSymbols);

                        // Two or more element symbols: a message, release and cancel. Exactly one:
                        // the user is asked whether to promote it. None: the composite is added as
                        // it is.
                        if (iSelected > 1)
                        {
                            MessageBox.Show(mConnect.ResourceStr("CANT_CREATE_COMPOSITE"), mConnect.ResourceStr("CANT_CREATE_COMPOSITE_CAPTION"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                            MyMarshalRelease.ComRelease(mMoveSymbol);
                            mMoveSymbol = null;
                            CancelDefault = true;
                        }
                        else if (mMoveSymbol != null)
                        {
                            DialogResult result = MessageBox.Show(mConnect.ResourceStr("MSG_PROMOTE_COMPOSITE"), mConnect.ResourceStr("CAPTION_PROMOTE_COMPOSITE"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                            // Any answer other than Yes drops the remembered symbol and cancels
                            // the add, so AfterSymbolAdded does no move.
                            if (result != System.Windows.Forms.DialogResult.Yes)
                            {
                                MyMarshalRelease.ComRelease(mMoveSymbol);
                                mMoveSymbol = null;
                                CancelDefault = true;
                            }
                        }
                    }
                    else if (element != null)
                    {
                        // Element events are ignored while named values and bindings change, so
                        // the element handlers do not react to this handler's own edits; finally
                        // restores the saved value.
                        IgnoreElementEvents = true;
                        AFElement addedElement = null;
                        Symbol maybeExistingSymbol = AFUtilities.FindSymbol(PBDisplay, element);
                        MyMarshalRelease.ComRelease(maybeExistingSymbol);
                        addedElement = element;
                        // The add stays cancelled unless both updates below finish; if either
                        // throws, the catch also cancels it.
                        CancelDefault = true;

                        if (addedElement != null)
                        {
                            UpdateElementNamedValues(symbol, addedElement, false);
                            OSIsoft.PB.AF2.AFDataSet.RepairSymbol(mConnect, symbol, addedElement);

                            if (bComposite)
                            {
                                // For composites, the grouped name and description labels are
                                // refreshed from the element as well.
                                RepairNameAndDescription(symbol, addedElement, element.Name);
                            }

                            CancelDefault = false;
                        }
                    }
                }
                catch (System.Exception except)
                {
                    // Any failure is reported and cancels the add, so no half-bound symbol reaches
                    // the display.
                    string sMsg = mConnect.ResourceStr("MSG_ERROR_ADDING_NEW_SYMBOL");
                    AFUtilities.ShowErrorMessage(sMsg, except, mConnect);
                    CancelDefault = true;
                }
                finally
                {
                    // The symbol argument is released here, as the other handlers release their
                    // COM arguments, and IgnoreElementEvents goes back to its saved value.
                    MyMarshalRelease.ComRelease(symbol);
                    IgnoreElementEvents = bIgnoreElementEvents;
                }
            }
        }

        /// <summary>
        /// Runs after the host adds a symbol. When BeforeSymbolAdded remembered an element symbol,
        /// that symbol is moved into the new one, its element handler is switched to the new
        /// symbol, connectors are rerouted and the new symbol is selected. Otherwise element events
        /// are set up, label symbols are queued for idle-time repair, and composites bound to an
        /// element are repaired.
        /// </summary>
        private void AfterSymbolAdded(Symbol symbol)
        {
            // Ownership of the argument: it stays true unless the symbol has been handed to an
            // ElementEventHandler by the swap or queued in mPostProcessSymbolAddedList, which then
            // keep the reference.
            bool bReleaseSymbol = true;

            if (mConnect.IgnoreEvents)
            {
                return;
            }

            bool bIgnoreElementEvents = IgnoreElementEvents;

            try
            {
                if (mMoveSymbol != null)
                {
                    // Element events are ignored during the move so the element handlers do not
                    // treat the moved symbol as a change; finally restores the saved value.
                    IgnoreElementEvents = true;

                    // if have to move symbol physically (essentially it's a promotion) this is to set the properties correctly
                    AFElement element = GetElement(mMoveSymbol);
                    AFUtilities.MoveSymbol(PBDisplay, symbol, mMoveSymbol, false, false, false);
                    
                    // When the element has a handler, that handler now holds the new symbol, so it
                    // must not be released in finally.
                    if (SwapElementEventHandlerSymbol(element, mMoveSymbol, symbol))
                    {
                        bReleaseSymbol = false;
                    }

                    PBDisplay.RerouteSelectedConnectors();
                    PBDisplay.Refresh();
                    // Selecting the new symbol also runs UpdateSelection, which points the
                    // property view at its element.
                    SelectSymbol(symbol);
                }
                else
                {
                    AFElement element = GetElement(symbol);
                    if (element != null)
                    {
                        UpdateElementNamedValues(symbol, element, true);
                        SetupElementEvents(element, symbol);
                    }
                    if (AFUtilities.IsElementLabelSymbol(symbol))
                    {
                        // The label is queued unreleased; PostProcessSymbolAdded repairs and
                        // releases it when OnIdleCall runs.
                        lock (this)
                        {
                            mPostProcessSymbolAddedList.Add(symbol);
                            bReleaseSymbol = false;
                        }
                    }
                    // Added this code to ensure that the symbol added has its bindings updated after it's created
                    else if (AFUtilities.IsComposite(symbol) && element != null)
                    {
                        OSIsoft.PB.AF2.AFDataSet.RepairSymbol(mConnect, symbol, element);
                    }
                }
            }
            catch (System.Exception e)
            {
                AFUtilities.ShowErrorMessage(e, mConnect);
            }
            finally
            {
                if (bReleaseSymbol)
                {
                    MyMarshalRelease.ComRelease(symbol);
                }

                // The remembered symbol is released and cleared whether or not the move succeeded,
                // closing the pair of events that BeforeSymbolAdded started.
                MyMarshalRelease.ComRelease(mMoveSymbol);
                mMoveSymbol = null;

                IgnoreElementEvents = bIgnoreElementEvents;
            }
        }

        /// <summary>
        /// Tells the element view that the display is active and refreshes the property view from
        /// the selection; the Connect ignore flag is forced on for the rest of the handler and put
        /// back in finally.
        /// </summary>
        private void DisplayActivate()
        {
            if (mConnect.IgnoreEvents)
            {
                return;
            }
            // The early return above means the saved value here is false, so finally switches
            // event handling back on after the forced true below.
            bool bIgnoreEvents = mConnect.IgnoreEvents;

            try
            {
                mConnect.ElementView.SetDisplayActive(true);
                UpdateSelection();
                // it's possibe that the update of the selection could have caused an event to not be ignored, so force it off here
                mConnect.SetIgnoreEvents(true);
            }
            catch
            {
            }
            finally
            {
                mConnect.SetIgnoreEvents(bIgnoreEvents);
            }
        }

        /// <summary>
        /// Tells the element view the display is no longer active; errors are ignored.
        /// </summary>
        private void DisplayDeactivate()
        {
            if (mConnect.IgnoreEvents)
            {
                return;
            }

            try
            {
                mConnect.ElementView.SetDisplayActive(false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only records where the click happened; AddContextAttributeSymbol and AddContextLabel
        /// later read the spot through RightClickXPosition and RightClickYPosition. The click is
        /// never cancelled here.
        /// </summary>
        private void BeforeRightClick(ref bool bCancel, int xPos, int yPos)
        {
            try
            {
                mRightClickXPos = xPos;
                mRightClickYPos = yPos;
            }
            catch
            {
            }
        }

        /// <summary>
        /// In run mode, double-clicking one selected symbol whose element is an AFModel opens a
        /// display file named after the symbol. Finally releases the selection, tells Connect the
        /// selection changed and releases any symbol list still held.
        /// </summary>
        private void BeforeDoubleClick(ref bool bCancel, int xPos, int yPos)
        {
            SelectedSymbols selSymbols = null;
            Symbols symbols = null;

            try
            {
                selSymbols = PBDisplay.SelectedSymbols;
                if (selSymbols.Count == 1)
                {
                    bool bOpened = false;
                    Symbol selSymbol = selSymbols.Item(1);
                    if (mConnect.PBApp.RunMode && (selSymbol != null))
                    {
                        AFElement element = GetElement(selSymbol);
                        if ((element != null) && (element is AFModel))
                        {
                            bOpened = true;
                            // The file name is the symbol name plus ".PDI"; for a symbol named
                            // Pump1 the call opens Pump1.PDI.
                            mConnect.PBApp.Displays.Open(selSymbol.Name + ".PDI", 0);
                        }
                    }
                    MyMarshalRelease.ComRelease(selSymbol);
                }
                if (mShowDebugSymbolList)
                {
                    symbols = PBDisplay.Symbols;
                    for (int i = 1; i <= symbols.Count; i++)
                    {
                        Symbol symbol = symbols.Item(i);
                        AFUtilities.WriteLineSymbol(symbol);
                        MyMarshalRelease.ComRelease(symbol);
                    }
                    // After a normal release the variable is set to null so the release in finally
                    // has nothing left to release.
                    MyMarshalRelease.ComRelease(symbols);
                    symbols = null;
                }
            }
            catch
            {
            }
            finally
            {
                MyMarshalRelease.ComRelease(selSymbols);
                mConnect.SelectionChanged(PBDisplay);
                MyMarshalRelease.ComRelease(symbols);
            }
        }

        /// <summary>
        /// Asks Connect to save its docked windows before the display is saved; if that throws, the
        /// save is cancelled and the error shown. Nothing is cancelled while Connect ignores
        /// events.
        /// </summary>
        private void BeforeSave(bool bSaveAsUI, ref bool bCancel)
        {
            bCancel = false;

            if (mConnect.IgnoreEvents)
            {
                return;
            }
            try
            {
                mConnect.IssueSaveOnDockedWindows();
            }
            catch (System.Exception e)
            {
                bCancel = true;
                AFUtilities.ShowErrorMessage(e, mConnect);
            }
        }

        /// <summary>
        /// When a value (attribute) symbol or a composite is attached to an element symbol, the
        /// attached symbol is rebound to the parent's element through AFDataSet.RepairSymbol. It is
        /// skipped while Connect ignores events or while this class is making attachments itself;
        /// both COM arguments are released in finally.
        /// </summary>
        private void AfterSymbolAttached(Symbol symbol, Symbol symbolToAttach)
        {
            try
            {
                if (mConnect.IgnoreEvents)
                {
                    return;
                }
                if (IgnoreAttachmentEvents)
                {
                    return;
                }

                // Added this code to ensure that the symbol added has its bindings updated after it's created
                if (AFUtilities.IsAttributeSymbol(symbolToAttach))
                {
                    var element = GetElement(symbol);
                    if (element != null)
                    {
                        OSIsoft.PB.AF2.AFDataSet.RepairSymbol(mConnect, symbolToAttach, element);
                    }
                }
                else if (AFUtilities.IsComposite(symbolToAttach)) // PBI 4062 CY14 support for composites as promoted attributes
                {
                    var element = GetElement(symbol);
                    if (element != null)
                    {
                        OSIsoft.PB.AF2.AFDataSet.RepairSymbol(mConnect, symbolToAttach, element);
                    }
                }
            }
            catch (System.Exception e)
            {
                AFUtilities.ShowErrorMessage(e, mConnect);
            }
            finally
            {
                MyMarshalRelease.ComRelease(symbol);
                MyMarshalRelease.ComRelease(symbolToAttach);
            }
        }

        /// <summary>
        /// Lets the detach proceed unless an error occurs, which cancels it and is reported; both
        /// COM arguments are released in finally.
        /// </summary>
        private void BeforeSymbolDetached(Symbol symbol, Symbol symbolToAttach, ref bool cancel)
        {
            cancel = false;

            try
            {
                if (mConnect.IgnoreEvents)
                {
                    return;
                }
                if (IgnoreAttachmentEvents)
                {
                    return;
                }

                if (AFUtilities.SymbolIsAnElement(symbol) && AFUtilities.SymbolIsAnElement(symbolToAttach))
                {
                    AFElement parentElement = GetElement(symbol);
                    AFElement childElement = GetElement(symbolToAttach);
                }
            }
            catch (System.Exception e)
            {
                cancel = true;
                AFUtilities.ShowErrorMessage(e, mConnect);
            }
            finally
            {
                MyMarshalRelease.ComRelease(symbol);
                MyMarshalRelease.ComRelease(symbolToAttach);
            }
        }

        /// <summary>
        /// Any selection change made by the user refreshes the property view through
        /// UpdateSelection; errors are ignored.
        /// </summary>
        private void SelectionChange()
        {
            if (mConnect.IgnoreEvents)
            {
                return;
            }

            try
            {
                UpdateSelection();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Puts the AF name in front of the host's tooltip: an element name for element symbols, an
        /// attribute name for value symbols, and a label caption plus the owning element's name for
        /// element labels. For element Pump1 and tooltip "42 gpm" the result is "Pump1", a newline,
        /// then "42 gpm"; with an empty tooltip only the name is shown.
        /// </summary>
        private void ToolTipText(ref string toolTip, ref Symbol inSymbol)
        {
            try
            {
                if (mConnect.IgnoreEvents)
                {
                    return;
                }

                if (AFUtilities.SymbolIsAnElement(inSymbol))
                {
                    AFElement element = GetElement(inSymbol);
                    if (element != null)
                    {
                        if (!string.IsNullOrEmpty(element.Name))
                        {
                            // 1024 is only the starting capacity; StringBuilder grows past it for
                            // longer text.
                            StringBuilder withName = new StringBuilder(element.Name, 1024);
                            if (toolTip.Length > 0)
                            {
                                withName.Append(Environment.NewLine).Append(toolTip);
                            }
                            toolTip = withName.ToString();
                        }
                    }
                }
                else if (AFUtilities.IsAttributeSymbol(inSymbol))
                {
                    AFAttribute attribute = mConnect.Dataset.GetAttribute(inSymbol);
                    if (attribute != null)
                    {
                        if (!string.IsNullOrEmpty(attribute.Name))
                        {
                            StringBuilder withName = new StringBuilder(attribute.Name,1024);
                            if (toolTip.Length > 0)
                            {
                                withName.Append(Environment.NewLine).Append(toolTip);
                            }
                            toolTip = withName.ToString();
                        }
                    }
                }
                else if (AFUtilities.IsElementLabelSymbol(inSymbol))
                {
                    // A label's element comes from the symbol it is attached to, found by
                    // GetLabelParent.
                    Symbol parentSymbol = GetLabelParent(inSymbol);

                    if (parentSymbol != null)
                    {
                        AFElement element = GetElement(parentSymbol);
                        if (element != null)
                        {
                            string txtLabel = null;
                            if (AFUtilities.IsNameElementLabelSymbol(inSymbol))
                            {
                                txtLabel = mConnect.ResourceStr("NAME_LABEL");
                            }
                            else if (AFUtilities.IsDescriptionElementLabelSymbol(inSymbol))
                            {
                                txtLabel = mConnect.ResourceStr("DESCRIPTION_LABEL");
                            }
                            if (!string.IsNullOrEmpty(txtLabel))
                            {
                                // The caption comes from resources and a single space separates it
                                // from the element name.
                                StringBuilder withName = new StringBuilder(txtLabel, 1024).Append(" ").Append(element.Name);
                                if (toolTip.Length > 0)
                                {
                                    withName.Append(Environment.NewLine).Append(toolTip);
                                }
                                toolTip = withName.ToString();
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // The symbol passed by reference is released once the tooltip is built, even when
                // the text was not changed.
                MyMarshalRelease.ComRelease(inSymbol);
            }
        }

        /// <summary>
        /// Saves the docked-window state for this display before it closes; if saving throws, the
        /// close is cancelled.
        /// </summary>
        private void BeforeClose(ref bool bCancel)
        {
            if (mConnect.IgnoreEvents)
            {
                return;
            }
            try
            {
                mConnect.SaveDockedWindowState(PBDisplay);
            }
            catch
            {
                bCancel = true;
            }
        }

        /// <summary>
        /// Reports the open display to the element view unless Connect is ignoring events; errors
        /// are ignored.
        /// </summary>
        private void Open()
        {
            try
            {
                if (mConnect.IgnoreEvents)
                {
                    return;
                }

                mConnect.ElementView.DisplayOpen(mDisplay);
            }
            catch
            {
            }
        }

        /// <summary>
        /// When the host ends the display, it is removed from Connect's collection and Cleanup
        /// detaches events and disposes element handlers. The UnregisterEvents call that follows
        /// returns at once because Cleanup has already cleared the established flag. Nothing
        /// happens while Connect ignores events.
        /// </summary>
        private void DisplayTerminate()
        {
            try
            {
                if (mConnect.IgnoreEvents)
                {
                    return;
                }

                mConnect.RemoveDisplayFromCollection(PBDisplay);

                Cleanup();
                UnregisterEvents();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Handles a drop of text: redraw is switched off while ParseString creates symbols for
        /// each line, then restored and the display refreshed once. The host's own drop handling is
        /// cancelled only when ParseString reports that at least one line resolved to an AF object.
        /// </summary>
        private void OnOleDrop(PBDataObject pbObj, int dropEffect, int lvarX, int lvarY, ref bool cancel)
        {
            bool bShouldRepaint = false;
            bool bSavedRedraw = mConnect.Redraw;
            // The wait cursor is set before any work and put back in finally, including the early
            // return.
            Cursor.Current = Cursors.WaitCursor;

            try
            {
                if (mConnect.IgnoreEvents)
                {
                    return;
                }

                // Non-text drops are left to the host's default behavior.
                cancel = false;
                // Check for if the object dragged contains text stream
                if (pbObj.GetFormat(1))
                {
                    bShouldRepaint = true;
                    mConnect.Redraw = false;
                    cancel = true;
                    var str = (string)pbObj.GetData(1);
                    PBObjLib.Symbol lastSym;
                    // The cancel set on the line above is replaced by ParseString's result; if
                    // ParseString throws before returning, the catch leaves cancel true.
                    cancel = ParseString(str, lvarX, lvarY, true, out lastSym);

                    UpdatePropertyView();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                mConnect.Redraw = bSavedRedraw;
                if (bShouldRepaint) PBDisplay.Refresh();

                if (pbObj != null)
                {
                    // The dropped data object is released directly with Marshal.ReleaseComObject
                    // once the drop is handled.
                    Marshal.ReleaseComObject(pbObj);
                }

                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Runs once: it detaches the display events, then copies every element handler into a list
        /// and clears the dictionary before disposing them, so disposal happens outside the
        /// dictionary's enumeration and leaves the map empty.
        /// </summary>
        private void Cleanup()
        {
            if (mbCleanupAlreadyCalled) { return; }
            mbCleanupAlreadyCalled = true;

            UnregisterEvents();

            ArrayList handlers = new ArrayList();

            foreach (DictionaryEntry entry in mElementEventHandlers)
            {
                handlers.Add(entry.Value);
            }

            mElementEventHandlers.Clear();

            for (int i = 0; i < handlers.Count; i++)
            {
                ElementEventHandler handler = handlers[i] as ElementEventHandler;
                handler.Dispose();
            }
        }

        /// <summary>
        /// Rebinds a composite's data to the element and refreshes its grouped name and description
        /// labels; the null oldName keeps grouped symbol names unchanged.
        /// </summary>
        internal void FixupCompositeSymbol(Symbol symbol, AFElement element)
        {
            OSIsoft.PB.AF2.AFDataSet.RepairSymbol(mConnect, symbol, element);
            RepairNameAndDescription(symbol, element, null);
        }

        /// <summary>
        /// Moves an element's event tracking from one symbol to another; it returns true only when
        /// a handler exists for the element and was told to swap, and AfterSymbolAdded uses that
        /// result to decide who releases newSymbol.
        /// </summary>
        internal bool SwapElementEventHandlerSymbol(AFElement element, Symbol oldSymbol, Symbol newSymbol)
        {
            if ((element == null) || (newSymbol == null))
            {
                return false;
            }

            ElementEventHandler handler = FindElementEventHandler(element);

            if (handler == null)
            {
                return false;
            }

            handler.SwapSymbols(oldSymbol, newSymbol);

            return true;
        }

        /// <summary>
        /// Stops tracking a symbol for its element; when the handler's symbol count drops to zero
        /// or below, the whole element entry is removed and disposed through
        /// RemoveElementFromCollection.
        /// </summary>
        internal void RemoveElementEventHandlerSymbol(Symbol symbol)
        {
            AFElement element = GetElement(symbol);
            if (element != null)
            {
                ElementEventHandler handler = mElementEventHandlers[element] as ElementEventHandler;
                if (handler != null)
                {
                    handler.RemoveSymbol(symbol);
                    if (handler.SymbolCount <= 0)
                    {
                        RemoveElementFromCollection(element);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the handler tracking the element, or null. Reading handler.Element.Name acts as
        /// a probe: if touching the handler's element throws, the catch returns null just as if no
        /// handler existed.
        /// </summary>
        internal ElementEventHandler FindElementEventHandler(AFElement element)
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());
            try
            {
                ElementEventHandler handler = mElementEventHandlers[element] as ElementEventHandler;
                if (handler == null)
                {
                    return null;
                }
                string temp = handler.Element.Name;
                return handler;
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Removes the element from both maps; the handler is taken out of the dictionary before it
        /// is disposed. Errors are ignored.
        /// </summary>
        internal void RemoveElementFromCollection(AFElement element)
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());
            try
            {
                if (mElementEventHandlers.Contains(element))
                {
                    ElementEventHandler handler = mElementEventHandlers[element] as ElementEventHandler;
                    mElementEventHandlers.Remove(element);
                    handler.Dispose();
                }

                if (mElementMap.Contains(element.UniqueID))
                {
                    mElementMap.Remove(element.UniqueID);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The first symbol seen for an element creates its handler and the method returns true;
        /// later symbols are added to the existing handler and it returns false. Either way the
        /// element is cached by UniqueID. A null element returns false, and any error is swallowed,
        /// returning the value reached so far.
        /// </summary>
        internal bool SetupElementEvents(AFElement element, IDualSymbol sym)
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());

            if (element == null)
            {
                return false;
            }

            bool resetEvents = false;

            try
            {
                ElementEventHandler existing = FindElementEventHandler(element);

                if (existing == null)
                {
                    ElementEventHandler handler = new ElementEventHandler(mConnect, element, sym, mDisplay);
                    resetEvents = true;
                    mElementEventHandlers[element] = handler;
                }
                else
                {
                    existing.AddSymbol(sym as Symbol);
                }

                if (!mElementMap.Contains(element.UniqueID))
                {
                    mElementMap[element.UniqueID] = element;
                }
            }
            catch
            {
            }
            return resetEvents;
        }

        /// <summary>
        /// Optionally renames the symbol to a name unique on the display, then writes the element's
        /// named values onto it and registers it for element events. Nothing happens for a null
        /// symbol or an element AFHelper.AFValid rejects.
        /// </summary>
        internal void UpdateElementNamedValues(IDualSymbol sym, AFElement afElt, bool bUniquelyName)
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());

            if ((sym == null) || (!AFHelper.AFValid(afElt)))
            {
                return;
            }

            if (bUniquelyName)
            {
                string name = string.Empty;
                // The symbol itself is excluded from the uniqueness check, so it does not clash
                // with its own current name; the rename happens only when the unique name differs
                // from the current one.
                Symbol exclusionSymbol = (Symbol)sym;

                try
                {
                    name = AFUtilities.FindElementSymbolUniqueName(PBDisplay, afElt, exclusionSymbol);

                    if (!string.IsNullOrEmpty(name) && (name != sym.Name))
                    {
                        sym.Name = name;
                    }
                }
                catch
                {
                }
            }

            try
            {
                AFUtilities.SetElementNamedValues(sym, afElt);
                SetupElementEvents(afElt, sym);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sizes plain symbols by type, taking the template's type when there is a template:
        /// Notification and NotificationTemplate get 60 by 60, ValueFlowsArrow 104 wide by 47 high,
        /// ViewTemplate keeps the host's size, and every other type 104 wide by 94 high.
        /// </summary>
        private void SetSymbolDimensions(AFElement element, Symbol symbol)
        {
            if (element != null)
            {
                switch (element.Template != null ? element.Template.Type : element.Type)
                {
                    case AFElementType.Notification:
                        symbol.Height = 60;
                        symbol.Width = 60;
                        break;
                    case AFElementType.NotificationTemplate:
                        symbol.Height = 60;
                        symbol.Width = 60;
                        break;
                    case AFElementType.ValueFlowsArrow:
                        symbol.Height = 47;
                        symbol.Width = 104;
                        break;
                    case AFElementType.ViewTemplate:
                        break;
                    case AFElementType.Element:
                    case AFElementType.ElementTemplate:
                    case AFElementType.Model:
                    default:
                        symbol.Height = 94;
                        symbol.Width = 104;
                        break;
                }
            }
        }

        /// <summary>
        /// Chooses the toolbox handle from the template's type when there is one, else the
        /// element's type; for NotificationTemplate the choice depends on whether the element has a
        /// default undirected port, and unlisted types get 0. UpdateFlowArrowRotation later looks
        /// for the handle given here to ValueFlowsArrow.
        /// </summary>
        private void SetTBSymbolProperties(AFElement element, IDualToolBox TBsym)
        {
            if ((TBsym == null) || (element == null))
            {
                return;
            }

            switch (element.Template != null ? element.Template.Type : element.Type)
            {
                case AFElementType.Element:
                    {
                        TBsym.TBHandle = 56817;
                    }
                    break;
                case AFElementType.NotificationTemplate:
                    {
                        if (element.DefaultUndirectedPort != null)
                        {
                            TBsym.TBHandle = 4143;
                        }
                        else
                        {
                            TBsym.TBHandle = 34436;
                        }
                    }
                    break;
                case AFElementType.ValueFlowsArrow:
                    {
                        TBsym.TBHandle = 11311;
                    }
                    break;
                default:
                    TBsym.TBHandle = 0;
                    break;
            }
            // required to display rotated connectors that are direcionally focused
            TBsym.FillStyle = pbTBFillStyle.pbTBFillStyleTextured;
        }

        /// <summary>
        /// Builds a symbol from an SVG graphic stored in the element's extended properties, falling
        /// back to its template's, and converts it through Connect's SVG converter. sCompositeInfo
        /// receives the element's composite string when present. sym stays null when no graphic or
        /// converter exists or conversion fails, and every exception is swallowed.
        /// </summary>
        internal void GetSymbolFromElement(AFObject selObj, out PBObjLib.Symbol sym, out string sCompositeInfo)
        {
            sCompositeInfo = string.Empty;
            if (disposed)
                throw new ObjectDisposedException(ToString());
            sym = null;
            if (selObj == null)
            {
                return;
            }

            AFElement element = selObj as AFElement;
            AFElementTemplate template = selObj as AFElementTemplate;
            // When selObj is an element rather than a template, its own template is used for the
            // fallback lookup.
            if (template == null)
            {
                template = element.Template;
            }
            try
            {
                if (element != null)
                {
                    try
                    {
                        object composite = element.ExtendedProperties["ProcessBook.AFModeler.Graphic.Composite"];
                        if (composite is string)
                        {
                            sCompositeInfo = composite as string;
                        }
                    }
                    catch
                    {
                    }
                }
                object foundGraphic = null;
                string sUTCTime = null;
                if (element != null)
                {
                    foundGraphic = element.ExtendedProperties["ProcessBook.AFModeler.Graphic"];
                    object utcChanged = element.ExtendedProperties["ProcessBook.AFDisplayBuilder.UTCChanged"];
                    if (utcChanged != null)
                    {
                        sUTCTime = utcChanged.ToString();
                    }
                }
                // The template's graphic is used only when the element has none; in that case the
                // template's UTCChanged value, when present, replaces the element's.
                if ((foundGraphic == null) && (template != null))
                {
                    foundGraphic = template.ExtendedProperties["ProcessBook.AFModeler.Graphic"];
                    object utcChanged = template.ExtendedProperties["ProcessBook.AFDisplayBuilder.UTCChanged"];
                    if (utcChanged != null)
                    {
                        sUTCTime = utcChanged.ToString();
                    }
                }

                if ((foundGraphic != null) && foundGraphic is string)
                {
                    object pbConverter = mConnect.SvgConverter;
                    if ((pbConverter != null))
                    {
                        GetSymbolFromSvg(foundGraphic as string, pbConverter, out sym);
                        if (!string.IsNullOrEmpty(sUTCTime))
                        {
                            const string utcChangedName = "ProcessBook.AFDisplayBuilder.UTCChanged";
                            IDualNamedValues namedValues = sym.NamedValues;
                            // Add sits in finally so the UTCChanged value is written even if
                            // Remove throws because no such value exists; an exception from Remove
                            // still reaches the outer catch after the add, with sym already set.
                            try
                            {
                                namedValues.Remove(utcChangedName);
                            }
                            finally
                            {
                                namedValues.Add(utcChangedName, sUTCTime);
                            }
                        }

                    }
                }
            }
            catch (COMException)
            {
            }
            catch (System.Exception)
            {
                // Don't worry about it.
            }
        }

        /// <summary>
        /// Converts an SVG string into a symbol on this display with dataset errors suppressed. A
        /// failed conversion shows a message and leaves sym null; a successful one is renamed to a
        /// unique name built from AFUtilities.UniqueSVGName. An empty string or a converter object
        /// of another type returns null.
        /// </summary>
        private void GetSymbolFromSvg(string svg, object pbConverter, out PBObjLib.Symbol sym)
        {
            sym = null;
            if (string.IsNullOrEmpty(svg))
                return;
            SvgConverter.PbConverter converter = pbConverter as SvgConverter.PbConverter;
            if (converter != null)
            {
                Display display = PBDisplay;
                bool bIgnoreErrors = false;
                try
                {
                    bIgnoreErrors = mConnect.Dataset.IgnoreErrors;
                    mConnect.Dataset.IgnoreErrors = true;
                    try
                    {
                        sym = converter.CreateSymbolFromSvgString(ref svg, ref display);
                    }
                    catch (Exception)
                    {
                        MessageBox.Show(Resources.SVG_CONVERSION_FAILED);
                    }
                    if (sym != null)
                    {
                        string name = AFUtilities.FindSymbolUniqueName(PBDisplay, AFUtilities.UniqueSVGName, null);
                        if (!string.IsNullOrEmpty(name) && (sym.Name != name))
                        {
                            sym.Name = name;
                        }
                    }
                }
                finally
                {
                    // Resetting only when the flag was off before restores the previous value in
                    // both cases: a flag that was on stays on.
                    if (!bIgnoreErrors)
                        mConnect.Dataset.IgnoreErrors = false;
                }
            }
        }

        /// <summary>
        /// Maps an element's own type, not its template's, to the kind of plain symbol to create:
        /// ViewTemplate gives a group, Notification an ellipse, Element, ValueFlowsArrow and
        /// NotificationTemplate a toolbox symbol, and everything else, including a null element, a
        /// rectangle.
        /// </summary>
        private pbSYMBOLTYPE GetSymbolType(AFBaseElement element)
        {
            pbSYMBOLTYPE eSymbolType = pbSYMBOLTYPE.pbSymbolRectangle;

            if (element == null)
            {
                return eSymbolType;
            }

            switch (element.Type)
            {
                case AFElementType.ViewTemplate:
                {
                    eSymbolType = pbSYMBOLTYPE.pbSymbolGroup;
                }
                break;

                case AFElementType.Notification:
                {
                    eSymbolType = pbSYMBOLTYPE.pbSymbolEllipse;
                }
                break;
                case AFElementType.ElementTemplate:
                {
                    eSymbolType = pbSYMBOLTYPE.pbSymbolRectangle;
                }
                break;
                case AFElementType.Element:
                case AFElementType.ValueFlowsArrow:
                case AFElementType.NotificationTemplate:
                {
                    eSymbolType = pbSYMBOLTYPE.pbSymbolToolBox;
                }
                break;

                default:
                {
                    eSymbolType = pbSYMBOLTYPE.pbSymbolRectangle;
                }
                break;
            }
            return eSymbolType;
        }

        /// <summary>
        /// Selects only this symbol on the current display, ignoring errors.
        /// </summary>
        internal void SelectSymbol(Symbol sym)
        {
            if (PBDisplay == null || sym == null)
            {
                return;
            }

            try
            {
                SelectSymbol(PBDisplay, sym);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Replaces the whole selection with this one symbol; symbols are added to the selection by
        /// name, so the name must identify it on the display. UpdateSelection then works on
        /// PBDisplay, not on the display argument.
        /// </summary>
        internal void SelectSymbol(Display display, Symbol sym)
        {
            if (display == null || sym == null)
            {
                return;
            }

            SelectedSymbols selSymbols = null;
            Symbol existingSymbol = null;

            try
            {
                selSymbols = display.SelectedSymbols;
                selSymbols.RemoveAll();
                existingSymbol = selSymbols.Add(sym.Name);
                // Without this code, properties of a symbol do not automatically appear; in other words, the ability to change the color, etc with the property editor box.
                UpdateSelection();
            }
            catch
            {
            }
            finally
            {
                MyMarshalRelease.ComRelease(existingSymbol);
                MyMarshalRelease.ComRelease(selSymbols);
            }
        }

        /// <summary>
        /// Makes the symbol the only selection, scrolls it to the center of the view and shows the
        /// element's attributes in the element view when one is given.
        /// </summary>
        internal void SelectAndCenterSymbol(Symbol sym, AFElement element)
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());

            SelectSymbol(sym);
            ElementView.CenterSymbol(sym, PBDisplay);
            if (element != null && mConnect.ElementView != null)
            {
                mConnect.ElementView.UpdatePropertyView(element.Attributes, false);
            }
        }

        /// <summary>
        /// With bSelectThisOnly false the symbol is added to the existing selection through its
        /// Selected property instead of replacing it.
        /// </summary>
        internal void SelectAndCenterSymbol(Symbol sym, bool bSelectThisOnly)
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());
            if (bSelectThisOnly)
            {
                SelectSymbol(sym);
            }
            else
            {
                sym.Selected = true;
            }
            ElementView.CenterSymbol(sym, PBDisplay);
        }

        /// <summary>
        /// Looks the symbol up by name on the current display before selecting and centering it; a
        /// failed lookup is swallowed, and the lookup results are released in finally.
        /// </summary>
        internal void SelectAndCenterSymbol(string sSymbolName, bool bSelectThisOnly)
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());

            Symbol symbol = null;
            Symbols symbols = null;
            try
            {
                if (PBDisplay != null)
                {
                    symbols = PBDisplay.Symbols;
                    if (symbols != null)
                    {
                        symbol = symbols.Item(sSymbolName);
                        SelectAndCenterSymbol(symbol, bSelectThisOnly);
                    }
                }
            }
            catch
            {
            }
            finally
            {
                MyMarshalRelease.ComRelease(symbol);
                MyMarshalRelease.ComRelease(symbols);
            }
        }

        /// <summary>
        /// Adds a value symbol bound to traceName, showing units when the attribute has a source
        /// unit, gives it a unique attribute name and leaves it unselected. The caller owns the
        /// returned reference and must release it; null arguments return null.
        /// </summary>
        private Symbol AddAttributeSymbol(AFAttribute attribute, string traceName)
        {
            if (attribute == null || traceName == null)
            {
                return null;
            }

            Symbol symbol = null;

            PBObjLib.Symbols symbols = PBDisplay.Symbols;
            IDualValue value = (IDualValue)symbols.Add(pbSYMBOLTYPE.pbSymbolValue, null);
			
			// The symbols collection is released right after the add; the new symbol is held
			// through its own reference.
			MyMarshalRelease.ComRelease(symbols);

            if (attribute.SourceUOM != null)
            {
                value.ShowUOM = true;
            }
            value.SetTagName(traceName);

            symbol = value as Symbol;
            symbol.Name = AFUtilities.FindAttributeSymbolUniqueName(PBDisplay, attribute);
            symbol.Selected = false;

            return symbol;
        }

        /// <summary>
        /// Display y grows upward: Top is the upper edge and Top minus Height the lower edge. A top
        /// above PBMaximumTop is clamped to it, and a symbol whose lower edge would fall below
        /// PBMinimumBottom is raised so its lower edge sits one unit above that limit. For a
        /// minimum bottom of 0 and height 94, a requested top of 50 gives 50 - 94 = -44, so 95 is
        /// returned. A null symbol gets PBMaximumTop.
        /// </summary>
        internal int NormalizedTop(Symbol symbol, int newTop)
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());

            if (symbol == null)
            {
                return AFUtilities.PBMaximumTop;
            }

            if (AFUtilities.PBMaximumTop < newTop)
            {
                return AFUtilities.PBMaximumTop;
            }
            if ((newTop - symbol.Height) < AFUtilities.PBMinimumBottom)
            {
                return AFUtilities.PBMinimumBottom + symbol.Height + 1;
            }

            return newTop;
        }

        /// <summary>
        /// A left edge below PBMinimumLeft is raised to it, and a symbol whose right edge would
        /// pass PBMaximumRight is moved so its right edge sits one unit inside that limit. For a
        /// maximum right of 1000 and width 104, a requested left of 950 becomes 1000 - 104 - 1 =
        /// 895. A null symbol gets PBMinimumLeft.
        /// </summary>
        internal int NormalizedLeft(Symbol symbol, int newLeft)
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());

            if (symbol == null)
            {
                return AFUtilities.PBMinimumLeft;
            }

            if (newLeft < AFUtilities.PBMinimumLeft)
            {
                return AFUtilities.PBMinimumLeft;
            }
            if (AFUtilities.PBMaximumRight < (newLeft + symbol.Width))
            {
                return AFUtilities.PBMaximumRight - symbol.Width - 1;
            }

            return newLeft;
        }

        /// <summary>
        /// Creates a value symbol at a point: the zero-size rectangle at (xPos, yPos) is the anchor
        /// AdjustAttribute lays the symbol and its labels around, after which it is selected and
        /// centered. The reference is returned to the caller.
        /// </summary>
        private Symbol AddAttributeSymbol(AFAttribute attribute, int xPos, int yPos, string traceName)
        {
            Symbol symbol = AddAttributeSymbol(attribute, traceName);
            if (symbol == null)
                return null;

            MyRectangle rect = new MyRectangle(xPos, yPos, xPos, yPos);
            AdjustAttribute(attribute, symbol, rect);

            AFUtilities.WriteLineSymbol(symbol);
            SelectAndCenterSymbol(symbol, true);

            return symbol;
        }

        /// <summary>
        /// Where labels attach along a connector: "Top" gives the top position and every other
        /// LabelPosition setting the bottom.
        /// </summary>
        private pbAttachmentPosition ConnectorAttachmentPosition()
        {
            pbAttachmentPosition retPos = pbAttachmentPosition.pbAttachmentPositionBottom;

            switch (mConnect.AppSet.LabelPosition)
            {
                case "Top":
                    retPos = pbAttachmentPosition.pbAttachmentPositionTop;
                    break;
                case "Bottom":
                    retPos = pbAttachmentPosition.pbAttachmentPositionBottom;
                    break;
                case "Center":
                case "Right":
                case "Left":
                default:
                    retPos = pbAttachmentPosition.pbAttachmentPositionBottom;
                    break;
            }
            return retPos;
        }

        /// <summary>
        /// How far along a connector a label attaches: 80 for "Right", 50 for "Center" and 20 for
        /// anything else.
        /// </summary>
        private Int32 ConnectorLabelPercentage()
        {
            Int32 percentage = 20;
            switch (mConnect.AppSet.LabelPosition)
            {
                case "Right":
                    percentage = 80;
                    break;
                case "Center":
                    percentage = 50;
                    break;
                case "Left":
                case "Top":
                case "Bottom":
                default:
                    percentage = 20;
                    break;
            }
            return percentage;
        }

        /// <summary>
        /// Attaches child to master by the child's name: ordinary symbols through
        /// SymbolAttachments, connectors through their own Attachments with a percentage along the
        /// connector and a side. Errors are ignored, and IgnoreAttachmentEvents is left for callers
        /// to set.
        /// </summary>
        private void AttachToParent(Symbol master, Symbol child, Int32 attachmentPosition, pbAttachmentPosition eAttachmentPosition)
        {
            if (master == null || child == null)
            {
                return;
            }

            try
            {
                if (!AFUtilities.IsConnector(master))
                {
                    SymbolAttachments symbolAttachments = master.SymbolAttachments;
                    symbolAttachments.Add(child.Name);
                    MyMarshalRelease.ComRelease(symbolAttachments);
                }
                else
                {
                    try
                    {
                        PBSymLib.IDualConnector connector = (PBSymLib.IDualConnector)master;
                        connector.Attachments.Add(child.Name, attachmentPosition, eAttachmentPosition);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Attaches using the percentage and side derived from the current LabelPosition setting.
        /// </summary>
        private void AttachToParent(Symbol master, Symbol child)
        {
            if (master == null || child == null)
            {
                return;
            }

            AttachToParent(master, child, ConnectorLabelPercentage(), ConnectorAttachmentPosition());
        }

        /// <summary>
        /// Creates the attribute's labels, lays the value symbol and labels out around rect using
        /// the attribute position settings, attaches the labels to the value symbol and releases
        /// them.
        /// </summary>
        private void AdjustAttribute(AFAttribute attribute, Symbol symbol, MyRectangle rect)
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());

            if (PBDisplay == null || attribute == null || symbol == null)
            {
                return;
            }

            Symbol nameLabel = null;
            Symbol descriptionLabel = null;

            CreateLabels(symbol, attribute, out nameLabel, out descriptionLabel);

            SymbolInfo mainSymbolInfo = new SymbolInfo(symbol, attribute);
            mainSymbolInfo.Label1 = nameLabel;
            mainSymbolInfo.Label2 = descriptionLabel;

            rect = LayoutLabels(mainSymbolInfo, false, rect, ref rect, mConnect.AppSet.AttributePosition, mConnect.AppSet.AttributeLabelPosition);

            if (nameLabel != null)
            {
                AttachToParent(symbol, nameLabel);
            }
            if (descriptionLabel != null)
            {
                AttachToParent(symbol, descriptionLabel);
            }

            MyMarshalRelease.ComRelease(nameLabel);
            MyMarshalRelease.ComRelease(descriptionLabel);
        }

        /// <summary>
        /// Places a new value symbol at the last right-click point, converted to display
        /// coordinates, with redraw suspended until the finally block restores it and refreshes the
        /// display. Errors are swallowed.
        /// </summary>
        internal void AddContextAttributeSymbol(AFAttribute attribute, string traceName)
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());
            if (attribute == null || traceName == null)
            {
                return;
            }

            bool bReDraw = mConnect.Redraw;
            mConnect.Redraw = false;

            try
            {
                Symbol symbol = AddAttributeSymbol(attribute, RightClickXPosition, RightClickYPosition, traceName);
                if (symbol != null)
                {
                    symbol.Selected = false;
                }
            }
            catch
            {
            }
            finally
            {
                mConnect.Redraw = bReDraw;
                if (PBDisplay != null)
                {
                    PBDisplay.Refresh();
                }
            }
        }

        /// <summary>
        /// Adds a value symbol beside an existing element symbol: it is laid out against the
        /// rectangle covering the element symbol and everything attached to it, attached to that
        /// symbol, then selected and centered or left unselected. Redraw is restored and the
        /// display refreshed in finally, and errors are swallowed.
        /// </summary>
        internal void AddAttributeSymbol(AFAttribute attribute, Symbol elementSym, string traceName, bool bSelectAndCenter)
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());
            if (attribute == null || elementSym == null || traceName == null)
            {
                return;
            }

            bool bReDraw = mConnect.Redraw;
            mConnect.Redraw = false;
            try
            {
                Symbol symbol = AddAttributeSymbol(attribute, traceName);
                if (symbol == null)
                {
                    return;
                }

                // *** keep the attached symbols in the bounding rect from updating...
                MyRectangle bRect = AFUtilities.GetAllAttachedSymbolsRectangle(elementSym);
                AdjustAttribute(attribute, symbol, bRect);
                AttachToParent(elementSym, symbol);

                if (bSelectAndCenter)
                {
                    SelectAndCenterSymbol(symbol, true);
                }
                else
                {
                    symbol.Selected = false;
                }

                AFUtilities.WriteLineSymbol(symbol);
                MyMarshalRelease.ComRelease(symbol);
            }
            catch
            {
            }
            finally
            {
                mConnect.Redraw = bReDraw;
                if (PBDisplay != null)
                {
                    PBDisplay.Refresh();
                }
            }
        }

        /// <summary>
        /// Turns dropped or pasted text into symbols: each '\n'-separated line is resolved to AF
        /// objects and placed at the drop point, with each later item stacked below the previous
        /// one. Returns true when at least one line resolved to a PI System. sym receives the last
        /// element symbol created. The property view is held back during the parse and updated
        /// later through mIdlePropertyObject.
        /// </summary>
        internal bool ParseString(string dropStr, int xPos, int yPos, bool fromClipBoard, out PBObjLib.Symbol sym)
        {
            bool retval = false;
            var strs = dropStr.Split('\n');

            bool savedIgnoreElementEvents = IgnoreElementEvents;
            bool bSavedSuspendPropertyViewChange = mConnect.SuspendPropertyViewChange;
            string elementName = string.Empty;
            int symHeight = 0;
            sym = null;
            // Property view changes are suspended for the whole parse and the saved value restored
            // in finally; mIdlePropertyObject is cleared so a failed parse leaves nothing queued
            // for OnIdleCall.
            mConnect.SuspendPropertyViewChange = true;
            mIdlePropertyObject = null;  // reset the object in case something breaks...
            try
            {
                for (int i = 0; i < strs.Length; i++)
                {
                    string line = strs[i];
                    OSIsoft.AF.PISystem clipboardPISys;
                    OSIsoft.AF.AFDatabase clipboardDb;
                    OSIsoft.AF.Asset.AFElement element;
                    OSIsoft.AF.Asset.AFAttribute attr;
                    OSIsoft.AF.Asset.AFElementTemplate elementTemplate;
                    OSIsoft.AF.Asset.AFAttributeTemplate attrTemplate;

                    // PBI 1911 & PBI 4049 - Support Multiple Paths from both AF and EM simultaneously
                    if (fromClipBoard)
                    {
                        // Clipboard text and plain paths are decoded by different AFPersist calls,
                        // but both fill the same outputs.
                        AFPersist.GetClipboardObject(line, out clipboardPISys, out clipboardDb, out element, out attr, out elementTemplate, out attrTemplate);
                    }
                    else
                    {
                        AFPersist.GetClipboardObjectFromPath(line, out clipboardPISys, 
                            out clipboardDb, out element, out attr, out elementTemplate, out attrTemplate);
                    }

                    // Once any line resolves to a PI System the result stays true for the
                    // remaining lines.
                    retval = ((clipboardPISys != null) || retval);

                    if (clipboardPISys != null)
                    {
                        if (attr != null)
                        {
                            PBSymLib.IDualTrend dropTrend;
                            // An attribute dropped onto a trend becomes a new trace; otherwise it
                            // becomes a value symbol, attached to the element symbol under the
                            // point when there is one and free-standing when not.
                            DroppedOnTrend(xPos, yPos, out dropTrend);
                            var traceName = OSIsoft.PB.AF2.AFDataSet.BuildColumnName(mConnect, attr, null);
                            if (dropTrend != null)
                            {
                                AddTrace(traceName, dropTrend);
                            }
                            else
                            {
                                bool matchMade;

                                // Added support for creating an attribute on an existing symbol
                                Symbol existingEltSymbol = AFUtilities.ElementSymbolUnderneath(PBDisplay, element, xPos, yPos, out matchMade);
                                if (existingEltSymbol != null)
                                {
                                    AddAttributeSymbol(attr, existingEltSymbol, traceName, true);
                                    MyRectangle bRect = GetBoundingSymbolRectangles(existingEltSymbol);
                                    // The bounding height of what was just placed feeds the
                                    // stacking step at the end of the loop.
                                    symHeight = bRect.Height;
                                }
                                else
                                {
                                    Symbol symbol = AddAttributeSymbol(attr, xPos, yPos, traceName);
                                    MyRectangle bRect = GetBoundingSymbolRectangles(symbol);
                                    symHeight = bRect.Height;
                                    MyMarshalRelease.ComRelease(symbol);
                                }

                                MyMarshalRelease.ComRelease(existingEltSymbol);

                                mIdlePropertyObject = attr;
                            }
                        }
                        else if (element != null)
                        {
                            mIdlePropertyObject = element;

                            PBSymLib.IDualTrend aTrend = null;
                            if (fromClipBoard)
                            {
                                // Only clipboard drops check for a trend; path-based lines always
                                // create element symbols.
                                DroppedOnTrend(xPos, yPos, out aTrend);
                            }

                            elementName = element.Name;
                            if (aTrend != null)
                            {
                                if ((element != null) && (0 < element.Attributes.Count))
                                {
                                    // The trend trace uses the element's first attribute unless
                                    // the template's default attribute, or failing that the
                                    // element's own default attribute, names another one.
                                    attr = element.Attributes[0];

                                    if (element.Template != null && element.Template.DefaultAttribute != null)
                                    {
                                        attr = element.Attributes[element.Template.DefaultAttribute.Name];
                                    }
                                    else if (element.DefaultAttribute != null)
                                    {
                                        attr = element.Attributes[element.DefaultAttribute.Name];
                                    }

                                    var traceName = OSIsoft.PB.AF2.AFDataSet.BuildColumnName(mConnect, attr, null);
                                    AddTrace(traceName, aTrend);
                                }
                            }
                            else
                            {
                                AFElement maybeSelectedElement = element;
                                Symbol parentSymbol = null;

                                if (maybeSelectedElement != null)
                                {
                                    //Create a new symbol of the element...
                                    bool isASubElement = HelperClass.IsASubElement(element);
                                    IgnoreElementEvents = true;
                                    // Element events are ignored while the element's symbol tree
                                    // is created so the element handlers do not react to it; the
                                    // saved value is restored right away and again in finally.
                                    sym = AddSymbolFromElement(maybeSelectedElement, xPos, yPos, true, ref symHeight, fromClipBoard);
                                    IgnoreElementEvents = savedIgnoreElementEvents;
                                    mIdlePropertyObject = maybeSelectedElement;
                                }

                                MyMarshalRelease.ComRelease(parentSymbol);
                            }
                        }
                        // Moves the next item below what was just placed: dropped at y 500 with a
                        // bounding height of 120, the next line is placed at 500 - 120 - 1 = 379.
                        // Lines that do not resolve leave the position unchanged.
                        yPos = yPos - symHeight - 1;
                        symHeight = 0;
                    }
                }
            }
            catch (Exception e)
            {
                AFUtilities.ShowErrorMessage(e, mConnect);
            }
            finally
            {
                IgnoreElementEvents = savedIgnoreElementEvents;
                mConnect.SuspendPropertyViewChange = bSavedSuspendPropertyViewChange;
            }
            return retval;
        }

        /// <summary>
        /// Asks the user whether to make a copy of the element; a null element returns No without
        /// asking.
        /// </summary>
        internal DialogResult CopyElementMessage(AFElement element)
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());
            if (element == null)
            {
                return DialogResult.No;
            }

            return MessageBox.Show(mConnect.ResourceStr("MSG_WANT_TO_MAKE_COPY"), mConnect.ResourceStr("DUPLICATE_ELEMENT_CAPTION"), MessageBoxButtons.YesNo);
        }

        /// <summary>
        /// Computes the Top (Y) and Left (X) a symbol would take next to parentSym on the given
        /// side, one unit away, centered along the other axis, with y growing upward. For a parent
        /// with Top 500 and Height 94 and a label 20 high: "Top" gives 500 + 20 + 1 = 521, "Bottom"
        /// gives 500 - 94 - 1 = 405, and "Center" gives 500 - (94 - 20) / 2 = 463. Null parent or
        /// position returns (0, 0).
        /// </summary>
        private Point GetRelativePosition(Symbol sym, Symbol parentSym, string position)
        {
            Point relPos = new Point(0, 0);
            if ((parentSym != null) && (position != null))
            {
                // one pixel away from the parent element...
                Int32 positionOffset = 1;

                switch (position)
                {
                    case "Top":
                    {
                        relPos.Y = parentSym.Top + sym.Height + positionOffset;
                        relPos.X = CenterVerticalPoint(sym, parentSym);
                    }
                    break;
                    case "Left":
                    {
                        relPos.Y = CenterHorizontalPoint(sym, parentSym);
                        relPos.X = parentSym.Left - sym.Width - positionOffset;
                    }
                    break;
                    case "Right":
                    {
                        relPos.Y = CenterHorizontalPoint(sym, parentSym);
                        relPos.X = parentSym.Left + parentSym.Width + positionOffset;
                    }
                    break;
                    case "Center":
                    {
                        Int32 halfHeight = (parentSym.Height - sym.Height) / 2;
                        relPos.Y = parentSym.Top - halfHeight;
                        Int32 halfWidth = (parentSym.Width - sym.Width) / 2;
                        relPos.X = parentSym.Left + halfWidth;
                    }
                    break;
                    case "Bottom":
                    default:
                    {
                        relPos.Y = parentSym.Top - parentSym.Height - positionOffset;
                        relPos.X = CenterVerticalPoint(sym, parentSym);
                    }
                    break;
                }
            }
            return relPos;
        }

        /// <summary>
        /// Moves sym beside parentSym and clamps it to the display; a connector parent supplies its
        /// own Left and Top instead of a side-relative spot. Any null argument returns false
        /// without moving anything.
        /// </summary>
        private bool SetPositionInfo(Symbol sym, Symbol parentSym, string position)
        {
            if (sym == null || parentSym == null || position == null)
            {
                return false;
            }

            Point relPosPoint = new Point(parentSym.Left, parentSym.Top);

            if (!AFUtilities.IsConnector(parentSym))
            {
                relPosPoint = GetRelativePosition(sym, parentSym, position);
            }


            sym.Top = NormalizedTop(sym, relPosPoint.Y);
            sym.Left = NormalizedLeft(sym, relPosPoint.X);

            AFUtilities.WriteLineSymbol(sym);

            return true;
        }

        /// <summary>
        /// Places a label beside its element symbol through SetPositionInfo.
        /// </summary>
        private void PositionLabel(Symbol labelSym, Symbol elementSym, string position)
        {
            SetPositionInfo(labelSym, elementSym, position);
        }

        /// <summary>
        /// Marks the label as a name or description label through its named values, optionally sets
        /// the background color, and fills in the element's name or description.
        /// </summary>
        private void UpdateLabel(IDualText labelSymbol, AFElement element, bool bUseName, bool bUpdateBackgroundColor)
        {
            if (labelSymbol != null)
            {
                AFUtilities.UpdateLabelNameValues((Symbol)labelSymbol, bUseName);
                if (bUpdateBackgroundColor)
                {
                    labelSymbol.BackgroundColor = kiTransparentBackgroundColor;
                }

                if (bUseName)
                {
                    labelSymbol.Contents = element.Name;
                }
                else
                {
                    labelSymbol.Contents = element.Description;
                }
            }
        }

        /// <summary>
        /// Creates a text label holding the element's name or description, or returns null when
        /// that text is empty or the symbol already has that kind of label. Redraw is off only
        /// around the add and restored in finally; errors are reported and give null.
        /// </summary>
        private Symbol CreateLabel(Symbol sym, AFElement element, bool bUseName)
        {
            Symbol retSymbol = null;

            if (element == null)
            {
                return null;
            }

            if (bUseName)
            {
                if ((element.Name == null) || (element.Name.Length == 0))
                {
                    return null;
                }
            }
            if (!bUseName)
            {
                if ((element.Description == null) || (element.Description.Length == 0))
                {
                    return null;
                }
            }

            bool bRedraw = mConnect.Redraw;

            try
            {
                if (sym != null)
                {
                    if (AFUtilities.ElementLabelSymbolExist(sym, bUseName))
                    {
                        return null;
                    }
                }

                Symbols displaySymbols = PBDisplay.Symbols;
                mConnect.Redraw = false;

                retSymbol = (Symbol)displaySymbols.Add(pbSYMBOLTYPE.pbSymbolTextField, null);
                mConnect.Redraw = bRedraw;

                if (retSymbol != null)
                {
                    IDualText labelSymbol = (IDualText)retSymbol;
                    UpdateLabel(labelSymbol, element, bUseName, true);
                }
            }
            catch (System.Exception e)
            {
                AFUtilities.ShowErrorMessage(e, mConnect);
            }
            finally
            {
                mConnect.Redraw = bRedraw;
            }
            return retSymbol;
        }
        /// <summary>
        /// Creates a disabled text label holding the attribute's name or description, but only when
        /// LabelForAttributes is set; otherwise, or when the text is empty or an argument is null,
        /// it returns null.
        /// </summary>
        private Symbol CreateLabel(Symbol sym, AFAttribute attribute, bool bUseName)
        {
            Symbol retSymbol = null;

            if (sym == null || attribute == null)
            {
                return null;
            }

            if (bUseName)
            {
                if ((attribute.Name == null) || (attribute.Name.Length == 0))
                {
                    return null;
                }
            }
            if (!bUseName)
            {
                if ((attribute.Description == null) || (attribute.Description.Length == 0))
                {
                    return null;
                }
            }

            bool bRedraw = mConnect.Redraw;

            try
            {
                if (mConnect.AppSet.LabelForAttributes)
                {
                    IDualText labelSymbol = null;
                    Symbols displaySymbols = PBDisplay.Symbols;
                    mConnect.Redraw = false;

                    retSymbol = (Symbol)displaySymbols.Add(pbSYMBOLTYPE.pbSymbolTextField, null);
                    mConnect.Redraw = bRedraw;
                    if (retSymbol != null)
                    {
                        retSymbol.Enabled = false;
                        labelSymbol = (IDualText)retSymbol;
                        if (bUseName)
                        {
                            labelSymbol.Contents = attribute.Name;
                        }
                        else
                        {
                            labelSymbol.Contents = attribute.Description;
                        }
                        labelSymbol.BackgroundColor = kiTransparentBackgroundColor;
                    }
                }
            }
            catch (System.Exception e)
            {
                AFUtilities.ShowErrorMessage(e, mConnect);
            }
            finally
            {
                mConnect.Redraw = bRedraw;
            }
            return retSymbol;
        }

        /// <summary>
        /// Creates an element label and places it on the given side of sym: through PositionLabel
        /// when bAdjustForOverlapping is set, otherwise straight from GetRelativePosition with
        /// clamping. Errors give whatever label was made so far.
        /// </summary>
        private Symbol CreateLabel(Symbol sym, AFElement element, string position, bool bAdjustForOverlapping, bool bUseName)
        {
            Symbol labelSym = null;

            try
            {
                labelSym = CreateLabel(sym, element, bUseName);

                if (labelSym != null)
                {
                    if (bAdjustForOverlapping)
                    {
                        PositionLabel(labelSym, sym, position);
                    }
                    else
                    {
                        Point relPosPoint = GetRelativePosition(labelSym, sym, position);
                        labelSym.Left = NormalizedLeft(labelSym, relPosPoint.X);
                        labelSym.Top = NormalizedTop(labelSym, relPosPoint.Y);
                        AFUtilities.WriteLineSymbol(labelSym);
                    }
                }
            }
            catch (Exception)
            {
            }

            return labelSym;
        }

        /// <summary>
        /// Adds name and description labels for an element with no parent symbol, as the settings
        /// allow. The name label is moved to the last right-click point; the flag is then set so
        /// the description label goes through PositionLabel, which leaves it where it was created
        /// because there is no parent symbol.
        /// </summary>
        internal void AddContextLabel(AFElement element, string position, bool bAdjustForOverlapping)
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());

            if (mConnect.AppSet.ShowNameLabel)
            {
                Symbol labelSym = CreateLabel(null, element, position, bAdjustForOverlapping, true);
                if (labelSym != null)
                {
                    bAdjustForOverlapping = true;
                    labelSym.Left = RightClickXPosition;
                    labelSym.Top = RightClickYPosition;

                    labelSym.Selected = false;
                }
                MyMarshalRelease.ComRelease(labelSym);
            }

            if (mConnect.AppSet.ShowDescriptionLabel)
            {
                Symbol labelSym = CreateLabel(null, element, position, bAdjustForOverlapping, false);
                if (labelSym != null) labelSym.Selected = false;
                MyMarshalRelease.ComRelease(labelSym);
            }
        }

        /// <summary>
        /// Adds name and description labels for an element as the settings allow, placing each
        /// beside sym and attaching it there; after a name label is made, the description label is
        /// placed through PositionLabel. Each label is released after use.
        /// </summary>
        internal void AddLabel(Symbol sym, AFElement element, string position, bool bAdjustForOverlapping)
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());

            Symbol labelSym = null;

            if (mConnect.AppSet.ShowNameLabel)
            {
                labelSym = CreateLabel(sym, element, position, bAdjustForOverlapping, true);
                if (labelSym != null)
                {
                    bAdjustForOverlapping = true;
                    if (sym != null)
                        AttachToParent(sym, labelSym);
                    labelSym.Selected = false;
                }

                MyMarshalRelease.ComRelease(labelSym);
            }

            if (mConnect.AppSet.ShowDescriptionLabel)
            {
                labelSym = CreateLabel(sym, element, position, bAdjustForOverlapping, false);

                if ((sym != null) && (labelSym != null)) AttachToParent(sym, labelSym);
                if (labelSym != null) labelSym.Selected = false;

                MyMarshalRelease.ComRelease(labelSym);
            }
        }

        /// <summary>
        /// Places a symbol just outside rect on the given side and centers it along the other axis,
        /// on mCenterSymbol when set and otherwise on rect; "Center" centers on both axes. Returns
        /// rect grown to cover the symbol, so successive calls stack symbols outward. For "Bottom"
        /// with a rect bottom of 400, the symbol's top becomes 399, normalized.
        /// </summary>
        private MyRectangle UpdateSymbolPosition(MyRectangle rect, Symbol symbol, string position)
        {
            if (rect == null || symbol == null)
            {
                return rect;
            }

            bool oldUserCalculate = false;
            bool isConnector = AFUtilities.IsConnector(symbol);
            // A connector is moved with UserCalculate switched on, and the previous setting is put
            // back in finally even if the move throws.
            if (isConnector)
            {
                PBSymLib.IDualConnector connector = (PBSymLib.IDualConnector)symbol;
                oldUserCalculate = connector.UserCalculate;
                connector.UserCalculate = true;
            }

            try
            {
                switch (position)
                {
                    case "Top":
                        {
                            CenterVertical(symbol, mCenterSymbol, rect);
                            AFUtilities.UpdateSymbolTop(symbol, NormalizedTop(symbol, rect.Top + symbol.Height + 1));
                            break;
                        }
                    case "Left":
                        {
                            CenterHorizontal(symbol, mCenterSymbol, rect);
                            AFUtilities.UpdateSymbolLeft(symbol, NormalizedLeft(symbol, rect.Left - symbol.Width - 1));
                            break;
                        }
                    case "Right":
                        {
                            CenterHorizontal(symbol, mCenterSymbol, rect);
                            // "Right" sets the left edge one unit past rect without clamping,
                            // unlike the other sides.
                            AFUtilities.UpdateSymbolLeft(symbol, rect.Right + 1);
                            break;
                        }
                    case "Center":
                        {
                            CenterHorizontal(symbol, mCenterSymbol, rect);
                            CenterVertical(symbol, mCenterSymbol, rect);
                            break;
                        }
                    case "Bottom":
                    default:
                        {
                            CenterVertical(symbol, mCenterSymbol, rect);
                            AFUtilities.UpdateSymbolTop(symbol, NormalizedTop(symbol, rect.Bottom - 1));
                            break;
                        }
                }
            }
            finally
            {
                if (isConnector)
                {
                    PBSymLib.IDualConnector connector = (PBSymLib.IDualConnector)symbol;
                    connector.UserCalculate = oldUserCalculate;
                }
            }

            // Can't optimize for connector...
            return AFUtilities.Union(rect, AFUtilities.SymbolRect(symbol));
        }

        /// <summary>
        /// True only for "Top" and "Bottom"; null and every other string give false.
        /// </summary>
        private bool PositionVertical(string position)
        {
            if (position == null)
            {
                return false;
            }
            return (position == "Bottom") || (position == "Top");
        }

        /// <summary>
        /// Gives the side across from the given one; "Center", null and any unknown string give
        /// "Center".
        /// </summary>
        private string OppositePosition(string position)
        {
            string retPosition = "Center";
            if (position == null)
            {
                return retPosition;
            }
            switch (position)
            {
                case "Top":
                {
                    retPosition = "Bottom";
                }
                break;
                case "Left":
                {
                    retPosition = "Right";
                }
                break;
                case "Right":
                {
                    retPosition = "Left";
                }
                break;
                case "Bottom":
                {
                    retPosition = "Top";
                }
                break;
                case "Center":
                default:
                {
                    retPosition = "Center";
                }
                break;
            }
            return retPosition;
        }

        /// <summary>
        /// Creates the name label for a value symbol when LabelForAttributes is set;
        /// descriptionLabel stays null here.
        /// </summary>
        private void CreateLabels(Symbol symbol, AFAttribute attribute, out Symbol nameLabel, out Symbol descriptionLabel)
        {
            nameLabel = null;
            descriptionLabel = null;

            if (symbol == null || attribute == null)
            {
                return;
            }

            bool bShouldLabelNames = mConnect.AppSet.LabelForAttributes;
            bool bShouldLabelDescriptions = false;

            if (mConnect.AppSet.LabelForAttributes)
            {
                if (bShouldLabelNames)
                {
                    nameLabel = CreateLabel(symbol, attribute, true);
                }
                if (bShouldLabelDescriptions)
                {
                    descriptionLabel = CreateLabel(symbol, attribute, false);
                }
            }
        }

        /// <summary>
        /// Creates element labels from the settings; for sub-elements the name label follows
        /// LabelForSubElements instead of ShowNameLabel, while the description label follows
        /// ShowDescriptionLabel in both cases.
        /// </summary>
        private void CreateLabels(Symbol symbol, AFElement element, out Symbol nameLabel, out Symbol descriptionLabel)
        {
            nameLabel = null;
            descriptionLabel = null;

            if (symbol == null || element == null)
            {
                return;
            }

            bool bIsASubElement = HelperClass.IsASubElement(element);

            bool bShouldLabelNames = mConnect.AppSet.ShowNameLabel;
            bool bShouldLabelDescriptions = mConnect.AppSet.ShowDescriptionLabel;
            if (bIsASubElement)
            {
                bShouldLabelNames = mConnect.AppSet.LabelForSubElements;
            }

            if (bShouldLabelNames)
            {
                nameLabel = CreateLabel(symbol, element, true);
            }
            if (bShouldLabelDescriptions)
            {
                descriptionLabel = CreateLabel(symbol, element, false);
            }
        }

        /// <summary>
        /// True when the two sides face each other, such as "Bottom" with "Top" or "Right" with
        /// "Left"; layout code then places the labels or attributes before the main symbol. Null or
        /// matching sides give false.
        /// </summary>
        private bool PositionFirst(string anchorPosition, string position)
        {
            if ((anchorPosition == null) || (position == null))
            {
                return false;
            }
            if (((anchorPosition == "Bottom") && (position == "Top"))
                || ((anchorPosition == "Right") && (position == "Left"))
                || ((anchorPosition == "Top") && (position == "Bottom"))
                || ((anchorPosition == "Left") && (position == "Right")))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True only for "Left" and "Right".
        /// </summary>
        private bool HorizontalPosition(string position)
        {
            if (position == null)
            {
                return false;
            }
            return (position == "Left") || (position == "Right");
        }

        /// <summary>
        /// Rectangle covering the symbol and the symbols attached to it, one level deep; connectors
        /// are walked through their connector Attachments. Each attached symbol is released after
        /// measuring; a null symbol gives an empty rectangle.
        /// </summary>
        private MyRectangle GetSymbolAndAttachmentsRectangle(Symbol symbol)
        {
            if (symbol == null)
            {
                return new MyRectangle();
            }

            MyRectangle foundRect = AFUtilities.SymbolRect(symbol);
            if (!AFUtilities.IsConnector(symbol))
            {
                SymbolAttachments symbolAttachments = symbol.SymbolAttachments;
                for (int i = 1; i <= symbolAttachments.Count; i++)
                {
                    Symbol attachedSym = symbolAttachments.Item(i);
                    if (attachedSym != null)
                        foundRect = AFUtilities.Union(foundRect, AFUtilities.SymbolRect(attachedSym));
                    MyMarshalRelease.ComRelease(attachedSym);
                }
                MyMarshalRelease.ComRelease(symbolAttachments);
            }
            else
            {
                PBSymLib.IDualConnector connector = (PBSymLib.IDualConnector)symbol;
                PBSymLib.IDualAttachments connectorSymbolAttachments = connector.Attachments;
                for (int i = 1; i <= connectorSymbolAttachments.Count; i++)
                {
                    Symbol attachedSym = (Symbol)connectorSymbolAttachments.Item(i).Symbol;
                    if (attachedSym != null)
                        foundRect = AFUtilities.Union(foundRect, AFUtilities.SymbolRect(attachedSym));
                    MyMarshalRelease.ComRelease(attachedSym);
                }
                MyMarshalRelease.ComRelease(connectorSymbolAttachments);
            }
            return foundRect;
        }

        /// <summary>
        /// Same as GetSymbolAndAttachmentsRectangle but recursive, so attachments of attachments
        /// are included; ParseString and AddSymbolFromElement use it to measure whole symbol trees.
        /// </summary>
        private MyRectangle GetBoundingSymbolRectangles(Symbol symbol)
        {
            if (symbol == null)
            {
                return new MyRectangle();
            }

            MyRectangle foundRect = AFUtilities.SymbolRect(symbol);
            if (!AFUtilities.IsConnector(symbol))
            {
                SymbolAttachments symbolAttachments = symbol.SymbolAttachments;
                for (int i = 1; i <= symbolAttachments.Count; i++)
                {
                    Symbol attachedSym = symbolAttachments.Item(i);
                    if (attachedSym != null)
                        foundRect = AFUtilities.Union(foundRect, GetBoundingSymbolRectangles(attachedSym));
                    MyMarshalRelease.ComRelease(attachedSym);
                }
                MyMarshalRelease.ComRelease(symbolAttachments);
            }
            else
            {
                PBSymLib.IDualConnector connector = (PBSymLib.IDualConnector)symbol;
                PBSymLib.IDualAttachments connectorSymbolAttachments = connector.Attachments;
                for (int i = 1; i <= connectorSymbolAttachments.Count; i++)
                {
                    Symbol attachedSym = (Symbol)connectorSymbolAttachments.Item(i).Symbol;
                    if (attachedSym != null)
                        foundRect = AFUtilities.Union(foundRect, GetBoundingSymbolRectangles(attachedSym));
                    MyMarshalRelease.ComRelease(attachedSym);
                }
                MyMarshalRelease.ComRelease(connectorSymbolAttachments);
            }
            return foundRect;
        }

        /// <summary>
        /// Places a main symbol and, when it has attribute children, their value symbols and
        /// labels. If the requested side and the AttributePosition setting are orthogonal,
        /// attributes are laid out along AttributePosition against the label rectangle, otherwise
        /// along the requested side. PositionFirst decides whether the main symbol is placed before
        /// or after them. Without children only the main symbol is placed. Flags and mCenterSymbol
        /// are restored in finally, and errors are swallowed.
        /// </summary>
        private MyRectangle UpdateSymbolPosition(SymbolInfo symbolInfo, MyRectangle rect, string position, ref MyRectangle inLabelRect)
        {
            if (rect == null || symbolInfo == null || symbolInfo.MainSymbol == null || position == null)
            {
                return rect;
            }

            bool originalIgnoreAttachmentEvents = IgnoreAttachmentEvents;
            Symbol originalCenterSymbol = mCenterSymbol;

            try
            {
                if (0 < symbolInfo.SymbolInfoListCount)
                {
                    bool bSelected = false;
                    bool bPositionVertical = PositionVertical(position);
                    bool bPositionsAreOrthogonal = PositionsAreOrthogonal(position, mConnect.AppSet.AttributePosition);
                    // For example, position "Bottom" with AttributePosition "Right" is orthogonal,
                    // so attributes use "Right"; PositionFirst("Bottom", "Right") is false, so the
                    // main symbol is placed first.
                    string usedMainPosition = bPositionsAreOrthogonal ? mConnect.AppSet.AttributePosition : position;
                    bool bPositionFirst = PositionFirst(position, mConnect.AppSet.AttributePosition);
                    string usedLabelPosition = mConnect.AppSet.AttributeLabelPosition;

                    MyRectangle tempRect = bPositionsAreOrthogonal ? inLabelRect : rect;

                    if (!bPositionFirst)
                    {
                        rect = UpdateSymbolPosition(rect, symbolInfo.MainSymbol, position);
                        inLabelRect = AFUtilities.Union(inLabelRect, rect);
                        bSelected = true;
                    }

                    for (int i = 0; i < symbolInfo.SymbolInfoList.Count; i++)
                    {
                        SymbolInfo currentSymbolInfo = symbolInfo.SymbolInfoList[i] as SymbolInfo;
                        if (currentSymbolInfo != null)
                        {
                            // *** testing CY13 formerly ValueStream, but really AFChild
                            if (currentSymbolInfo.AFObject is AFAttribute)
                            {
                                Symbol parentSymbol = currentSymbolInfo.MainSymbol;
                                AFAttribute attribute = currentSymbolInfo.AFObject as AFAttribute;
                                Symbol nameLabel = null;
                                Symbol descriptionLabel = null;

                                CreateLabels(parentSymbol, attribute, out nameLabel, out descriptionLabel);

                                currentSymbolInfo.Label1 = nameLabel;
                                currentSymbolInfo.Label2 = descriptionLabel;

                                tempRect = bPositionsAreOrthogonal ? inLabelRect : rect;

                                if (bPositionsAreOrthogonal)
                                {
                                    if (HorizontalPosition(usedMainPosition))
                                    {
                                        // Attributes placed to the left or right are measured
                                        // against the main symbol and what is attached to it, so
                                        // they sit beside the whole group.
                                        tempRect = GetSymbolAndAttachmentsRectangle(symbolInfo.MainSymbol);
                                    }
                                    else
                                    {
                                        tempRect = inLabelRect;
                                    }
                                }
                                else
                                {
                                    tempRect = rect;
                                }

                                if (bSelected)
                                {
                                    // Once the main symbol is placed, attributes center on it
                                    // rather than on the rectangle.
                                    mCenterSymbol = symbolInfo.MainSymbol;
                                }

                                MyRectangle otherInLabelRect = inLabelRect;
                                string otherUsedLabelPosition = usedLabelPosition;
                                if (bPositionsAreOrthogonal && HorizontalPosition(usedMainPosition))
                                {
                                    tempRect = AFUtilities.SymbolRect(symbolInfo.MainSymbol);
                                    otherInLabelRect = tempRect;
                                }
                                tempRect = LayoutLabels(currentSymbolInfo, false, tempRect, ref otherInLabelRect, usedMainPosition, otherUsedLabelPosition);
                                inLabelRect = AFUtilities.Union(inLabelRect, otherInLabelRect);

                                // The anchor is put back after each attribute so the next one
                                // starts from the same state.
                                mCenterSymbol = originalCenterSymbol;

                                if (bPositionsAreOrthogonal)
                                {
                                    inLabelRect = AFUtilities.Union(inLabelRect, tempRect);
                                }
                                else
                                {
                                    rect = AFUtilities.Union(rect, tempRect);
                                }

                                // Label attachments are made with attachment events ignored so
                                // AfterSymbolAttached does not repair them again; the flag is
                                // restored right after.
                                IgnoreAttachmentEvents = true;

                                // We need to preserve the attachments size because the attachments should be ignored in the adjustment process.
                                if (nameLabel != null)
                                {
                                    AttachToParent(parentSymbol, nameLabel);
                                }
                                MyMarshalRelease.ComRelease(nameLabel);

                                if (descriptionLabel != null)
                                {
                                    AttachToParent(parentSymbol, descriptionLabel);
                                }
                                MyMarshalRelease.ComRelease(descriptionLabel);

                                IgnoreAttachmentEvents = originalIgnoreAttachmentEvents;
                            }
                        }
                    }

                    if (bPositionFirst)
                    {
                        rect = UpdateSymbolPosition(rect, symbolInfo.MainSymbol, position);
                        inLabelRect = AFUtilities.Union(inLabelRect, rect);
                    }
                }
                else
                {
                    rect = UpdateSymbolPosition(rect, symbolInfo.MainSymbol, position);
                }
            }
            catch
            {
            }
            finally
            {
                IgnoreAttachmentEvents = originalIgnoreAttachmentEvents;
                mCenterSymbol = originalCenterSymbol;
            }
            return rect;
        }

        /// <summary>
        /// Places up to two labels in turn on the given side. With "Center" only the first label is
        /// centered; the second is then placed below the first, measured against the first label
        /// alone, and the rectangle up to that point is merged into inLabelRect. Returns the
        /// rectangle after the last label.
        /// </summary>
        private MyRectangle UpdateLabelPosition(Symbol label1, Symbol label2, MyRectangle rect, ref MyRectangle inLabelRect, string labelPosition)
        {
            if (label1 != null)
            {
                rect = UpdateSymbolPosition(rect, label1, labelPosition);

                // only valid for the first label
                if (labelPosition == "Center")
                {
                    labelPosition = "Bottom";
                    inLabelRect = AFUtilities.Union(rect, inLabelRect);
                    rect = AFUtilities.SymbolRect(label1);
                }
            }
            if (label2 != null)
            {
                rect = UpdateSymbolPosition(rect, label2, labelPosition);
            }

            return rect;
        }

        /// <summary>
        /// Lays out a main symbol, its attributes and its labels. When the label side is not
        /// "Center", not orthogonal to the main side, and there are labels, main symbol and labels
        /// stack along the main side in PositionFirst order. Otherwise the main symbol is placed
        /// first and the labels are placed around it on labelPosition. rect and inLabelRect grow to
        /// cover everything, and mCenterSymbol is restored in finally.
        /// </summary>
        private MyRectangle LayoutLabels(SymbolInfo symbolInfo, bool bIsSubElement, MyRectangle rect, ref MyRectangle inLabelRect, string position, string labelPosition)
        {
            if (symbolInfo == null || symbolInfo.MainSymbol == null || position == null || labelPosition == null)
            {
                return rect;
            }

            Symbol originalCenterSymbol = mCenterSymbol;

            try
            {
                bool bPositionsAreOrthogonal = PositionsAreOrthogonal(position, labelPosition);
                if ((labelPosition != "Center") && (!bPositionsAreOrthogonal) && ((symbolInfo.Label1 != null) || (symbolInfo.Label2 != null)))
                {
                    bool bSelected = false;
                    bool bPositionFirst = PositionFirst(position, labelPosition);

                    if (!bPositionFirst && symbolInfo.MainSymbol != null)
                    {
                        rect = UpdateSymbolPosition(symbolInfo, rect, position, ref inLabelRect);
                        inLabelRect = AFUtilities.Union(rect, inLabelRect);
                        bSelected = true;
                    }

                    MyRectangle tempRect = bIsSubElement ? rect : inLabelRect;

                    if (bSelected)
                    {
                        mCenterSymbol = symbolInfo.MainSymbol;
                    }
                    // Labels in this branch are placed along the main side, centered on the main
                    // symbol when it has already been placed.
                    tempRect = UpdateLabelPosition(symbolInfo.Label1, symbolInfo.Label2, tempRect, ref inLabelRect, position);
                    mCenterSymbol = originalCenterSymbol;

                    rect = AFUtilities.Union(rect, tempRect);
                    inLabelRect = AFUtilities.Union(tempRect, inLabelRect);


                    if (bPositionFirst && symbolInfo.MainSymbol != null)
                    {
                        tempRect = UpdateSymbolPosition(symbolInfo, tempRect, position, ref inLabelRect);
                        rect = AFUtilities.Union(rect, tempRect);
                        inLabelRect = AFUtilities.Union(tempRect, inLabelRect);
                    }
                }
                else
                {
                    if (symbolInfo.Label1 != null || symbolInfo.Label2 != null)
                    {
                        if (symbolInfo.MainSymbol != null)
                        {
                            rect = UpdateSymbolPosition(symbolInfo, rect, position, ref inLabelRect);
                        }

                        mCenterSymbol = symbolInfo.MainSymbol;
                        inLabelRect = AFUtilities.Union(rect, inLabelRect);

                        MyRectangle tempRect;
                        if (PositionVertical(position))
                        {
                            // The starting rectangle combines the label area with the main symbol
                            // along the axis of the main side.
                            tempRect = inLabelRect.CreateVerticalCombination(AFUtilities.SymbolRect(symbolInfo.MainSymbol));
                        }
                        else
                        {
                            tempRect = inLabelRect.CreateHorizontalCombination(AFUtilities.SymbolRect(symbolInfo.MainSymbol));
                        }

                        if (labelPosition == "Center")
                        {
                            // Centered labels are measured against the main symbol alone.
                            tempRect = AFUtilities.SymbolRect(symbolInfo.MainSymbol);
                            labelPosition = "Center";
                        }

                        if (HorizontalPosition(labelPosition))
                        {
                            // Labels placed left or right go beside the main symbol and everything
                            // attached to it.
                            tempRect = GetSymbolAndAttachmentsRectangle(symbolInfo.MainSymbol);
                        }

                        tempRect = UpdateLabelPosition(symbolInfo.Label1, symbolInfo.Label2, tempRect, ref inLabelRect, labelPosition);
                        inLabelRect = AFUtilities.Union(tempRect, inLabelRect);
                        inLabelRect = AFUtilities.Union(rect, inLabelRect);
                    }
                    else
                    {
                        if (symbolInfo.MainSymbol != null)
                        {
                            rect = UpdateSymbolPosition(symbolInfo, rect, position, ref inLabelRect);
                        }
                        inLabelRect = AFUtilities.Union(rect, inLabelRect);
                    }
                }
            }
            finally
            {
                mCenterSymbol = originalCenterSymbol;
            }
            return rect;
        }

        /// <summary>
        /// Element layout entry point without duplicating.
        /// </summary>
        private Symbol AddSymbol(AFElement element, ref MyRectangle rect, ref MyRectangle inLabelRect, bool bTopMost, bool bFromDrop)
        {
            return AddSymbol(element, ref rect, ref inLabelRect, bTopMost, false, bFromDrop);
        }

        /// <summary>
        /// Recursively builds the symbol tree for an element. Sub-elements placed "Top" or "Left"
        /// are built first, and the side used for this symbol flips to the opposite one, so the
        /// element lands on the far side of the rectangle its children filled; otherwise the
        /// children are built after it. In between, sub-element labels, default and additional
        /// attribute value symbols are created, laid out by LayoutLabels and attached. Each child
        /// starts from a copy of the current rectangle, and the union keeps children from
        /// overlapping.
        /// </summary>
        private Symbol AddSymbol(AFElement element, ref MyRectangle rect, ref MyRectangle inLabelRect, bool bTopMost, bool bDuplicate, bool bFromDrop)
        {
            bool bFirstSubElements = mConnect.AppSet.SubElementPosition == "Top" || mConnect.AppSet.SubElementPosition == "Left";
            bool bShouldGenerateSubElements = mConnect.AppSet.GenerateSubElements;

            bool bIsSubElement = HelperClass.IsASubElement(element);


            string usedSubPosition = mConnect.AppSet.SubElementPosition;

            ArrayList subSymbols = new ArrayList();

            bool originalIgnoreAttachmentEvents = IgnoreAttachmentEvents;
            Symbol symbol = null;

            try
            {
                symbol = AddSymbol(element, bDuplicate);

                if (symbol == null)
                {
                    return null;
                }

                if (bShouldGenerateSubElements && bFirstSubElements)
                {
                    // For "Top", children are built from the current rectangle and this element is
                    // then placed "Bottom" of the area they fill, leaving the children above it.
                    usedSubPosition = OppositePosition(usedSubPosition);

                    for (int i = 0; i < element.Elements.Count; i++)
                    {
                        AFElement internalElement = element.Elements[i];

                        MyRectangle tempRect = rect;
                        Symbol subSymbol = AddSymbol(internalElement, ref tempRect, ref inLabelRect, false, bDuplicate);
                        if (subSymbol != null)
                        {
                            rect = AFUtilities.Union(rect, tempRect);
                            subSymbols.Add(subSymbol);
                        }
                    }
                }

                string usedSubElementLabelPosition = mConnect.AppSet.SubElementLabelPosition;

                Symbol topLabelSymbol = null;
                Symbol bottomLabelSymbol = null;

                // make the labels before the element to overlap the element's attachments.
                if (!bTopMost && bIsSubElement)
                {
                    CreateLabels(symbol, element, out topLabelSymbol, out bottomLabelSymbol);
                }

                SymbolInfo mainSymbolInfo = new SymbolInfo(symbol, element);
                mainSymbolInfo.Label1 = topLabelSymbol;
                mainSymbolInfo.Label2 = bottomLabelSymbol;

                // *** Tests CY13, formerly ValueStream, but really AFChild
                if (mConnect.AppSet.GenerateDefaultAttributes)
                {
                    // The default attribute gets its own value symbol, laid out with the element
                    // as a child SymbolInfo.
                    AFAttribute defaultAttribute = HelperClass.GetDefaultAttribute(element);
                    Symbol attrSymbol = null;
                    if (defaultAttribute != null)
                    {
                        string traceName = OSIsoft.PB.AF2.AFDataSet.BuildColumnName(mConnect, defaultAttribute, null);
                        attrSymbol = AddAttributeSymbol(defaultAttribute, traceName);
                    }
                    if (attrSymbol != null)
                    {
                        SymbolInfo attributeSymbolInfo = new SymbolInfo(attrSymbol, defaultAttribute);
                        mainSymbolInfo.Add(attributeSymbolInfo);
                    }
                }

                // The AdditionalAttribute setting selects further attributes through
                // HelperClass.GetAttributes, each getting a value symbol the same way.
                if (mConnect.AppSet.AdditionalAttribute != null && 0 < mConnect.AppSet.AdditionalAttribute.Length)
                {
                    ArrayList attributes = HelperClass.GetAttributes(element, mConnect.AppSet.AdditionalAttribute);

                    for (int i = 0; i < attributes.Count; i++)
                    {
                        AFAttribute attribute = attributes[i] as AFAttribute;
                        Symbol attrSymbol = null;
                        if (attribute != null)
                        {
                            string traceName = OSIsoft.PB.AF2.AFDataSet.BuildColumnName(mConnect, attribute, null);
                            attrSymbol = AddAttributeSymbol(attribute, traceName);
                        }
                        if (attrSymbol != null)
                        {
                            SymbolInfo attributeSymbolInfo = new SymbolInfo(attrSymbol, attribute);
                            mainSymbolInfo.Add(attributeSymbolInfo);
                        }
                    }
                }

                rect = LayoutLabels(mainSymbolInfo, bIsSubElement, rect, ref inLabelRect, usedSubPosition, usedSubElementLabelPosition);

                // Attachments below are made with attachment events ignored; the previous value is
                // restored once they are done and again in finally.
                IgnoreAttachmentEvents = true;

                // We need to preserve the attachments size because the attachments should be ignored in the adjustment process.
                if (topLabelSymbol != null)
                {
                    AttachToParent(symbol, topLabelSymbol);
                }
                MyMarshalRelease.ComRelease(topLabelSymbol);

                if (bottomLabelSymbol != null)
                {
                    AttachToParent(symbol, bottomLabelSymbol);
                }
                MyMarshalRelease.ComRelease(bottomLabelSymbol);

                for (int index = 0; index < mainSymbolInfo.SymbolInfoList.Count; index++)
                {
                    SymbolInfo attributeSymbolInfo = mainSymbolInfo.SymbolInfoList[index] as SymbolInfo;
                    if (attributeSymbolInfo != null)
                    {
                        if (attributeSymbolInfo.MainSymbol != null)
                        {
                            AttachToParent(symbol, attributeSymbolInfo.MainSymbol);
                        }
                        // Each value symbol is released once attached, closing the reference
                        // AddAttributeSymbol returned.
                        MyMarshalRelease.ComRelease(attributeSymbolInfo.MainSymbol);
                    }
                }

                IgnoreAttachmentEvents = originalIgnoreAttachmentEvents;

                if (bShouldGenerateSubElements && !bFirstSubElements)
                {
                    for (int i = 0; i < element.Elements.Count; i++)
                    {
                        AFElement internalElement = element.Elements[i];

                        MyRectangle tempRect = rect;
                        Symbol subSymbol = AddSymbol(internalElement, ref tempRect, ref inLabelRect, false, bDuplicate);

                        if (subSymbol != null)
                        {
                            rect = AFUtilities.Union(rect, tempRect);
                            subSymbols.Add(subSymbol);
                        }
                    }
                }

                for (int i = 0; i < subSymbols.Count; i++)
                {
                    // Children are attached to this element's symbol only after all of them are
                    // placed, again with attachment events ignored.
                    Symbol childSymbol = subSymbols[i] as Symbol;
                    if (childSymbol != null)
                    {
                        IgnoreAttachmentEvents = true;
                        AttachToParent(symbol, childSymbol);
                        IgnoreAttachmentEvents = originalIgnoreAttachmentEvents;
                    }
                }
            }
            catch (System.Exception e)
            {
                AFUtilities.ShowErrorMessage(e, mConnect);
            }
            finally
            {
                IgnoreAttachmentEvents = originalIgnoreAttachmentEvents;
            }
            return symbol;
        }

        /// <summary>
        /// Creates the element's symbol tree at a point and reports the height of its full bounding
        /// rectangle, attachments included, so ParseString can stack the next item below it.
        /// </summary>
        internal Symbol AddSymbolFromElement(AFElement afElt, int xPos, int yPos, bool bSelectSymbol,
            ref int verticalAddition, bool fromDrop)
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());

            Symbol symbol = AddSymbolFromElement(afElt, xPos, yPos, false, bSelectSymbol, fromDrop);
            MyRectangle newRect = GetBoundingSymbolRectangles(symbol);
            verticalAddition = newRect.Height;
            return symbol;
        }

        /// <summary>
        /// Creates the element's symbol tree at a point, then adds name and description labels for
        /// a top-level element placed against everything laid out so far on the LabelPosition side;
        /// sub-elements get no labels from this step. When bSelectSymbol is set, the new symbol is
        /// selected, centered and its attributes sent to the property objects.
        /// </summary>
        internal Symbol AddSymbolFromElement(AFElement afElt, int xPos, int yPos, bool bDuplicate, 
            bool bSelectSymbol, bool bFromDrop)
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());

            bool originalIgnoreAttachmentEvents = IgnoreAttachmentEvents;

            Symbol symbol = null;

            try
            {
                MyRectangle rect = new MyRectangle(xPos, yPos, xPos, yPos);
                // Both rectangles start as a zero-size box at the drop point and grow as symbols
                // are placed.
                MyRectangle inLabelRect = rect;
                symbol = AddSymbol(afElt, ref rect, ref inLabelRect, true, bDuplicate, bFromDrop);

                if (symbol != null && !HelperClass.IsASubElement(afElt))
                {
                    Symbol nameLabel = null;
                    Symbol descriptionLabel = null;

                    CreateLabels(symbol, afElt, out nameLabel, out descriptionLabel);

                    if (nameLabel != null || descriptionLabel != null)
                    {
                        MyRectangle boundingRect = AFUtilities.Union(rect, inLabelRect);
                        string usedLabelPosition = mConnect.AppSet.LabelPosition;

                        if (nameLabel != null)
                        {
                            boundingRect = UpdateSymbolPosition(boundingRect, nameLabel, usedLabelPosition);

                            // only valid for the first label
                            if (usedLabelPosition == "Center")
                            {
                                // "Center" applies to the name label only; the description label
                                // then goes below the name label.
                                usedLabelPosition = "Bottom";
                                boundingRect = AFUtilities.SymbolRect(nameLabel);
                            }

                            // We need to preserve the attachments size because the attachments should be ignored in the adjustment process.
                            IgnoreAttachmentEvents = true;

                            AttachToParent(symbol, nameLabel);

                            IgnoreAttachmentEvents = originalIgnoreAttachmentEvents;
                        }

                        if (descriptionLabel != null)
                        {
                            boundingRect = UpdateSymbolPosition(boundingRect, descriptionLabel, usedLabelPosition);

                            // We need to preserve the attachments size because the attachments should be ignored in the adjustment process.
                            IgnoreAttachmentEvents = true;

                            AttachToParent(symbol, descriptionLabel);

                            IgnoreAttachmentEvents = originalIgnoreAttachmentEvents;
                        }
                    }
                    MyMarshalRelease.ComRelease(nameLabel);
                    MyMarshalRelease.ComRelease(descriptionLabel);
                }
            }
            catch (System.Exception e)
            {
                AFUtilities.ShowErrorMessage(e, mConnect);
            }
            finally
            {
                IgnoreAttachmentEvents = originalIgnoreAttachmentEvents;
            }
            if (bSelectSymbol && symbol != null)
            {
                SelectAndCenterSymbol(symbol, true);
                mConnect.setPropertyObjects(afElt.Attributes);
            }

            return symbol;
        }

        /// <summary>
        /// Sets the rotation of flow-arrow toolbox symbols, those carrying the handle
        /// SetTBSymbolProperties gives ValueFlowsArrow. An element with inputs is rotated by the
        /// ConnInput side; with no inputs or an unrecognized ConnInput, the ConnOutput side is
        /// used. Output rotations are 180 apart from input rotations for the same side: "Top" gives
        /// 270 for inputs and 90 for outputs.
        /// </summary>
        private void UpdateFlowArrowRotation(Symbol symbol, AFElement element)
        {
            if (symbol == null || element == null)
            {
                return;
            }

            if (symbol.Type == (int)pbSYMBOLTYPE.pbSymbolToolBox)
            {
                TBSymbol tbSym = (TBSymbol)symbol;
                if (tbSym.TBHandle == 11311) // == flow arrow
                {
                    // Inputs have priority when the symbol is dropped on window
                    bool done = false;
                    if (HelperClass.HasInputs(element))
                    {
                        done = true;
                        switch (mConnect.AppSet.ConnInput)
                        {
                            case "Top":
                            {
                                tbSym.Rotation = 270;
                            }
                            break;
                            case "Left":
                            {
                                tbSym.Rotation = 0;
                            }
                            break;
                            case "Bottom":
                            {
                                tbSym.Rotation = 90;
                            }
                            break;
                            case "Right":
                            {
                                tbSym.Rotation = 180;
                            }
                            break;
                            default: // will fall through if enum is not valid
                            {
                                done = false;
                            }
                            break;
                        }
                    }
                    if ((!done) && (HelperClass.HasOutputs(element)))
                    {
                        done = true;
                        switch (mConnect.AppSet.ConnOutput)
                        {
                            case "Top":
                            {
                                tbSym.Rotation = 90;
                            }
                            break;
                            case "Left":
                            {
                                tbSym.Rotation = 180;
                            }
                            break;
                            case "Bottom":
                            {
                                tbSym.Rotation = 270;
                            }
                            break;
                            case "Right":
                            {
                                tbSym.Rotation = 0;
                            }
                            break;
                            default: // will fall through if enum is not valid
                            {
                                done = false;
                            }
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets Top so the symbol's middle sits on rect's vertical midline; half the height is
        /// rounded up for odd heights. For a rect from Top 500 to Bottom 400 and a height of 21,
        /// the midline is 450, half is 11 and Top becomes 461, then normalized.
        /// </summary>
        private void CenterHorizontal(Symbol symbol, MyRectangle rect)
        {
            if (symbol == null || rect == null)
            {
                return;
            }

            int halfHeight = symbol.Height / 2;
            if (1 == symbol.Height % 2)
            {
                halfHeight++;
            }
            int centerY = (rect.Top + rect.Bottom) / 2;

            AFUtilities.UpdateSymbolTop(symbol, NormalizedTop(symbol, centerY + halfHeight));
        }

        /// <summary>
        /// Same as the rectangle overload but centers on the anchor's midline, anchor.Top -
        /// anchor.Height / 2.
        /// </summary>
        private void CenterHorizontal(Symbol symbol, Symbol anchor)
        {
            if (symbol == null || anchor == null)
            {
                return;
            }

            Int32 halfHeight = symbol.Height / 2;
            if (1 == symbol.Height % 2)
            {
                halfHeight++;
            }

            Int32 centerY = anchor.Top - anchor.Height / 2;

            AFUtilities.UpdateSymbolTop(symbol, NormalizedTop(symbol, centerY + halfHeight));
        }

        /// <summary>
        /// Returns the Top that would center the symbol on the anchor's midline instead of setting
        /// it; a null argument returns AFUtilities.PBMaximumRight.
        /// </summary>
        private Int32 CenterHorizontalPoint(Symbol symbol, Symbol anchor)
        {
            if (symbol == null || anchor == null)
            {
                return AFUtilities.PBMaximumRight;
            }

            int halfHeight = symbol.Height / 2;
            if (1 == symbol.Height % 2)
            {
                halfHeight++;
            }
            int centerY = anchor.Top - anchor.Height / 2;
            return NormalizedTop(symbol, centerY + halfHeight);
        }

        /// <summary>
        /// Centers on the anchor when there is one and on the rectangle otherwise.
        /// </summary>
        private void CenterHorizontal(Symbol symbol, Symbol anchor, MyRectangle rect)
        {
            if (symbol == null)
            {
                return;
            }

            if (anchor != null)
            {
                CenterHorizontal(symbol, anchor);
            }
            else
            {
                CenterHorizontal(symbol, rect);
            }
        }

        /// <summary>
        /// Sets Left so the symbol's middle sits on rect's horizontal center, with half the width
        /// rounded up for odd widths. For a rect from Left 100 to Right 300 and width 41, the
        /// center is 200, half is 21 and Left becomes 179, then normalized.
        /// </summary>
        internal void CenterVertical(Symbol symbol, MyRectangle rect)
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());

            if ((symbol == null) || (rect == null))
            {
                return;
            }

            // calculate left adjustment...
            int halfWidth = symbol.Width / 2;
            if (1 == symbol.Width % 2)
            {
                halfWidth++;
            }
            int centerX = (rect.Left + rect.Right) / 2;
            AFUtilities.UpdateSymbolLeft(symbol, NormalizedLeft(symbol, centerX - halfWidth));
            AFUtilities.WriteLineSymbol(symbol);
        }

        /// <summary>
        /// Same as the rectangle overload but centers on the anchor's center, anchor.Left +
        /// anchor.Width / 2.
        /// </summary>
        internal void CenterVertical(Symbol symbol, Symbol anchor)
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());
            if (symbol == null || anchor == null)
            {
                return;
            }

            // calculate left adjustment...
            int halfWidth = symbol.Width / 2;
            if (1 == symbol.Width % 2)
            {
                halfWidth++;
            }
            int centerX = anchor.Left + anchor.Width / 2;

            AFUtilities.UpdateSymbolLeft(symbol, NormalizedLeft(symbol, centerX - halfWidth));
            AFUtilities.WriteLineSymbol(symbol);
        }

        /// <summary>
        /// Returns the Left that would center the symbol on the anchor instead of setting it; a
        /// null argument returns AFUtilities.PBMinimumLeft.
        /// </summary>
        private int CenterVerticalPoint(Symbol symbol, Symbol anchor)
        {
            if (symbol == null || anchor == null)
            {
                return AFUtilities.PBMinimumLeft;
            }

            // calculate left adjustment...
            int halfWidth = symbol.Width / 2;
            if (1 == symbol.Width % 2)
            {
                halfWidth++;
            }
            int centerX = anchor.Left + anchor.Width / 2;

            return NormalizedLeft(symbol, centerX - halfWidth);
        }

        /// <summary>
        /// Centers on the anchor when there is one and on the rectangle otherwise.
        /// </summary>
        private void CenterVertical(Symbol symbol, Symbol anchor, MyRectangle rect)
        {
            if (symbol == null)
            {
                return;
            }

            if (anchor != null)
            {
                CenterVertical(symbol, anchor);
            }
            else
            {
                CenterVertical(symbol, rect);
            }
        }

        /// <summary>
        /// True when one side is "Top" or "Bottom" and the other "Left" or "Right"; "Center", null
        /// or two sides on the same axis give false.
        /// </summary>
        private bool PositionsAreOrthogonal(string position1, string position2)
        {
            if ((position1 == null) || (position2 == null))
            {
                return false;
            }
            if (((((position1 == "Top") || (position1 == "Bottom")) && ((position2 == "Left") || (position2 == "Right"))))
                || (((position2 == "Top") || (position2 == "Bottom")) && ((position1 == "Left") || (position1 == "Right"))))
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Creates one symbol for an element: a stored SVG graphic is used when present and
        /// repaired as a composite; otherwise a plain symbol of the mapped type is added, sized and
        /// given toolbox properties. Flow-arrow rotation, unique naming, named values and element
        /// events follow. Redraw is restored and the display refreshed in finally, once for each
        /// symbol created.
        /// </summary>
        private Symbol AddSymbol(AFElement afElt, bool bDuplicate)
        {
            if (afElt == null || mConnect == null)
            {
                return null;
            }
            Symbol symbol = null;
            pbSYMBOLTYPE symbolType = pbSYMBOLTYPE.pbSymbolConnector; // This corresponds to an ambiguous type, anything else is an instanced element
            bool bSavedRedraw = mConnect.Redraw;

            try
            {
                String composite;
                GetSymbolFromElement(afElt, out symbol, out composite);

                if (null == symbol)
                {
                    symbolType = GetSymbolType(afElt);
                    Symbols displaySymbols = PBDisplay.Symbols;

                    mConnect.Redraw = false;
                    // Missing.Value is passed so the host's optional second argument takes its
                    // default.
                    symbol = (Symbol)displaySymbols.Add(symbolType, System.Reflection.Missing.Value);

                    if (symbol != null)
                    {
                        mConnect.Redraw = bSavedRedraw;

                        // Lines and connectors keep the host's size; only other shapes are sized
                        // by element type.
                        if ((symbolType != pbSYMBOLTYPE.pbSymbolLine) && (!AFUtilities.IsConnector((int)symbolType)))
                        {
                            SetSymbolDimensions(afElt, symbol);
                        }

                        if (symbolType == pbSYMBOLTYPE.pbSymbolToolBox)
                        {
                            SetTBSymbolProperties(afElt, (IDualToolBox)symbol);
                        }
                    }
                }
                else
                {
                    this.FixupCompositeSymbol(symbol, afElt);
                }

                AFUtilities.WriteLineSymbol(symbol);

                UpdateFlowArrowRotation(symbol, afElt);
                UpdateElementNamedValues(symbol, afElt, true);
            }
            catch (System.Exception e)
            {
                MessageBox.Show("AddSymbolFromElement error=" + e.ToString(), "AF Display Builder Add-in");
            }
            finally
            {
                mConnect.Redraw = bSavedRedraw;

                if (PBDisplay != null)
                {
                    PBDisplay.Refresh();
                }
            }
            return symbol;
        }

        /// <summary>
        /// Only checks that the object is still usable; nothing else changes on a mode switch.
        /// </summary>
        internal void ModeChange(bool bRunMode)
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());
        }

        #region Mapping functions

        /// <summary>
        /// Collects every element that has a symbol on the display; elements are keys with null
        /// values, so an element with several symbols appears once. Each symbol is released after
        /// lookup and per-symbol errors are skipped.
        /// </summary>
        internal HybridDictionary GetAllElements()
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());

            HybridDictionary retVal = new HybridDictionary();

            if (mDisplay == null)
            {
                return retVal;
            }

            Symbols symbols = mDisplay.Symbols;
            for (int i = 1; i <= symbols.Count; i++)
            {
                try
                {
                    Symbol symbol = symbols.Item(i);
                    if (symbol != null)
                    {
                        AFElement element = GetElement(symbol);
                        if (element != null)
                        {
                            retVal[element] = null;
                        }
                    }
                    MyMarshalRelease.ComRelease(symbol);
                }
                catch
                {
                }
            }
            MyMarshalRelease.ComRelease(symbols);
            return retVal;
        }

        /// <summary>
        /// Reads the element reference stored on the symbol as the "AFElementName" named value.
        /// </summary>
        internal string GetElementName(Symbol symbol)
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());

            if (symbol == null)
            {
                return null;
            }

            return AFUtilities.GetSymbolNamedValue(symbol, "AFElementName");
        }

        /// <summary>
        /// Resolves a symbol to its element: the string from GetElementName is looked up in
        /// mElementMap, and when nothing is found and bRestoreElement is set,
        /// AFUtilities.RestoreElement rebuilds the element from the symbol and caches it under its
        /// UniqueID. A null symbol or an empty name gives null.
        /// </summary>
        internal AFElement GetElement(Symbol symbol, bool bRestoreElement)
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());
            if (symbol == null)
            {
                return null;
            }

            AFElement element = null;

            //If the symbol we are being asked for is an element
            //look it up scanning the collection.
            string name = GetElementName(symbol);
            if (!string.IsNullOrEmpty(name))
            {
                element = mElementMap[name] as AFElement;
                if ((element == null) && bRestoreElement)
                {
                    element = AFUtilities.RestoreElement(symbol);
                    if (element != null)
                    {
                        mElementMap[element.UniqueID] = element;
                    }
                }
            }

            return element;
        }

        /// <summary>
        /// Resolves with restoring allowed.
        /// </summary>
        internal AFElement GetElement(Symbol symbol)
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());

            return GetElement(symbol, true);
        }

        /// <summary>
        /// When the normal lookup fails and a model is given, the symbol's name is unsanitized and
        /// looked up among the model's elements; a missing entry is tolerated and a found element
        /// is cached by UniqueID.
        /// </summary>
        internal AFElement GetElement(Symbol symbol, AFModel model)
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());
            if (symbol == null)
            {
                return null;
            }

            AFElement element = GetElement(symbol, true);

            if ((element == null) && (model != null))
            {
                // For mapped forms...
                string unsanitizedName = HelperClass.GetUnsanitizedString(symbol.Name);
                if (!string.IsNullOrEmpty(unsanitizedName))
                {
                    try
                    {
                        element = model.Elements[unsanitizedName];
                    }
                    catch (System.Exception)
                    {
                        // Ok if this is not present...
                    }
                    if (element != null)
                    {
                        mElementMap[element.UniqueID] = element;
                    }
                }
            }

            return element;
        }

        /// <summary>
        /// Like GetElement but turns any exception into a null result.
        /// </summary>
        internal AFBaseElement GetElementOrTransfer(Symbol sym)
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());

            AFBaseElement retVal = null;

            try
            {
                retVal = GetElement(sym);
            }
            catch (System.Exception)
            {
            }
            return retVal;
        }

        /// <summary>
        /// Searches the display for the element's symbol on every call.
        /// </summary>
        private Symbol GetSymbol(AFBaseElement element)
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());

            // *** This is an expensive operation, should maybe save the information informally...
            return AFUtilities.FindSymbol(PBDisplay, element);
        }

        /// <summary>
        /// Resolves the element behind a connection point's symbol, releasing that symbol after the
        /// lookup; a null point or symbol gives null.
        /// </summary>
        internal AFElement GetElement(ConnectionPoint connectionPoint)
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());

            if (connectionPoint == null)
            {
                return null;
            }

            Symbol symbol = connectionPoint.Symbol;
            if (symbol == null)
            {
                return null;
            }

            AFElement ret = GetElement(symbol);
            MyMarshalRelease.ComRelease(symbol);
            return ret;
        }

        /// <summary>
        /// True when the connection point's symbol resolves to an element.
        /// </summary>
        internal bool IsConnectionPointAnElement(ConnectionPoint connectionPoint)
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());

            if (connectionPoint == null)
            {
                return false;
            }

            AFBaseElement element = GetElement(connectionPoint);

            return (element != null);
        }

        #endregion

        /// <summary>
        /// Adds a trace to the trend, ignoring any failure.
        /// </summary>
        private void AddTrace(string traceName, PBSymLib.IDualTrend aTrend)
        {
            try
            {
                aTrend.AddTrace(traceName);
            }
            catch (Exception exception)
            {
                string exs = exception.ToString();
            }
        }

        /// <summary>
        /// Finds the first symbol of type 10 whose bounds contain the point and returns it as a
        /// trend without releasing it, so the caller holds that reference; every other symbol is
        /// released. aTrend stays null when none matches.
        /// </summary>
        private void DroppedOnTrend(int dropX, int dropY, out PBSymLib.IDualTrend aTrend)
        {
            aTrend = null;
            Symbols symbols = PBDisplay.Symbols;
            for (int i = 1; i <= symbols.Count; i++)
            {
                Symbol symbol = symbols.Item(i);
                if (symbol != null)
                {
                    if ((10 == symbol.Type) && (CheckInside(symbol, dropX, dropY)))
                    {
                        aTrend = symbol as IDualTrend;
                        break;
                    }
                    MyMarshalRelease.ComRelease(symbol);
                }
            }
            MyMarshalRelease.ComRelease(symbols);
        }

        /// <summary>
        /// Bounds test with y growing upward and edges included: a symbol at Left 100, Width 200,
        /// Top 500, Height 300 contains x from 100 to 300 and y from 200 to 500.
        /// </summary>
        private bool CheckInside(Symbol sym, int dropX, int dropY)
        {
            if ((dropX >= sym.Left)
                && (dropX <= (sym.Left + sym.Width))
                && (dropY <= sym.Top)
                && (dropY >= (sym.Top - sym.Height)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Deletes the text fields attached to a symbol. Names are gathered first and the symbols
        /// removed by name afterwards, so the attachment collection is not changed while it is
        /// being walked; a failed removal is skipped and the rest continue.
        /// </summary>
        internal void DeleteTextAttachments(Symbol sym)
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());

            Symbols symbols = null;

            try
            {
                ArrayList attachList = new ArrayList();
                Symbol foundSym = null;

                if (!AFUtilities.IsConnector(sym))
                {
                    SymbolAttachments symbolAttachments = sym.SymbolAttachments;
                    for (int i = 1; i <= symbolAttachments.Count; i++)
                    {
                        foundSym = symbolAttachments.Item(i);
                        if (foundSym != null)
                        {
                            if (foundSym.Type == (int)pbSYMBOLTYPE.pbSymbolTextField)
                            {
                                string name = foundSym.Name;
                                attachList.Add(name);
                            }
                            MyMarshalRelease.ComRelease(foundSym);
                        }
                    }
                    MyMarshalRelease.ComRelease(symbolAttachments);
                }
                else
                {
                    PBSymLib.IDualConnector connector = (PBSymLib.IDualConnector)sym;
                    PBSymLib.IDualAttachments connectorSymbolAttachments = connector.Attachments;
                    for (int i = 1; i <= connectorSymbolAttachments.Count; i++)
                    {
                        foundSym = (Symbol)connectorSymbolAttachments.Item(i).Symbol;
                        if (foundSym != null)
                        {
                            if (foundSym.Type == (int)pbSYMBOLTYPE.pbSymbolTextField)
                            {
                                string name = foundSym.Name;
                                attachList.Add(name);
                            }
                            MyMarshalRelease.ComRelease(foundSym);
                        }
                    }
                    MyMarshalRelease.ComRelease(connectorSymbolAttachments);
                }

                symbols = PBDisplay.Symbols;
                for (int i = 0; i < attachList.Count; i++)
                {
                    string name = attachList[i] as string;
                    try
                    {
                        if (!string.IsNullOrEmpty(name))
                        {
                            symbols.Remove(name);
                        }
                    }
                    catch (System.Exception)
                    {
                    }
                }
            }
            catch (System.Exception)
            {
                // do nothing.
            }
            finally
            {
                MyMarshalRelease.ComRelease(symbols);
            }
        }

        /// <summary>
        /// Converts the right-click x from window pixels to display coordinates: ViewLeft + x *
        /// ViewWidth / Width, multiplied before the integer division. With ViewLeft 0, ViewWidth
        /// 1000, Width 500 and x 100, the result is 200. Without a display the raw value is
        /// returned.
        /// </summary>
        internal int RightClickXPosition
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException(ToString());
                }
                int retValue = mRightClickXPos;

                if (PBDisplay != null)
                {
                    retValue = PBDisplay.ViewLeft + (mRightClickXPos * PBDisplay.ViewWidth) / PBDisplay.Width;
                }
                return retValue;
            }
        }

        /// <summary>
        /// Converts the right-click y the same way but subtracts from ViewTop, because window y
        /// grows downward while display y grows upward. With ViewTop 1000, ViewHeight 1000, Height
        /// 500 and y 100, the result is 800.
        /// </summary>
        internal int RightClickYPosition
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException(ToString());
                }
                int retValue = mRightClickYPos;

                if (PBDisplay != null)
                {
                    retValue = PBDisplay.ViewTop - (mRightClickYPos * PBDisplay.ViewHeight) / PBDisplay.Height;
                }
                return retValue;
            }
        }

        private void SwapObjects(ref AFElement obj1, ref AFElement obj2)
        {
            AFElement temp = obj1;
            obj1 = obj2;
            obj2 = temp;
        }

        private void SwapObjects(ref AFPort obj1, ref AFPort obj2)
        {
            AFPort temp = obj1;
            obj1 = obj2;
            obj2 = temp;
        }

        /// <summary>
        /// For a connector attachment, the attached symbol gives the destination element and the
        /// connector owning the collection gives the source element; true only when the attached
        /// symbol is an element symbol and both elements resolve. Errors clear both outputs and
        /// return false.
        /// </summary>
        private bool AttachmentLinks(PBObjLib.Attachments pAttachments, IDualAttachment pAttachment, out AFElement srcLink, out AFElement destLink)
        {
            srcLink = null;
            destLink = null;
            if (mConnect.IgnoreEvents)
            {
                return false;
            }
            if (pAttachments == null || pAttachment == null)
            {
                return false;
            }

            try
            {
                Symbol destSym = pAttachment.Symbol;
                if (!AFUtilities.SymbolIsAnElement(destSym))
                {
                    MyMarshalRelease.ComRelease(destSym);
                    return false;
                }
                PBObjLib.IDualConnector pSourceRef = pAttachments.Parent;
                destLink = GetElement(destSym);
                MyMarshalRelease.ComRelease(destSym);
                srcLink = GetElement(pSourceRef as Symbol);
                return ((destLink != null) && (srcLink != null));
            }
            catch (System.Exception err)
            {
                srcLink = null;
                destLink = null;
            }
            return false;
        }

        /// <summary>
        /// Sends the last element's attributes to the property view again; nothing happens before
        /// an element has been shown.
        /// </summary>
        internal void UpdatePropertyView()
        {
            if (propertyViewElement != null)
            {
                UpdatePropertyView(propertyViewElement);
            }
        }
        
        /// <summary>
        /// Shows the element's attributes in the property view and remembers the element for the
        /// parameterless overload, but only when a property view exists.
        /// </summary>
        internal void UpdatePropertyView(AFBaseElement element)
        {
            if (element == null)
            {
                return;
            }

            if (mConnect.PropertyView != null)
            {
                propertyViewElement = element;
                mConnect.PropertyView.setObject(element.Attributes);
            }
        }

        /// <summary>
        /// Resolves the symbol's element and shows it; an unresolved symbol leaves the view
        /// unchanged.
        /// </summary>
        internal void UpdatePropertyView(Symbol symbol)
        {
            if (symbol == null)
            {
                return;
            }
            
            AFBaseElement element = GetElement(symbol);

            UpdatePropertyView(element);
        }

        /// <summary>
        /// Tells Connect the selection changed, then, only when exactly one symbol is selected,
        /// shows in the property view: the element's attributes for an element symbol, the parent
        /// element's attributes for an element label, or otherwise the attribute bound to the
        /// symbol or to the symbol it is attached to. Zero or several selected symbols leave the
        /// view as it was.
        /// </summary>
        private void UpdateSelection()
        {
            SelectedSymbols selSymbols = null;

            try
            {
                mConnect.SelectionChanged(PBDisplay);
                selSymbols = PBDisplay.SelectedSymbols;
                if (selSymbols.Count == 1)
                {
                    Symbol sym = selSymbols.Item(1);
                    if (sym != null)
                    {
                        try
                        {
                            AFBaseElement element = GetElementOrTransfer(sym);
                            if (element != null)
                            {
                                if (mConnect.PropertyView != null)
                                {
                                    mConnect.PropertyView.setObject(element.Attributes);
                                }
                            }
                            else if (AFUtilities.IsElementLabelSymbol(sym))
                            {
                                Symbol parentSym = sym.AttachedToSymbol;
                                if (parentSym != null)
                                {
                                    element = GetElement(parentSym);
                                    if ((element != null) && (mConnect.PropertyView != null))
                                    {
                                        mConnect.PropertyView.setObject(element.Attributes);
                                    }
                                    MyMarshalRelease.ComRelease(parentSym);
                                }
                            }
                            else
                            {
                                AFAttribute attribute = mConnect.Dataset.GetAttribute(sym);
                                if (attribute == null)
                                {
                                    Symbol parentSym = sym.AttachedToSymbol;
                                    if (parentSym != null)
                                    {
                                        attribute = mConnect.Dataset.GetAttribute(parentSym);
                                        MyMarshalRelease.ComRelease(parentSym);
                                    }
                                }
                                if (attribute != null)
                                {
                                    if (mConnect.PropertyView != null)
                                    {
                                        mConnect.PropertyView.setObject(attribute);
                                    }
                                }
                            }
                        }
                        catch (System.Exception)
                        {
                        }
                        MyMarshalRelease.ComRelease(sym);
                    }
                }
            }
            catch
            {
            }
            finally
            {
                MyMarshalRelease.ComRelease(selSymbols);
            }
        }

        /// <summary>
        /// Setting the value also copies it to every ElementEventHandler in mElementEventHandlers,
        /// so all element handlers follow the same flag.
        /// </summary>
        internal bool IgnoreElementEvents
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException(ToString());
                }
                return mbIgnoreElementEvents;
            }
            set
            {
                if (disposed)
                {
                    throw new ObjectDisposedException(ToString());
                }
                mbIgnoreElementEvents = value;
                foreach (DictionaryEntry entry in mElementEventHandlers)
                {
                    ElementEventHandler handler = entry.Value as ElementEventHandler;
                    if (handler != null)
                    {
                        handler.IgnoreEvents = value;
                    }
                }
            }
        }

        /// <summary>
        /// Checked by AfterSymbolAttached and BeforeSymbolDetached; set around the attachments this
        /// class makes during layout.
        /// </summary>
        internal bool IgnoreAttachmentEvents
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException(ToString());
                }
                return mbIgnoreAttachmentEvents;
            }
            set
            {
                if (disposed)
                {
                    throw new ObjectDisposedException(ToString());
                }
                mbIgnoreAttachmentEvents = value;
            }
        }

        /// <summary>
        /// Throws ObjectDisposedException after Dispose, so handlers that reach the display
        /// afterwards fail inside their own try blocks.
        /// </summary>
        internal Display PBDisplay
        {
            get
            {
                if (disposed)
                {
                    throw new ObjectDisposedException(ToString());
                }
                return mDisplay;
            }
        }

        /// <summary>
        /// Attaches child to parent by name through SymbolAttachments, ignoring a failed add and
        /// releasing the attachments collection.
        /// </summary>
        private void Attach(Symbol parent, Symbol child)
        {
            if (parent == null || child == null)
            {
                return;
            }

            SymbolAttachments attachments = null;

            try
            {
                attachments = parent.SymbolAttachments;
                try
                {
                    attachments.Add(child.Name);
                }
                catch { }
            }
            finally
            {
                MyMarshalRelease.ComRelease(attachments);
            }
        }

        /// <summary>
        /// Called when the host is idle: queued label symbols are repaired first, then the
        /// element's attributes or the attribute chosen during the last drop go to the property
        /// objects once, and the field is cleared so they are not sent again.
        /// </summary>
        internal void OnIdleCall()
        {
            try
            {
                PostProcessSymbolAdded();
                if (mIdlePropertyObject != null)
                {
                    if (mIdlePropertyObject is AFBaseElement)
                    {
                        mConnect.setPropertyObjects((mIdlePropertyObject as AFBaseElement).Attributes);
                    }
                    else if (mIdlePropertyObject is AFAttribute)
                    {
                        mConnect.setPropertyObject(mIdlePropertyObject as AFAttribute);
                    }
                    mIdlePropertyObject = null;
                }
            }
            catch (System.Exception exception)
            {
            }
        }

        /// <summary>
        /// A label's parent is the symbol it is attached to, or else its Parent when that is a
        /// Symbol; anything that is not an element label gives null.
        /// </summary>
        private Symbol GetLabelParent(Symbol symbol)
        {
            if (symbol == null)
            {
                return null;
            }

            Symbol parentSymbol = null;
            if (AFUtilities.IsElementLabelSymbol(symbol))
            {
                parentSymbol = symbol.AttachedToSymbol;
                if (parentSymbol == null)
                {
                    object oParent = symbol.Parent;
                    if (oParent is Symbol)
                    {
                        parentSymbol = oParent as Symbol;
                    }
                }
            }
            return parentSymbol;
        }

        /// <summary>
        /// Repairs each queued label: when it is a text symbol with a resolvable parent element,
        /// its contents are refreshed; otherwise its "ElementLabel" named value is removed. Labels
        /// with no parent are left unchanged. Every queued symbol is released and the list cleared,
        /// and one label's error does not stop the rest.
        /// </summary>
        private void PostProcessSymbolAdded()
        {
            if (mPostProcessSymbolAddedList.Count > 0)
            {
                bool savedIgnoreEvents = mConnect.IgnoreEvents;

                for (int index = 0; index < mPostProcessSymbolAddedList.Count; index++)
                {
                    Symbol symbol = mPostProcessSymbolAddedList[index] as Symbol;
                    try
                    {
                        Symbol parentSym = GetLabelParent(symbol);
                        if (parentSym != null)
                        {
                            AFElement element = GetElement(parentSym);

                            IDualText labelSymbol = symbol as IDualText;
                            if ((labelSymbol != null) && (element != null))
                            {
                                RepairNameAndDescription(symbol, element);
                            }
                            else
                            {
                                AFUtilities.RemoveNamedValue(symbol, "ElementLabel");
                            }

                            MyMarshalRelease.ComRelease(parentSym);
                        }
                    }
                    catch (System.Exception e)
                    {
                        AFUtilities.ShowErrorMessage(e, mConnect);
                    }
                    finally
                    {
                        MyMarshalRelease.ComRelease(symbol);
                    }
                }
                mPostProcessSymbolAddedList.Clear();
            }
        }

        /// <summary>
        /// Runs the activate handler on request, after checking the object is still usable.
        /// </summary>
        internal void LocalDisplayActivate()
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());
            DisplayActivate();
        }

        #region Save & Restore Selected Symbol Information

        /// <summary>
        /// Records the names of the selected symbols so the selection can be rebuilt after symbols
        /// change; each symbol is released after reading its name.
        /// </summary>
        private void SaveSelectedList()
        {
            mSelectedList.Clear();
            if (PBDisplay != null)
            {
                SelectedSymbols selSymbols = null;
                try
                {
                    selSymbols = PBDisplay.SelectedSymbols;
                    for (int i = 1; i <= selSymbols.Count; i++)
                    {
                        Symbol symbol = selSymbols.Item(i);
                        if (symbol != null)
                        {
                            string name = symbol.Name;
                            mSelectedList.Add(name);
                            MyMarshalRelease.ComRelease(symbol);
                        }
                    }
                    return;
                }
                catch (System.Exception)
                {
                    // do nothing for right now
                }
                finally
                {
                    MyMarshalRelease.ComRelease(selSymbols);
                }
            }
        }

        /// <summary>
        /// Re-selects the saved names, skipping any that can no longer be added, refreshes the
        /// property view in finally and empties the saved list.
        /// </summary>
        private void RestoreSelectedList()
        {
            if (PBDisplay != null)
            {
                SelectedSymbols selSymbols = null;
                try
                {
                    selSymbols = PBDisplay.SelectedSymbols;
                    selSymbols.RemoveAll();
                    for (int i = 0; i < mSelectedList.Count; i++)
                    {
                        string name = mSelectedList[i] as string;
                        if (name != null)
                        {
                            try
                            {
                                selSymbols.Add(name);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch (System.Exception)
                {
                    // do nothing for right now
                }
                finally
                {
                    UpdateSelection();
                    MyMarshalRelease.ComRelease(selSymbols);
                }
            }
            mSelectedList.Clear();
        }
        #endregion

        /// <summary>
        /// For composites only: every grouped name label gets the element's name and every
        /// description label its description. When oldName is non-empty, every grouped symbol name
        /// containing it has each occurrence replaced, so with oldName Pump1 and new name Pump2,
        /// Pump1_Flow becomes Pump2_Flow. Per-symbol failures are skipped.
        /// </summary>
        internal void RepairNameAndDescription(Symbol symbol, AFElement element, string oldName)
        {
            if ((symbol == null) || (element == null))
            {
                return;
            }

            if (!AFUtilities.IsComposite(symbol))
            {
                return;
            }

            Composite compSym = (Composite)symbol;
            GroupedSymbols grSyms = null;

            try
            {
                grSyms = compSym.GroupedSymbols;
                for (int i = 1; i <= grSyms.Count; i++)
                {
                    Symbol grSym = grSyms.Item(i);
                    if (grSym != null)
                    {
                        if (AFUtilities.IsNameElementLabelSymbol(grSym))
                        {
                            try
                            {
                                IDualText labelSymbol = grSym as IDualText;
                                if (labelSymbol != null)
                                {
                                    labelSymbol.Contents = element.Name;
                                }
                            }
                            catch
                            {
                            }
                        }
                        else if (AFUtilities.IsDescriptionElementLabelSymbol(grSym))
                        {
                            try
                            {
                                IDualText labelSymbol = grSym as IDualText;
                                if (labelSymbol != null)
                                {
                                    labelSymbol.Contents = element.Description;
                                }
                            }
                            catch
                            {
                            }
                        }

                        if ((oldName != null) && (0 < oldName.Length))
                        {
                            try
                            {
                                string grSymName = grSym.Name;
                                int nameTagOffset = grSymName.IndexOf(oldName);
                                if (0 <= nameTagOffset)
                                {
                                    grSymName = grSymName.Replace(oldName, element.Name);
                                    grSym.Name = grSymName;
                                }
                            }
                            catch
                            {
                            }
                        }
                        MyMarshalRelease.ComRelease(grSym);
                    }
                }
            }
            finally
            {
                MyMarshalRelease.ComRelease(grSyms);
            }
        }

        /// <summary>
        /// Rebinds everything attached to the symbol, then refreshes the composite's grouped labels
        /// without renaming grouped symbols.
        /// </summary>
        internal void RepairSymbol(Symbol parentSymbol, AFElement inElement)
        {
            RepairAttachments(parentSymbol, inElement);
            RepairNameAndDescription(parentSymbol, inElement, null); // PI 39802
        }

        /// <summary>
        /// Refreshes the text of an element label from the element, choosing name or description
        /// from the label's own marking and leaving its background untouched; other symbols are
        /// ignored.
        /// </summary>
        internal void RepairNameAndDescription(Symbol symbol, AFElement inElement)
        {
            if (AFUtilities.IsElementLabelSymbol(symbol))
            {
                UpdateLabel((IDualText)symbol, inElement, AFUtilities.IsNameElementLabelSymbol(symbol), false);
            }
        }

        /// <summary>
        /// Rebinds every symbol AFUtilities.GetAttachedSymbols finds on parentSymbol to the element
        /// and refreshes the ones that are element labels, releasing each one.
        /// </summary>
        internal void RepairAttachments(Symbol parentSymbol, AFElement inElement)
        {
            if ((parentSymbol == null) || (inElement == null))
            {
                return;
            }
            ArrayList foundSyms = new ArrayList();
            AFUtilities.GetAttachedSymbols(parentSymbol, ref foundSyms);
            if (0 < foundSyms.Count)
            {
                for (int i = 0; i < foundSyms.Count; i++)
                {
                    Symbol symbol = foundSyms[i] as Symbol;
                    if (symbol != null)
                    {
                        OSIsoft.PB.AF2.AFDataSet.RepairSymbol(mConnect, symbol, inElement);
                        RepairNameAndDescription(symbol, inElement);
                        MyMarshalRelease.ComRelease(symbol);
                    }
                }
            }
        }

        /// <summary>
        /// After an element is renamed, finds its symbols on the display by comparing resolved
        /// elements with ==, rebinds composites using the old name and repairs their attachments.
        /// Each symbol is released and errors are ignored.
        /// </summary>
        internal void RepairAttributes(string oldElementName, AFElement inElement)
        {
            if ((PBDisplay == null) || string.IsNullOrEmpty(oldElementName) || (inElement == null))
            {
                return;
            }

            Symbols displaySymbols = null;

            try
            {
                displaySymbols = PBDisplay.Symbols;
                for (int i = 1; i <= displaySymbols.Count; i++)
                {
                    Symbol symbol = displaySymbols.Item(i);
                    if (AFUtilities.SymbolIsAnElement(symbol))
                    {
                        AFElement element = GetElement(symbol);
                        if (element == inElement)
                        {
                            if (AFUtilities.IsComposite(symbol))
                            {
                                OSIsoft.PB.AF2.AFDataSet.RepairSymbol(symbol, oldElementName, element);
                            }
                            RepairAttachments(symbol, element);
                        }
                    }
                    MyMarshalRelease.ComRelease(symbol);
                }
            }
            catch
            {
            }
            finally
            {
                MyMarshalRelease.ComRelease(displaySymbols);
            }
        }


        /// <summary>
        /// Returns the symbols the element's handler tracks, or an empty list when there is none.
        /// </summary>
        internal ArrayList GetSymbols(AFElement element)
        {
            ArrayList symbols = new ArrayList();
            if (element == null)
            {
                return symbols;
            }

            ElementEventHandler handler = FindElementEventHandler(element);
            if (handler != null)
            {
                symbols = handler.Symbols();
            }
            return symbols;
        }

        /// <summary>
        /// Returns every symbol whose bindings include the attribute; the returned symbols are not
        /// released, so the caller owns them, while all others are released here.
        /// </summary>
        internal ArrayList GetSymbols(AFAttribute attribute)
        {
            ArrayList symbols = new ArrayList();
            if (attribute == null || PBDisplay == null)
            {
                return symbols;
            }

            Symbols displaySymbols = null;
            try
            {
                displaySymbols = PBDisplay.Symbols;
                for (int i = 1; i <= displaySymbols.Count; i++)
                {
                    Symbol symbol = displaySymbols.Item(i);
                    if (symbol != null)
                    {
                        if (mConnect.Dataset.ContainsAttribute(symbol, attribute))
                        {
                            symbols.Add(symbol);
                        }
                        else
                        {
                            MyMarshalRelease.ComRelease(symbol);
                        }
                    }
                }
            }
            finally
            {
                MyMarshalRelease.ComRelease(displaySymbols);
            }
            return symbols;
        }

        /// <summary>
        /// Before a symbol is deleted, stops its element handler from tracking it, with element
        /// events ignored during the change and restored in finally. Unlike
        /// RemoveElementEventHandlerSymbol, the handler stays registered even when it is left
        /// tracking no symbols.
        /// </summary>
        private void BeforeSymbolDelete(Symbol symbol, ref bool CancelDefault)
        {
            if (!IgnoreElementEvents)
            {
                bool bIgnoreElementEvents = IgnoreElementEvents;
                try
                {
                    if (mConnect.IgnoreEvents)
                    {
                        return;
                    }
                    AFElement element = GetElement(symbol);
                    if (element != null)
                    {
                        IgnoreElementEvents = true;

                        // while the symbol is being deleted, we need to remove the element from the event handler selectively
                        ElementEventHandler handler = FindElementEventHandler(element);
                        if (handler != null)
                        {
                            handler.RemoveSymbol(symbol);
                        }
                    }
                }
                finally
                {
                    MyMarshalRelease.ComRelease(symbol);
                    IgnoreElementEvents = bIgnoreElementEvents;
                }
            }
        }
    }
}
