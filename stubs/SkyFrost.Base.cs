/*
 * Stand-in for the cloud client: the user's contacts, their statuses and sessions, held in memory.
 * No server is reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FrooxEngine;

namespace SkyFrost.Base
{
    public enum OnlineStatus
    {
        Offline,
        Invisible,
        Away,
        Busy,
        Online,
        Sociable
    }

    public enum UserSessionType
    {
        Unknown,
        GraphicalClient,
        Headless
    }

    public class Contact
    {
        public string ContactUserId { get; set; }
        public string ContactUsername { get; set; }
        public List<string> AlternateUsernames { get; set; } = new List<string>();
        public bool IsSelfContact { get; set; }
        public bool IsContactRequest { get; set; }
        public bool IsValid => ContactUserId?.StartsWith("U-") == true;
    }

    public class UserStatus
    {
        public OnlineStatus OnlineStatus { get; set; }
        public UserSessionType SessionType { get; set; }
        public string UserSessionId { get; set; }
    }

    public class SessionInfo
    {
        public string HostUserSessionId { get; set; }
        public string AppVersion { get; set; }

        public bool IsCompatible() => AppVersion == Engine.VersionString;
    }

    public class ContactData
    {
        public Contact Contact { get; set; }
        public string UserId => Contact.ContactUserId;
        public UserStatus CurrentStatus { get; set; }
        public SessionInfo CurrentSessionInfo { get; set; }
        public bool HasMessages { get; set; }
    }

    public class ContactManager
    {
        private readonly Dictionary<string, ContactData> contacts = new Dictionary<string, ContactData>();

        /// <summary>
        /// Raised when the cloud reports a new or changed contact.
        /// </summary>
        public event Action<ContactData> ContactDataUpdated;

        public void ForeachContactData(Action<ContactData> action)
        {
            foreach (var data in contacts.Values.ToList()) action(data);
        }

        public Contact GetContact(string userId)
            => contacts.TryGetValue(userId, out var data) ? data.Contact : null;

        public void UpdateContact(ContactData data)
        {
            contacts[data.UserId] = data;
            ContactDataUpdated?.Invoke(data);
        }
    }

    public class PlatformProfile
    {
        public string AppUserId { get; set; } = "U-Resonite";
    }

    public class SkyFrostInterface
    {
        public ContactManager Contacts { get; } = new ContactManager();
        public UserStatus Status { get; set; } = new UserStatus();
        public PlatformProfile Platform { get; } = new PlatformProfile();
    }
}
