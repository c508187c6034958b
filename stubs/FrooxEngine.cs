/*
 * Stand-in for the engine (not rebuilt): a world with an update loop, slots, components, the few UI
 * elements the contacts dialog uses, and a plain ContactsDialog whose members match what the
 * plugin's patches meet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elements.Core;
using FrooxEngine.UIX;
using SkyFrost.Base;

namespace FrooxEngine
{
    public static class Engine
    {
        /// <summary>
        /// A fixed string here, while the engine reports its own build version.
        /// </summary>
        public const string VersionString = "stand-in";
    }

    public class World
    {
        private readonly bool userspace;
        private readonly List<(int Due, Action Action)> scheduled = new List<(int, Action)>();
        private int updates;
        internal readonly List<Component> Components = new List<Component>();

        public SkyFrostInterface Cloud { get; }
        public Slot RootSlot { get; }

        public World(SkyFrostInterface cloud, bool userspace)
        {
            Cloud = cloud;
            this.userspace = userspace;
            RootSlot = new Slot(this, null);
        }

        public bool IsUserspace() => userspace;

        public void RunInUpdates(int updates, Action action) => scheduled.Add((this.updates + updates, action));

        /// <summary>
        /// Runs every component's OnCommonUpdate, then the scheduled actions that are due.
        /// </summary>
        public void Update()
        {
            updates++;
            Components.RemoveAll(c => c.IsRemoved);
            foreach (var component in Components.ToList()) component.OnCommonUpdate();

            var due = scheduled.Where(s => s.Due <= updates).ToList();
            scheduled.RemoveAll(s => s.Due <= updates);
            foreach (var s in due) s.Action();
        }
    }

    public class Slot
    {
        private readonly List<Component> components = new List<Component>();
        private readonly List<Slot> children = new List<Slot>();
        private readonly Slot parent;

        public World World { get; }
        public bool ActiveSelf { get; set; } = true;
        public bool IsActive => ActiveSelf && (parent == null || parent.IsActive);
        public int OrderOffset { get; set; }

        internal Slot(World world, Slot parent)
        {
            World = world;
            this.parent = parent;
        }

        public Slot AddSlot()
        {
            var slot = new Slot(World, this);
            children.Add(slot);
            return slot;
        }

        public T AttachComponent<T>() where T : Component, new()
        {
            var component = new T { Slot = this };
            components.Add(component);
            World.Components.Add(component);
            component.OnAttach();
            return component;
        }

        /// <summary>
        /// Every T at or below this slot, active or not.
        /// </summary>
        public List<T> GetComponentsInChildren<T>()
        {
            var found = components.OfType<T>().ToList();
            foreach (var child in children) found.AddRange(child.GetComponentsInChildren<T>());
            return found;
        }

        public void DestroyChildren()
        {
            foreach (var component in children.SelectMany(c => c.GetComponentsInChildren<Component>()))
                component.IsRemoved = true;
            children.Clear();
        }

        public void RunInUpdates(int updates, Action action) => World.RunInUpdates(updates, action);
    }

    public abstract class Component
    {
        public Slot Slot { get; internal set; }
        public World World => Slot.World;
        public SkyFrostInterface Cloud => World.Cloud;
        public bool IsRemoved { get; internal set; }

        public void RunInUpdates(int updates, Action action) => World.RunInUpdates(updates, action);

        protected internal virtual void OnAttach()
        {
        }

        protected internal virtual void OnCommonUpdate()
        {
        }
    }

    public class Sync<T>
    {
        public T Value { get; set; }
    }

    public class SyncRef<T>
    {
        private readonly Component owner;

        public T Target { get; }

        /// <summary>
        /// The slot of the component that owns this field.
        /// </summary>
        public Slot Slot => owner.Slot;

        public SyncRef(Component owner, T target)
        {
            this.owner = owner;
            Target = target;
        }
    }

    public class ContactItem : Component
    {
        public ContactData Data { get; set; }
        public string Username => Data.Contact.ContactUsername;
        public IEnumerable<string> AlternateNames => Data.Contact.AlternateUsernames;
        public bool HasMessages => Data.HasMessages;
    }

    /// <summary>
    /// Lists the cloud's contacts as items under its list root, sorted by username whenever one is
    /// added or changes, filtered by the search bar, with action buttons for the selected contact.
    /// </summary>
    public class ContactsDialog : Component
    {
        private bool sortList;
        private SyncRef<TextField> _searchBar;
        private SyncRef<Slot> _listRoot;
        private UIBuilder actionsUi;
        private Dictionary<string, ContactItem> _contactItems = new Dictionary<string, ContactItem>();

        public Contact SelectedContact { get; private set; }
        public string SelectedContactId { get; private set; }

        protected internal override void OnAttach()
        {
            _searchBar = new SyncRef<TextField>(this, Slot.AddSlot().AttachComponent<TextField>());
            _searchBar.Target.Editor.TextChanged += SearchTextChanged;
            _listRoot = new SyncRef<Slot>(this, Slot.AddSlot());
            actionsUi = new UIBuilder(Slot.AddSlot());
            Cloud.Contacts.ContactDataUpdated += OnContactUpdated;
            Cloud.Contacts.ForeachContactData(OnContactUpdated);
        }

        private void OnContactUpdated(ContactData data)
        {
            if (!_contactItems.TryGetValue(data.UserId, out var item))
            {
                item = _listRoot.Target.AddSlot().AttachComponent<ContactItem>();
                _contactItems.Add(data.UserId, item);
            }
            item.Data = data;
            sortList = true;
        }

        protected internal override void OnCommonUpdate()
        {
            if (!sortList) return;
            sortList = false;
            var i = 0;
            foreach (var item in _contactItems.Values.OrderBy(c => c.Username)) item.Slot.OrderOffset = i++;
        }

        private void SearchTextChanged(TextEditor editor)
        {
            foreach (var item in _contactItems.Values)
            {
                item.Slot.ActiveSelf = editor.TargetString.IsNullOrWhiteSpace()
                    || item.Username.Contains(editor.TargetString, StringComparison.OrdinalIgnoreCase);
            }
        }

        public void SelectContact(string userId)
        {
            SelectedContactId = userId;
            SelectedContact = Cloud.Contacts.GetContact(userId);
            UpdateSelectedContactUI();
        }

        /// <summary>
        /// Only clears the actions area here and adds no buttons of its own, whereas the engine's
        /// dialog builds the selected contact's actions in it, so in these tests every button comes
        /// from the plugin.
        /// </summary>
        private void UpdateSelectedContactUI()
        {
            actionsUi.Root.DestroyChildren();
        }
    }
}

namespace FrooxEngine.UIX
{
    public class TextEditor
    {
        public string TargetString { get; private set; }

        public event Action<TextEditor> TextChanged;

        public void Type(string text)
        {
            TargetString = text;
            TextChanged?.Invoke(this);
        }
    }

    public class TextField : Component
    {
        public TextEditor Editor { get; } = new TextEditor();
        public string TargetString => Editor.TargetString;
    }

    public class Button : Component
    {
        public Sync<string> LabelTextField { get; } = new Sync<string>();

        public event Action<Button, EventArgs> LocalPressed;

        public void Press() => LocalPressed?.Invoke(this, EventArgs.Empty);
    }

    public class UIBuilder
    {
        public Slot Root { get; }

        public UIBuilder(Slot root)
        {
            Root = root;
        }

        public Button Button(string text)
        {
            var button = Root.AddSlot().AttachComponent<Button>();
            button.LabelTextField.Value = text;
            return button;
        }
    }
}
