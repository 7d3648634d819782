/*
 * Exercises the add-in's two docked windows, the element browser and the attribute property view,
 * through a real add-in host, with dialogs answered by a Modal scope. Each test shows a window,
 * drives its tree or list the way a user would, and checks the tree, the list, the display's
 * selected symbols and what the Modal scope recorded. Several tests also read the current user's
 * registry: the last connected system and database, and the per-mode window state saved by the
 * add-in. Helpers resolve a dock window by its resource caption, reach the control inside it
 * through its private control list, and raise double-clicks by reflection.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Extensibility;
using Microsoft.Win32;
using OSIsoft.AF.Asset;
using OSIsoft.AF.UI;
using OSIsoft.PB.FoundationAFControls;
using PBObjLib;
using Xunit;

namespace AFDisplayBuilder.Tests
{
    /// <summary>J14-J16: the AF Browser and AF Property docked windows and their saved state.</summary>
    public class DockedWindowTests
    {
        /// <summary>
        /// Full AF path of the element the tests drop and select; the asserts expect it to be the
        /// second child of "Unit 1" in the browser tree.
        /// </summary>
        private const string Reactor = @"\\AFServer1\Plant\Unit 1\Reactor";
        /// <summary>
        /// Registry key under HKEY_CURRENT_USER where the tests expect the add-in to keep the last
        /// system and database it connected to.
        /// </summary>
        private static readonly string ConnectKey = UserSettings.AFCommonRegPath + "\\Connect";
        /// <summary>
        /// Expected order of the property view's list when the reactor is selected.
        /// </summary>
        private static readonly string[] ReactorAttributes = { "Temperature", "Pressure", "Level" }; // not the hidden Calibration

        /// <summary>
        /// Windows are looked up by their localized caption, so the same key works in any resource
        /// language.
        /// </summary>
        private static PBDockWindow Dock(AddinHost host, string key) => host.App.DockWindows.Item(host.Resource(key));

        /// <summary>The control a docked window holds (also while the window is hidden).</summary>
        private static T View<T>(PBDockWindow dock) =>
            ((IEnumerable)dock.GetType().GetField("mControls", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dock)).OfType<T>().First();

        /// <summary>
        /// OnDoubleClick is protected and a DoubleClick event cannot be raised from outside the
        /// control, so reflection is how the handlers run without mouse input.
        /// </summary>
        private static void DoubleClick(Control control) =>
            typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });

        /// <summary>
        /// Returns the texts of the property view's list in display order, so comparisons also
        /// check the order.
        /// </summary>
        private static string[] Listed(PBDockWindow property) =>
            View<ctlPropertyView>(property).lvAttributes.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();

        /// <summary>
        /// Returns null when the key does not exist (the ?. check) or when the value is missing or
        /// is not a string; the key is disposed after the read.
        /// </summary>
        private static string Reg(string key, string name)
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key))
            {
                return k?.GetValue(name) as string;
            }
        }

        /// <summary>
        /// Symbol name the tests expect for an element: "AF" followed by the element ID as 32 hex
        /// digits without hyphens (the "N" format).
        /// </summary>
        private static string ElementSymbolName(AddinHost host, string path) => "AF" + host.Find<AFElement>(path).ID.ToString("N");

        /// <summary>
        /// The reactor is dropped far outside the view, so locating it has to scroll the display.
        /// The root node "Unit 1" has no symbol of its own, which triggers the failure message at
        /// the end.
        /// </summary>
        [Fact]
        public void BrowserConnectsShowsTheTreeListsAttributesAndLocatesTheElementSymbol()
        {
            using (AddinHost host = new AddinHost())
            using (Modal modal = new Modal())
            {
                host.Display.DropText(Reactor, 1500, -1000);
                PBDockWindow browser = Dock(host, "BROWSER_VIEW_NAME"), property = Dock(host, "PROPERTY_VIEW_NAME");
                // Making the browser visible is the first show, and that is what connects and
                // fills the tree.
                browser.Visible = true;
                TreeView tree = View<ctlBrowserView>(browser).tvElements;
                Assert.Equal("Unit 1", Assert.Single(tree.Nodes.Cast<TreeNode>()).Text);
                Assert.Equal(new[] { "Feed Pump", "Reactor", "Product Tank" }, tree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
                // The first connection is expected to be saved to the registry as system and
                // database.
                Assert.Equal("AFServer1|Plant", Reg(ConnectKey, "PISystem") + "|" + Reg(ConnectKey, "AFDatabase"));

                // Selecting the reactor fills the property view even though that window is still
                // hidden.
                tree.SelectedNode = tree.Nodes[0].Nodes[1];
                Assert.Equal(ReactorAttributes, Listed(property));
                Assert.False(property.Visible);

                // Double-clicking the tree with the reactor selected should select its single
                // symbol, centre it and show the property window.
                DoubleClick(tree);
                Symbol symbol = Assert.Single(host.Display.SelectedSymbols.Cast<Symbol>());
                Assert.Equal(ElementSymbolName(host, Reactor), symbol.Name);
                Display d = host.Display;
                // Horizontal centres of the symbol and the view must agree within one unit.
                Assert.InRange(symbol.Left + symbol.Width / 2 - (d.ViewLeft + d.ViewWidth / 2), -1, 1);
                // Y grows upward here, so both vertical centres subtract half the height from the
                // top edge.
                Assert.InRange(symbol.Top - symbol.Height / 2 - (d.ViewTop - d.ViewHeight / 2), -1, 1);
                Assert.True(property.Visible);
                Assert.Empty(modal.Seen);

                // "Unit 1" has no symbol on the display, so locating it has to show the
                // unable-to-locate message.
                tree.SelectedNode = tree.Nodes[0];
                DoubleClick(tree);
                Assert.Equal(host.Resource("MSG_UNABLE_TO_LOCATE_ELEMENT_TITLE") + "|" + host.Resource("MSG_UNABLE_TO_LOCATE_ELEMENT"), Assert.Single(modal.Seen));
            }
        }

        /// <summary>A host whose store has a second database "Lab" (listed first, not the default) with one element, not loaded yet.</summary>
        private static AddinHost HostWithLab(string lastSystem, string lastDatabase)
        {
            // The host is created without loading, so the store copy, the environment variable and
            // the registry are all in place before the add-in starts.
            AddinHost host = new AddinHost(load: false);
            XDocument store = XDocument.Load(host.StoreFile);
            // "Lab" is inserted ahead of the existing database, so a connection to "Plant" cannot
            // come from simply taking the first database listed.
            store.Root.Element("PISystem").AddFirst(new XElement("Database", new XAttribute("Name", "Lab"), new XElement("Element", new XAttribute("Name", "Bench"))));
            store.Save(host.StoreFile + ".lab.xml");
            // AF_STORE_FILE is a process-wide setting pointing at the modified copy; the original
            // store file is left unchanged.
            Environment.SetEnvironmentVariable("AF_STORE_FILE", host.StoreFile + ".lab.xml");
            // With null, no registry value is written, so the test depends on whatever the key
            // already holds for the default case.
            if (lastSystem != null)
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(ConnectKey))
                {
                    k.SetValue("PISystem", lastSystem);
                    k.SetValue("AFDatabase", lastDatabase);
                }
            }
            host.Load();
            return host;
        }

        /// <summary>
        /// Row 1: a remembered AFServer1/Lab should reopen Lab, whose only top element is "Bench".
        /// Row 2: nothing remembered should give the default "Plant" and "Unit 1". Neither row
        /// should show a dialog.
        /// </summary>
        [Theory]
        [InlineData("AFServer1", "Lab", "Lab", "Bench")]
        [InlineData(null, null, "Plant", "Unit 1")]
        public void FirstShowConnectsToTheLastDatabaseElseTheDefault(string lastSystem, string lastDatabase, string database, string topElement)
        {
            using (AddinHost host = HostWithLab(lastSystem, lastDatabase))
            using (Modal modal = new Modal())
            {
                PBDockWindow browser = Dock(host, "BROWSER_VIEW_NAME");
                browser.Visible = true;
                Assert.Empty(modal.Seen);
                Assert.Equal(topElement, View<ctlBrowserView>(browser).tvElements.Nodes[0].Text);
                Assert.Equal("AFServer1|" + database, Reg(ConnectKey, "PISystem") + "|" + Reg(ConnectKey, "AFDatabase"));
            }
        }

        /// <summary>
        /// The remembered system "Gone" is not in the store, so the first show opens the login
        /// dialog. The first answer cancels it and leaves the window empty; the second picks "Lab"
        /// when Reconnect opens the dialog again.
        /// </summary>
        [Fact]
        public void WithoutAKnownSystemTheLoginDialogDecidesAndReconnectOpensItAgain()
        {
            using (AddinHost host = HostWithLab("Gone", "Plant"))
            using (Modal modal = new Modal(Modal.Button("Cancel"), Modal.Do(f =>
            {
                // The database picker's combo box is reached through the dialog's control named
                // "afDatabasePicker".
                ComboBox databases = Modal.Control<AFDatabasePicker>(f, "afDatabasePicker").cboItems;
                databases.SelectedIndex = databases.FindStringExact("Lab");
            }, "OK")))
            {
                PBDockWindow browser = Dock(host, "BROWSER_VIEW_NAME");
                browser.Visible = true;
                ctlBrowserView view = View<ctlBrowserView>(browser);
                Assert.Single(modal.Seen);
                Assert.Empty(view.tvElements.Nodes);
                Assert.Equal("Not connected", view.lblStatus.Text);

                // The Reconnect click should open the second login dialog, and its answer connects
                // to Lab.
                view.btnReconnect.PerformClick();
                Assert.Equal(2, modal.Seen.Count);
                Assert.Equal("Bench", Assert.Single(view.tvElements.Nodes.Cast<TreeNode>()).Text);
                Assert.Equal(@"\\AFServer1\Lab", view.lblStatus.Text);
                // A connection made through the dialog is expected to replace the remembered
                // system and database.
                Assert.Equal("AFServer1|Lab", Reg(ConnectKey, "PISystem") + "|" + Reg(ConnectKey, "AFDatabase"));
            }
        }

        /// <summary>
        /// Only "Pressure" has its own value symbol, dropped at (100, -400). For "Temperature" the
        /// double-click has to fall back to the reactor's element symbol.
        /// </summary>
        [Theory]
        [InlineData("Pressure", true)]
        [InlineData("Temperature", false)]
        public void PropertyDoubleClickSelectsTheAttributeSymbolElseTheElementSymbol(string attribute, bool ownSymbol)
        {
            using (AddinHost host = new AddinHost())
            using (Modal modal = new Modal())
            {
                host.Display.DropText(Reactor, 100, -100);
                host.Display.DropText(Reactor + "|Pressure", 100, -400);
                PBDockWindow browser = Dock(host, "BROWSER_VIEW_NAME"), property = Dock(host, "PROPERTY_VIEW_NAME");
                browser.Visible = true;
                property.Visible = true;
                TreeView tree = View<ctlBrowserView>(browser).tvElements;
                tree.SelectedNode = tree.Nodes[0].Nodes[1];
                ListView list = View<ctlPropertyView>(property).lvAttributes;
                Assert.Equal(ReactorAttributes, Listed(property));

                list.Items.Cast<ListViewItem>().First(i => i.Text == attribute).Selected = true;
                DoubleClick(list);
                Symbol symbol = Assert.Single(host.Display.SelectedSymbols.Cast<Symbol>());
                if (ownSymbol)
                {
                    // Tag 1 of a value symbol is expected as "AF2." plus the element path, "|" and
                    // the attribute name.
                    Assert.Equal("AF2." + Reactor + "|" + attribute, symbol.GetTagName(1));
                }
                else
                {
                    Assert.Equal(ElementSymbolName(host, Reactor), symbol.Name);
                }
                // The double-click must not rebuild or reorder the attribute list.
                Assert.Equal(ReactorAttributes, Listed(property));
                Assert.Empty(modal.Seen);
            }
        }

        /// <summary>
        /// Sets a floating position and bounds in build mode, checks that run mode hides the
        /// browser and build mode restores it, then unloads. A fresh Connect instance is then
        /// attached to the same application as after startup, and the window state must be restored
        /// from what was saved.
        /// </summary>
        [Fact]
        public void AWindowShownInBuildModeComesBackAfterAReloadAndStaysHiddenInRunMode()
        {
            using (AddinHost host = new AddinHost())
            using (new Modal())
            {
                PBDockWindow browser = Dock(host, "BROWSER_VIEW_NAME");
                browser.Visible = true;
                browser.Position = pbDockPosition.pbDockFloating;
                browser.Left = 40;
                browser.Top = 60;
                browser.Width = 300;
                browser.Height = 500;
                // The test expects SetRunMode to return true when the switch to run mode succeeds.
                Assert.True(host.App.SetRunMode(true));
                Assert.False(browser.Visible);
                host.App.SetRunMode(false);
                Assert.True(browser.Visible);
                host.Unload();

                OSIsoft.AFModeler.Connect again = new OSIsoft.AFModeler.Connect();
                Array custom = new object[0];
                // ext_cm_AfterStartup is the connect mode for an add-in loaded into an application
                // that is already running.
                again.OnConnection(host.App, ext_ConnectMode.ext_cm_AfterStartup, null, ref custom);
                try
                {
                    browser = Dock(host, "BROWSER_VIEW_NAME");
                    Assert.True(browser.Visible);
                    // The property window was never shown, so it has to stay hidden after the
                    // reload.
                    Assert.False(Dock(host, "PROPERTY_VIEW_NAME").Visible);
                    Assert.Equal((pbDockPosition.pbDockFloating, 40, 60, 300, 500), (browser.Position, browser.Left, browser.Top, browser.Width, browser.Height));
                    Assert.Equal("Unit 1", View<ctlBrowserView>(browser).tvElements.Nodes[0].Text);
                    host.App.SetRunMode(true);
                    Assert.False(browser.Visible);
                }
                finally
                {
                    // Runs in finally so the second add-in instance is disconnected even when an
                    // assertion fails.
                    again.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
                }
            }
        }

        /// <summary>
        /// Each row gives the mode, whether the display is closed, the event that should save the
        /// state, and the one registry key expected to record Visible = "True" for the browser.
        /// </summary>
        [Theory]
        [InlineData(false, false, "display deactivate", "BuildMode-NonModel")]
        [InlineData(false, false, "ProcessBook deactivate", "BuildMode-NonModel")]
        [InlineData(true, false, "mode change", "RunMode-NonModel")]
        [InlineData(true, true, "unload", "RunMode-NoDisplay")]
        [InlineData(false, true, "unload", "BuildMode-NoDisplay")]
        public void StateIsSavedUnderTheKeyOfTheModeAndDisplayKind(bool runMode, bool noDisplay, string trigger, string key)
        {
            using (AddinHost host = new AddinHost())
            using (new Modal())
            {
                host.App.SetRunMode(runMode);
                // A second display is needed only for the display-deactivate row, where activating
                // it deactivates the first.
                Display other = trigger == "display deactivate" ? host.App.CreateDisplay("Display2") : null;
                host.App.ActivateDisplay(host.Display);
                if (noDisplay)
                {
                    // Closing the only display puts the add-in into its NoDisplay state before the
                    // browser is shown.
                    host.App.CloseDisplay(host.Display);
                }
                Dock(host, "BROWSER_VIEW_NAME").Visible = true;
                switch (trigger)
                {
                    case "display deactivate": host.App.ActivateDisplay(other); break;
                    case "ProcessBook deactivate": host.App.ActivateProcBook(false); break;
                    case "mode change": host.App.SetRunMode(!runMode); break;
                    default: host.Unload(); break;
                }
                // All four keys are read, so state saved under the wrong key also fails the assert
                // and not only a missing write.
                string[] visible = new[] { "BuildMode-NonModel", "RunMode-NonModel", "BuildMode-NoDisplay", "RunMode-NoDisplay" }
                    .Where(k => Reg(UserSettings.PICommonRegPath + @"\AFDisplayBuilder\" + k + "\\" + host.Resource("BROWSER_VIEW_NAME"), "Visible") == "True").ToArray();
                Assert.Equal(new[] { key }, visible);
            }
        }
    }
}
