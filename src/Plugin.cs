/*
 * Reorders and filters the contact dialog's list by adding Harmony patches to ContactsDialog, all
 * driven by settings bound in Load. The dialog's own per-update sort is suppressed while the
 * search bar is empty. SortContacts then ranks each item by the score from GetPriority and writes
 * the result into slot order offsets. A transpiler sends the dialog's initial contact enumeration
 * through Start, which creates items a few per update. The search patches take over filtering the
 * same way, using a per-dialog pass counter so that a newer search cancels an older pending one.
 * The pin button edits a copy of the PINNED_CONTACTS list that IsPinned and GetPriority read, and
 * writes it back.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInExResoniteShim;
using BepisLocaleLoader;
using Elements.Core;
using FrooxEngine.UIX;
using HarmonyLib;
using SkyFrost.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.NET.Common;
using FrooxEngine;

namespace ContactSorter
{
    [ResonitePlugin(
    "dev.galdatix.contactsorter",
    "ContactSorter",
    "1.4.0",
    "GaldaTix",
    "https://contactsorter.example")]
    [BepInDependency("ResoniteModding.BepInExResoniteShim")]
    public partial class Plugin : BasePlugin
    {
        /// <summary>
        /// Chooses how contacts with a joinable session are placed by SortContacts.
        /// </summary>
        public enum JoinableGrouping
        {
            /// <summary>
            /// Joinable contacts are ranked only by their normal priority.
            /// </summary>
            Off,
            /// <summary>
            /// Among contacts with equal priority, joinable ones come first.
            /// </summary>
            WithinStatus,
            /// <summary>
            /// Joinable contacts take JOINABLE_PRIORITY as their score, forming a block of their
            /// own.
            /// </summary>
            SeparateGroup
        }

        /// <summary>
        /// Join state reported by GetPriority; SortContacts treats only Join as joinable, so
        /// AskToJoin ranks the same as None.
        /// </summary>
        private enum JoinState
        {
            None,
            AskToJoin,
            Join
        }

        /// <summary>
        /// Binds every setting and then applies the patches; the static ConfigEntry fields stay
        /// null until this runs, so every patch depends on it.
        /// </summary>
        public override void Load()
        {
            Log = base.Log;
            // The converter has to be registered before PINNED_CONTACTS is bound, because BepInEx
            // cannot bind a setting whose type has no TOML converter; it stores the list as
            // comma-separated text.
            TomlTypeConverter.AddConverter(
                typeof(StringList),
                new TypeConverter
                {
                    ConvertToObject = (str, _) => StringList.Parse(str),
                    ConvertToString = (obj, _) => obj.ToString()
                }
            );

            // Gates only the sort patches on OnCommonUpdate; the pin button and search patches do
            // not check it.
            ENABLED = Config.Bind(
                "Toggles", "Enabled", true,
                new ConfigDescription(
                    "Enable the mod.",
                    null,
                    new ConfigLocale(
                        "Settings.dev.galdatix.contactsorter.Toggles.Enabled",
                        "Settings.dev.galdatix.contactsorter.Toggles.Enabled.Description"
                    )
                )
            );

            ALPHABETICAL_SORT = Config.Bind(
                "Toggles", "Alphabetical Sort", true,
                 new ConfigDescription(
                    "Alphabetically sort users between groupings.",
                    null,
                    new ConfigLocale(
                        "Settings.dev.galdatix.contactsorter.Toggles.AlphabeticalSort",
                        "Settings.dev.galdatix.contactsorter.Toggles.AlphabeticalSort.Description"
                    )
                )
            );

            SHOW_OFFLINE_CONTACTS = Config.Bind(
                "Toggles", "Show offline users", true,
                 new ConfigDescription(
                    "Show offline contacts in list.",
                    null,
                    new ConfigLocale(
                        "Settings.dev.galdatix.contactsorter.Toggles.ShowOfflineContacts",
                        "Settings.dev.galdatix.contactsorter.Toggles.ShowOfflineContacts.Description"
                    )
                )
            );

            ADD_PIN_BUTTON = Config.Bind(
                "Toggles", "Add Pin Button", true,
                 new ConfigDescription(
                    "Adds a pin button to the contact.",
                    null,
                    new ConfigLocale(
                        "Settings.dev.galdatix.contactsorter.Toggles.AddPinButton",
                        "Settings.dev.galdatix.contactsorter.Toggles.AddPinButton.Description"
                    )
                )
            );

            JOINABLE_GROUPING = Config.Bind(
                "Toggles", "Joinable Grouping", JoinableGrouping.Off,
                new ConfigDescription(
                    "How Joinable contacts are grouped.\n" +
                    "Off: no special handling.\n" +
                    "WithinStatus: Joinable contacts are listed first inside their own status group.\n" +
                    "SeparateGroup: Joinable contacts are pulled into their own group (see JOINABLE_PRIORITY), " +
                    "sorted alphabetically if Alphabetical Sort is on, otherwise by online status.",
                    null,
                    new ConfigLocale(
                        "Settings.dev.galdatix.contactsorter.Toggles.JoinableGrouping",
                        "Settings.dev.galdatix.contactsorter.Toggles.JoinableGrouping.Description"
                    )
                )
            );

            CREATE_CONTACT_ITEMS_IN_BATCHES = Config.Bind(
                "Toggles", "Create Contacts in Batches", true,
                 new ConfigDescription(
                    "Batch out the creation of Contact items into groups with adjustable update delay between batches.",
                    null,
                    new ConfigLocale(
                        "Settings.dev.galdatix.contactsorter.Toggles.CreateContactsInBatches.Enabled",
                        "Settings.dev.galdatix.contactsorter.Toggles.CreateContactsInBatches.Description"
                    )
                )
            );

            // Higher values sort earlier; with the defaults the order is messages 1337, pinned
            // 720, official account 420, self 69, joinable 65, sociable 60, online 50, busy 40,
            // away 30, headless 20, requests 10 and offline 0.
            MESSAGED_PRIORITY = Config.Bind(
                "Orders", "MESSAGED_PRIORITY", 1337,
                 new ConfigDescription(
                    "Contact with a message priority (Default is 1337).",
                    null,
                    new ConfigLocale(
                        "Settings.dev.galdatix.contactsorter.Orders.MessagedPriority",
                        "Settings.dev.galdatix.contactsorter.Orders.MessagedPriority.Description"
                    )
                )
            );

            // GetPriority skips the pinned check entirely when this is -1; the same -1 rule holds
            // for the official account, self and request settings, but not for the others.
            PINNED_PRIORITY = Config.Bind(
                "Orders", "PINNED_PRIORITY", 720,
                 new ConfigDescription(
                    "Pinned contact priority (Default is 720)\nDisabled at -1.",
                    null,
                    new ConfigLocale(
                        "Settings.dev.galdatix.contactsorter.Orders.PinnedPriority",
                        "Settings.dev.galdatix.contactsorter.Orders.PinnedPriority.Description"
                    )
                )
            );

            RESONITE_PRIORITY = Config.Bind(
                "Orders", "RESONITE_PRIORITY", 420,
                 new ConfigDescription(
                    "Resonite Account priority (Default is 420)\nDisabled at -1.",
                    null,
                    new ConfigLocale(
                        "Settings.dev.galdatix.contactsorter.Orders.ResonitePriority",
                        "Settings.dev.galdatix.contactsorter.Orders.ResonitePriority.Description"
                    )
                )
            );

            SELF_PRIORITY = Config.Bind(
                "Orders", "SELF_PRIORITY", 69,
                 new ConfigDescription(
                    "Self priority (Default is 69)\nDisabled at -1.",
                    null,
                    new ConfigLocale(
                        "Settings.dev.galdatix.contactsorter.Orders.SelfPriority",
                        "Settings.dev.galdatix.contactsorter.Orders.SelfPriority.Description"
                    )
                )
            );

            JOINABLE_PRIORITY = Config.Bind(
                "Orders", "JOINABLE_PRIORITY", 65,
                 new ConfigDescription(
                    "Joinable priority (Default is 65).",
                    null,
                    new ConfigLocale(
                        "Settings.dev.galdatix.contactsorter.Orders.JoinablePriority",
                        "Settings.dev.galdatix.contactsorter.Orders.JoinablePriority.Description"
                    )
                )
            );

            SOCIABLE_PRIORITY = Config.Bind(
                "Orders", "SOCIABLE_PRIORITY", 60,
                 new ConfigDescription(
                    "Sociable priority (Default is 60).",
                    null,
                    new ConfigLocale(
                        "Settings.dev.galdatix.contactsorter.Orders.SociablePriority",
                        "Settings.dev.galdatix.contactsorter.Orders.SociablePriority.Description"
                    )
                )
            );

            ONLINE_PRIORITY = Config.Bind(
                "Orders", "ONLINE_PRIORITY", 50,
                 new ConfigDescription(
                    "Online priority (Default is 50).",
                    null,
                    new ConfigLocale(
                        "Settings.dev.galdatix.contactsorter.Orders.OnlinePriority",
                        "Settings.dev.galdatix.contactsorter.Orders.OnlinePriority.Description"
                    )
                )
            );

            BUSY_PRIORITY = Config.Bind(
                "Orders", "BUSY_PRIORITY", 40,
                 new ConfigDescription(
                    "Busy priority (Default is 40).",
                    null,
                    new ConfigLocale(
                        "Settings.dev.galdatix.contactsorter.Orders.BusyPriority",
                        "Settings.dev.galdatix.contactsorter.Orders.BusyPriority.Description"
                    )
                )
            );

            AWAY_PRIORITY = Config.Bind(
                "Orders", "AWAY_PRIORITY", 30,
                 new ConfigDescription(
                    "Away priority (Default is 30).",
                    null,
                    new ConfigLocale(
                        "Settings.dev.galdatix.contactsorter.Orders.AwayPriority",
                        "Settings.dev.galdatix.contactsorter.Orders.AwayPriority.Description"
                    )
                )
            );

            HEADLESS_PRIORITY = Config.Bind(
                "Orders", "HEADLESS_PRIORITY", 20,
                 new ConfigDescription(
                    "Headless priority (Default is 20).",
                    null,
                    new ConfigLocale(
                        "Settings.dev.galdatix.contactsorter.Orders.HeadlessPriority",
                        "Settings.dev.galdatix.contactsorter.Orders.HeadlessPriority.Description"
                    )
                )
            );

            CONTACT_REQUEST_ORDER = Config.Bind(
                "Orders", "CONTACT_REQUEST_ORDER", 10,
                 new ConfigDescription(
                    "Contact request priority (Default is 10)\nDisabled at -1.",
                    null,
                    new ConfigLocale(
                        "Settings.dev.galdatix.contactsorter.Orders.ContactRequestPriority",
                        "Settings.dev.galdatix.contactsorter.Orders.ContactRequestPriority.Description"
                    )
                )
            );

            OFFLINE_PRIORITY = Config.Bind(
                "Orders", "OFFLINE_PRIORITY", 0,
                 new ConfigDescription(
                    "Offline priority (Default is 0).",
                    null,
                    new ConfigLocale(
                        "Settings.dev.galdatix.contactsorter.Orders.OfflinePriority",
                        "Settings.dev.galdatix.contactsorter.Orders.OfflinePriority.Description"
                    )
                )
            );

            // Entries match either a user id or a username, by exact, case-sensitive string
            // equality.
            PINNED_CONTACTS = Config.Bind(
                "Misc", "Pinned Contacts", new StringList(),
                 new ConfigDescription(
                    "',' separated list of U-UserIds or Usernames that you want pinned based on PINNED_PRIORITY.",
                    null,
                    new ConfigLocale(
                        "Settings.dev.galdatix.contactsorter.Misc.PinnedContacts",
                        "Settings.dev.galdatix.contactsorter.Misc.PinnedContacts.Description"
                    )
                )
            );

            // Both batch loops run at least one item per pass, even when this is zero or negative.
            BATCH_COUNT = Config.Bind(
                "Misc", "Creation Batch Count", 5,
                new ConfigDescription(
                    "",
                    null,
                    new ConfigLocale(
                        "Settings.dev.galdatix.contactsorter.Misc.BatchCount",
                        "Settings.dev.galdatix.contactsorter.Misc.BatchCount.Description"
                    )
                )
            );

            // The batch loops clamp this to a minimum of 1 update between passes.
            UPDATE_DELAY = Config.Bind(
                "Misc", "Creation Update Delay", 1,
                new ConfigDescription(
                    "How many Updates till the next batch is processed (Default/Min is 1).",
                    null,
                    new ConfigLocale(
                        "Settings.dev.galdatix.contactsorter.Misc.UpdateDelay",
                        "Settings.dev.galdatix.contactsorter.Misc.UpdateDelay.Description"
                    )
                )
            );

            // Runs last, so no patch can fire before the config entries exist.
            base.HarmonyInstance.PatchAll();
        }

        /// <summary>
        /// Set from the plugin's own logger in Load.
        /// </summary>
        internal static ManualLogSource Log;
        static ConfigEntry<bool> ENABLED;
        static ConfigEntry<bool> ALPHABETICAL_SORT;
        static ConfigEntry<bool> SHOW_OFFLINE_CONTACTS;
        static ConfigEntry<bool> ADD_PIN_BUTTON;
        static ConfigEntry<JoinableGrouping> JOINABLE_GROUPING;
        static ConfigEntry<bool> CREATE_CONTACT_ITEMS_IN_BATCHES;

        #region orders
        static ConfigEntry<int> MESSAGED_PRIORITY;
        static ConfigEntry<int> PINNED_PRIORITY;
        static ConfigEntry<int> RESONITE_PRIORITY;
        static ConfigEntry<int> SELF_PRIORITY;
        static ConfigEntry<int> JOINABLE_PRIORITY;
        static ConfigEntry<int> SOCIABLE_PRIORITY;
        static ConfigEntry<int> ONLINE_PRIORITY;
        static ConfigEntry<int> BUSY_PRIORITY;
        static ConfigEntry<int> AWAY_PRIORITY;
        static ConfigEntry<int> OFFLINE_PRIORITY;
        static ConfigEntry<int> HEADLESS_PRIORITY;
        static ConfigEntry<int> CONTACT_REQUEST_ORDER;
        #endregion

        static ConfigEntry< StringList> PINNED_CONTACTS;
        static ConfigEntry<int> BATCH_COUNT;
        static ConfigEntry<int> UPDATE_DELAY;

        /// <summary>
        /// All patches here target ContactsDialog, and PatchAll in Load discovers them through the
        /// attribute.
        /// </summary>
        [HarmonyPatch(typeof(ContactsDialog))]
        private static class ContactsDialogPatches
        {
            /// <summary>
            /// Runs before OnCommonUpdate, so the dialog sees the cleared flag and skips its own
            /// sort for this update.
            /// </summary>
            [HarmonyPatch("OnCommonUpdate")]
            [HarmonyPrefix]
            private static void Prefix(
                ContactsDialog __instance,
                SyncRef<TextField> ____searchBar,
                ref bool ___sortList, out bool __state
            )
            {
                // Keeps the original request so the postfix still knows a sort was wanted after
                // the flag is cleared.
                __state = ___sortList;
                // A non-empty search, or a world other than userspace, leaves the flag alone, so
                // the dialog's own handling runs unchanged there.
                if (ENABLED.Value && __instance.World.IsUserspace() && ____searchBar.Target.TargetString.IsNullOrWhiteSpace())
                {
                    ___sortList = false;
                }
            }

            [HarmonyPatch("OnCommonUpdate")]
            [HarmonyPostfix]
            private static void Postfix(
                ContactsDialog __instance,
                SyncRef<Slot> ____listRoot,
                SyncRef<TextField> ____searchBar,
                ref bool ___sortList,
                bool __state
            )
            {
                // The checks mirror the prefix's conditions, so a custom sort is scheduled only in
                // an update where the dialog's own sort was suppressed.
                if (!ENABLED.Value) return;
                if (!__state) return;
                if (!__instance.World.IsUserspace()) return;
                if (!____searchBar.Target.TargetString.IsNullOrWhiteSpace()) return;

                try
                {
                    // Delayed three updates rather than run at once, so the list is reordered
                    // after the current update has finished.
                    __instance.Slot.RunInUpdates(
                        3,
                        () => TriggerSort(__instance, ____listRoot.Slot)
                    );
                }
                catch
                {
                    // If scheduling throws, the flag is restored so the dialog performs its own
                    // sort on a later update instead of the request being lost.
                    ___sortList = true;
                    return;
                }
            }

            /// <summary>
            /// Reorders the existing item slots in place: no items are created or removed, only
            /// their order offsets and visibility change.
            /// </summary>
            private static void TriggerSort(ContactsDialog instance, Slot listRoot)
            {
                var ordered = SortContacts(listRoot.GetComponentsInChildren<ContactItem>());

                for (int i = 0; i < ordered.Count; i++)
                {
                    var c = ordered[i];
                    // Offsets grow in steps of 100 from 0, so the third contact gets 200 and
                    // sibling order follows the sorted list.
                    c.Slot.OrderOffset = i * 100;
                    // A slot stays active when offline contacts are shown; otherwise it is active
                    // only when IsHiddenOffline returns false for it.
                    c.Slot.ActiveSelf = SHOW_OFFLINE_CONTACTS.Value || !IsHiddenOffline(c);
                }
            }

            /// <summary>
            /// Runs after the dialog rebuilds its action buttons for the selected contact,
            /// appending one pin or unpin button to that builder.
            /// </summary>
            [HarmonyPatch("UpdateSelectedContactUI")]
            [HarmonyPostfix]
            private static void PinUserAdder(ContactsDialog __instance, UIBuilder ___actionsUi)
            {
                if (!ADD_PIN_BUTTON.Value) return;
                if (!__instance.World.IsUserspace()) return;

                // No button for an empty selection, the platform's app user id, the user's own
                // contact, or an invalid contact.
                if (__instance.SelectedContact == null || __instance.SelectedContactId == __instance.Cloud.Platform.AppUserId || __instance.SelectedContact.IsSelfContact || !__instance.SelectedContact.IsValid)
                {
                    return;
                }

                // The label reflects the pin state at build time, matched by user id or username.
                var b = ___actionsUi.Button(
                    IsPinned(__instance.SelectedContact)
                    ? "Settings.dev.valvitix.contactsorter.Unpin".T()
                    : "Settings.dev.valvitix.contactsorter.Pin".T()
                );

                // The state is read again on press, since the pinned list may have changed after
                // the button was built.
                b.LocalPressed += (btn, c) =>
                {
                    var p = new StringList(PINNED_CONTACTS.Value);
                    var pinned = IsPinned(__instance.SelectedContact);

                    if (!pinned)
                    {
                        // Pinning always stores the user id, even when the contact was matched by
                        // username.
                        p.Add(__instance.SelectedContactId);
                    }
                    else
                    {
                        // Only an entry equal to the user id is removed, so a contact pinned by
                        // username stays pinned after pressing Unpin.
                        p.Remove(__instance.SelectedContactId);
                    }

                    // The label flips to the opposite action: a contact that was just pinned now
                    // offers Unpin.
                    LocaleHelper.SetLocalized(
                        btn.LabelTextField,
                        !pinned
                        ? "Settings.dev.valvitix.contactsorter.Unpin"
                        : "Settings.dev.valvitix.contactsorter.Pin"
                    );

                    // Writes the edited copy back to the entry, so the setting sees a changed value,
                    // holds the new pin set and saves it.
                    PINNED_CONTACTS.Value = p;
                };
            }

            /// <summary>
            /// Rewrites OnAttach so the dialog's initial contact enumeration goes through Start
            /// instead of filling the list in one update.
            /// </summary>
            [HarmonyPatch("OnAttach")]
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(
              IEnumerable<CodeInstruction> instructions
            )
            {
                var enumerate = AccessTools.Method(typeof(ContactManager), "ForeachContactData");

                var ins = instructions.ToList();
                // Single throws when there are zero or several matching calls, which makes the
                // patch fail instead of editing the wrong call.
                var call = ins.Single(op => op.Calls(enumerate));
                // The instance call already leaves the manager and the callback on the stack, and
                // Start takes exactly those two as static parameters, so only the opcode and
                // target need to change.
                call.opcode = System.Reflection.Emit.OpCodes.Call;
                call.operand = new Action<ContactManager, Action<ContactData>>(Start).Method;
                return ins;
            }

            /// <summary>
            /// Replaces ForeachContactData for the dialog: it snapshots all contact data at once
            /// and then feeds it to the dialog's callback a few contacts per update.
            /// </summary>
            private static void Start(ContactManager manager, Action<ContactData> update)
            {
                // With batching turned off, or for a callback not bound to a ContactsDialog (the
                // batching needs the dialog to schedule updates), this falls back to the original
                // one-shot enumeration.
                if (!CREATE_CONTACT_ITEMS_IN_BATCHES.Value || !(update.Target is ContactsDialog dialog))
                {
                    manager.ForeachContactData(update);
                    return;
                }

                var contacts = new List<ContactData>();
                // The snapshot is taken up front, so contacts added afterwards are not part of
                // this pass.
                manager.ForeachContactData(contacts.Add);

                // Shared by every scheduled call of ProcessBatch; it is the index of the next
                // snapshot entry to handle.
                var next = 0;
                void ProcessBatch()
                {
                    // A removed dialog ends the chain, and no further batches are scheduled.
                    if (dialog.IsRemoved) return;
                    // An inactive dialog processes nothing and polls again one update later,
                    // keeping its place in the snapshot.
                    if (!dialog.Slot.IsActive)
                    {
                        dialog.RunInUpdates(1, ProcessBatch);
                        return;
                    }

                    // With a batch count of 5 and 12 contacts, the passes handle 5, 5 and then 2
                    // entries.
                    for (var i = 0;
                        i < Math.Max(1, BATCH_COUNT.Value) && next < contacts.Count;
                        i++)
                    {
                        var data = contacts[next];
                        // Skips entries whose contact changed or disappeared from the manager
                        // after the snapshot, but still advances past them.
                        if (manager.GetContact(data.UserId) == data.Contact)
                        {
                            for (var j = 0; j < 5; j++)
                            {
                                update(data);
                            }
                        }

                        next++;
                    }

                    // Rescheduling stops once the snapshot is used up, which ends the chain.
                    if (next < contacts.Count)
                    {
                        dialog.RunInUpdates(
                            Math.Max(1, UPDATE_DELAY.Value),
                            ProcessBatch
                        );
                    }
                }
                ProcessBatch();
            }

            /// <summary>
            /// One pass counter per dialog, keyed weakly so it is dropped together with the dialog;
            /// StrongBox lets every ApplySearch closure share and compare the same counter.
            /// </summary>
            private static readonly ConditionalWeakTable<ContactsDialog, StrongBox<int>>
                SearchPasses = new ConditionalWeakTable<ContactsDialog, StrongBox<int>>();

            /// <summary>
            /// Hands the original SearchTextChanged an empty item map, so its own filtering loop
            /// does nothing and the finalizer does the batched filtering instead.
            /// </summary>
            [HarmonyPatch("SearchTextChanged", new Type[] { typeof(TextEditor) })]
            [HarmonyPrefix]
            private static void SearchPrefix(
                ref Dictionary<string, ContactItem> ____contactItems,
                out Dictionary<string, ContactItem> __state
            )
            {
                // The real map is carried to the finalizer through __state.
                __state = ____contactItems;
                ____contactItems = new Dictionary<string, ContactItem>();
            }

            /// <summary>
            /// Being a finalizer, this runs even when SearchTextChanged throws, so the real item
            /// map is always restored.
            /// </summary>
            [HarmonyPatch("SearchTextChanged", new Type[] { typeof(TextEditor) })]
            [HarmonyFinalizer]
            private static Exception SearchFinalizer(
                ContactsDialog __instance,
                TextEditor editor,
                ref Dictionary<string, ContactItem> ____contactItems,
                Dictionary<string, ContactItem> __state,
                Exception __exception
            )
            {
                ____contactItems = __state;
                if (__exception != null)
                {
                    // The exception is rethrown unchanged and no batched search is started.
                    return __exception;
                }

                // A null TargetString makes term null, and IsNullOrWhiteSpace then shows every
                // contact.
                var term = editor.TargetString?.Trim().ToLower();
                var pass = SearchPasses.GetValue(__instance, _ => new StrongBox<int>());
                // Every new search raises the counter, so after typing "a" and then "ab", the
                // batches left over from pass 1 stop at their next check.
                pass.Value++;
                var id = pass.Value;
                // Copied up front, so later changes to the map do not affect the loop's indexes.
                var items = new List<ContactItem>(____contactItems.Values);

                var next = 0;
                void ApplySearch()
                {
                    // Stops a chain whose dialog was removed or that a newer search has replaced.
                    if (__instance.IsRemoved || pass.Value != id) return;

                    for (var i = 0;
                        i < Math.Max(1, BATCH_COUNT.Value) && next < items.Count;
                        i++)
                    {
                        var c = items[next];
                        if (!c.IsRemoved)
                        {
                            // Shows a contact when the term is empty or when its username or any
                            // alternate name starts with the term, ignoring case; "al" matches
                            // "Alice" but not "Sal".
                            c.Slot.ActiveSelf = string.IsNullOrWhiteSpace(term)
                            || c.Username.StartsWith(term, StringComparison.InvariantCultureIgnoreCase)
                            || c.AlternateNames.Any(name => name.StartsWith(term, StringComparison.InvariantCultureIgnoreCase));
                        }

                        next++;
                    }

                    // Batch size and delay follow the same clamped settings as Start.
                    if (next < items.Count)
                    {
                        __instance.RunInUpdates(
                            Math.Max(1, UPDATE_DELAY.Value),
                            ApplySearch
                        );
                    }
                }
                // The first batch runs at once, inside the same call.
                ApplySearch();
                return null;
            }
        }

        /// <summary>
        /// Used for the button label; GetPriority repeats this check on the item's data so that it
        /// can apply the -1 rule.
        /// </summary>
        private static bool IsPinned(
            Contact contact
        )
        {
            return PINNED_CONTACTS.Value.Contains(contact.ContactUserId)
                || PINNED_CONTACTS.Value.Contains(contact.ContactUsername);
        }

        /// <summary>
        /// True when GetPriority scores the contact as offline: a missing status counts as Offline,
        /// and Invisible sorts with Offline.
        /// </summary>
        private static bool IsHiddenOffline(ContactItem c)
        {
            var os = c.Data.CurrentStatus?.OnlineStatus ?? OnlineStatus.Offline;
            return os == OnlineStatus.Offline || os == OnlineStatus.Invisible;
        }

        /// <summary>
        /// Scores each item once and sorts with stable LINQ ordering: priority descending, then the
        /// configured tie-breakers; ties that remain keep the input order.
        /// </summary>
        public static List<ContactItem> SortContacts(List<ContactItem> contacts)
        {
            var mode = JOINABLE_GROUPING.Value;

            // Sort by contact group
            var sorted = contacts.Select(c =>
            {
                // basePriority is kept apart from the final score so the separate-group mode can
                // still order by status inside the joinable block.
                var basePriority = GetPriority(c, out var join);
                var isJoin = join == JoinState.Join;
                var grouped = mode == JoinableGrouping.SeparateGroup && isJoin;

                // With the defaults, a sociable joinable contact (base 60) moves up to 65 in
                // SeparateGroup mode, while a messaged one never becomes joinable because
                // GetPriority returns before computing join state.
                var priority = grouped ? JOINABLE_PRIORITY.Value : basePriority;
                return (c, basePriority, priority, isJoin, grouped);
            }).OrderByDescending(x => x.priority)
            .ThenByDescending(x => x.grouped);

            // This case never marks anything as grouped, so the second key only matters in
            // SeparateGroup mode, where it puts the joinable block ahead of ordinary contacts that
            // share its score.
            switch (mode)
            {
                case JoinableGrouping.WithinStatus:
                    // Joinable contacts lead within each equal-priority run.
                    sorted = sorted.ThenByDescending(x => x.isJoin);
                    break;
                case JoinableGrouping.SeparateGroup when !ALPHABETICAL_SORT.Value:
                    // When alphabetical-sorted the name is the tie-breaker below, so just sort by online status.
                    sorted = sorted.ThenByDescending(x => x.grouped ? x.basePriority : 0);
                    break;
            }

            // Alphabetical sort
            if (ALPHABETICAL_SORT.Value)
            {
                // The last tie-breaker, using the default string comparer on usernames.
                sorted = sorted.ThenBy(x => x.c.Username);
            }

            // Returns a new list; the caller's list is left unchanged.
            return sorted.Select(x => x.c).ToList();
        }

        /// <summary>
        /// Checks in a fixed order and returns the first match: messages, pin, headless session,
        /// official account, self, request, then online status. Join state is only computed when
        /// the check falls through to online status.
        /// </summary>
        private static int GetPriority(ContactItem c, out JoinState join)
        {
            join = JoinState.None;
            try
            {
                // A missing status counts as offline with an unknown session type.
                var os = c.Data.CurrentStatus?.OnlineStatus ?? OnlineStatus.Offline;
                var t = c.Data.CurrentStatus?.SessionType ?? UserSessionType.Unknown;

                // Messages have no -1 switch and outrank everything else, including a pin.
                if (c.HasMessages) return MESSAGED_PRIORITY.Value;

                if (PINNED_PRIORITY.Value != -1)
                {
                    if (PINNED_CONTACTS.Value.Contains(c.Data.UserId) || PINNED_CONTACTS.Value.Contains(c.Username))
                    {
                        return PINNED_PRIORITY.Value;
                    }
                }

                // Headless sessions have no -1 switch and are checked before the official account,
                // self and requests.
                if (t == UserSessionType.Headless) return HEADLESS_PRIORITY.Value;
                if (RESONITE_PRIORITY.Value != -1 && c.Data.Contact.ContactUserId == "U-Resonite") return RESONITE_PRIORITY.Value;
                if (SELF_PRIORITY.Value != -1 && c.Data.Contact.IsSelfContact) return SELF_PRIORITY.Value;
                // A busy contact that matches none of these checks gets 40 with the defaults.
                if (CONTACT_REQUEST_ORDER.Value != -1 && c.Data.Contact.IsContactRequest) return CONTACT_REQUEST_ORDER.Value;

                // Try to join if available on same platform
                var sessionInfo = c.Data.CurrentSessionInfo;
                if (sessionInfo != null)
                {
                    // Counts as joinable only when the session is compatible and is not hosted
                    // from the local user's own session.
                    if (sessionInfo.IsCompatible() && sessionInfo.HostUserSessionId != c.Cloud.Status.UserSessionId)
                    {
                        join = JoinState.Join;
                    }
                }
                // If is online try to request a join invite
                else if (os != OnlineStatus.Offline)
                {
                    // Online without session info is marked AskToJoin, which SortContacts ranks
                    // the same as no join state.
                    join = JoinState.AskToJoin;
                }

                // Invisible contacts get the offline score, so they sort with offline ones.
                return os switch
                {
                    OnlineStatus.Sociable => SOCIABLE_PRIORITY.Value,
                    OnlineStatus.Online => ONLINE_PRIORITY.Value,
                    OnlineStatus.Busy => BUSY_PRIORITY.Value,
                    OnlineStatus.Away => AWAY_PRIORITY.Value,
                    OnlineStatus.Invisible => OFFLINE_PRIORITY.Value,
                    OnlineStatus.Offline => OFFLINE_PRIORITY.Value,
                    _ => 0
                };
            }
            catch
            {
                // Any exception while reading the data ranks the contact at 0 with no join state.
                join = JoinState.None;
                return 0;
            }
        }

        /// <summary>
        /// String list that round-trips through the config file as comma-separated text.
        /// </summary>
        public class StringList : List<string>
        {
            public StringList()
            {
            }

            public StringList(IEnumerable<string> items)
                : base(items)
            {
            }

            /// <summary>
            /// Trims each entry and joins with ", ", so Parse reads the output back into the same
            /// entries.
            /// </summary>
            public override string ToString()
                => string.Join(", ", this.Select(s => s.Trim()));

            /// <summary>
            /// Splits on commas, drops empty segments and trims each entry: "a, b,,c" yields a, b
            /// and c.
            /// </summary>
            public static StringList Parse(string str)
                => new StringList(str.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()));
        }
    }
}
