/*
 * The start: does the host's part on the stand-ins in stubs/. Loads the plugin as the mod loader
 * does, opens the contacts dialog in a userspace world holding the contacts of the file named, and
 * takes typed commands (see README.md).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ContactSorter;
using FrooxEngine;
using FrooxEngine.UIX;
using SkyFrost.Base;

// Load has to run before the dialog is attached below, so that the dialog's attach, update, search
// and selection already go through the plugin's patches.
new Plugin().Load();

// The tests sort a contact whose session is hosted under this same id like one with no session, so
// the joinable flag gives each contact its own S-<userId> host instead.
var cloud = new SkyFrostInterface { Status = new UserStatus { UserSessionId = "S-local" } };
var contacts = new Dictionary<string, ContactData>();
// Each kept line reads as user id, username, status and optional flags, for example "U-amy amy
// Away messages alt=Amelia"; the status is an OnlineStatus name or "-" for none, and a missing
// file argument or a line of fewer than three words throws.
foreach (var line in File.ReadAllLines(args[0]).Select(l => l.Trim()).Where(l => l != "" && !l.StartsWith('#')))
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    var contact = new Contact { ContactUserId = words[0], ContactUsername = words[1] };
    var data = new ContactData { Contact = contact, CurrentStatus = Status(words[2]) };
    // An unknown flag is reported and skipped; headless changes nothing when the status is "-",
    // and joinable gives a session carrying the engine's version string, which IsCompatible
    // accepts.
    foreach (var flag in words.Skip(3))
    {
        if (flag == "messages") data.HasMessages = true;
        else if (flag == "request") contact.IsContactRequest = true;
        else if (flag == "self") contact.IsSelfContact = true;
        else if (flag == "headless") data.CurrentStatus?.SessionType = UserSessionType.Headless;
        else if (flag == "joinable") data.CurrentSessionInfo = new SessionInfo { HostUserSessionId = "S-" + words[0], AppVersion = Engine.VersionString };
        else if (flag.StartsWith("alt=")) contact.AlternateUsernames.Add(flag.Substring(4));
        else Console.WriteLine($"unknown flag {flag} in: {line}");
    }
    // A repeated user id keeps the last line, and this map is what select and status check ids
    // against.
    contacts[data.UserId] = data;
    // The dialog reads these contacts when it is attached, and later UpdateContact calls reach it
    // through ContactDataUpdated.
    cloud.Contacts.UpdateContact(data);
}

var world = new World(cloud, true);
var dialog = world.RootSlot.AddSlot().AttachComponent<ContactsDialog>();

string input;
// Input ends at the end of the stream as well as on quit.
while ((input = Console.ReadLine()?.Trim()) != null && input != "quit")
{
    var words = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // rest is everything after the first word with inner spaces kept, so "search  al b" types "al
    // b".
    var rest = input.Substring(words.FirstOrDefault()?.Length ?? 0).Trim();
    try
    {
        switch (words.FirstOrDefault())
        {
            case null:
                break;
            case "update":
                // Sorting and batched item creation only advance here; "update 4" runs four
                // updates and a bare "update" runs one.
                for (var i = words.Length > 1 ? int.Parse(words[1]) : 1; i > 0; i--) world.Update();
                break;
            case "list":
                // Listed in display order; (hidden) marks items whose slot was switched off by a
                // search or by hiding offline contacts.
                foreach (var item in dialog.Slot.GetComponentsInChildren<ContactItem>().OrderBy(c => c.Slot.OrderOffset))
                    Console.WriteLine($"{item.Username} {item.Data.UserId} {item.Data.CurrentStatus?.OnlineStatus.ToString() ?? "-"}{(item.Slot.ActiveSelf ? "" : " (hidden)")}");
                break;
            case "search":
                // Typing raises TextChanged at once, so filtering starts now and any part left for
                // later updates waits for the update command.
                dialog.Slot.GetComponentsInChildren<TextField>().Single().Editor.Type(rest);
                break;
            // The guarded cases come before the plain select and status cases, which catch ids
            // that aren't in the file.
            case "select" when contacts.ContainsKey(rest):
                dialog.SelectContact(rest);
                PrintActions();
                break;
            case "press":
                var button = Buttons().FirstOrDefault(b => b.LabelTextField.Value == rest);
                if (button == null) Console.WriteLine($"no action button {rest}");
                button?.Press();
                PrintActions();
                break;
            // A status of "-" clears it; the changed data is passed to UpdateContact so the dialog
            // hears of the change and sorts again.
            case "status" when words.Length == 3 && contacts.TryGetValue(words[1], out var data):
                data.CurrentStatus = Status(words[2]);
                cloud.Contacts.UpdateContact(data);
                break;
            case "select":
            case "status":
                Console.WriteLine($"unknown user id: {input}");
                break;
            default:
                Console.WriteLine($"unknown command: {words[0]}");
                break;
        }
    }
    catch (Exception e) when (e is FormatException || e is ArgumentException)
    {
        // int.Parse gives FormatException and Enum.Parse gives ArgumentException for a name that
        // isn't an OnlineStatus.
        Console.WriteLine($"bad value in: {input} ({e.Message})");
    }
}

// Finds every button under the dialog, including those a patch adds for the selected contact.
List<Button> Buttons() => dialog.Slot.GetComponentsInChildren<Button>();

void PrintActions() => Console.WriteLine("actions: " + (Buttons().Count == 0 ? "none" : string.Join(", ", Buttons().Select(b => b.LabelTextField.Value))));

// Enum.Parse here is case-sensitive, so "online" fails while "Online" works.
static UserStatus Status(string status)
    => status == "-" ? null : new UserStatus { OnlineStatus = Enum.Parse<OnlineStatus>(status) };
