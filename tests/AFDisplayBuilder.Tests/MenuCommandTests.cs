/*
 * Drives the add-in's menu commands (Refresh Database, Preferences, Find Element, Find Attribute
 * and Find Next) against a display filled by dropping AF paths onto it. Each command runs inside a
 * Modal scope whose answers are given in the order the dialogs appear: usually a login, then a
 * search dialog answered by Pick, then any message box. Results are checked through the display's
 * selected symbols, the symbols that were built, the settings file, and the dialogs recorded in
 * Modal.Seen.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using OSIsoft.AF.Asset;
using PBObjLib;
using Xunit;

namespace AFDisplayBuilder.Tests
{
    /// <summary>J2-J6: File > Refresh Database, Tools > Preferences, Edit > Find Element / Find Attribute / Find Next.</summary>
    public class MenuCommandTests
    {
        /// <summary>
        /// Ends with a backslash so an element or an "element|attribute" name can be appended
        /// directly.
        /// </summary>
        private const string Unit = @"\\AFServer1\Plant\Unit 1\";
        /// <summary>
        /// Answer for the login dialog that the refresh and find commands open first.
        /// </summary>
        private static readonly Action<Form> Login = Modal.Button("OK");

        /// <summary>Answers a search dialog: searches all and picks the results whose path ends with \name (name: "Reactor", "Reactor|Level").</summary>
        private static Action<Form> Pick(params string[] names) => Modal.Do(f =>
        {
            // Searches without changing any criteria, which lists every candidate.
            Modal.Control<Button>(f, "btnSearch").PerformClick();
            ListBox list = Modal.Control<ListBox>(f, "lstResults");
            for (int i = 0; i < list.Items.Count; i++)
            {
                // Every item is set explicitly, so items without a match are deselected. Because
                // of the leading backslash, "Reactor" matches a path ending in "\Reactor" but not
                // one ending in "\Reactor|Level".
                list.SetSelected(i, names.Any(n => list.Items[i].ToString().EndsWith("\\" + n)));
            }
        }, "OK");

        /// <summary>
        /// Returns only the symbols this drop added, assuming they are appended at the end of the
        /// 1-based Symbols collection. For example, 3 symbols before and 5 after gives items 4 and
        /// 5.
        /// </summary>
        private static Symbol[] Drop(AddinHost host, string path, int x, int y)
        {
            int before = host.Display.Symbols.Count;
            using (new Modal())
            {
                host.Display.DropText(Unit + path, x, y);
            }
            return Enumerable.Range(before + 1, host.Display.Symbols.Count - before).Select(i => host.Display.Symbols.Item(i)).ToArray();
        }

        /// <summary>
        /// Names are sorted so assertions do not depend on the order of selection.
        /// </summary>
        private static string[] Selected(AddinHost host) =>
            Enumerable.Range(1, host.Display.SelectedSymbols.Count).Select(i => host.Display.SelectedSymbols.Item(i).Name).OrderBy(n => n).ToArray();

        /// <summary>
        /// The display is selected first so the command acts on it. The Modal scope ends before the
        /// method returns, and callers then read Seen.
        /// </summary>
        private static Modal Run(AddinHost host, string key, params Action<Form>[] answers)
        {
            host.Display.Select();
            Modal modal = new Modal(answers);
            using (modal)
            {
                host.Click(key);
            }
            return modal;
        }

        /// <summary>
        /// The store file is renamed on disk after the drop. "Yes" should reread it, so both the
        /// cached element and the symbol's label show the new name; "No" keeps the old one. The
        /// login answer follows the warning.
        /// </summary>
        [Theory]
        [InlineData("Yes", "Feed Pump A")]
        [InlineData("No", "Feed Pump")]
        public void RefreshDatabaseRereadsTheStoreOnYes(string answer, string name)
        {
            using (AddinHost host = new AddinHost())
            {
                Symbol pump = Drop(host, "Feed Pump", 100, 500)[0];
                AFElement element = host.Find<AFElement>(Unit + "Feed Pump");
                File.WriteAllText(host.StoreFile, File.ReadAllText(host.StoreFile).Replace("Name=\"Feed Pump\"", "Name=\"Feed Pump A\""));
                Modal modal = Run(host, "REFRESH_DATABASE_AF_MENU_ITEM", Modal.Button(answer), Login);
                // The refresh warning is expected as the first dialog, before the login.
                Assert.Equal(host.Resource("REFRESH_DATBASE_CAPTION") + "|" + host.Resource("MSG_REFRESH_DATBASE_WARNING"), modal.Seen[0]);
                Assert.Equal(name, element.Name);
                // The attachment of Type 4 is read as text; its contents should match the
                // element's name.
                Assert.Equal(name, ((PBSymLib.IDualText)pump.SymbolAttachments.Cast<Symbol>().Single(s => s.Type == 4)).Contents);
            }
        }

        [Fact]
        public void PreferencesOkWritesTheSettingsAndTheNextSymbolsFollowThem()
        {
            // Not loaded yet, so the settings file written below is what the add-in reads on load.
            using (AddinHost host = new AddinHost(load: false))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(host.ConfigFile));
                File.WriteAllText(host.ConfigFile, "<configuration><appSettings><add key=\"AttributePosition\" value=\"Left\" /></appSettings></configuration>");
                host.Load();
                string shown = null, about = null;
                Run(host, "PREFERENCES_MENU_ITEM", Modal.Do(f =>
                {
                    shown = Modal.Control<ComboBox>(f, "cbAttributePos").Text;
                    about = string.Join("|", new[] { "txtModelerVersion", "txtPIAFVersion", "txtPISDKVersion" }.Select(n => Modal.Control<Label>(f, n).Text));
                    Modal.Control<ComboBox>(f, "cbSubElementsPosition").SelectedItem = host.Resource("RIGHT_POS");
                    Modal.Control<CheckBox>(f, "cbGenerateLabelForSubElements").Checked = false;
                    Modal.Control<ComboBox>(f, "cbAttributePos").SelectedItem = host.Resource("RIGHT_POS");
                    Modal.Control<CheckBox>(f, "chkGenerateAttributeLabel").Checked = true;
                }, "OK"));
                // The preset "Left" from the file should be what the dialog shows.
                Assert.Equal(host.Resource("LEFT_POS"), shown);
                // Version labels in the order modeler, AF, SDK; each may carry text before the
                // version number, but the text must end with the SDK version.
                Assert.Matches(@"3\.7\.0\.0\|.*2\.10\.0\.0\|.*1\.4\.0\.0$", about);
                string file = File.ReadAllText(host.ConfigFile);
                Assert.Contains("key=\"SubElementPosition\" value=\"Right\"", file);
                Assert.Contains("key=\"LabelSubElements\" value=\"False\"", file);
                Assert.Contains("key=\"AttributePosition\" value=\"Right\"", file);
                Assert.Contains("key=\"LabelAttributes\" value=\"True\"", file);

                Symbol[] built = Drop(host, "Reactor", 100, 500);
                // Dropping the reactor also builds its sub-element as the second new symbol.
                Symbol reactor = built[0], agitator = built[1];
                Assert.True(agitator.Left >= reactor.Left + reactor.Width, "sub-element at the right");
                // Sub-element labels were turned off, so the sub-element symbol has no
                // attachments.
                Assert.Equal(0, agitator.SymbolAttachments.Count);
                // The value is dropped inside the reactor's area, yet the new right-hand setting
                // should put it beside the reactor.
                Symbol value = Drop(host, "Reactor|Temperature", 110, 490).First();
                Assert.True(value.Left >= reactor.Left + reactor.Width, "value at the right");
                Assert.Equal("Temperature", ((PBSymLib.IDualText)value.SymbolAttachments.Item(1)).Contents);
            }
        }

        /// <summary>
        /// Selects the caption in each of the four position combos that offers it, saves, then
        /// reopens the dialog and cancels to read the values back. Combos that lack the caption are
        /// skipped.
        /// </summary>
        [Theory]
        [InlineData("TOP_POS", "Top")]
        [InlineData("BOTTOM_POS", "Bottom")]
        [InlineData("LEFT_POS", "Left")]
        [InlineData("RIGHT_POS", "Right")]
        [InlineData("CENTER_POS", "Center")]
        public void PreferencesPositionsRoundTripThroughTheSettingsFile(string caption, string value)
        {
            string[] combos = { "cbAttributePos", "cbAttributesLabelPosition", "cbSubElementsPosition", "cbSubElementsLabelPosition" };
            string[] keys = { "AttributePosition", "AttributeLabelPosition", "SubElementPosition", "SubElementLabelPosition" };
            using (AddinHost host = new AddinHost())
            {
                bool[] set = new bool[4];
                Run(host, "PREFERENCES_MENU_ITEM", Modal.Do(f =>
                {
                    for (int i = 0; i < 4; i++)
                    {
                        ComboBox cb = Modal.Control<ComboBox>(f, combos[i]);
                        set[i] = cb.Items.Contains(host.Resource(caption));
                        if (set[i]) cb.SelectedItem = host.Resource(caption);
                    }
                }, "OK"));
                string file = File.ReadAllText(host.ConfigFile);
                string[] shown = new string[4];
                Run(host, "PREFERENCES_MENU_ITEM", Modal.Do(f =>
                {
                    // The second dialog is cancelled, so reading its values changes nothing in the
                    // file.
                    for (int i = 0; i < 4; i++) shown[i] = Modal.Control<ComboBox>(f, combos[i]).Text;
                }, "Cancel"));
                // Guarantees that every row checks at least one combo: the sub-element label
                // position combo must offer all five positions.
                Assert.True(set[3]);
                for (int i = 0; i < 4; i++)
                {
                    if (set[i])
                    {
                        Assert.Contains("key=\"" + keys[i] + "\" value=\"" + value + "\"", file);
                        Assert.Equal(host.Resource(caption), shown[i]);
                    }
                }
            }
        }

        [Fact]
        public void PreferencesCancelWritesNothing()
        {
            using (AddinHost host = new AddinHost())
            {
                // The file is compared as raw text, so even an unchanged rewrite would fail this
                // test.
                string before = File.ReadAllText(host.ConfigFile);
                Run(host, "PREFERENCES_MENU_ITEM", Modal.Do(f =>
                {
                    Modal.Control<ComboBox>(f, "cbAttributePos").SelectedItem = host.Resource("TOP_POS");
                    Modal.Control<CheckBox>(f, "chkGenerateSubElements").Checked = false;
                }, "Cancel"));
                Assert.Equal(before, File.ReadAllText(host.ConfigFile));
            }
        }

        [Fact]
        public void FindElementSelectsItsSymbolAndScrollsItIntoView()
        {
            using (AddinHost host = new AddinHost())
            {
                // Dropped far outside the view, so Find Element has to scroll to it.
                Symbol reactor = Drop(host, "Reactor", 1500, -1500)[0];
                Drop(host, "Feed Pump", 100, 500);
                Modal modal = Run(host, "FIND_ELEMENT_MENU_ITEM", Login, Pick("Reactor"));
                Assert.Equal(new[] { reactor.Name }, Selected(host));
                Display d = host.Display;
                Assert.True(reactor.Left >= d.ViewLeft && reactor.Left + reactor.Width <= d.ViewLeft + d.ViewWidth, "in view horizontally");
                Assert.True(reactor.Top <= d.ViewTop && reactor.Top - reactor.Height >= d.ViewTop - d.ViewHeight, "in view vertically");
                // Only the login and search dialogs are expected, with no message.
                Assert.Equal(2, modal.Seen.Count);
            }
        }

        /// <summary>
        /// "Product Tank" and "Unit 1" have no symbols. Selection expects the first "found" names
        /// from the two dropped symbols. Any message is the third dialog, after login and search. A
        /// single missing object's name is appended to the message; the several-objects message has
        /// nothing appended.
        /// </summary>
        [Theory]
        [InlineData(new[] { "Reactor", "Feed Pump", "Product Tank" }, 2, null)]
        [InlineData(new[] { "Product Tank" }, 0, "MSG_UNABLE_TO_LOCATE_OBJECT_IN_THE_DISPLAY|Product Tank")]
        [InlineData(new[] { "Product Tank", "Unit 1" }, 0, "MSG_UNABLE_TO_LOCATE_OBJECTS_IN_THE_DISPLAY|")]
        public void FindElementSelectsTheSymbolsOfSeveralOrGivesTheMessage(string[] picked, int found, string message)
        {
            using (AddinHost host = new AddinHost())
            {
                string[] symbols = { Drop(host, "Reactor", 100, 500)[0].Name, Drop(host, "Feed Pump", 400, 500)[0].Name };
                Modal modal = Run(host, "FIND_ELEMENT_MENU_ITEM", Login, Pick(picked), Modal.Button("OK"));
                Assert.Equal(symbols.Take(found).OrderBy(n => n), Selected(host));
                // ElementAtOrDefault returns null when there was no third dialog, which matches
                // the rows with no message.
                Assert.Equal(message == null ? null : "AF Display Builder Add-in|" + host.Resource(message.Split('|')[0]) + message.Split('|')[1], modal.Seen.ElementAtOrDefault(2));
            }
        }

        [Theory]
        [InlineData("FIND_ELEMENT_MENU_ITEM")]
        [InlineData("FIND_ATTRIBUTE_MENU_ITEM")]
        public void FindWithoutAnActiveDisplayGivesTheMessage(string key)
        {
            using (AddinHost host = new AddinHost())
            {
                // With the display closed, the find commands have no display to search.
                host.App.CloseDisplay(host.Display);
                Modal modal = new Modal(Login, Pick("Reactor", "Reactor|Level"), Modal.Button("OK"));
                using (modal)
                {
                    host.Click(key);
                }
                // The no-display message is expected as the last dialog, whichever dialogs came
                // before it.
                Assert.Equal("AF Display Builder Add-in|" + host.Resource("NO_ACTIVE_DISPLAY"), modal.Seen.Last());
            }
        }

        /// <summary>
        /// Only the Temperature and Flow values have symbols. The indexes select which of them
        /// should end up selected; missing attributes produce the message, shown as
        /// "element-&gt;attribute" for a single one.
        /// </summary>
        [Theory]
        [InlineData(new[] { "Reactor|Temperature" }, new[] { 0 }, null)]
        [InlineData(new[] { "Reactor|Temperature", "Feed Pump|Flow", "Product Tank|Level" }, new[] { 0, 1 }, null)]
        [InlineData(new[] { "Reactor|Pressure" }, new int[0], "MSG_UNABLE_TO_LOCATE_OBJECT_IN_THE_DISPLAY|Reactor->Pressure")]
        [InlineData(new[] { "Reactor|Pressure", "Feed Pump|Speed" }, new int[0], "MSG_UNABLE_TO_LOCATE_OBJECTS_IN_THE_DISPLAY|")]
        public void FindAttributeSelectsTheSymbolsBoundToThemOrGivesTheMessage(string[] picked, int[] found, string message)
        {
            using (AddinHost host = new AddinHost())
            {
                Drop(host, "Reactor", 100, 500);
                Drop(host, "Feed Pump", 400, 500);
                string[] values = { Drop(host, "Reactor|Temperature", 110, 490).Single().Name, Drop(host, "Feed Pump|Flow", 410, 490).Single().Name };
                Modal modal = Run(host, "FIND_ATTRIBUTE_MENU_ITEM", Login, Pick(picked), Modal.Button("OK"));
                Assert.Equal(found.Select(i => values[i]).OrderBy(n => n), Selected(host));
                Assert.Equal(message == null ? null : "AF Display Builder Add-in|" + host.Resource(message.Split('|')[0]) + message.Split('|')[1], modal.Seen.ElementAtOrDefault(2));
            }
        }

        [Fact]
        public void FindNextSelectsTheNextSymbolOfTheElementAndWrapsRound()
        {
            using (AddinHost host = new AddinHost())
            {
                // Three reactor symbols are dropped in this order; Find Element selects the first
                // one.
                string[] found = new[] { (100, 500), (1500, -1500), (1500, 500) }.Select(p => Drop(host, "Reactor", p.Item1, p.Item2)[0].Name).ToArray();
                Run(host, "FIND_ELEMENT_MENU_ITEM", Login, Pick("Reactor"));
                Assert.Equal(found[0], Selected(host).Single());
                // Find Next walks through them in drop order and wraps from the last back to the
                // first: 1, 2, 0, 1.
                foreach (int i in new[] { 1, 2, 0, 1 })
                {
                    Run(host, "EDIT_FIND_NEXT_MENU_ITEM");
                    Assert.Equal(found[i], Selected(host).Single());
                }
            }
        }
    }
}
