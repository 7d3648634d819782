/*
 * Exercises the add-in end to end through an AddinHost: each test builds a host from settings and
 * optional extra elements, drops AF paths onto its display as newline-separated text, and checks
 * the symbols, names, positions and named values that come back. The Get, NamedValue and Side
 * helpers find symbols and measure where they sit, so assertions read as element, attribute or
 * label names and not as symbol indexes. Modal records each message box shown during a test as
 * "caption|message" and is given the button to press, so prompts can be answered and counted.
 * Graphics and their change stamps are written into AF extended properties with SetGraphic before
 * a drop or an UpgradeSymbols call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.PB.FoundationAFControls;
using PBObjLib;
using Xunit;

namespace AFDisplayBuilder.Tests
{
    /// <summary>J7 symbols built from dropped AF paths, J8 display events, J20 UpgradeSymbols, J21 the IAFDBConnect calls.</summary>
    public class SymbolBuildingTests
    {
        private const string Unit = @"\\AFServer1\Plant\Unit 1\";
        private const string Ellipse = "<svg xmlns='http://www.w3.org/2000/svg'><ellipse cx='50' cy='50' rx='30' ry='20'/></svg>";
        /// <summary>
        /// Its 70 by 30 size is what the rebuilt symbol's Width and Height are checked against
        /// after an upgrade.
        /// </summary>
        private const string Rect = "<svg xmlns='http://www.w3.org/2000/svg'><rect x='0' y='0' width='70' height='30'/></svg>";

        [Fact]
        public void DroppedPathsBuildElementSymbolsWithLabelsSubElementsAndValues()
        {
            using (AddinHost host = Host("GenerateDefaultAttributes=True;AdditionalAttribute=Pressure;LabelDescription=True"))
            {
                DisplayClass d = host.Display;
                // A path to a missing element alone makes DropText return false and add nothing;
                // inside a multi-line drop, as on the next drop, the same path is only skipped.
                Assert.False(d.DropText(Unit + "Nothing", 300, -100));
                Assert.Equal(0, d.Symbols.Count);

                d.DropText(Unit + "Reactor\n" + Unit + "Nothing\n" + Unit + "Feed Pump", 300, -100);
                AFElement reactor = host.Find<AFElement>(Unit + "Reactor");
                Symbol sym = Get(d, "Reactor");
                Assert.Equal(2, sym.Type);
                // Dropped at (300, -100), the element symbol lands at Left 248, Top -101.
                Assert.Equal(new[] { 248, -101 }, new[] { sym.Left, sym.Top });
                Assert.Equal(reactor.UniqueID, NamedValue(sym, "AFElementName"));
                Assert.Equal(reactor.Persist(), NamedValue(sym, "ObjectRestore"));
                // Labels, sub-elements and attribute values hang off the element symbol, while the
                // sub-element's own attribute and label hang off the sub-element, as the next
                // lines check.
                foreach (string attached in new[] { "Reactor label", "Stirred reactor label", "Agitator", "Jacket", "Reactor|Level", "Reactor|Pressure" })
                {
                    Assert.Same(sym, Get(d, attached).AttachedToSymbol);
                }
                Assert.Same(Get(d, "Agitator"), Get(d, "Agitator|Speed").AttachedToSymbol);
                Assert.Same(Get(d, "Agitator"), Get(d, "Reactor agitator label").AttachedToSymbol);
                Assert.Equal("AF2." + Unit + "Reactor|Pressure", Get(d, "Reactor|Pressure").GetTagName(1));
                Symbol pump = Get(d, "Feed Pump");
                // Every symbol outside the Feed Pump group must have its bottom edge (Top minus
                // Height, since y points up) above the pump's top, so the second element of the
                // drop is laid out below the first.
                Assert.True(d.Symbols.Cast<Symbol>().Where(s => s != pump && s.AttachedToSymbol != pump).All(s => s.Top - s.Height > pump.Top));
            }
        }

        [Theory]
        [InlineData("Feed Pump|Speed", 100, -150, "attached")]
        [InlineData("Reactor|Pressure", 600, -400, "free")]
        [InlineData("Reactor|Pressure", 450, -150, "trace")]
        [InlineData("Reactor", 450, -150, "trace")]
        public void DroppedAttributeGoesOnTheElementUnderItOrOnATrend(string path, int x, int y, string result)
        {
            using (AddinHost host = Host())
            {
                DisplayClass d = host.Display;
                d.DropText(Unit + "Feed Pump", 100, -100);
                // Type 10 is the one cast to IDualTrend below; it sits right of the pump so a drop
                // at x 450 lands on it.
                Symbol trend = d.Symbols.Add((pbSYMBOLTYPE)10, null);
                trend.Left = 400;
                trend.Top = -100;
                int count = d.Symbols.Count;
                d.DropText(Unit + path, x, y);

                // A dropped element with no attribute in its path is expected to trace its Level
                // attribute, so "Reactor" becomes "Reactor|Level".
                string tag = "AF2." + Unit + (path.Contains("|") ? path : path + "|Level");
                Assert.Equal(result == "trace" ? tag : "", ((PBSymLib.IDualTrend)trend).GetTagName(1));
                List<Symbol> added = d.Symbols.Cast<Symbol>().Skip(count).ToList();
                // A drop onto the trend adds no symbol; otherwise exactly one value symbol is
                // added after the symbols counted before the drop.
                Assert.Equal(result == "trace" ? 0 : 1, added.Count);
                if (result != "trace")
                {
                    Symbol value = added[0];
                    Assert.Equal(tag, value.GetTagName(1));
                    Assert.Same(result == "attached" ? Get(d, "Feed Pump") : null, value.AttachedToSymbol);
                    // A free value dropped at (600, -400) lands at (560, -401); a value over the
                    // pump is placed at (60, -213) whatever the drop point.
                    Assert.Equal(result == "free" ? new[] { 560, -401 } : new[] { 60, -213 }, new[] { value.Left, value.Top });
                }
            }
        }

        [Theory]
        [InlineData("Reactor", "LabelPosition=Top", "Reactor label", "Reactor", "Top")]
        [InlineData("Reactor", "LabelPosition=Left", "Reactor label", "Reactor", "Left")]
        [InlineData("Reactor", "SubElementPosition=Top", "Agitator", "Reactor", "Top")]
        [InlineData("Reactor", "SubElementPosition=Right", "Agitator", "Reactor", "Right")]
        [InlineData("Reactor", "SubElementLabelPosition=Center", "Agitator label", "Agitator", "Center")]
        [InlineData("Reactor", "SubElementLabelPosition=Bottom", "Agitator label", "Agitator", "Bottom")]
        [InlineData("Reactor", "AttributePosition=Top", "Reactor|Level", "Reactor", "Top")]
        [InlineData("Reactor", "AttributePosition=Left;AttributeLabelPosition=Left", "Level label", "Reactor|Level", "Left")]
        [InlineData("Reactor", "AttributePosition=Left;AttributeLabelPosition=Right", "Level label", "Reactor|Level", "Right")]
        [InlineData("Reactor", "SubElementPosition=Right;AttributePosition=Top;AttributeLabelPosition=Top", "Level label", "Reactor|Level", "Top")]
        [InlineData("Reactor|Level", "AttributePosition=Top;AttributeLabelPosition=Top", "Level label", "Reactor|Level", "Top")]
        [InlineData("Reactor|Level", "AttributePosition=Top;AttributeLabelPosition=Bottom", "Level label", "Reactor|Level", "Bottom")]
        [InlineData("Reactor|Level", "AttributePosition=Left;AttributeLabelPosition=Left", "Level label", "Reactor|Level", "Left")]
        [InlineData("Reactor|Level", "AttributePosition=Bottom;AttributeLabelPosition=Right", "Level label", "Reactor|Level", "Right")]
        public void PreferencesPlaceLabelsSubElementsAndValues(string drop, string settings, string subject, string anchor, string side)
        {
            // LabelAttributes and GenerateDefaultAttributes are always on so that the attribute
            // labels and values named in the cases exist; each case adds one or two position
            // settings.
            using (AddinHost host = Host("LabelAttributes=True;GenerateDefaultAttributes=True;" + settings))
            {
                host.Display.DropText(Unit + drop, 300, -300);
                // Side reports where the subject lies relative to the anchor, so "Top" means the
                // subject is wholly above it.
                Assert.Equal(side, Side(Get(host.Display, subject), Get(host.Display, anchor)));
            }
        }

        [Theory]
        [InlineData("Element", 12, 56817)]
        [InlineData("ValueFlowsArrow", 12, 11311)]
        [InlineData("NotificationTemplate", 12, 34436)]
        [InlineData("Notification", 3, 0)]
        [InlineData("ViewTemplate", 0, 0)]
        [InlineData("None", 2, 0)]
        public void ElementTypeChoosesTheSymbolKind(string type, int kind, int tbHandle)
        {
            // The extra element X is written into the store before the host loads, carrying the
            // Type under test.
            using (AddinHost host = Host(null, "<Element Name='X' Type='" + type + "' />"))
            {
                host.Display.DropText(Unit + "X", 100, -100);
                Symbol sym = Get(host.Display, "X");
                Assert.Equal(kind, sym.Type);
                // Symbols that are not IDualToolBox count as handle 0, which is what the
                // non-toolbox cases expect.
                Assert.Equal(tbHandle, (sym as IDualToolBox)?.TBHandle ?? 0);
            }
        }

        [Theory]
        [InlineData(Ellipse, Rect, 3, "1")]
        [InlineData(null, Ellipse, 3, "2")]
        [InlineData("<svg xmlns='http://www.w3.org/2000/svg'><rect width='100' height='60'/><ellipse cx='abc'/></svg>", null, 2, null)]
        public void GraphicOfTheElementOrElseItsTemplateGivesTheSymbol(string elementSvg, string templateSvg, int kind, string stamp)
        {
            using (AddinHost host = Host())
            using (Modal modal = new Modal())
            {
                AFElement tank = host.Find<AFElement>(Unit + "Product Tank");
                // SetGraphic ignores a null svg, so the second case leaves the element without a
                // graphic and only its template has one.
                SetGraphic(tank.ExtendedProperties, elementSvg, 1);
                SetGraphic(tank.Template.ExtendedProperties, templateSvg, 2);
                host.Display.DropText(Unit + "Product Tank", 100, -100);
                Symbol sym = Get(host.Display, "Product Tank");
                Assert.Equal(kind, sym.Type);
                Assert.Equal(tank.UniqueID, NamedValue(sym, "AFElementName"));
                // The stamp copied onto the symbol shows which graphic was used: "1" from the
                // element, "2" from the template, none when the SVG could not be converted.
                Assert.Equal(stamp, NamedValue(sym, "ProcessBook.AFDisplayBuilder.UTCChanged"));
                // A failed conversion shows one message with an empty caption; a successful one
                // shows none.
                Assert.Equal(stamp == null ? new[] { "|" + host.Resource("SVG_CONVERSION_FAILED") } : new string[0], modal.Seen);
                Assert.All(host.Display.Symbols.Cast<Symbol>(), s => Assert.True(s == sym || s.AttachedToSymbol == sym));
            }
        }

        [Theory]
        [InlineData("Feed Pump")]
        [InlineData("Reactor|Pressure")]
        public void SameObjectDroppedAgainGetsAUniqueName(string path)
        {
            using (AddinHost host = Host())
            {
                AFObject obj = host.Find<AFObject>(Unit + path);
                // Drops at y -100, -300 and -500, three copies of the same object.
                for (int y = -100; y > -700; y -= 200)
                {
                    host.Display.DropText(Unit + path, 100, y);
                }
                // The first symbol is named "AF" plus the object ID as 32 hex digits without
                // hyphens; later drops add "_1" and "_2". Text symbols (type 4) are left out of
                // the check.
                string name = "AF" + obj.ID.ToString("N");
                Assert.Equal(new[] { name, name + "_1", name + "_2" },
                    host.Display.Symbols.Cast<Symbol>().Where(s => s.Type != 4).Select(s => s.Name));
            }
        }

        [Fact]
        public void DisplayEventsKeepElementSymbolsTiedToAF()
        {
            using (AddinHost host = Host())
            using (Modal modal = new Modal(Modal.Button("Yes")))
            {
                DisplayClass d = host.Display;
                PBDockWindow properties = host.App.DockWindows.Cast<PBDockWindow>().First(w => w.Title == "Properties");
                // With the Properties window visible, selecting an element symbol fills its list
                // with the element's attributes.
                properties.Visible = true;
                d.DropText(Unit + "Feed Pump", 100, -100);
                d.DropText(Unit + "Feed Pump|Speed", 100, -150);
                Symbol pump = Get(d, "Feed Pump"), value = Get(d, "Feed Pump|Speed");

                d.Select(pump);
                Form form = System.Windows.Forms.Application.OpenForms.Cast<Form>().First(f => f.Text == "Properties");
                ListView list = Modal.All(form).OfType<ListView>().First();
                Assert.Equal(new[] { "Flow", "Speed" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
                // The change-symbol button is enabled for an element symbol and disabled once a
                // label is selected.
                Assert.True(host.App.FindButton(host.Resource("CHANGE_SYMBOL_MENU_ITEM")).Enabled);
                d.Select(Get(d, "Feed Pump label"));
                Assert.False(host.App.FindButton(host.Resource("CHANGE_SYMBOL_MENU_ITEM")).Enabled);
                Assert.Equal("Feed Pump" + Environment.NewLine + "tip", d.GetToolTip(pump, "tip"));
                Assert.Equal("Speed" + Environment.NewLine + "tip", d.GetToolTip(value, "tip"));

                string id = host.Find<AFElement>(Unit + "Feed Pump").UniqueID;
                // A pasted copy gets the next free suffix and keeps the element's AFElementName,
                // so after the original is removed the copy is what FindAndSelectObject finds.
                Symbol copy = d.Paste(pump);
                string copyName = copy.Name;
                Assert.Equal(pump.Name + "_1", copyName);
                Assert.Equal(id, NamedValue(copy, "AFElementName"));
                d.Symbols.Remove(pump.Name);
                Assert.Same(copy, host.Addin.FindAndSelectObject(host.Find<AFElement>(Unit + "Feed Pump")));

                d.Select(copy);
                // Answering "Yes" to the promote prompt yields a composite that takes over the
                // copy's name and AFElementName.
                Composite group = d.GroupSelected();
                Assert.Equal(host.Resource("CAPTION_PROMOTE_COMPOSITE") + "|" + host.Resource("MSG_PROMOTE_COMPOSITE"), Assert.Single(modal.Seen));
                Assert.Equal(copyName, ((Symbol)group).Name);
                Assert.Equal(id, NamedValue((Symbol)group, "AFElementName"));

                d.DropText(Unit.TrimEnd('\\'), 400, -100);
                // Double-clicking the unit's symbol in run mode opens a display named after the
                // symbol with ".PDI" appended.
                host.App.SetRunMode(true);
                Symbol model = Get(d, "Unit 1");
                d.DoubleClick(model);
                Assert.Contains(model.Name + ".PDI", host.App.Displays.Cast<Display>().Select(x => x.Name));

                int count = d.Symbols.Count;
                // After the display is closed, a further drop adds no symbols.
                d.Close();
                d.DropText(Unit + "Reactor", 100, -700);
                Assert.Equal(count, d.Symbols.Count);
            }
        }

        [Theory]
        [InlineData(1, "No", false)]
        [InlineData(2, "OK", false)]
        public void GroupingElementSymbolsAsksToPromoteOrRefuses(int elementSymbols, string answer, bool grouped)
        {
            using (AddinHost host = Host())
            using (Modal modal = new Modal(Modal.Button(answer)))
            {
                DisplayClass d = host.Display;
                d.DropText(Unit + "Feed Pump\n" + Unit + "Product Tank", 100, -100);
                Symbol box = d.Symbols.Add(pbSYMBOLTYPE.pbSymbolRectangle, null);
                // Take picks the rectangle plus one or two element symbols, so elementSymbols
                // decides which prompt appears.
                d.Select(new[] { box, Get(d, "Feed Pump"), Get(d, "Product Tank") }.Take(elementSymbols + 1).ToArray());
                Composite group = d.GroupSelected();
                // One element symbol leads to the promote prompt, answered "No" here; two lead to
                // a refusal, answered "OK"; either way nothing is grouped.
                Assert.Equal(host.Resource(elementSymbols == 1 ? "CAPTION_PROMOTE_COMPOSITE" : "CANT_CREATE_COMPOSITE_CAPTION") + "|"
                    + host.Resource(elementSymbols == 1 ? "MSG_PROMOTE_COMPOSITE" : "CANT_CREATE_COMPOSITE"), Assert.Single(modal.Seen));
                Assert.Equal(grouped, group != null);
            }
        }

        [Theory]
        [InlineData(1700000000.5, 1700000100.5)]
        public void UpgradeSymbolsRebuildsTheSymbolsWhoseElementStampChanged(double oldStamp, double newStamp)
        {
            using (AddinHost host = Host())
            {
                DisplayClass d = host.Display;
                AFElementTemplate vessel = host.Find<AFElement>(Unit + "Product Tank").Template;
                SetGraphic(vessel.ExtendedProperties, Ellipse, oldStamp);
                d.DropText(Unit + "Product Tank\n" + Unit + "Feed Pump", 100, -100);
                Symbol tank = Get(d, "Product Tank"), pump = Get(d, "Feed Pump");
                // Same stamp as at drop time, so the existing symbol object is kept.
                host.Addin.UpgradeSymbols();
                Assert.Same(tank, Get(d, "Product Tank"));

                // A new graphic with a later stamp makes UpgradeSymbols replace the tank symbol.
                SetGraphic(vessel.ExtendedProperties, Rect, newStamp);
                host.Addin.UpgradeSymbols();
                Symbol rebuilt = Get(d, "Product Tank");
                Assert.Equal(new[] { 2, 70, 30 }, new[] { rebuilt.Type, rebuilt.Width, rebuilt.Height });
                Assert.Equal(newStamp.ToString(), NamedValue(rebuilt, "ProcessBook.AFDisplayBuilder.UTCChanged"));
                Assert.Same(rebuilt, Get(d, "Product Tank label").AttachedToSymbol);
                // The rebuilt symbol reuses the existing label and does not add a second one; the
                // pump, whose graphic was not changed, keeps its symbol object.
                Assert.Single(d.Symbols.Cast<Symbol>(), s => s.Type == 4 && ((PBSymLib.IDualText)s).Contents == "Product Tank");
                Assert.Same(pump, Get(d, "Feed Pump"));
            }
        }

        [Fact]
        public void UpgradeSymbolsKeepsASymbolWhoseElementIsNoLongerInAF()
        {
            using (AddinHost host = Host())
            {
                DisplayClass d = host.Display;
                Symbol orphan = d.Symbols.Add(pbSYMBOLTYPE.pbSymbolRectangle, null);
                // A random GUID that matches no AF element, with a stamp, so UpgradeSymbols has
                // nothing to rebuild from and leaves the symbol in place.
                orphan.NamedValues.Add("AFElementName", Guid.NewGuid().ToString());
                orphan.NamedValues.Add("ProcessBook.AFDisplayBuilder.UTCChanged", "1700000000.5");
                host.Addin.UpgradeSymbols();
                Assert.Same(orphan, d.Symbols.Item(orphan.Name));
            }
        }

        [Fact]
        public void UpgradeSymbolsKeepsARebuiltSubElementAttachedToItsRebuiltParent()
        {
            using (AddinHost host = Host(null, "<Element Name='Skid' Template='Vessel'><Element Name='Booster' Template='Pump' /></Element>"))
            {
                DisplayClass d = host.Display;
                AFElement booster = host.Find<AFElement>(Unit + @"Skid\Booster");
                // Parent and child templates both get graphics stamped 1 before the drop and 2
                // after it, so both symbols are rebuilt.
                SetGraphic(booster.Parent.Template.ExtendedProperties, Ellipse, 1);
                SetGraphic(booster.Template.ExtendedProperties, Ellipse, 1);
                d.DropText(Unit + "Skid", 100, -100);
                SetGraphic(booster.Parent.Template.ExtendedProperties, Rect, 2);
                SetGraphic(booster.Template.ExtendedProperties, Rect, 2);
                host.Addin.UpgradeSymbols();
                // The sub-element symbol is found through its ObjectRestore value, since Get
                // matches only the last path segment after a backslash.
                Symbol rebuilt = Assert.Single(d.Symbols.Cast<Symbol>(), s => NamedValue(s, "ObjectRestore")?.EndsWith("Booster") == true);
                Assert.Same(Get(d, "Skid"), rebuilt.AttachedToSymbol);
                Assert.Same(rebuilt, Get(d, "Booster label").AttachedToSymbol);
                // No text symbol is left detached after both parent and child are rebuilt.
                Assert.All(d.Symbols.Cast<Symbol>().Where(s => s.Type == 4), s => Assert.NotNull(s.AttachedToSymbol));
            }
        }

        [Fact]
        public void AFControlsFindShowAndSetTheDatabaseThroughIAFDBConnect()
        {
            using (AddinHost host = Host())
            using (Modal modal = new Modal())
            {
                IAFDBConnect connect = host.Addin;
                PISystem system = new PISystems().DefaultPISystem;
                // System and database are set through the interface before any lookup or
                // ShowElement call.
                connect.SetPISystem(system);
                connect.SetAFDatabase(system.Databases["Plant"]);

                DisplayClass d = host.Display;
                d.DropText(Unit + "Feed Pump\n" + Unit + "Reactor|Pressure", 100, -100);
                Symbol value = Get(d, "Reactor|Pressure");
                Assert.Same(value, connect.FindAndSelectObject(host.Find<AFAttribute>(Unit + "Reactor|Pressure")));
                Assert.Same(value, Assert.Single(d.SelectedSymbols.Cast<Symbol>()));
                // Speed was not dropped as a value, so the lookup falls back to the owning
                // element's symbol.
                Assert.Same(Get(d, "Feed Pump"), connect.FindAndSelectObject(host.Find<AFAttribute>(Unit + "Feed Pump|Speed")));
                Assert.Same(Get(d, "Feed Pump"), Assert.Single(d.SelectedSymbols.Cast<Symbol>()));

                d.SelectedSymbols.RemoveAll();
                connect.ShowElement(host.Find<AFElement>(Unit + "Feed Pump"), true);
                Assert.Same(Get(d, "Feed Pump"), Assert.Single(d.SelectedSymbols.Cast<Symbol>()));
                // Showing an element that has a symbol selects it without any message.
                Assert.Empty(modal.Seen);
                connect.ShowElement(host.Find<AFElement>(Unit + "Reactor"), true);
                // Reactor has no symbol on this display, so ShowElement reports it could not be
                // located.
                Assert.Equal(host.Resource("MSG_UNABLE_TO_LOCATE_ELEMENT_TITLE") + "|" + host.Resource("MSG_UNABLE_TO_LOCATE_ELEMENT"), Assert.Single(modal.Seen));
            }
        }

        /// <summary>The add-in loaded with these settings ("key=value;...") and, if given, these elements added to Unit 1.</summary>
        internal static AddinHost Host(string settings = null, string elements = null)
        {
            // The host is created unloaded so the store and config files can be written before
            // Load reads them.
            AddinHost host = new AddinHost(load: false);
            if (elements != null)
            {
                // Copies the store and inserts the elements before each "<Connection " in it; the
                // environment variable points the loaded add-in at the copy.
                string store = host.StoreFile + ".2.xml";
                File.WriteAllText(store, File.ReadAllText(host.StoreFile).Replace("<Connection ", elements + "<Connection "));
                Environment.SetEnvironmentVariable("AF_STORE_FILE", store);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(host.ConfigFile));
            // Each "key=value" entry becomes an appSettings <add>; kv[1] is read, so each entry
            // needs an '='. Null or empty settings give an empty appSettings section.
            File.WriteAllText(host.ConfigFile, "<configuration><appSettings>" + string.Concat((settings ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Split('=')).Select(kv => "<add key='" + kv[0] + "' value='" + kv[1] + "'/>")) + "</appSettings></configuration>");
            host.Load();
            return host;
        }

        private static void SetGraphic(AFExtendedProperties properties, string svg, double stamp)
        {
            // A null svg writes nothing, leaving any existing graphic and stamp as they are.
            if (svg != null)
            {
                properties["ProcessBook.AFModeler.Graphic"] = svg;
                properties["ProcessBook.AFDisplayBuilder.UTCChanged"] = stamp;
            }
        }

        /// <summary>"X label": the text X; "E|A": the value bound to attribute A of E; "E": the (first) symbol of element E.</summary>
        private static Symbol Get(Display d, string key)
        {
            IEnumerable<Symbol> all = d.Symbols.Cast<Symbol>();
            if (key.EndsWith(" label"))
            {
                // Strips the 6 characters of " label", so "Reactor label" matches a text symbol
                // (type 4) reading "Reactor".
                return all.First(s => s.Type == 4 && ((PBSymLib.IDualText)s).Contents == key.Substring(0, key.Length - 6));
            }
            if (key.Contains("|"))
            {
                // A value symbol (type 8) whose first tag ends in "\E|A"; First throws when none
                // matches.
                return all.First(s => s.Type == 8 && s.GetTagName(1).EndsWith("\\" + key));
            }
            // Element symbols are matched on the last part of their ObjectRestore path; symbols
            // without one count as "" and never match.
            return all.First(s => (NamedValue(s, "ObjectRestore") ?? "").EndsWith("\\" + key));
        }

        /// <summary>
        /// The null-conditionals turn a missing entry or value into null, which the tests compare
        /// against directly.
        /// </summary>
        private static string NamedValue(Symbol symbol, string name) => symbol.NamedValues.Item(name)?.Value?.ToString();

        /// <summary>Where symbol a lies next to symbol b (y points up).</summary>
        private static string Side(Symbol a, Symbol b)
        {
            // The horizontal checks come first, so a diagonal neighbour counts as Left or Right;
            // e.g. a at Left 0, Width 40 and b at Left 50 gives 0 + 40 <= 50, "Left".
            if (a.Left + a.Width <= b.Left) return "Left";
            if (a.Left >= b.Left + b.Width) return "Right";
            // The bottom edge is Top minus Height, since y points up; a counts as Top when its
            // bottom is at or above b's top.
            if (a.Top - a.Height >= b.Top) return "Top";
            if (a.Top <= b.Top - b.Height) return "Bottom";
            // With no clear side, a is "Center" only if it lies wholly inside b; any partial
            // overlap is "Overlap".
            bool inside = a.Left >= b.Left && a.Left + a.Width <= b.Left + b.Width && a.Top <= b.Top && a.Top - a.Height >= b.Top - b.Height;
            return inside ? "Center" : "Overlap";
        }
    }
}
