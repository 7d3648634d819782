/*
 * Tests the add-in's reactions to host events on a connected AddinHost: opening a display rewrites
 * old AF tags and stamps it, idle processing refreshes pasted labels, leaving run mode drops
 * collected data depending on a dataset flag, an element renamed in the store file is followed by
 * labels, tags and ObjectRestore, and ClockSource reports seconds since 1970 UTC. Most tests build
 * a DisplayClass by hand, fill it through Add and Value, then pass it to App.Open so the add-in
 * treats it as an existing file. Renames are made by editing the store XML and clicking the
 * refresh item inside a Modal that answers Yes.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.PB.AF2;
using PBObjLib;
using Xunit;

namespace AFDisplayBuilder.Tests
{
    /// <summary>J17 application events, J18 display upgrade on open, J19 AF element renamed, J22 ClockSource.</summary>
    public class ApplicationEventTests
    {
        /// <summary>
        /// Named value the add-in writes once a display is upgraded; after Open it holds "1", and a
        /// display that already carries it is not rewritten.
        /// </summary>
        private const string Stamp = "AFDisplayBuilder.Upgraded";
        /// <summary>
        /// Old-form tag: AF. prefix and the attribute after the last backslash; the upgrade should
        /// turn it into New, with prefix AF2. and that backslash replaced by '|'.
        /// </summary>
        private const string Old = @"AF.\\AFServer1\Plant\Unit 1\Reactor\Level";
        private const string New = @"AF2.\\AFServer1\Plant\Unit 1\Reactor|Level";

        /// <summary>
        /// Casts the int to pbSYMBOLTYPE so the tests can name symbol kinds by number; no extra
        /// argument is passed.
        /// </summary>
        private static Symbol Add(DisplayClass d, int type) => d.Symbols.Add((pbSYMBOLTYPE)type, null);

        private static Symbol Value(DisplayClass d, string tag)
        {
            // The type 8 symbol is used through IDualValue to set its tag; tests read it back with
            // GetTagName(1).
            Symbol s = Add(d, 8);
            ((PBSymLib.IDualValue)s).SetTagName(tag);
            return s;
        }

        /// <summary>
        /// Optional settings text goes to SymbolBuildingTests.Host; the add-in is then pointed at
        /// the default PI system and its Plant database, which element lookups and rename tracking
        /// need.
        /// </summary>
        private static AddinHost Connected(string settings = null)
        {
            AddinHost host = SymbolBuildingTests.Host(settings);
            PISystem system = new PISystems().DefaultPISystem;
            host.Addin.SetPISystem(system);
            host.Addin.SetAFDatabase(system.Databases["Plant"]);
            return host;
        }

        /// <summary>Another AF client renames an element in the store file; File > Refresh Database (J2) reads it.</summary>
        private static void RenameElsewhere(AddinHost host, string from, string to)
        {
            // Plain text replace on Name attributes, so every element whose name is exactly from
            // is renamed, e.g. Name="Reactor" becomes Name="Reactor R1".
            File.WriteAllText(host.StoreFile, File.ReadAllText(host.StoreFile).Replace("Name=\"" + from + "\"", "Name=\"" + to + "\""));
            // Refresh asks for confirmation; the Modal answers Yes so the store file is read again
            // during the click.
            using (new Modal(Modal.Button("Yes")))
            {
                host.Click("REFRESH_DATABASE_AF_MENU_ITEM");
            }
        }

        /// <summary>
        /// First label-like attachment of the element: type 4 and an ElementLabel named value;
        /// First throws if none is left.
        /// </summary>
        private static Symbol Label(Symbol parent) =>
            parent.SymbolAttachments.Cast<Symbol>().First(s => s.Type == 4 && s.NamedValues.Item("ElementLabel") != null);

        private static string Text(Symbol s) => ((PBSymLib.IDualText)s).Contents;

        /// <summary>
        /// The lower-case system name must be corrected to the AF case, which marks the display
        /// modified; the exact name leaves Modified false.
        /// </summary>
        [Theory]
        [InlineData("afserver1", true)]
        [InlineData("AFServer1", false)]
        public void OpenedDisplayGetsItsPISystemNamesCheckedAndItsElementSymbolsFollowAF(string system, bool modified)
        {
            using (AddinHost host = Connected())
            {
                AFElement reactor = host.Find<AFElement>(@"\\AFServer1\Plant\Unit 1\Reactor");
                // Built directly, not through CreateDisplay, so it has no stamp and no add-in
                // handlers until Open.
                DisplayClass d = new DisplayClass(host.App, "Old.PDI");
                Symbol value = Value(d, @"AF2.\\" + system + @"\Plant\Unit 1\Reactor|Level");
                Symbol element = Add(d, 2);
                // AFElementName (the element's UniqueID) and ObjectRestore (its persisted form)
                // are the named values that tie the symbol to the element.
                element.NamedValues.Add("AFElementName", reactor.UniqueID);
                element.NamedValues.Add("ObjectRestore", reactor.Persist());
                Symbol label = Add(d, 4);
                ((PBSymLib.IDualText)label).Contents = "Reactor";
                // ElementLabel = Name marks the text as showing the element's name, so a rename
                // must update it.
                label.NamedValues.Add("ElementLabel", "Name");
                element.SymbolAttachments.Add(label.Name);
                // Reset so the check after Open sees only what Open changed.
                d.Modified = false;

                host.App.Open(d);
                Assert.Equal(@"AF2.\\AFServer1\Plant\Unit 1\Reactor|Level", value.GetTagName(1));
                Assert.Equal(modified, d.Modified);

                // The label of an opened display follows the rename too, so Open must have
                // attached the rename handling.
                RenameElsewhere(host, "Reactor", "Reactor R1");
                Assert.Equal("Reactor R1", Text(label));
            }
        }

        /// <summary>
        /// kind picks the reactor label to copy; after idle the copy, now attached to the agitator,
        /// must show the agitator's name or description instead.
        /// </summary>
        [Theory]
        [InlineData("Name", "Reactor", "Agitator")]
        [InlineData("Description", "Stirred reactor", "Reactor agitator")]
        public void OnIdleAPastedLabelShowsTheElementItIsAttachedTo(string kind, string copied, string shown)
        {
            // LabelDescription=True makes the drop add a description label next to the name label.
            using (AddinHost host = Connected("LabelDescription=True"))
            {
                host.Display.DropText(@"\\AFServer1\Plant\Unit 1\Reactor", 100, 400);
                // The reactor is the unattached non-label symbol; the agitator is the non-label
                // symbol attached to it.
                Symbol reactor = host.Display.Symbols.Cast<Symbol>().First(s => s.AttachedToSymbol == null && s.Type != 4);
                Symbol agitator = host.Display.Symbols.Cast<Symbol>().First(s => s.AttachedToSymbol == reactor && s.Type != 4);
                // The paste keeps the ElementLabel value and the copied text; reattaching does not
                // change the text until idle.
                Symbol copy = host.Display.Paste(reactor.SymbolAttachments.Cast<Symbol>().First(s => s.NamedValues.Item("ElementLabel")?.Value as string == kind));
                agitator.SymbolAttachments.Add(copy.Name);
                Assert.Equal(copied, Text(copy));

                host.App.Idle();
                Assert.Equal(shown, Text(copy));
            }
        }

        /// <summary>
        /// Run-mode-only collection drops the point on leaving run mode (0 left); otherwise the one
        /// point stays.
        /// </summary>
        [Theory]
        [InlineData(true, 0)]
        [InlineData(false, 1)]
        public void EnteringBuildModeRemovesTheDataWhenCollectedInRunModeOnly(bool runModeOnly, int pointsLeft)
        {
            using (AddinHost host = Connected())
            {
                AFDataSet dataset = (AFDataSet)host.App.Datasets.Item("AF2").DatasetProvider;
                dataset.CollectDataInRunModeOnly = runModeOnly;
                Assert.True(host.App.SetRunMode(true));
                // Resolving a new value symbol with the New tag in run mode should add one point
                // to the dataset.
                Assert.NotNull(dataset.GetAttribute(Value(host.Display, New)));

                Assert.True(host.App.SetRunMode(false));
                // mPoints is private, so its count is read through reflection.
                FieldInfo points = typeof(AFDataSet).GetField("mPoints", BindingFlags.NonPublic | BindingFlags.Instance);
                Assert.Equal(pointsLeft, ((ICollection)points.GetValue(dataset)).Count);
            }
        }

        [Fact]
        public void OpeningAnOldDisplayRewritesTheAFTagsOfEachSymbolKindAndStampsIt()
        {
            using (AddinHost host = new AddinHost())
            {
                // One Old tag for each symbol kind the upgrade must reach: value, bar, trend
                // traces, XY tags, SQC chart tag, limit and plot time, batch trend tags, a value
                // inside a group and a multistate; SINUSOID, CDT158 and BA:LEVEL.1 are non-AF tags
                // that must stay as they are.
                DisplayClass d = new DisplayClass(host.App, "Old.PDI");
                Symbol value = Value(d, Old);
                Symbol bar = Add(d, 9);
                ((PBSymLib.Bar)bar).SetTagName(Old);
                PBSymLib.IDualTrend trend = (PBSymLib.IDualTrend)Add(d, 10);
                trend.AddTrace(Old);
                trend.AddTrace("SINUSOID");
                XYPlot.XYPlot xy = (XYPlot.XYPlot)Add(d, 13);
                xy.GetDefinition().Tags.Add(Old, true);
                xy.GetDefinition().Tags.Add("CDT158", false);
                SQCSymbol.SQCSymbol sqc = (SQCSymbol.SQCSymbol)Add(d, 14);
                sqc.GetDefinition().ChartTag = Old;
                sqc.GetDefinition().SetLimit(SQCSymbol.LimitEnum.High, SQCSymbol.LimitTypeEnum.NonStaticTag, Old);
                sqc.GetDefinition().SetPlotTime(SQCSymbol.StartTypeEnum.PointInTimeEvent, Old, null);
                BatchGroupClass batch = (BatchGroupClass)Add(d, 15);
                batch.AddTrend(Old, "BA:LEVEL.1");
                Symbol member = Value(d, Old);
                // Grouping the member checks that the upgrade also walks into groups.
                d.Select(member, Add(d, 2));
                d.GroupSelected();
                MultiState ms = ((SymbolClass)Add(d, 2)).AddMultiState(Old);
                // Cleared so the last assertion proves the rewrite leaves the display unmodified.
                d.Modified = false;

                host.App.Open(d);
                Assert.Equal(New, value.GetTagName(1));
                Assert.Equal(New, bar.GetTagName(1));
                Assert.Equal(new[] { New, "SINUSOID" }, new[] { trend.GetTagName(1), trend.GetTagName(2) });
                Assert.Equal(new[] { New, "CDT158" }, xy.GetDefinition().Tags.Cast<XYPlot.XYTag>().Select(t => t.TagName));
                Assert.Equal(New, sqc.GetDefinition().ChartTag);
                sqc.GetDefinition().GetLimit(SQCSymbol.LimitEnum.High, out int _, out object limit);
                int startType = 0;
                // GetPlotTime takes the start type by ref, so it needs an initialised variable.
                sqc.GetDefinition().GetPlotTime(ref startType, out object start, out object _);
                Assert.Equal(new object[] { New, New }, new[] { limit, start });
                var batchTrend = batch.Trends.Cast<OSIsoft.ProcessBook.BatchView.BatchTrend>().Single();
                Assert.Equal(new[] { New, "BA:LEVEL.1" },
                    ((OSIsoft.ProcessBook.BatchView.BatchTrendDef)batchTrend.GetDefinition()).Tags.Cast<OSIsoft.ProcessBook.BatchView.Tag>().Select(t => t.Name));
                Assert.Equal(New, member.GetTagName(1));
                Assert.Equal(New, ms.GetPtTagName());
                // The stamp value "1" is what a later Open checks to skip the display.
                Assert.Equal("1", d.NamedValues.Item(Stamp).Value);
                Assert.False(d.Modified);
            }
        }

        [Fact]
        public void AnAFTagOfThreePartsOrFewerGetsNoBar()
        {
            using (AddinHost host = new AddinHost())
            {
                DisplayClass d = new DisplayClass(host.App, "Old.PDI");
                // Only a server part after the prefix: there is no attribute to split off, so only
                // the prefix changes.
                Symbol value = Value(d, @"AF.\\AFServer1");
                host.App.Open(d);
                Assert.Equal(@"AF2.\\AFServer1", value.GetTagName(1));
            }
        }

        [Fact]
        public void ANewDisplayGetsItsHandlersAndTheStampAtOnceAndAStampedDisplayIsLeftAlone()
        {
            using (AddinHost host = new AddinHost())
            {
                // A created display gets the stamp and the add-in's handlers at once; the drop
                // making symbols shows the handlers are attached.
                DisplayClass created = host.App.CreateDisplay("New.PDI");
                Assert.NotNull(created.NamedValues.Item(Stamp));
                created.DropText(@"\\AFServer1\Plant\Unit 1\Product Tank", 100, 400);
                Assert.NotEqual(0, created.Symbols.Count);

                DisplayClass d = new DisplayClass(host.App, "Done.PDI");
                // Pre-stamped display: Open must skip the upgrade, so the Old tag stays.
                d.NamedValues.Add(Stamp, "1");
                Symbol value = Value(d, Old);
                host.App.Open(d);
                Assert.Equal(Old, value.GetTagName(1));
            }
        }

        [Fact]
        public void RenamedElementKeepsItsSymbolNameAndItsNamedValuesLabelAndValuesFollow()
        {
            // GenerateDefaultAttributes=True makes the drop attach a value symbol for the
            // reactor's Level attribute.
            using (AddinHost host = Connected("GenerateDefaultAttributes=True"))
            {
                AFElementTemplate vessel = host.Find<AFElement>(@"\\AFServer1\Plant\Unit 1\Reactor").Template;
                // The template graphic holds a value symbol whose tag uses the Vessel template
                // path; after the drop and rename it must read Unit 1\Reactor R1|Temperature, so
                // the drop binds it to the element.
                vessel.ExtendedProperties["ProcessBook.AFModeler.Graphic"] =
                    @"<svg xmlns='http://www.w3.org/2000/svg'><rect width='100' height='60'/><text data-pb-type='8' data-tag='AF2.\\AFServer1\Plant\Vessel|Temperature'>0</text></svg>";
                vessel.CheckIn();
                host.Display.DropText(@"\\AFServer1\Plant\Unit 1\Reactor", 100, 400);
                Symbol reactor = host.Display.Symbols.Cast<Symbol>().First(s => s.AttachedToSymbol == null && s.Type != 4);
                Symbol level = reactor.SymbolAttachments.Cast<Symbol>().Single(s => s.Type == 8);
                Symbol temperature = ((Composite)reactor).GroupedSymbols.Cast<Symbol>().Single(s => s.Type == 8);
                // Kept to show the symbol name does not follow the element name.
                string name = reactor.Name;

                RenameElsewhere(host, "Reactor", "Reactor R1");
                Assert.Equal(name, reactor.Name);
                Assert.EndsWith(@"\Unit 1\Reactor R1", (string)reactor.NamedValues.Item("ObjectRestore").Value);
                Assert.Equal("Reactor R1", Text(Label(reactor)));
                Assert.Equal(@"AF2.\\AFServer1\Plant\Unit 1\Reactor R1|Level", level.GetTagName(1));
                Assert.Equal(@"AF2.\\AFServer1\Plant\Unit 1\Reactor R1|Temperature", temperature.GetTagName(1));
                // After the rename the dataset still resolves both new tags to attributes.
                Assert.All(new[] { level, temperature }, s => Assert.NotNull(((AFDataSet)host.App.Datasets.Item("AF2").DatasetProvider).GetAttribute(s)));

                // A second rename checks that tracking continues from the already renamed state.
                RenameElsewhere(host, "Reactor R1", "Reactor R2");
                Assert.Equal(name, reactor.Name);
                Assert.Equal("Reactor R2", Text(Label(reactor)));
            }
        }

        [Fact]
        public void ClockSourceGivesTheCurrentTimeInUTCSeconds()
        {
            OSIsoft.PITimeServer.IClockSource clock = new OSIsoft.AFModeler.ClockSource();
            double now = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            // A ±2 second window allows for the time between the two clock reads.
            Assert.InRange(clock.UTCSeconds, now - 2, now + 2);
        }
    }
}
