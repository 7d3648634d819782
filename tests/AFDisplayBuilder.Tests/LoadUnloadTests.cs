/*
 * Checks what the add-in does when it loads into the host and unloads: the menu items and docked
 * windows it adds and removes, the settings file it creates, the last database it saves to the
 * registry, the refusal of a host version that is too old, and the check-in prompts for changed
 * databases on unload. Elements are changed through the AF objects, and the outcome is judged by
 * reading the store file back.
 */
using System.IO;
using System.Linq;
using Microsoft.Win32;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using Xunit;

namespace AFDisplayBuilder.Tests
{
    /// <summary>J1: loading and unloading the add-in.</summary>
    public class LoadUnloadTests
    {
        /// <summary>
        /// Resource keys of every menu caption the add-in is expected to add on load.
        /// </summary>
        private static readonly string[] MenuItems =
        {
            "REFRESH_DATABASE_AF_MENU_ITEM", "FIND_ELEMENT_MENU_ITEM", "FIND_ATTRIBUTE_MENU_ITEM", "EDIT_FIND_NEXT_MENU_ITEM",
            "PREFERENCES_MENU_ITEM", "CHANGE_SYMBOL_MENU_ITEM", "ASSIGN_SYMBOL_TO_TEMPLATE_MENU_ITEM",
            "ASSIGN_SYMBOL_TO_ELEMENT_MENU_ITEM", "ASSIGN_ELEMENT_MENU_ITEM", "ADD_ATTRIBUTE_MENU_ITEM", "ELEMENT_PROPERTIES_MENU_ITEM"
        };

        [Fact]
        public void LoadAddsItemsAndWindowsAndUnloadRemovesThemAndKeepsTheLastDatabase()
        {
            using (AddinHost host = new AddinHost())
            {
                // Both sides are sorted, so the order in which items are added does not matter.
                Assert.Equal(MenuItems.Select(host.Resource).OrderBy(c => c), host.AddedCaptions().OrderBy(c => c));
                Assert.True(File.Exists(host.ConfigFile));
                Assert.Equal(2, host.App.DockWindows.Count);
                // Both windows exist after load but start hidden.
                Assert.False(host.App.DockWindows.Item(1).Visible || host.App.DockWindows.Item(2).Visible);

                PISystem system = new PISystems().DefaultPISystem;
                // Selecting a system and database before unload gives the unload something to save
                // to the registry.
                host.Addin.SetPISystem(system);
                host.Addin.SetAFDatabase(system.Databases["Plant"]);
                using (new Modal())
                {
                    host.Unload();
                }
                Assert.Empty(host.AddedCaptions());
                Assert.Equal(0, host.App.DockWindows.Count);
                // The saved connection should outlast the unload.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(OSIsoft.AF.UI.UserSettings.AFCommonRegPath + "\\Connect"))
                {
                    Assert.Equal("AFServer1", key.GetValue("PISystem"));
                    Assert.Equal("Plant", key.GetValue("AFDatabase"));
                }
            }
        }

        [Fact]
        public void OldProcessBookGetsTheVersionMessageAndNothingIsAdded()
        {
            // "3.0.15" is a host version the add-in rejects. The host loads later, inside the
            // Modal scope, so the version message can be answered.
            using (AddinHost host = new AddinHost("3.0.15", load: false))
            using (Modal modal = new Modal(Modal.Button("OK")))
            {
                host.Load();
                Assert.Equal(host.Resource("BAD_PB_VERSION_CAPTION") + "|" + host.Resource("BAD_PB_VERSION"), Assert.Single(modal.Seen));
                Assert.Empty(host.AddedCaptions());
                Assert.Equal(0, host.App.DockWindows.Count);
            }
        }

        [Theory]
        [InlineData("Yes", true)]
        [InlineData("No", false)]
        public void UnloadOffersCheckInOfAChangedDatabase(string answer, bool checkedIn)
        {
            using (AddinHost host = new AddinHost())
            {
                AFElement reactor = host.Find<AFElement>(@"\\AFServer1\Plant\Unit 1\Reactor");
                // The system is connected before the extended property is edited, giving the
                // database an unsaved change to report on unload.
                reactor.PISystem.Connect();
                reactor.ExtendedProperties["Note"] = "changed in ProcessBook";
                using (Modal modal = new Modal(Modal.Button(answer)))
                {
                    host.Unload();
                    Assert.Equal(host.Resource("COMMIT_CHANGES_CAPTION") + "|" + host.Resource("COMMIT_CHANGES_DATABASE"), Assert.Single(modal.Seen));
                }
                // The store file is the result of the check-in: the note appears in it only when
                // the answer was "Yes".
                Assert.Equal(checkedIn, File.ReadAllText(host.StoreFile).Contains("changed in ProcessBook"));
            }
        }

        [Fact]
        public void UnloadOffersTheNextDatabaseWhenOneCannotBeCheckedIn()
        {
            // The store is given a second database, "Lab", so the unload has two changed databases
            // to offer.
            using (AddinHost host = new AddinHost(store: s => s.Replace("</PISystem>", "<Database Name='Lab'><Element Name='Bench' /></Database></PISystem>")))
            {
                AFElement reactor = host.Find<AFElement>(@"\\AFServer1\Plant\Unit 1\Reactor");
                reactor.PISystem.Connect();
                reactor.ExtendedProperties["Note"] = "changed in ProcessBook";
                host.Find<AFElement>(@"\\AFServer1\Lab\Bench").ExtendedProperties["Note"] = "changed on the bench";
                // another AF client has deleted the reactor meanwhile, so the Plant database cannot be checked in
                File.WriteAllText(host.StoreFile, File.ReadAllText(host.StoreFile).Replace("990631F1-9F2E", "00000000-0000"));
                // One "Yes" per prompt: the first check-in attempt fails, and a second prompt is
                // expected for the other database.
                using (Modal modal = new Modal(Modal.Button("Yes"), Modal.Button("Yes")))
                {
                    host.Unload();
                    Assert.Equal(2, modal.Seen.Count);
                }
                // The Lab change must reach the store even though the Plant check-in failed.
                Assert.Contains("changed on the bench", File.ReadAllText(host.StoreFile));
            }
        }
    }
}
