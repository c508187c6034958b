/*
 * Drives the plugin against the engine and cloud classes in stubs and checks how it orders, hides,
 * creates and pins contacts in the contacts dialog. A static field loads the plugin once over a
 * settings file written first, so all tests share the same bound settings and file. Each test
 * builds a fresh cloud and world through Open, advances it with Update, and reads results from
 * slot order offsets, active flags and button labels. Set changes a setting and records its old
 * value, and Dispose puts those values back newest first. Parallel runs are off because every test
 * shares that one plugin and its settings file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using ContactSorter;
using FrooxEngine;
using FrooxEngine.UIX;
using SkyFrost.Base;
using Xunit;
using static SkyFrost.Base.OnlineStatus;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ContactSorter.Tests
{
    /// <summary>
    /// The plugin is loaded once, as the mod loader does, over a settings file prepared before; each
    /// test opens its own dialog in a new world and puts back the settings it changed.
    /// </summary>
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// The file has to exist before the Plugin constructor runs, because ConfigFile reads it
        /// there and Bind takes saved values from it.
        /// </summary>
        private static readonly Plugin Plugin = Load();
        private readonly List<Action> restore = new List<Action>();
        private SkyFrostInterface cloud;
        private World world;

        private static Plugin Load()
        {
            Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
            // These values are what later tests count on: offline users hidden, joinable contacts
            // in their own group, BUSY_PRIORITY 45 and two pins, one by id and one by name; the
            // '#' line is skipped by the reader.
            File.WriteAllText(Path.Combine("BepInEx", "config", PluginMetadata.GUID + ".cfg"),
                "[Toggles]\nShow offline users = false\nJoinable Grouping = SeparateGroup\n" +
                "[Orders]\nBUSY_PRIORITY = 45\n[Misc]\n# pinned by id and by name\nPinned Contacts = U-x, bob\n");
            var plugin = new Plugin();
            plugin.Load();
            return plugin;
        }

        private void Set<T>(string section, string key, T value)
        {
            // Bind returns the plugin's own entry when the key is already bound, so value is then
            // only a default that is ignored, and T must match the plugin's type for the cast to
            // succeed.
            var entry = Plugin.Config.Bind(section, key, value, null);
            var old = entry.Value;
            // The old value is taken before the change; the setter saves the file only when the
            // value differs.
            restore.Add(() => entry.Value = old);
            entry.Value = value;
        }

        /// <summary>
        /// Undoing in reverse means a key set twice in one test gets its first old value back last,
        /// e.g. Joinable Grouping ends as SeparateGroup again.
        /// </summary>
        public void Dispose() => Enumerable.Reverse(restore).ToList().ForEach(undo => undo());

        /// <summary>
        /// By default a contact is Online on a graphical client, has id "U-" plus its name and no
        /// session; host adds a session that is compatible unless version is changed.
        /// </summary>
        private static ContactData C(string name, OnlineStatus? status = Online, bool messages = false,
            bool self = false, bool request = false, bool headless = false, string host = null,
            string version = Engine.VersionString, string alt = null, string id = null)
        {
            var contact = new Contact { ContactUserId = id ?? "U-" + name, ContactUsername = name, IsSelfContact = self, IsContactRequest = request };
            if (alt != null) contact.AlternateUsernames.Add(alt);
            return new ContactData
            {
                Contact = contact,
                HasMessages = messages,
                CurrentStatus = status == null ? null : new UserStatus { OnlineStatus = status.Value, SessionType = headless ? UserSessionType.Headless : UserSessionType.GraphicalClient },
                CurrentSessionInfo = host == null ? null : new SessionInfo { HostUserSessionId = host, AppVersion = version }
            };
        }

        private ContactsDialog Open(bool userspace, params ContactData[] contacts)
        {
            cloud = new SkyFrostInterface { Status = new UserStatus { UserSessionId = "S-local" } };
            foreach (var contact in contacts) cloud.Contacts.UpdateContact(contact);
            world = new World(cloud, userspace);
            // Attaching runs OnAttach, which finds the contacts already put into the cloud above.
            return world.RootSlot.AddSlot().AttachComponent<ContactsDialog>();
        }

        private void Update(int updates)
        {
            for (var i = 0; i < updates; i++) world.Update();
        }

        private static List<ContactItem> Items(ContactsDialog dialog)
            => dialog.Slot.GetComponentsInChildren<ContactItem>();

        private static string[] Order(ContactsDialog dialog)
            => Items(dialog).OrderBy(i => i.Slot.OrderOffset).Select(i => i.Username).ToArray();

        private static string[] Shown(ContactsDialog dialog)
            => Items(dialog).Where(i => i.Slot.ActiveSelf).Select(i => i.Username).ToArray();

        private static string[] Labels(ContactsDialog dialog)
            => dialog.Slot.GetComponentsInChildren<Button>().Select(b => b.LabelTextField.Value).ToArray();

        /// <summary>
        /// Ten updates leave time for the delayed sort and for batched creation of every contact
        /// passed in.
        /// </summary>
        private string[] Sorted(params ContactData[] contacts)
        {
            var dialog = Open(true, contacts);
            Update(10);
            return Order(dialog);
        }

        [Fact]
        public void LoadBindsTheSettingsRegistersTheConverterAndAppliesThePatches()
        {
            Assert.EndsWith(PluginMetadata.GUID + ".cfg", Plugin.Config.ConfigFilePath);
            // MESSAGED_PRIORITY is not in the file, so 1337 is the value the plugin bound as its
            // default.
            Assert.Equal(1337, Plugin.Config.Bind("Orders", "MESSAGED_PRIORITY", 0, null).Value);
            Assert.NotNull(TomlTypeConverter.GetConverter(typeof(Plugin.StringList)));
            // Exactly these four dialog methods are patched, compared in name order.
            Assert.Equal(new[] { "OnAttach", "OnCommonUpdate", "SearchTextChanged", "UpdateSelectedContactUI" },
                Plugin.HarmonyInstance.GetPatchedMethods().Select(m => m.Name).OrderBy(n => n));
        }

        [Fact]
        public void SortReplacesTheDialogsOwnThreeUpdatesLaterAndFollowsStatusChanges()
        {
            var dialog = Open(true, C("dan", Offline), C("amy", Away), C("bea", Sociable), C("cal", messages: true));
            // Three updates in, the dialog's own username sort has not run, so every offset is
            // still 0.
            Update(3);
            Assert.All(Items(dialog), i => Assert.Equal(0, i.Slot.OrderOffset));
            Update(1);
            // cal ranks first for its messages, then the rest by status: Sociable, Away, Offline.
            Assert.Equal(new[] { "cal", "bea", "amy", "dan" }, Order(dialog));
            // The plugin's offsets step by 100, unlike the dialog's 0, 1, 2.
            Assert.Equal(new[] { 0, 100, 200, 300 }, Items(dialog).Select(i => i.Slot.OrderOffset).OrderBy(o => o));

            // A changed status is sorted again after the same delay: dan, now Online, moves above
            // amy, who is Away.
            cloud.Contacts.UpdateContact(C("dan", Online));
            Update(4);
            Assert.Equal(new[] { "cal", "bea", "dan", "amy" }, Order(dialog));
        }

        [Fact]
        public void DefaultPriorityOrderBreaksTiesByUsername()
        {
            Set("Misc", "Pinned Contacts", new Plugin.StringList { "bob" });
            // Traced: messages, pinned, the Resonite account, self, then statuses Sociable,
            // Online, Busy, Away, then headless and requests, then Invisible, Offline and no
            // status; ann before oli shows name breaking the Online tie.
            Assert.Equal(
                new[] { "max", "bob", "Resonite", "me", "sue", "ann", "oli", "bix", "ava", "hal", "rex", "ivy", "ned", "nos" },
                Sorted(C("nos", null), C("oli"), C("rex", request: true), C("ned", Offline), C("ann"), C("hal", headless: true),
                    C("me", self: true), C("ivy", Invisible), C("bix", Busy), C("ava", Away), C("bob"), C("sue", Sociable),
                    C("Resonite", id: "U-Resonite"), C("max", Offline, messages: true)));
        }

        [Fact]
        public void MinusOneSwitchesOffARankAndHeadlessOutranksTheAccountSelfAndRequestChecks()
        {
            Set("Misc", "Pinned Contacts", new Plugin.StringList { "bob" });
            // Headless wins over self, request and the account id: hal, hex and hub all sort as
            // headless after Away and before the plain request rex.
            Assert.Equal(new[] { "ava", "hal", "hex", "hub", "rex" },
                Sorted(C("rex", request: true), C("hal", self: true, headless: true), C("ava", Away),
                    C("hex", request: true, headless: true), C("hub", headless: true, id: "U-Resonite")));

            foreach (var key in new[] { "PINNED_PRIORITY", "RESONITE_PRIORITY", "SELF_PRIORITY", "CONTACT_REQUEST_ORDER" })
                Set("Orders", key, -1);
            Assert.Equal(new[] { "me", "rex", "Resonite", "bob" },
                Sorted(C("bob", Away), C("Resonite", Busy, id: "U-Resonite"), C("me", Sociable, self: true), C("rex", request: true)));
        }

        [Fact]
        public void JoinableGroupingPlacesJoinableContacts()
        {
            // The builder makes new contacts for each Sorted call; own hosts the local session and
            // old has another version, and neither sorts as joinable.
            var contacts = new Func<ContactData[]>(() => new[] { C("zed", host: "S-zed"), C("own", host: "S-local"), C("abe"), C("old", host: "S-old", version: "other") });
            Set("Toggles", "Joinable Grouping", Plugin.JoinableGrouping.Off);
            Assert.Equal(new[] { "abe", "old", "own", "zed" }, Sorted(contacts()));
            Set("Toggles", "Joinable Grouping", Plugin.JoinableGrouping.WithinStatus);
            // WithinStatus lifts zed only within the Online contacts; the rest keep name order.
            Assert.Equal(new[] { "zed", "abe", "old", "own" }, Sorted(contacts()));

            Set("Toggles", "Joinable Grouping", Plugin.JoinableGrouping.SeparateGroup);
            // SeparateGroup puts joinable ann and yan above Sociable sam, by name within the
            // group.
            Assert.Equal(new[] { "ann", "yan", "sam", "abe" },
                Sorted(C("sam", Sociable), C("yan", Sociable, host: "S-yan"), C("abe"), C("ann", host: "S-ann")));
            Set("Toggles", "Alphabetical Sort", false);
            // With alphabetical sort off, the group follows status instead, so Sociable yan comes
            // before Online ann.
            Assert.Equal(new[] { "yan", "ann", "sam" },
                Sorted(C("sam", Sociable), C("ann", host: "S-ann"), C("yan", Sociable, host: "S-yan")));
        }

        [Fact]
        public void HidingOfflineHidesOfflineInvisibleAndStatuslessContacts()
        {
            Set("Toggles", "Show offline users", false);
            var dialog = Open(true, C("ann"), C("ivy", Invisible), C("ned", Offline), C("nos", null), C("ava", Away));
            Update(10);
            // Shown keeps item creation order, not sort order, so only membership is checked here.
            Assert.Equal(new[] { "ann", "ava" }, Shown(dialog));

            Set("Toggles", "Show offline users", true);
            dialog = Open(true, C("ann"), C("ned", Offline));
            Update(10);
            Assert.Equal(new[] { "ann", "ned" }, Shown(dialog));
        }

        [Fact]
        public void DisabledOrOutsideUserspaceTheDialogsOwnSortStands()
        {
            foreach (var userspace in new[] { true, false })
            {
                // Both passes need the dialog's own result: disabled in userspace, enabled outside
                // it.
                Set("Toggles", "Enabled", !userspace);
                var dialog = Open(userspace, C("bea", Sociable), C("amy", Offline));
                Update(10);
                Assert.Equal(new[] { "amy", "bea" }, Order(dialog));
                Assert.Equal(new[] { 0, 1 }, Items(dialog).Select(i => i.Slot.OrderOffset).OrderBy(o => o));
            }
        }

        [Fact]
        public void ContactItemsAreCreatedInBatches()
        {
            var contacts = Enumerable.Range(0, 12).Select(i => C("u" + i)).ToArray();
            var dialog = Open(true, contacts);
            var counts = new List<int> { Items(dialog).Count };
            Update(1);
            counts.Add(Items(dialog).Count);
            dialog.Slot.ActiveSelf = false;
            Update(3);
            counts.Add(Items(dialog).Count);
            dialog.Slot.ActiveSelf = true;
            Update(1);
            counts.Add(Items(dialog).Count);
            // Five items at attach and five more per update; with the dialog inactive no items are
            // made, and the last two come once it is active again.
            Assert.Equal(new[] { 5, 10, 10, 12 }, counts);

            Set("Misc", "Creation Update Delay", 2);
            dialog = Open(true, contacts);
            Update(1);
            // A delay of 2 makes the first update add nothing.
            Assert.Equal(5, Items(dialog).Count);
            Update(1);
            Assert.Equal(10, Items(dialog).Count);

            Set("Misc", "Creation Batch Count", 0);
            Set("Misc", "Creation Update Delay", 0);
            dialog = Open(true, contacts);
            Update(2);
            // A batch count and delay of 0 still make progress: three items after two updates,
            // which fits one at attach and one per update.
            Assert.Equal(3, Items(dialog).Count);

            Set("Toggles", "Create Contacts in Batches", false);
            // With batches off, all twelve items exist as soon as the dialog is attached.
            Assert.Equal(12, Items(Open(true, contacts)).Count);
        }

        [Fact]
        public void SearchFiltersByPrefixInBatchesAndANewerSearchStopsAnOlderOne()
        {
            Set("Misc", "Creation Batch Count", 1);
            var dialog = Open(true, C("alice"), C("bob", alt: "Alfie"), C("carl"));
            Update(10);
            var editor = dialog.Slot.GetComponentsInChildren<TextField>().Single().Editor;

            editor.Type("zz");
            // With batches of one, typing applies the search to the first item at once, so only
            // alice is hidden yet.
            Assert.Equal(new[] { "bob", "carl" }, Shown(dialog));
            Update(1);
            editor.Type("");
            Update(1);
            // The empty search replaces the unfinished zz search, and after one update all three
            // are shown, carl never having been hidden.
            Assert.Equal(new[] { "alice", "bob", "carl" }, Shown(dialog));

            editor.Type(" AL ");
            Update(2);
            // The text is trimmed and matched without case against the start of the username or an
            // alternate name, so bob shows through Alfie and carl is hidden after two updates.
            Assert.Equal(new[] { "alice", "bob" }, Shown(dialog));
        }

        [Fact]
        public void SettingsAreReadFromTheFileAndPinningWritesItBack()
        {
            var dialog = Open(true, C("ann"), C("bob", Away), C("ned", Offline), C("zed", host: "S-zed"), C("sue", Sociable), C("x", Busy, id: "U-x"));
            Update(10);
            // Both pinned contacts come first, x matched by id and bob by name, then joinable zed,
            // then Sociable, Online and Offline.
            Assert.Equal(new[] { "bob", "x", "zed", "sue", "ann", "ned" }, Order(dialog));
            Assert.DoesNotContain("ned", Shown(dialog));
            Assert.Equal(45, Plugin.Config.Bind("Orders", "BUSY_PRIORITY", 0, null).Value);

            dialog.SelectContact("U-ann");
            // Pressing Pin writes the file with ann's user id appended; the second press unpins so
            // the shared setting is left as before.
            dialog.Slot.GetComponentsInChildren<Button>().Single().Press();
            var file = File.ReadAllLines(Plugin.Config.ConfigFilePath);
            dialog.Slot.GetComponentsInChildren<Button>().Single().Press();
            // The description comment and the values read from the file must survive the rewrite.
            foreach (var line in new[] { "[Toggles]", "## Show offline contacts in list.", "Show offline users = false", "Joinable Grouping = SeparateGroup", "BUSY_PRIORITY = 45", "Pinned Contacts = U-x, bob, U-ann" })
                Assert.Contains(line, file);
        }

        [Fact]
        public void PinButtonTogglesThePinnedUserId()
        {
            // Already bound by the plugin, so this is the plugin's own entry and its Value follows
            // the button presses.
            var pinned = Plugin.Config.Bind("Misc", "Pinned Contacts", new Plugin.StringList(), null);
            var dialog = Open(true, C("dan"), C("me", self: true), C("Resonite", id: "U-Resonite"));
            dialog.SelectContact("U-me");
            // Neither the self contact nor the Resonite account gets a pin button.
            Assert.Empty(Labels(dialog));
            dialog.SelectContact("U-Resonite");
            Assert.Empty(Labels(dialog));

            dialog.SelectContact("U-dan");
            var button = dialog.Slot.GetComponentsInChildren<Button>().Single();
            Assert.Equal("Pin", button.LabelTextField.Value);
            button.Press();
            Assert.Contains("U-dan", pinned.Value);
            // Each press toggles the id in the setting and relabels the same button.
            Assert.Equal("Unpin", button.LabelTextField.Value);
            button.Press();
            Assert.DoesNotContain("U-dan", pinned.Value);
            Assert.Equal("Pin", button.LabelTextField.Value);

            Set("Toggles", "Add Pin Button", false);
            // Selecting again rebuilds the actions, and with the setting off no button is added.
            dialog.SelectContact("U-dan");
            Assert.Empty(Labels(dialog));
        }
    }
}
