/*
 * Puts the add-in's own commands on the host's right-click display menu, keeps their enabled state
 * in line with the current symbol selection, and runs the command a clicked item stands for. The
 * constructor finds the context bar and adds six buttons. Each button shares one click delegate,
 * and its event interface is kept in a list so that Dispose can unhook it before the controls are
 * deleted by caption. Click matches the pressed button's caption against the localized resource
 * strings and calls one action method. Each action checks the active display and selection, shows
 * a dialog, and then changes symbols or AF objects through the display's event handler. Most
 * actions release the COM objects they fetched in finally blocks.
 */
using System;
using System.Windows.Forms;
using System.Resources;
using System.Diagnostics;
using PBObjLib;
using System.Drawing;
using System.Collections;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.UI;
using OSIsoft.AF.UnitsOfMeasure;
using OSIsoft.PB.AF2;
using OSIsoft.AFModeler.HelperRoutines;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using FoundationAFControls.AFEditor;

namespace OSIsoft.AFModeler
{
    /// <summary>
    /// ContextMenu
    /// <para> AF Display Builder</para>
    /// </summary>
    internal class ContextMenu : IDisposable
    {
        /// <summary>
        /// Set only at the end of Dispose. It lets Dispose run once, lets the finalizer skip the
        /// work, and makes SelectionChanged throw after disposal.
        /// </summary>
        bool disposed;
        /// <summary>
        /// One delegate instance is shared by every button. Dispose must remove this same instance
        /// with -=, so it is kept in a field and not recreated per button.
        /// </summary>
        private PBObjLib.ECommandBarButtonEvents_ClickEventHandler eventHandler;

        /// <summary>
        /// Adds the add-in's items to ProcessBook's display context menu.
        /// </summary>
        public ContextMenu(Connect connect)
        {
            // Paired with TrackMemoryRemoveInstance in Dispose, so each live instance is counted
            // once.
            AFUtilities.TrackMemoryAddInstance(GetType().Name);                     //      !TRACK MEMORY!
            mConnect = connect;
            mButtonEvents = new System.Collections.ArrayList();
            // Created before ModifyContextMenu because LoadButton subscribes this delegate to
            // every button it adds.
            eventHandler = new PBObjLib.ECommandBarButtonEvents_ClickEventHandler(Click);
            ModifyContextMenu();
        }

        /// <summary>
        /// Runs Dispose only when it was not called explicitly. Dispose also suppresses
        /// finalization, so this path is reached only for an instance that was never disposed.
        /// </summary>
        ~ContextMenu()
        {
            if (!disposed)
                Dispose();
        }
        /// <summary>
        /// Idempotent teardown. It unhooks the click handlers, deletes the six menu items, releases
        /// the bar, and clears the references so that a second call returns at once.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;

            AFUtilities.TrackMemoryRemoveInstance(GetType().Name);                  //      !TRACK MEMORY!

            if (mButtonEvents != null)
            {
                // Each entry is a button's event interface saved by LoadButton. Removing the
                // shared delegate stops further clicks from reaching this instance.
                for (int i = 0; i < mButtonEvents.Count; i++)
                {
                    PBObjLib.ECommandBarButtonEvents_Event buttonEvents =
                        (PBObjLib.ECommandBarButtonEvents_Event)mButtonEvents[i];
                    buttonEvents.Click -= eventHandler;
                }
                mButtonEvents.Clear();
            }

            if (mContextMenu != null)
            {
                PBObjLib.PBCommandBarControls controls = mContextMenu.Controls;
                // Items are found by their localized captions, which must match the captions
                // passed to LoadButton in ModifyContextMenu, or an item would stay on the menu.
                MyMarshalRelease.DeleteCommandBarControl(controls, mConnect.ResourceStr("CHANGE_SYMBOL_MENU_ITEM"));
                MyMarshalRelease.DeleteCommandBarControl(controls, mConnect.ResourceStr("ASSIGN_SYMBOL_TO_ELEMENT_MENU_ITEM"));
                MyMarshalRelease.DeleteCommandBarControl(controls, mConnect.ResourceStr("ASSIGN_SYMBOL_TO_TEMPLATE_MENU_ITEM"));
                MyMarshalRelease.DeleteCommandBarControl(controls, mConnect.ResourceStr("ASSIGN_ELEMENT_MENU_ITEM"));
                MyMarshalRelease.DeleteCommandBarControl(controls, mConnect.ResourceStr("ADD_ATTRIBUTE_MENU_ITEM"));
                MyMarshalRelease.DeleteCommandBarControl(controls, mConnect.ResourceStr("ELEMENT_PROPERTIES_MENU_ITEM"));
                // The controls collection is released before the bar it came from, and the field
                // is nulled so a repeated call skips this block.
                MyMarshalRelease.ComRelease(controls);
                MyMarshalRelease.ComRelease(mContextMenu);
                mContextMenu = null;
            }
            eventHandler = null;
            mConnect = null;
            disposed = true;
            // Finalization is no longer needed once the COM references have been let go here.
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Finds a menu item by the localized text of a resource key and sets its Enabled flag. A
        /// null collection or empty key does nothing, and a lookup failure only raises a debug
        /// assert unless asserts are being ignored.
        /// </summary>
        private void EnableControl(PBObjLib.PBCommandBarControls controls, string resource, bool bEnabled)
        {
            IDualCommandBarControl menuButton = null;
            try
            {
                if (controls == null || String.IsNullOrEmpty(resource))
                    return;
                menuButton = controls.Item(mConnect.ResourceStr(resource));
                if (menuButton != null)
                    menuButton.Enabled = bEnabled;
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.Assert(Connect.m_bIgnoreAsserts, "EnableButton:" + e.ToString());
            }
            finally
            {
                // The item reference is released whether the lookup succeeded, returned null or
                // threw.
                MyMarshalRelease.ComRelease(menuButton);
            }
        }
        /// <summary>
        /// Recomputes which context items are usable for the given display's selection. The owner
        /// calls it as the selection changes, and AssignElement and AddAttribute call it after they
        /// finish. A null display disables every item, and any exception is swallowed so a bad
        /// selection never escapes to the host.
        /// </summary>
        internal void SelectionChanged(PBObjLib.Display disp)
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());
            PBObjLib.SelectedSymbols symbols = null;
            try
            {
                bool isValidDisp = disp != null;
                bool hasElement = false;
                bool isLabel = false;
                bool isAttribute = false;
                // May be null. The branch below then falls back to the symbol's own element
                // marking instead of asking the handler for a resolved element.
                DisplayEventHandler deh = mConnect.FindDisplayEventHandler(disp);
                if (isValidDisp)
                    symbols = disp.SelectedSymbols;
                // Element, label and attribute flags are only set for exactly one selected symbol.
                // With zero or several selected they stay false, and the per-item rules below
                // decide on that basis.
                if (isValidDisp && symbols.Count == 1)
                {
                    PBObjLib.Symbol symbol = symbols.Item(1);
                    if (symbol != null)
                    {
                        bool isElement = AFUtilities.SymbolIsAnElement(symbol);
                        // With a handler, an element-marked symbol counts only if the handler
                        // resolves an AFElement for it. Without a handler, the marking alone
                        // decides. For example, a marked symbol whose element cannot be resolved
                        // gives hasElement false and is then tested as a label.
                        if (deh != null && isElement)
                        {
                            AFElement elem = deh.GetElement(symbol);
                            hasElement = elem != null;
                        }
                        else if (deh == null)
                            hasElement = isElement;
                        // The three flags are mutually exclusive: a label is tested only when
                        // there is no element, and an attribute only when there is neither.
                        isLabel = hasElement == false && AFUtilities.IsElementLabelSymbol(symbol);
                        isAttribute = hasElement == false && isLabel == false && AFUtilities.IsAttributeSymbol(symbol);
                        MyMarshalRelease.ComRelease(symbol);
                    }
                }
                // Example: one selected attribute symbol on a display with a handler gives
                // hasElement false, isLabel false and isAttribute true. Properties and the three
                // assign items are then enabled, while Change Symbol is disabled.
                bool enableElementProperties = isValidDisp && (hasElement || isAttribute);
                if (mContextMenu != null)
                {
                    PBObjLib.PBCommandBarControls controls = mContextMenu.Controls;
                    this.EnableControl(controls, "CHANGE_SYMBOL_MENU_ITEM", isValidDisp && hasElement == true);
                    // isValidDisp is tested first, so symbols.Count is never read when the
                    // display, and therefore symbols, is null.
                    this.EnableControl(controls, "ASSIGN_SYMBOL_TO_TEMPLATE_MENU_ITEM", isValidDisp && isLabel == false && symbols.Count == 1);
                    this.EnableControl(controls, "ASSIGN_SYMBOL_TO_ELEMENT_MENU_ITEM", isValidDisp && isLabel == false && symbols.Count == 1);
                    this.EnableControl(controls, "ASSIGN_ELEMENT_MENU_ITEM", isValidDisp && isLabel == false && symbols.Count == 1);
                    // Unlike the others, this rule accepts a multi-symbol selection and is enabled
                    // if any selected symbol is element-marked.
                    this.EnableControl(controls, "ADD_ATTRIBUTE_MENU_ITEM", this.SelectedSymbolsContainElement(disp));
                    this.EnableControl(controls, "ELEMENT_PROPERTIES_MENU_ITEM", enableElementProperties);
                    MyMarshalRelease.ComRelease(controls);
                }
            }
            catch (System.Exception) { }
            finally
            {
                // Reached after the swallowed-exception catch as well. The selection collection is
                // released on every path.
                MyMarshalRelease.ComRelease(symbols);
            }
        }
        /// <summary>
        /// Adds one button to the context bar, sets its text, help and face, and subscribes the
        /// shared click delegate. mContextMenu must already be set, which ModifyContextMenu checks
        /// before calling.
        /// </summary>
        private void LoadButton(string caption, string description, string bitmap,
                                bool beginGroup, int helpId)
        {
            IDualCommandBarButton button = null;
            PBObjLib.ECommandBarButtonEvents_Event buttonEvent = null;
            PBObjLib.PBCommandBarControls controls = mContextMenu.Controls;
            button = (IDualCommandBarButton)
                     controls.Add(pbControlType.pbControlButton,
                                  (int)CommandBarCustomControlTypes.CommandBarCustomControlWithOleObject,
                                  null, null, true);
            button.Caption = caption;
            // The tooltip drops any "..." and literal "&amp;" text. For example, "Change
            // Symbol..." gives the tooltip "Change Symbol".
            button.ToolTipText = caption.Replace("...", String.Empty).Replace("&amp;", String.Empty);
            if (description == null)
                button.DescriptionText = caption;
            else
                button.DescriptionText = description;
            // A help id of 0 means no help link, so HelpFile and HelpContextId are left unset.
            if (helpId != 0)
            {
                button.HelpFile = Connect.HelpFile;
                button.HelpContextId = helpId;
            }
            button.BeginGroup = beginGroup;
            // With no bitmap name, the button shows only its caption. Otherwise it shows an icon
            // loaded from the assembly.
            if (bitmap == null || bitmap.Length == 0)
                button.Style = pbButtonStyle.pbButtonCaption;
            else
            {
                button.Style = pbButtonStyle.pbButtonIcon;
 
                // The bitmap is read as an embedded resource located relative to this class's
                // type.
                Bitmap bmp = new Bitmap(GetType(), bitmap);
                // LoadFace takes a file path, so the image is written to a temporary file and
                // deleted afterwards. A failed delete is ignored and leaves the temp file behind.
                string path = Path.GetTempFileName();
                bmp.Save(path);
                bmp.Dispose();
                button.LoadFace(path);
                try { File.Delete(path); }
                catch { }
            }
            // The button is cast to its event interface to hook Click. Storing that interface lets
            // Dispose unhook it later.
            buttonEvent = (PBObjLib.ECommandBarButtonEvents_Event)button;
            buttonEvent.Click += eventHandler;
            mButtonEvents.Add(buttonEvent);
            MyMarshalRelease.ComRelease(controls);
        }
        /// <summary>
        /// Holds the event interface of every button added by LoadButton, in creation order.
        /// Dispose walks it to unsubscribe and then clears it.
        /// </summary>
        private System.Collections.ArrayList mButtonEvents = null;
        
        /// <summary>
        /// Locates the display context bar and adds the six buttons in menu order. If the bar list
        /// or the bar is missing, nothing is added and every later menu update is skipped because
        /// mContextMenu stays null. Any error is shown in a message box instead of failing the
        /// add-in load.
        /// </summary>
        private void ModifyContextMenu()
        {
            try
            {
                PBObjLib.PBCommandBars bars = mConnect.CommandBars;
                if (bars == null) return;
                // The bar is looked up first by its localized name. If that returns null, the
                // fixed index in kPBContextDisplayMenuIndex is tried.
                this.mContextMenu = bars.Item(mConnect.ResourceStr("CONTEXT_DISPLAY_MENU_ITEM"));
                if (mContextMenu == null)
                    this.mContextMenu = bars.Item(kPBContextDisplayMenuIndex);
                if (mContextMenu == null)
                    return;
                // beginGroup true here and on the Properties button puts a separator before each.
                // The four assign and add items form one group, and Properties sits alone in
                // another.
                LoadButton(mConnect.ResourceStr("CHANGE_SYMBOL_MENU_ITEM"),
                           mConnect.ResourceStr("CHANGE_SYMBOL_TOOLTIP"),
                           "imgChangeSymbol.bmp",
                           true, kiHelpChangeSymbol);
                LoadButton(mConnect.ResourceStr("ASSIGN_SYMBOL_TO_TEMPLATE_MENU_ITEM"),
                           mConnect.ResourceStr("ASSIGN_SYMBOL_TO_TEMPLATE_TOOLTIP"),
                           "imgAssignTemplate.bmp",
                           false, kiHelpAssignSymbolToTemplate);
                LoadButton(mConnect.ResourceStr("ASSIGN_SYMBOL_TO_ELEMENT_MENU_ITEM"),
                           mConnect.ResourceStr("ASSIGN_SYMBOL_TO_ELEMENT_TOOLTIP"),
                           "imgAssignElement.bmp", false, kiHelpAssignSymbolToElement);
                LoadButton(mConnect.ResourceStr("ASSIGN_ELEMENT_MENU_ITEM"),
                           mConnect.ResourceStr("ASSIGN_ELEMENT_TOOLTIP"),
                           "imgAssignElement.bmp", false, kiHelpAssignElement);
                LoadButton(mConnect.ResourceStr("ADD_ATTRIBUTE_MENU_ITEM"),
                           mConnect.ResourceStr("ADD_ATTRIBUTE_TOOLTIP"),
                           "imgAddAttribute.bmp",
                           false, kiHelpAddAttribute);
                LoadButton(mConnect.ResourceStr("ELEMENT_PROPERTIES_MENU_ITEM"),
                           mConnect.ResourceStr("ELEMENT_PROPERTIES_TOOLTIP"),
                           "imgElementProperties.bmp",
                           true, kiHelpElementProperties);
                MyMarshalRelease.ComRelease(bars);
            }
            catch (Exception e)
            {
                MessageBox.Show("CreateToolbarAndEstablishEvents:" + e.ToString(), "AF Display Builder Add-in");
            }
        }
        // this menu commands are used to display a context menu
        // when the user right clicks on display.
        private const int kiHelpChangeSymbol = 1098;
        private const int kiHelpAssignSymbolToTemplate = 1096;
        private const int kiHelpAssignElement = 1097;
        private const int kiHelpAddAttribute = 1087;
        private const int kiHelpAdHoc = 1081;
        private const int kiHelpCreateTransfer = 1085;
        private const int kiHelpElementProperties = 1028;
        private const int kiHelpAssignSymbolToElement = 1095;

        /// <summary>
        /// Fallback position of the display context bar in the host's bar collection, used only
        /// when the lookup by localized name returns null.
        /// </summary>
        private int kPBContextDisplayMenuIndex = 12;

        /// <summary>
        /// Owner that supplies resources, command bars, the active display, event handlers and app
        /// settings. Dispose sets it to null.
        /// </summary>
        private Connect mConnect = null;
        /// <summary>
        /// The host's display context bar, found by ModifyContextMenu. It stays null if the bar was
        /// not found, and every method here then skips menu work.
        /// </summary>
        private PBObjLib.PBCommandBar mContextMenu = null;
        
        /// <summary>
        /// Offers to detach all connectors from a symbol before it is changed. It returns true to
        /// go ahead and false only when the user answers No. Connector symbols and unconnected
        /// symbols return true without asking, and an exception also returns true after a debug
        /// assert.
        /// </summary>
        private bool RemoveSymbolConnectivity(PBObjLib.Symbol sym)
        {
            try
            {
                if (sym.Type != (int)ConstantsEnum.pbluConnector && sym.IsConnected)
                {
                    if (MessageBox.Show(mConnect.ResourceStr("HAS_CONNECTORS"),
                                        mConnect.ResourceStr("HAS_CONNECTORS_CAPTION"),
                                        MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes)
                    {
                        int connectorCount = 0;
                        PBObjLib.ConnectionPoints points = sym.ConnectionPoints;
                        // Connection points and connectors are indexed from 1, as in the host's
                        // collections.
                        for (int i = 1; i <= points.Count; i++)
                        {
                            PBObjLib.ConnectionPoint point = points.Item(i);
                            if (point != null)
                            {
                                PBObjLib.Connectors connectors = point.Connectors;
                                connectorCount = connectors.Count;
                                // Runs once per connector counted before any detach and reads item
                                // 1 on each pass. This relies on a detached connector leaving the
                                // point's collection.
                                for (int j = 1; j <= connectorCount; j++)
                                {
                                    PBObjLib.IDualConnector connector = connectors.Item(1);
                                    try
                                    {
                                        // The end that points at this connection point is cleared.
                                        // If reading or setting it throws, the opposite check is
                                        // tried, and a second failure is ignored so the loop can
                                        // go on.
                                        if (connector.ToConnection == point)
                                            connector.ToConnection = null;
                                        else
                                            connector.FromConnection = null;
                                    }
                                    catch
                                    {
                                        try
                                        {
                                            if (connector.FromConnection == point)
                                                connector.FromConnection = null;
                                            else
                                                connector.ToConnection = null;
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                        MyMarshalRelease.ComRelease(points);
                        return true;
                    }
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.Assert(Connect.m_bIgnoreAsserts, "RemoveSymbolConnectivity:" + e.ToString());
                return true;
            }
        }
        /// <summary>
        /// Shared handler for every added button. The pressed item is identified by comparing its
        /// caption with each localized resource string, so captions must stay distinct. A caption
        /// that matches none does nothing.
        /// </summary>
        private void Click(PBObjLib.PBCommandBarButton commandBarButton, ref bool cancelDefault)
        {
            try
            {
                if (commandBarButton.Caption == mConnect.ResourceStr("ASSIGN_ELEMENT_MENU_ITEM"))
                    this.AssignElement();
                else if (commandBarButton.Caption == mConnect.ResourceStr("ELEMENT_PROPERTIES_MENU_ITEM"))
                    this.AFProperties();
                else if (commandBarButton.Caption == mConnect.ResourceStr("CHANGE_SYMBOL_MENU_ITEM"))
                    this.ChangeSymbol();
                else if (commandBarButton.Caption == mConnect.ResourceStr("ASSIGN_SYMBOL_TO_ELEMENT_MENU_ITEM"))
                    this.AssignSymbolToAFObject(AFIdentity.Element);
                else if (commandBarButton.Caption == mConnect.ResourceStr("ASSIGN_SYMBOL_TO_TEMPLATE_MENU_ITEM"))
                    this.AssignSymbolToAFObject(AFIdentity.ElementTemplate);
                else if (commandBarButton.Caption == mConnect.ResourceStr("ADD_ATTRIBUTE_MENU_ITEM"))
                    this.AddAttribute();
            }
            finally
            {
                // The button reference passed in by the event is released even if the chosen
                // action throws.
                MyMarshalRelease.ComRelease(commandBarButton);
            }
        }
        /// <summary>
        /// Binds the single selected non-connector symbol to an AF element picked in a dialog. The
        /// symbol's named values are updated and it is repaired through the display's handler.
        /// Empty, multiple or connector selections show a message and stop.
        /// </summary>
        private void AssignElement()
        {
            PBObjLib.Display disp = mConnect.ActiveDisplay;
            PBObjLib.SelectedSymbols symbols = null;
            PBObjLib.Symbol symbol = null;
            frmElementsDlg elementsDlg = null;
            RegistryKey subkey = null;
            try
            {
                if (disp == null)
                {
                    MessageBox.Show(mConnect.ResourceStr("NO_ACTIVE_DISPLAY"), "AF Display Builder Add-in");
                    return;
                }
                symbols = disp.SelectedSymbols;
                if (symbols.Count == 0)
                {
                    MessageBox.Show(mConnect.ResourceStr("NO_SELECTED_SYMBOL"), "AF Display Builder Add-in");
                    return;
                }
                if (symbols.Count > 1)
                {
                    MessageBox.Show(mConnect.ResourceStr("MORE_THAN_ONE_SEL_SYMBOL"), "AF Display Builder Add-in");
                    return;
                }

                symbol = symbols.Item(1);
                if (AFUtilities.IsConnector(symbol))
                {
                    MessageBox.Show(mConnect.ResourceStr("MSG_CANT_ASSIGN_ELEMENT_TO_CONNECTOR"), "AF Display Builder Add-in");
                    return;
                }

                DisplayEventHandler deh = mConnect.FindDisplayEventHandler(disp);
                // Elements already used on this display are passed as an exclusion list when a
                // handler exists. Without a handler the dialog opens with no exclusions.
                elementsDlg = new frmElementsDlg(mConnect);		//		!DISPOSE!
                elementsDlg.Database = mConnect.LastDatabase;
                if (deh != null)
                {
                    System.Collections.Specialized.HybridDictionary dictExcludedElements = deh.GetAllElements();
                    elementsDlg.SetExcludedElementsList(dictExcludedElements);
                }
                // The two filter options are read from a per-user registry key and default to
                // true. The key is created if it is missing.
                string sKeyPath = UserSettings.PICommonRegPath + "\\AFDisplayBuilder\\frmElementsDlg";
                subkey = Registry.CurrentUser.CreateSubKey(sKeyPath);
                elementsDlg.ShowUnassignedElementsOnly = HelperClass.GetBool(subkey, "ShowUnassignedElementsOnly", true);
                elementsDlg.HideSubElements = HelperClass.GetBool(subkey, "HideSubElements", true);
                // Only an OK result saves the filter options, makes the assignment and refreshes
                // the menu. Cancel leaves both the settings and the symbol untouched.
                if (elementsDlg.ShowDialog(mConnect.ResourceStr("CAPTION_ASSIGN_ELEMENT")) == DialogResult.OK)
                {
                    HelperClass.SaveBool(subkey, "ShowUnassignedElementsOnly", elementsDlg.ShowUnassignedElementsOnly);
                    HelperClass.SaveBool(subkey, "HideSubElements", elementsDlg.HideSubElements);
                    try
                    {
                        // The dialog may return either a path string, looked up in the dialog's
                        // database, or an AFElement. An empty path returns early, skipping the
                        // menu refresh below, although finally still releases everything.
                        object selectedElement = elementsDlg.GetSelection();
                        if (selectedElement != null)
                        {
                            AFElement afElement = null;
                            if (selectedElement is string)
                            {
                                AFDatabase db = elementsDlg.Database;
                                string sPath = selectedElement as string;
                                Debug.Assert(Connect.m_bIgnoreAsserts, "PI: 434391 AFDisplayBuilder: NullReferenceException occurs when trying to assign a symbol to an element (en, fr, de, zh-CN).");
                                if (sPath.Length <= 0)
                                    return;
                                afElement = db.Elements[sPath];
                            }
                            else if (selectedElement is AFElement)
                            {
                                afElement = selectedElement as AFElement;
                            }
                            Debug.Assert(Connect.m_bIgnoreAsserts, "PI: 434391 AFDisplayBuilder: NullReferenceException occurs when trying to assign a symbol to an element (en, fr, de, zh-CN).");
                            // Nothing is written without a handler, since both the named-value
                            // update and the repair go through it.
                            if (afElement != null &&	deh != null)
                            {
                                deh.UpdateElementNamedValues(symbol, afElement, true);
                                deh.RepairSymbol(symbol, afElement);
                            }
                        }
                    }
                    catch (System.Exception xx)
                    {
                        MessageBox.Show("Assign Element:" + xx.ToString(), "AF Display Builder Add-in");
                    }
                    // Refreshes the item states because the selected symbol may now count as an
                    // element.
                    this.SelectionChanged(disp);
                }
            }
            finally
            {
                // The dialog, registry key and COM objects are released on every exit, including
                // the early returns above.
                if(elementsDlg != null)
                    elementsDlg.Dispose();
                if (subkey != null)
                    subkey.Close();
                MyMarshalRelease.ComRelease(symbol);
                MyMarshalRelease.ComRelease(symbols);
            }
        }
        /// <summary>
        /// Replaces the single selected element symbol with a new symbol of the type chosen in a
        /// dialog, keeping its position, name and element binding. The host's event flag is
        /// captured first and restored in finally, so it is restored even when an error occurs.
        /// </summary>
        private void ChangeSymbol()
        {
            PBObjLib.SelectedSymbols symbols = null;
            bool fOld = mConnect.IgnoreEvents;
            try
            {
                PBObjLib.Display disp = mConnect.ActiveDisplay;
                if (disp == null)
                {
                    MessageBox.Show(mConnect.ResourceStr("NO_ACTIVE_DISPLAY"), "AF Display Builder Add-in");
                    return;
                }
                symbols = disp.SelectedSymbols;

                if (symbols.Count == 0)
                {
                    MessageBox.Show(mConnect.ResourceStr("NO_SELECTED_SYMBOL"), "AF Display Builder Add-in");
                    return;
                }
                if (symbols.Count > 1)
                {
                    MessageBox.Show(mConnect.ResourceStr("MORE_THAN_ONE_SEL_SYMBOL"), "AF Display Builder Add-in");
                    return;
                }
                PBObjLib.Symbol oldSymbol = symbols.Item(1);
                // Only element-marked symbols that are not connectors can be changed, and each
                // other case shows its own message.
                if (AFUtilities.SymbolIsAnElement(oldSymbol) == false)
                {
                    MessageBox.Show(mConnect.ResourceStr("NO_ELEMENTS_SELECTED"), "AF Display Builder Add-in");
                    return;
                }
                if (AFUtilities.IsConnector(oldSymbol))
                {
                    MessageBox.Show(mConnect.ResourceStr("MSG_NO_CHANGE_SYMBOL_ON_CONNECTORS"), "AF Display Builder Add-in");
                    return;
                }

                DisplayEventHandler deh = mConnect.FindDisplayEventHandler(disp);
                AFElement element = deh != null ? deh.GetElement(oldSymbol) : null;
                DefineElementSymbol dialog = new DefineElementSymbol(mConnect, oldSymbol, element);
                // Connector and line types are offered only when no AFElement was resolved for the
                // symbol.
                dialog.EnableConnector = element == null;
                dialog.EnableLine = element == null;


                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    PBObjLib.Symbol symbol = null;
                    // Choosing the same type changes nothing. Only a different type builds a
                    // replacement.
                    if (oldSymbol.Type != (int)dialog.SymType)
                    {
                        // Display events are suppressed while the new symbol is added and the old
                        // one removed, and restored right after.
                        mConnect.SetIgnoreEvents(true);

                        PBObjLib.Symbols syms = disp.Symbols;
                        // The new symbol takes the old one's place and handler mapping before the
                        // old one is removed by name. Only then is the saved name assigned, when
                        // the old symbol no longer holds it.
                        symbol = syms.Add(dialog.SymType, null);
                        string symName = oldSymbol.Name;
                        AFUtilities.MoveSymbol(disp, symbol, oldSymbol, true, true, true);
                        deh.SwapElementEventHandlerSymbol(element, oldSymbol, symbol);

                        syms.Remove(oldSymbol.Name);
                        symbol.Name = symName;
                        MyMarshalRelease.ComRelease(syms);

                        deh.SelectSymbol(symbol);
                        mConnect.SetIgnoreEvents(fOld);
                    }
                    MyMarshalRelease.ComRelease(symbol);
                }
                dialog.Dispose();
                MyMarshalRelease.ComRelease(oldSymbol);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "AF Display Builder Add-in");
            }
            finally
            {
                mConnect.SetIgnoreEvents(fOld);
                MyMarshalRelease.ComRelease(symbols);
            }
        }

        /// <summary>
        /// Works out where the last right-click fell on the active display. The position defaults
        /// to the display's left and top and is replaced by the handler's right-click coordinates.
        /// A wait cursor is shown while it runs, and the display is refreshed afterwards.
        /// </summary>
        private void CreateTransfer()
        {
            PBObjLib.Display disp = mConnect.ActiveDisplay;
            try
            {
                Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                if (disp == null)
                {
                    MessageBox.Show(mConnect.ResourceStr("NO_ACTIVE_DISPLAY"), "AF Display Builder Add-in");
                    return;
                }
                DisplayEventHandler deh = mConnect.FindDisplayEventHandler(disp);
                // Without a handler it returns early, but finally still refreshes the display and
                // resets the cursor.
                if (deh == null) return;
                
                int xPosition = disp.Left;
                int yPosition = disp.Top;
                if (deh != null)
                {
                    xPosition = deh.RightClickXPosition;
                    yPosition = deh.RightClickYPosition;
                }
            }
            finally
            {
                if (disp != null) { disp.Refresh(); }
                Cursor.Current = System.Windows.Forms.Cursors.Default;
            }
        }
        /// <summary>
        /// Returns true as soon as any selected symbol carries the element marking, releasing each
        /// symbol as it is checked. A null display or an empty selection gives false.
        /// </summary>
        private bool SelectedSymbolsContainElement(PBObjLib.Display display)
        {
            if (display == null) return false;
            // Selected symbols are indexed from 1 up to Count inclusive.
            for (int i = 1; i <= display.SelectedSymbols.Count; i++)
            {
                PBObjLib.Symbol symbol = display.SelectedSymbols.Item(i);
                bool symbolIsElement = AFUtilities.SymbolIsAnElement(symbol);
                MyMarshalRelease.ComRelease(symbol);
                if (symbolIsElement) return true;
            }
            return false;
        }
        /// <summary>
        /// Adds an attribute value symbol, or name or description labels, for every AF element
        /// behind the selected symbols, using options from a dialog. The options persist per user
        /// in the registry. The app-wide label and position settings are overridden only for this
        /// run and restored in finally.
        /// </summary>
        private void AddAttribute()
        {
            PBObjLib.Display disp = mConnect.ActiveDisplay;
            PBObjLib.SelectedSymbols symbols = null;
            frmAddAttributeValue dlg = null;
            RegistryKey subkey = null;
            try
            {
                if (disp == null)
                {
                    MessageBox.Show(mConnect.ResourceStr("NO_ACTIVE_DISPLAY"), "AF Display Builder Add-in");
                    return;
                }
                symbols = disp.SelectedSymbols;
                if (symbols.Count == 0)
                {
                    MessageBox.Show(mConnect.ResourceStr("NO_SELECTED_SYMBOL"), "AF Display Builder Add-in");
                    return;
                }
                // At least one selected symbol must be element-marked. Otherwise the user is told
                // and nothing opens.
                if (!SelectedSymbolsContainElement(disp))
                {
                    MessageBox.Show(mConnect.ResourceStr("MSG_SELECTED_SYMBOLS_DONT_CONTAIN_ELEMENT"), "AF Display Builder Add-in");
                    return;
                }

                DisplayEventHandler deh = mConnect.FindDisplayEventHandler(disp);
                if (deh == null) return;

                // Stored options default to: attribute on, attribute name label off, name and
                // description labels off, and position from the app settings. The stored position
                // is then converted into the form shown in the dialog.
                string sKeyPath = UserSettings.PICommonRegPath + "\\AFDisplayBuilder\\frmAddAttributeValue";
                subkey = Registry.CurrentUser.CreateSubKey(sKeyPath);
                bool attributeChecked = HelperClass.GetBool(subkey, "AttributeChecked", true);
                bool attributeNameLabel = HelperClass.GetBool(subkey, "AttributeNameLabel", false);
                bool nameChecked = HelperClass.GetBool(subkey, "NameLabelChecked", false);
                bool descriptionChecked = HelperClass.GetBool(subkey, "DescriptionLabelChecked", false);
                string position = HelperClass.GetRegistryString(subkey, "Position", mConnect.AppSet.AttributePosition);
                position = mConnect.GetTranslatedPosString(position);

                // Maps each resolved AFElement to its symbol. If two selected symbols resolve to
                // the same element, the later one replaces the earlier, so that element is handled
                // once.
                HybridDictionary elementList = new HybridDictionary();
                string selection;
                if (disp.SelectedSymbols.Count > 0)
                {
                    for (int j = 1; j <= disp.SelectedSymbols.Count; j++)
                    {
                        PBObjLib.Symbol symbol = symbols.Item(j);
                        AFElement element = deh.GetElement(symbol);
                        if (element != null)
                        {
                            elementList[element] = symbol;
                        }
                    }
                }

                dlg = new frmAddAttributeValue(mConnect);
                dlg.ElementList = elementList;
                dlg.AttributeChecked = attributeChecked;
                dlg.AttributeNameLabel = attributeNameLabel;
                dlg.NameLabelChecked = nameChecked;
                dlg.DescriptionLabelChecked = descriptionChecked;
                mConnect.LoadComboBox(dlg.PositionComboBox, false);
                dlg.Position = position;
                // Cancel returns before any setting is saved. In attribute mode, an empty
                // attribute choice also returns without saving.
                if (DialogResult.OK != dlg.ShowDialog())
                {
                    return;				//		!DISPOSE!
                }
                selection = dlg.SelectionText;
                if (dlg.AttributeChecked)
                {
                    if (selection == null || selection.Length == 0)
                    {
                        return;
                    }
                }

                //Extended options
                HelperClass.SaveBool(subkey, "AttributeChecked", dlg.AttributeChecked);
                HelperClass.SaveBool(subkey, "AttributeNameLabel", dlg.AttributeNameLabel);
                HelperClass.SaveBool(subkey, "NameLabelChecked", dlg.NameLabelChecked);
                HelperClass.SaveBool(subkey, "DescriptionLabelChecked", dlg.DescriptionLabelChecked);
                HelperClass.SaveRegistryString(subkey, "Position", mConnect.GetPosString(dlg.Position));

                // The dialog's choices become temporary app settings so the handler's add calls
                // pick them up. The finally block restores all four settings on every path.
                Cursor.Current = Cursors.WaitCursor;
                if (dlg.AttributeChecked)
                {
                    mConnect.AppSet.TemporaryAttributePosition(mConnect.GetPosString(dlg.Position));
                    mConnect.AppSet.TemporaryAttributeLabels(dlg.AttributeNameLabel);
                }
                else
                {
                    mConnect.AppSet.TemporaryShowDescriptionLabel(dlg.DescriptionLabelChecked);
                    mConnect.AppSet.TemporaryShowNameLabel(dlg.NameLabelChecked);
                }

                // The selection is cleared while symbols are added and rebuilt below from the
                // element map.
                disp.SelectedSymbols.RemoveAll();
                foreach (DictionaryEntry entry in elementList)
                {
                    PBObjLib.Symbol sym = entry.Value as PBObjLib.Symbol;
                    AFElement element = entry.Key as AFElement;
                    if (element != null)
                    {
                        try
                        {
                            // Attribute mode adds a value symbol for the named attribute, next to
                            // the symbol or as a context symbol when no symbol is paired. Label
                            // mode adds name or description labels the same way. An element
                            // without that attribute is skipped.
                            if (dlg.AttributeChecked)
                            {
                                AFAttribute attrib = element.Attributes[selection];
                                if (attrib != null)
                                {
                                    UOM selected = dlg.GetSelectedUOM(attrib.Name);
                                    string name = OSIsoft.PB.AF2.AFDataSet.BuildColumnName(mConnect, attrib, selected);
                                    if (sym != null)
                                        deh.AddAttributeSymbol(attrib, sym, name, false);
                                    else
                                        deh.AddContextAttributeSymbol(attrib, name);
                                }
                            }
                            else if (sym != null)
                            {
                                deh.AddLabel(sym, element, dlg.Position, true);
                            }
                            else
                            {
                                deh.AddContextLabel(element, dlg.Position, true);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                // The original symbols are reselected by name and then released, which also frees
                // the references taken when the map was built.
                foreach (DictionaryEntry entry in elementList)
                {
                    PBObjLib.Symbol sym = entry.Value as PBObjLib.Symbol;
                    if (sym != null)
                    {
                        disp.SelectedSymbols.Add(sym.Name);
                        MyMarshalRelease.ComRelease(sym);
                    }
                }
            }
            catch (Exception e)
            {
                AFUtilities.ShowErrorMessage(e, mConnect);
            }
            finally
            {
                if (dlg != null)
                    dlg.Dispose();
                dlg = null;
                if (subkey != null)
                    subkey.Close();
                MyMarshalRelease.ComRelease(symbols);
                Cursor.Current = System.Windows.Forms.Cursors.Default;
                mConnect.AppSet.RestoreAttributePosition();
                mConnect.AppSet.RestoreAttributeLabels();
                mConnect.AppSet.RestoreShowNameLabel();
                mConnect.AppSet.RestoreShowDescriptionLabel();
                // Refreshes menu state through the owner after the selection was rebuilt, on every
                // exit path.
                mConnect.SelectionChanged(disp);
            }
        }

        /// <summary>
        /// Stores the selected symbol's graphic as an SVG string in the extended properties of an
        /// element or element template picked in a dialog, then checks the object in. Optionally,
        /// every other symbol on the display bound to that same element or template is rebuilt from
        /// the stored graphic and the old copies are deleted.
        /// </summary>
        private void AssignSymbolToAFObject(AFIdentity id)
        {
            frmAFObjectSelectionDlg aFSelectionDlg = null;
            PBObjLib.SelectedSymbols symbols = null;
            // The host's event-suppression flag is saved so both the normal end and finally can
            // put it back.
            bool fOld = mConnect.IgnoreEvents;
            PBObjLib.Symbol oldSym = null;
            PBObjLib.Display disp = null;
            DisplayEventHandler deh = null;
            RegistryKey subkey = null;
            try
            {
                disp = mConnect.ActiveDisplay;
                if (disp == null)
                {
                    MessageBox.Show(mConnect.ResourceStr("NO_ACTIVE_DISPLAY"), "AF Display Builder Add-in");
                    return;
                }
                symbols = disp.SelectedSymbols;

                if (symbols.Count == 0)
                {
                    MessageBox.Show(mConnect.ResourceStr("NO_SELECTED_SYMBOL"), "AF Display Builder Add-in");
                    return;
                }
                if (symbols.Count > 1)
                {
                    MessageBox.Show(mConnect.ResourceStr("MORE_THAN_ONE_SEL_SYMBOL"), "AF Display Builder Add-in");
                    return;
                }
                deh = mConnect.FindDisplayEventHandler(disp);
                oldSym = symbols.Item(1);
                AFElement element;
                // The re-sync checkbox is shown, and its last state is read from the per-user
                // registry with a default of true.
                aFSelectionDlg = new frmAFObjectSelectionDlg(id);           //             !DISPOSE!
                aFSelectionDlg.ShowReSyncTemplateCheckBox = true;
                string sKeyPath = UserSettings.PICommonRegPath + "\\AFDisplayBuilder\\frmAFObjectSelectionDlg";
                subkey = Registry.CurrentUser.CreateSubKey(sKeyPath);
                aFSelectionDlg.ReSyncTemplateCheckBox = HelperClass.GetBool(subkey, 
                    "ReSyncTemplateCheckBox", true);

                // The dialog opens on the symbol's own system and database when an element is
                // resolved. Otherwise it uses the owner's current system and database when a last
                // database exists.
                element = (oldSym != null && deh != null) ? deh.GetElement(oldSym) : null;
                if (element != null)
                {
                    aFSelectionDlg.PISystem = element.PISystem;
                    aFSelectionDlg.Database = element.Database;
                }
                else if (mConnect.LastDatabase != null)
                {
                    aFSelectionDlg.PISystem = mConnect.PISystem;
                    aFSelectionDlg.Database = mConnect.Database;
                }

                AFDatabase database = aFSelectionDlg.Database;
                // The current element, or its template in template mode, is preselected when one
                // is known.
                if (element != null)
                {
                    if (id == AFIdentity.Element)
                    {
                        aFSelectionDlg.Selection = element;
                    }
                    else if (element.Template != null)
                    {
                        aFSelectionDlg.Selection = element.Template;
                    }
                }
                if (aFSelectionDlg.ShowDialog() == DialogResult.OK)
                {
                    HelperClass.SaveBool(subkey, 
                        "ReSyncTemplateCheckBox", aFSelectionDlg.ReSyncTemplateCheckBox);

                    // Extended properties come from the chosen element or template, matching the
                    // identity the dialog was opened with.
                    AFObject afObject = aFSelectionDlg.Selection;
                    System.Collections.IDictionary extendedProperties = null;
                    if (id == AFIdentity.Element)
                        extendedProperties = ((aFSelectionDlg.Selection as AFElement).ExtendedProperties as System.Collections.IDictionary);
                    else if (id == AFIdentity.ElementTemplate)
                        extendedProperties = ((aFSelectionDlg.Selection as AFElementTemplate).ExtendedProperties as System.Collections.IDictionary);

                    string graphic = "";
                    // The old symbol is converted to SVG through the owner's converter. An empty
                    // string is stored if conversion is not possible.
                    graphic = ConvertSymbolToSvgString(oldSym, mConnect.SvgConverter);
                    bool isComposite = false;
                    string originalSymbolInformation2 = "";
                    if (AFUtilities.IsComposite(oldSym))
                    {
                        isComposite = true;
                        originalSymbolInformation2 = 
                           OSIsoft.AFModeler.HelperRoutines.HelperClass.GetCompositeInfoExtendedInfoString(element);
                    }

                    //add timespan to extended properties
                    ClockSource cs = new ClockSource();
                    // Seconds since the UTC epoch, stored next to the graphic as its change time.
                    double dCurrentTime = 0;
                    dCurrentTime = cs.UTCSeconds;

                    // An existing graphic is replaced, together with its timestamp, only if the
                    // user confirms. A new one is added without asking. The object is checked in
                    // on both paths, even when the overwrite was declined.
                    if (extendedProperties.Contains("ProcessBook.AFModeler.Graphic"))
                    {
                        if (MessageBox.Show(mConnect.ResourceStr("ASSIGN_SYMBOL_OVERWRITE") + "\n\r"
                            + mConnect.ResourceStr("OVERWRITE_MESSAGE"), mConnect.ResourceStr("OVERWRITE_CONFIRM"), MessageBoxButtons.YesNo) == DialogResult.Yes)
                        {
                            extendedProperties["ProcessBook.AFModeler.Graphic"] = graphic;
                            extendedProperties["ProcessBook.AFDisplayBuilder.UTCChanged"] = dCurrentTime;
                        }
                    }
                    else
                    {
                        extendedProperties.Add("ProcessBook.AFModeler.Graphic", graphic);
                        extendedProperties["ProcessBook.AFDisplayBuilder.UTCChanged"] = dCurrentTime;
                    }
                    (afObject as IAFTransactable).CheckIn();
                    // In element mode the selected symbol's named values are refreshed to the
                    // element just saved.
                    if (id == AFIdentity.Element && deh != null)
                        deh.UpdateElementNamedValues(oldSym, afObject as AFElement, false);

                    // Events are suppressed for the whole re-sync, and a wait cursor is shown
                    // until finally resets it.
                    if (aFSelectionDlg.ReSyncTemplateCheckBox == true)
                    {
                        Cursor.Current = Cursors.WaitCursor;
                        mConnect.SetIgnoreEvents(true);
                        ArrayList oldOrphanSymbols = new ArrayList();
                        ArrayList replacedSymbols = new ArrayList();
                        PBObjLib.Symbols disp_symbols = disp.Symbols;
                        // Collects every other symbol bound to the chosen element, or to an
                        // element built on the chosen template. In template mode, elements that
                        // carry their own graphic property are left as they are. Symbols that are
                        // not collected are released at once.
                        for (int i = 1; i <= disp_symbols.Count; i++)
                        {
                            PBObjLib.Symbol sym = disp_symbols.Item(i);
                            if (oldSym != sym && deh != null)
                            {
                                element = deh.GetElement(sym);
                                if (element != null && ((id == AFIdentity.Element && element.Equals(afObject)) ||
                                                        (id == AFIdentity.ElementTemplate && element.Template != null
                                                         && element.Template.Equals(afObject))))
                                {
                                    if (id == AFIdentity.ElementTemplate &&
                                        element.ExtendedProperties["ProcessBook.AFModeler.Graphic"] != null)
                                    {
                                        MyMarshalRelease.ComRelease(sym);
                                        continue;
                                    }
                                    else
                                    {
                                        oldOrphanSymbols.Add(sym);
                                        continue;
                                    }
                                }
                                MyMarshalRelease.ComRelease(sym);
                            }
                        }
                        // Each collected symbol gets a new symbol built from the stored graphic,
                        // bound to the same element and repaired. Replaced symbols are kept
                        // without release so that their names can be read for deletion below.
                        for (int i = 0; i < oldOrphanSymbols.Count; i++)
                        {
                            Boolean fRelease = true;
                            PBObjLib.Symbol orphanSym = oldOrphanSymbols[i] as PBObjLib.Symbol;
                            if (orphanSym != null)
                            {
                                PBObjLib.Symbol newSym = null;
                                string secondaryName = string.Empty;
                                deh.GetSymbolFromElement(afObject, out newSym, out secondaryName);
                                if (newSym != null)
                                {
                                    AFElement elem = deh.GetElement(orphanSym);
                                    if (AFUtilities.CopySymbol(disp, newSym, orphanSym, false))
                                    {
                                        deh.SwapElementEventHandlerSymbol(elem, orphanSym, newSym);
                                        OSIsoft.PB.AF2.AFDataSet.RepairSymbol(mConnect, newSym, elem);
                                        deh.RepairNameAndDescription(newSym, elem, null);
                                        replacedSymbols.Add(orphanSym);
                                        fRelease = false;
                                    }
                                    MyMarshalRelease.ComRelease(newSym);
                                }
                            }
                            if (fRelease) { MyMarshalRelease.ComRelease(orphanSym); }
                        }
                        // Deletion runs after the scan, on a freshly fetched collection, so the
                        // indexed loop above never saw the collection shrink. Each name is read
                        // before its reference is released, and a failed removal only raises a
                        // debug assert.
                        MyMarshalRelease.ComRelease(disp_symbols);
                        disp_symbols = disp.Symbols;
                        for (int i = 0; i < replacedSymbols.Count; i++)
                        {
                            PBObjLib.Symbol replacedSym = replacedSymbols[i] as PBObjLib.Symbol;
                            if (replacedSym != null)
                            {
                                string name = replacedSym.Name;
                                MyMarshalRelease.ComRelease(replacedSym);
                                try
                                {
                                    disp_symbols.Remove(name);
                                }
                                catch (Exception exx)
                                {
                                    Debug.Assert(Connect.m_bIgnoreAsserts, "Remove symbol: name: " + name + ":" + exx.ToString());
                                }
                            }
                        }
                        MyMarshalRelease.ComRelease(disp_symbols);
                    }
                }
                // Restores the event flag before refreshing so the refresh is processed normally.
                mConnect.SetIgnoreEvents(fOld);
                mConnect.Refresh();
            }
            catch (System.Exception exx)
            {
                AFUtilities.ShowErrorMessage(exx, mConnect);
            }
            finally
            {
                // On every path the cursor and event flag are reset, the dialog and key are
                // closed, and the original symbol is reselected before the COM references are
                // released.
                Cursor.Current = Cursors.Default;
                mConnect.SetIgnoreEvents(fOld);
                if (aFSelectionDlg != null)
                    aFSelectionDlg.Dispose();
                if (subkey != null)
                    subkey.Close();
                if (deh != null)
                    deh.SelectSymbol(oldSym);
                MyMarshalRelease.ComRelease(oldSym);
                MyMarshalRelease.ComRelease(symbols);
                MyMarshalRelease.ComRelease(disp);
            }
        }

        /// <summary>
        /// Never returns null. A converter argument that is null or of another type, or a
        /// conversion that yields null, gives an empty string after a debug assert.
        /// </summary>
        private string ConvertSymbolToSvgString(PBObjLib.Symbol sym, object pbConverter)
        {
            string resultString = null;
            SvgConverter.PbConverter converter = pbConverter as SvgConverter.PbConverter;
            // attempts to convert the symbol string with svc add-in
            if (converter != null)
            {
                resultString = converter.ConvertSymbolToSvgString(ref sym);
            }

            if (resultString == null)
            {
                System.Diagnostics.Debug.Assert(Connect.m_bIgnoreAsserts, "PI: ");
                resultString = string.Empty;
            }

            return resultString;
        }

        /// <summary>
        /// Shows properties for the single selected symbol. An element symbol shows its element's
        /// attributes and an attribute symbol shows its attribute. Without a display handler,
        /// nothing is shown.
        /// </summary>
        private void AFProperties()
        {
            PBObjLib.Display disp = mConnect.ActiveDisplay;
            PBObjLib.SelectedSymbols symbols = null;
            try
            {
                if (disp == null)
                {
                    MessageBox.Show(mConnect.ResourceStr("NO_ACTIVE_DISPLAY"), "AF Display Builder Add-in");
                    return;
                }
                symbols = disp.SelectedSymbols;
                if (symbols.Count == 0)
                {
                    MessageBox.Show(mConnect.ResourceStr("NO_SELECTED_SYMBOL"), "AF Display Builder Add-in");
                    return;
                }
                if (symbols.Count > 1)
                {
                    MessageBox.Show(mConnect.ResourceStr("MORE_THAN_ONE_SEL_SYMBOL"), "AF Display Builder Add-in");
                    return;
                }
                PBObjLib.Symbol oldSym = symbols.Item(1);
                object element = null;
                DisplayEventHandler deh = mConnect.FindDisplayEventHandler(disp);
                AFObject afObject = null;
                if (deh != null)
                {
                    // When the owner has a property view, the object goes into that view, which is
                    // then shown. Otherwise the owner's ShowProperties is called, with element
                    // still null on that path.
                    if (mConnect.PropertyView != null)
                    {
                        if (AFUtilities.SymbolIsAnElement(oldSym))
                        {
                            element = deh.GetElement(oldSym);
                            mConnect.setPropertyObjects((element as AFElement).Attributes);
                            mConnect.ShowPropertyView(true, true);
                        }
                        else if (AFUtilities.IsAttributeSymbol(oldSym))
                        {
                            afObject = mConnect.Dataset.GetAttribute(oldSym);
                            mConnect.setPropertyObject((AFAttribute)afObject);
                            mConnect.ShowPropertyView(true, true);
                        }
                        MyMarshalRelease.ComRelease(oldSym);
                        return;
                    }
                    else
                    {
                        if (AFUtilities.SymbolIsAnElement(oldSym))
                            afObject = deh.GetElement(oldSym);
                        else if (AFUtilities.IsAttributeSymbol(oldSym))
                            afObject = mConnect.Dataset.GetAttribute(oldSym);
                        mConnect.ShowProperties(afObject, element);
                    }
                    return;
                }
            }
            finally
            {
                MyMarshalRelease.ComRelease(symbols);
            }
        }
    }
}
