/*
 * Drives the add-in's display context-menu commands through AddinHost: each test drops AF elements
 * on the display, selects symbols, clicks an item by resource key and answers the dialog that
 * opens through Modal, then checks the symbols, the store file or the preferences. Of and All find
 * symbols by their AFElementName or by index, Drop connects the add-in to Plant before dropping,
 * Radio and Pick package dialog answers, and Prefs reads private settings through reflection. The
 * last test reads the enabled state of the six commands for each kind of selection.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using OSIsoft.AF.Asset;
using OSIsoft.AFModeler;
using OSIsoft.PB.FoundationAFControls;
using PBObjLib;
using Xunit;

namespace AFDisplayBuilder.Tests
{
    /// <summary>J9-J13: the display context-menu commands, and their enabled state (J8).</summary>
    public class ContextMenuTests
    {
        private const string Plant = @"\\AFServer1\Plant\", Pump = Plant + @"Unit 1\Feed Pump", Reactor = Plant + @"Unit 1\Reactor", Tank = Plant + @"Unit 1\Product Tank";
        /// <summary>
        /// Extended property key holding an element's or template's SVG graphic; tests search the
        /// store text for it after an assign.
        /// </summary>
        private const string Graphic = "ProcessBook.AFModeler.Graphic";

        /// <summary>The symbols on the display tied to the element (AFElementName = its UniqueID).</summary>
        private static Symbol[] Of(AddinHost host, string path)
        {
            // Matching by UniqueID keeps the lookup valid after renames and symbol replacement;
            // symbols without AFElementName give null and are skipped.
            string id = host.Find<AFElement>(path).UniqueID;
            return All(host).Where(s => s.NamedValues.Item("AFElementName")?.Value as string == id).ToArray();
        }

        /// <summary>
        /// The Symbols collection is 1-based, hence Range(1, Count).
        /// </summary>
        private static Symbol[] All(AddinHost host) =>
            Enumerable.Range(1, host.Display.Symbols.Count).Select(i => host.Display.Symbols.Item(i)).ToArray();

        /// <summary>Drops the AF path on the display (the AF Browser connected to Plant, as after its first show).</summary>
        private static Symbol Drop(AddinHost host, string path)
        {
            // The add-in is pointed at AFServer1 and Plant before each drop, as the AF Browser
            // would be once shown.
            host.Addin.SetPISystem(host.Find<OSIsoft.AF.PISystem>(@"\\AFServer1"));
            host.Addin.SetAFDatabase(host.Find<OSIsoft.AF.AFDatabase>(@"\\AFServer1\Plant"));
            // Each drop goes 300 units further right per symbol already present, e.g. with 4
            // symbols the drop lands at x = 1300; Single then fails if the path gave more than one
            // element symbol.
            host.Display.DropText(path, 100 + 300 * host.Display.Symbols.Count, -100);
            return Of(host, path).Single();
        }

        /// <summary>
        /// Dialog answer: checks the named radio button, then clicks OK.
        /// </summary>
        private static Action<Form> Radio(string name) => Modal.Do(f => Modal.Control<RadioButton>(f, name).Checked = true, "OK");

        /// <summary>Answers frmAFObjectSelectionDlg: picks the object, sets resync, OK.</summary>
        private static Action<Form> Pick(OSIsoft.AF.AFObject obj, bool resync) => f =>
        {
            ((frmAFObjectSelectionDlg)f).Selection = obj;
            // Resync decides whether other symbols built from the same template are rebuilt.
            Modal.Control<CheckBox>(f, "chkResyncTemplates").Checked = resync;
            // OK is clicked only when the dialog enabled it; otherwise the form is closed without
            // a pick.
            if (Modal.Control<Button>(f, "btnOK").Enabled) Modal.Button("OK")(f); else f.Close();
        };

        /// <summary>The position and label settings of Preferences.</summary>
        private static string Prefs(AddinHost host)
        {
            // AppSet is non-public on Connect; the four values are joined with commas so a
            // before/after string compare covers them all.
            object set = typeof(Connect).GetProperty("AppSet", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(host.Addin);
            return string.Join(",", new[] { "AttributePosition", "LabelForAttributes", "ShowNameLabel", "ShowDescriptionLabel" }.Select(p => set.GetType().GetProperty(p).GetValue(set)));
        }

        /// <summary>
        /// Ellipse gives type 3 and composite type 0; either way the new symbol must keep name,
        /// left, top, width, label and connector.
        /// </summary>
        [Theory]
        [InlineData("ellipseRadioButton", 3)]
        [InlineData("compositeRadioButton", 0)]
        public void ChangeSymbolReplacesTheElementSymbolKeepingNameAttachmentsAndNamedValues(string radio, int type)
        {
            using (AddinHost host = new AddinHost())
            {
                Symbol old = Drop(host, Pump);
                string name = old.Name;
                float left = old.Left, top = old.Top, width = old.Width;
                bool shown = false;
                // A connector attached to the old symbol checks that the replacement takes over
                // the attachment.
                IDualConnector line = (IDualConnector)host.Display.Symbols.Add((pbSYMBOLTYPE)27, null);
                line.Attachments.Add(old, 50, pbAttachmentPosition.pbluDefaultSymAttachmentPosition);
                host.Display.Select(old);
                // The dialog should open with rectangleRadioButton checked for a freshly dropped
                // element; the answer then picks the target shape.
                using (new Modal(Modal.Do(f => { shown = Modal.Control<RadioButton>(f, "rectangleRadioButton").Checked; Modal.Control<RadioButton>(f, radio).Checked = true; }, "OK")))
                {
                    host.Click("CHANGE_SYMBOL_MENU_ITEM");
                }
                Assert.True(shown);
                Symbol now = Of(host, Pump).Single();
                Assert.Equal($"{name} {type} {left} {top} {width}", $"{now.Name} {now.Type} {now.Left} {now.Top} {now.Width}");
                // The kept name must still resolve through the display's collection.
                Assert.Equal(name, host.Display.Symbols.Item(name).Name);
                Assert.Contains(All(host), s => s.AttachedToSymbol == now && s.NamedValues.Item("ElementLabel") != null);
                Assert.Same(line, now.AttachedToConnector);
            }
        }

        [Fact]
        public void ChangeSymbolBackToTheCompositeShownKeepsTheComposite()
        {
            using (AddinHost host = new AddinHost())
            {
                // An SVG with a group of two shapes gives the pump a composite graphic, so the
                // drop makes a type 0 symbol.
                host.Find<AFElement>(Pump).ExtendedProperties[Graphic] = "<svg viewBox=\"0 0 100 50\" xmlns=\"http://www.w3.org/2000/svg\"><g>"
                    + "<rect x=\"0\" y=\"0\" width=\"60\" height=\"50\"/><ellipse cx=\"80\" cy=\"25\" rx=\"20\" ry=\"25\"/></g></svg>";
                Symbol composite = Drop(host, Pump);
                Assert.Equal(0, composite.Type);
                host.Display.Select(composite);
                // The dialog ends on composite after passing through ellipse, and the symbol must
                // stay type 0.
                using (new Modal(Modal.Do(f =>
                {
                    Modal.Control<RadioButton>(f, "ellipseRadioButton").Checked = true;
                    Modal.Control<RadioButton>(f, "compositeRadioButton").Checked = true;
                }, "OK")))
                {
                    host.Click("CHANGE_SYMBOL_MENU_ITEM");
                }
                Assert.Equal(0, Of(host, Pump).Single().Type);
            }
        }

        /// <summary>
        /// Rows: nothing selected, two element symbols, and only a connector (-1); each gives
        /// exactly one message box with that resource text, and the pump stays type 2.
        /// </summary>
        [Theory]
        [InlineData(0, "NO_SELECTED_SYMBOL")]
        [InlineData(2, "MORE_THAN_ONE_SEL_SYMBOL")]
        [InlineData(-1, "NO_ELEMENTS_SELECTED")]
        public void ChangeSymbolNeedsOneElementSymbol(int selected, string message)
        {
            using (AddinHost host = new AddinHost())
            {
                Symbol pump = Drop(host, Pump);
                Symbol connector = host.Display.Symbols.Add((pbSYMBOLTYPE)27, null);
                host.Display.Select(selected == 0 ? new Symbol[0] : selected == 2 ? new[] { pump, Drop(host, Tank) } : new[] { connector });
                using (Modal m = new Modal(Modal.Button("OK")))
                {
                    host.Click("CHANGE_SYMBOL_MENU_ITEM");
                    // Seen entries read "caption|text"; Assert.Single also checks that no other
                    // dialog appeared.
                    Assert.Equal("AF Display Builder Add-in|" + host.Resource(message), Assert.Single(m.Seen));
                }
                Assert.Equal(2, Of(host, Pump).Single().Type);
            }
        }

        [Fact]
        public void AssignToComponentStoresTheGraphicOnTheTemplateAndRebuildsItsOtherSymbols()
        {
            using (AddinHost host = new AddinHost())
            {
                // The reactor is first turned into an ellipse; the tank is left as dropped to show
                // the resync effect later.
                Symbol reactor = Drop(host, Reactor);
                Drop(host, Tank);
                host.Display.Select(reactor);
                using (new Modal(Radio("ellipseRadioButton")))
                {
                    host.Click("CHANGE_SYMBOL_MENU_ITEM");
                }
                // Reselected through Of because the change replaced the symbol object.
                host.Display.Select(Of(host, Reactor).First());
                using (Modal m = new Modal(Pick(host.Find<AFElementTemplate>(Plant + "ElementTemplates[Vessel]"), true)))
                {
                    host.Click("ASSIGN_SYMBOL_TO_TEMPLATE_MENU_ITEM");
                    // Only the picker dialog appears; no confirmation follows.
                    Assert.Single(m.Seen);
                }
                AFElementTemplate vessel = host.Find<AFElementTemplate>(Plant + "ElementTemplates[Vessel]");
                string store = File.ReadAllText(host.StoreFile);
                Assert.Contains(Graphic, store);
                // The assign also writes a UTCChanged property and checks the template in, so it
                // is not dirty.
                Assert.Contains("ProcessBook.AFDisplayBuilder.UTCChanged", store);
                Assert.False(vessel.IsDirty);
                // The tank becomes type 3 too: with resync set, other symbols of the template's
                // elements are rebuilt from the new graphic.
                Assert.Equal(3, Of(host, Tank).Single().Type);
            }
        }

        [Fact]
        public void AssignToComponentStoresTheGraphicOnTheTemplateClickedInTheTree()
        {
            using (AddinHost host = new AddinHost())
            {
                // A bare polygon with no element: the target is chosen in afTreeView by its node
                // text.
                host.Display.Select(host.Display.Symbols.Add(pbSYMBOLTYPE.pbSymbolPOLYGON, null));
                using (Modal m = new Modal(Modal.Do(f =>
                {
                    TreeView tree = Modal.Control<TreeView>(f, "afTreeView");
                    tree.SelectedNode = tree.Nodes.Cast<TreeNode>().Single(n => n.Text == "Pump");
                }, "OK")))
                {
                    host.Click("ASSIGN_SYMBOL_TO_TEMPLATE_MENU_ITEM");
                    Assert.Single(m.Seen);
                }
                // The SVG written for the template contains a polygon element.
                Assert.Contains("polygon", File.ReadAllText(host.StoreFile));
            }
        }

        /// <summary>
        /// The pump already has a graphic, so a confirmation follows the pick; Yes replaces it in
        /// the store, No keeps it.
        /// </summary>
        [Theory]
        [InlineData("Yes", true)]
        [InlineData("No", false)]
        public void AssignToElementOverwritesAGraphicOnlyWhenConfirmed(string answer, bool overwritten)
        {
            using (AddinHost host = new AddinHost())
            {
                host.Display.Select(Drop(host, Pump));
                AFElement pump = host.Find<AFElement>(Pump);
                // Checked in so the old graphic is in the store file before the command runs.
                pump.ExtendedProperties[Graphic] = "old graphic";
                pump.CheckIn();
                using (Modal m = new Modal(Pick(pump, false), Modal.Button(answer)))
                {
                    host.Click("ASSIGN_SYMBOL_TO_ELEMENT_MENU_ITEM");
                    // The confirmation's caption is the OVERWRITE_CONFIRM resource, the part of
                    // the Seen entry before '|'.
                    Assert.Equal(host.Resource("OVERWRITE_CONFIRM"), m.Seen.Last().Split('|')[0]);
                }
                Assert.Equal(overwritten, !File.ReadAllText(host.StoreFile).Contains("old graphic"));
            }
        }

        [Fact]
        public void AssignElementTiesAPlainSymbolToAnElementNotYetOnTheDisplay()
        {
            using (AddinHost host = new AddinHost())
            {
                Drop(host, Pump);
                Symbol plain = host.Display.Symbols.Add((pbSYMBOLTYPE)2, null);
                host.Display.Select(plain);
                // HideSubElements False lets the dialog list nested elements, named by their path
                // below Plant such as Unit 1\Reactor.
                Registry.CurrentUser.CreateSubKey(OSIsoft.AF.UI.UserSettings.PICommonRegPath + @"\AFDisplayBuilder\frmElementsDlg").SetValue("HideSubElements", "False");
                string[] offered = null;
                using (new Modal(Modal.Do(f =>
                {
                    ListBox list = Modal.Control<ListBox>(f, "lstElements");
                    offered = list.Items.Cast<object>().Select(o => o.ToString()).ToArray();
                    list.SelectedIndex = Array.IndexOf(offered, @"Unit 1\Product Tank");
                }, "OK")))
                {
                    host.Click("ASSIGN_ELEMENT_MENU_ITEM");
                }
                // Feed Pump already has a symbol on the display, so it is not offered.
                Assert.DoesNotContain(@"Unit 1\Feed Pump", offered);
                Assert.Contains(@"Unit 1\Reactor", offered);
                // The plain symbol keeps its name and now carries the tank's AFElementName.
                Assert.Equal(plain.Name, Of(host, Tank).Single().Name);
            }
        }

        /// <summary>
        /// value picks an attribute symbol (Level) or a description label; both must sit fully left
        /// of their element (cboPosition 2), the dialog must remember the choices, and Preferences
        /// must be unchanged.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AddAttributeAddsToEachElementSymbolLeftOfItKeepsTheChoicesAndRestoresThePreferences(bool value)
        {
            using (AddinHost host = new AddinHost())
            {
                Symbol reactor = Drop(host, Reactor), tank = Drop(host, Tank);
                string before = Prefs(host);
                host.Display.Select(reactor, tank);
                using (new Modal(Modal.Do(f =>
                {
                    Modal.Control<CheckBox>(f, "chkAttribute").Checked = value;
                    Modal.Control<CheckBox>(f, "chkNameLabel").Checked = false;
                    Modal.Control<CheckBox>(f, "chkDescriptionLabel").Checked = true;
                    Modal.Control<ListBox>(f, "lstAttributes").SelectedItem = "Level";
                    Modal.Control<ComboBox>(f, "cboPosition").SelectedIndex = 2;
                }, "OK")))
                {
                    host.Click("ADD_ATTRIBUTE_MENU_ITEM");
                }
                foreach (var (element, path) in new[] { (reactor, Reactor), (tank, Tank) })
                {
                    // Found either by a tag ending in the element path plus |Level, or by text
                    // equal to the element's Description.
                    Symbol symbol = All(host).Single(s => s.AttachedToSymbol == element && (value ? s.GetTagName(1).EndsWith(path + "|Level")
                        : (s as PBSymLib.IDualText)?.Contents == host.Find<AFElement>(path).Description));
                    // Right edge at or before the element's left, e.g. Left 40 + Width 50 = 90 ≤
                    // 100.
                    Assert.True(symbol.Left + symbol.Width <= element.Left, symbol.Left + " " + element.Left);
                }
                Assert.Equal(before, Prefs(host));
                string again = null;
                // The second open is cancelled and only reads the remembered state; bool.ToString
                // gives "True"/"False", so true expects "True True 2".
                using (new Modal(Modal.Do(f => again = Modal.Control<CheckBox>(f, "chkAttribute").Checked + " " + Modal.Control<CheckBox>(f, "chkDescriptionLabel").Checked
                    + " " + Modal.Control<ComboBox>(f, "cboPosition").SelectedIndex, "Cancel")))
                {
                    host.Click("ADD_ATTRIBUTE_MENU_ITEM");
                }
                Assert.Equal(value + " True 2", again);
            }
        }

        /// <summary>
        /// With the element symbol or one of its attribute symbols selected, the property view must
        /// list the element's visible attributes, sorted here for comparison.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("|Pressure")]
        public void ElementPropertiesShowsTheVisibleAttributesOfTheElementInAFProperty(string attribute)
        {
            using (AddinHost host = new AddinHost())
            {
                Drop(host, Pump);
                host.Display.DropText(Reactor + attribute, 400, -100);
                host.Display.Select(attribute == "" ? Of(host, Reactor).Single() : All(host).Single(s => s.GetTagName(1).EndsWith(attribute)));
                host.Click("ELEMENT_PROPERTIES_MENU_ITEM");
                // The view is searched among the controls of all open forms; Single ensures there
                // is one.
                ctlPropertyView view = System.Windows.Forms.Application.OpenForms.Cast<Form>().SelectMany(Modal.All).OfType<ctlPropertyView>().Single();
                Assert.True(view.Visible);
                Assert.Equal("Level Pressure Temperature", string.Join(" ", view.lvAttributes.Items.Cast<ListViewItem>().Select(i => i.Text).OrderBy(t => t)));
            }
        }

        /// <summary>Change, Component, Assign to Element, Assign Element, Add Attribute, Properties.</summary>
        [Theory]
        [InlineData("none", "000000")]
        [InlineData("element", "111111")]
        [InlineData("label", "000000")]
        [InlineData("attribute", "011101")]
        [InlineData("plain", "011100")]
        [InlineData("two", "000010")]
        public void ContextItemsFollowTheSelection(string selection, string enabled)
        {
            using (AddinHost host = new AddinHost())
            {
                Symbol pump = Drop(host, Pump);
                host.Display.DropText(Pump + "|Speed", 500, -300);
                Symbol[] all = All(host);
                Symbol plain = host.Display.Symbols.Add((pbSYMBOLTYPE)2, null);
                // plain is added after all was captured, so all holds only the pump's symbols.
                host.Display.Select(selection == "none" ? new Symbol[0] : selection == "element" ? new[] { pump }
                    : selection == "label" ? new[] { all.First(s => s.NamedValues.Item("ElementLabel") != null) }
                    : selection == "attribute" ? new[] { all.Single(s => s.GetTagName(1).Contains("|")) }
                    : selection == "plain" ? new[] { plain } : new[] { pump, plain });
                // One character per item in the summary's order, 1 when enabled; e.g. a plain
                // symbol gives 011100, only the three assign items.
                Assert.Equal(enabled, string.Concat(new[] { "CHANGE_SYMBOL_MENU_ITEM", "ASSIGN_SYMBOL_TO_TEMPLATE_MENU_ITEM", "ASSIGN_SYMBOL_TO_ELEMENT_MENU_ITEM",
                    "ASSIGN_ELEMENT_MENU_ITEM", "ADD_ATTRIBUTE_MENU_ITEM", "ELEMENT_PROPERTIES_MENU_ITEM" }.Select(k => host.App.FindButton(host.Resource(k)).Enabled ? "1" : "0")));
            }
        }
    }
}
