// Stand-in for the CAD host's application and command objects, written from the add-in's calls:
// it keeps the command groups, items and tabs that an add-in builds, so the host window can show
// them and call their callbacks.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;

namespace HostStandIn
{
    public sealed class HostApp : ISldWorks
    {
        readonly string _language;

        public HostApp(string language) { _language = language; }

        /// <summary>One command manager for each add-in cookie.</summary>
        public Dictionary<int, CommandManagerStandIn> Managers { get; } = new Dictionary<int, CommandManagerStandIn>();

        public string GetCurrentLanguage() => _language;

        /// <summary>
        /// Returns a fixed string, while SolidWorks returns its own revision number.
        /// </summary>
        public string RevisionNumber() => "0.0.0 (stand-in)";

        public bool SetAddinCallbackInfo2(int instance, object callbacks, int cookie)
        {
            Manager(cookie).Callbacks = callbacks;
            return true;
        }

        public ICommandManager GetCommandManager(int cookie) => Manager(cookie);

        CommandManagerStandIn Manager(int cookie)
        {
            if (!Managers.TryGetValue(cookie, out var m)) Managers[cookie] = m = new CommandManagerStandIn();
            return m;
        }
    }

    public sealed class CommandManagerStandIn : ICommandManager
    {
        /// <summary>Where the host keeps each group's item ids between loads.</summary>
        public const string GroupKey = @"Software\HostStandIn\CommandGroups";

        static int _lastCommandId = 1000;

        public object Callbacks { get; internal set; }
        public Dictionary<int, CommandGroupStandIn> Groups { get; } = new Dictionary<int, CommandGroupStandIn>();
        public List<CommandTabStandIn> Tabs { get; } = new List<CommandTabStandIn>();

        public bool GetGroupDataFromRegistry(int userId, out object ids)
        {
            ids = null;
            using (var key = Registry.CurrentUser.OpenSubKey(GroupKey))
            {
                if (!(key?.GetValue(userId.ToString()) is string stored)) return false;
                ids = stored.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
                return true;
            }
        }

        /// <summary>
        /// Position and ignorePreviousVersion are ignored here and errors is always 0, while
        /// SolidWorks places the group by position and reports failures through errors.
        /// </summary>
        public ICommandGroup CreateCommandGroup2(int userId, string title, string tooltip, string hint,
            int position, bool ignorePreviousVersion, ref int errors)
        {
            errors = 0;
            var group = new CommandGroupStandIn(this, userId, title, tooltip, hint);
            Groups[userId] = group;
            return group;
        }

        /// <summary>Unless runtimeOnly, the group's stored item ids go too.</summary>
        public bool RemoveCommandGroup2(int userId, bool runtimeOnly)
        {
            if (!runtimeOnly)
                using (var key = Registry.CurrentUser.OpenSubKey(GroupKey, true))
                    key?.DeleteValue(userId.ToString(), false);
            return Groups.Remove(userId);
        }

        public ICommandTab GetCommandTab(int docType, string name) =>
            Tabs.FirstOrDefault(t => t.DocType == docType && t.Name == name);

        /// <summary>Null when the document type already has a tab of that name.</summary>
        public ICommandTab AddCommandTab(int docType, string name)
        {
            if (GetCommandTab(docType, name) != null) return null;
            var tab = new CommandTabStandIn(docType, name);
            Tabs.Add(tab);
            return tab;
        }

        public bool RemoveCommandTab(ICommandTab tab) => Tabs.Remove(tab as CommandTabStandIn);

        public CommandItem Find(int commandId) =>
            Groups.Values.SelectMany(g => g.Items).FirstOrDefault(i => i.CommandId == commandId);

        /// <summary>The item's enable method answers 0 for a disabled command.</summary>
        public bool IsEnabled(CommandItem item) => Convert.ToInt32(Call(item.EnableMethod)) != 0;

        public void Run(CommandItem item) => Call(item.Callback);

        object Call(string method) => Callbacks.GetType().GetMethod(method, Type.EmptyTypes).Invoke(Callbacks, null);

        internal int NewCommandId() => ++_lastCommandId;

        internal void Store(CommandGroupStandIn group)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(GroupKey))
                key.SetValue(group.UserId.ToString(), string.Join(",", group.Items.Select(i => i.UserId)));
        }
    }

    public sealed class CommandItem
    {
        public string Name, Hint, Tooltip, Callback, EnableMethod;
        public int Position, UserId, CommandId;
    }

    public sealed class CommandGroupStandIn : ICommandGroup
    {
        readonly CommandManagerStandIn _manager;

        internal CommandGroupStandIn(CommandManagerStandIn manager, int userId, string title, string tooltip, string hint)
        {
            _manager = manager;
            UserId = userId;
            Title = title;
            Tooltip = tooltip;
            Hint = hint;
        }

        public int UserId { get; }
        public string Title { get; }
        public string Tooltip { get; }
        public string Hint { get; }
        public bool Active { get; private set; }
        public List<CommandItem> Items { get; } = new List<CommandItem>();
        public IEnumerable<CommandItem> InOrder => Items.OrderBy(i => i.Position);

        public object IconList { get; set; }
        public object MainIconList { get; set; }
        public bool HasToolbar { get; set; }
        public bool HasMenu { get; set; }

        /// <summary>
        /// ImageIndex and menuToolbarOption are ignored here, while in SolidWorks menuToolbarOption
        /// chooses whether the item shows in the menu, the toolbar or both.
        /// </summary>
        public int AddCommandItem2(string name, int imageIndex, string hint, string tooltip, int position,
            string callback, string enableMethod, int userId, int menuToolbarOption)
        {
            Items.Add(new CommandItem
            {
                Name = name, Hint = hint, Tooltip = tooltip, Position = position, Callback = callback,
                EnableMethod = enableMethod, UserId = userId, CommandId = _manager.NewCommandId(),
            });
            return Items.Count - 1;
        }

        public int get_CommandID(int index) => index >= 0 && index < Items.Count ? Items[index].CommandId : -1;

        public bool Activate()
        {
            Active = true;
            _manager.Store(this);
            return true;
        }
    }

    public sealed class CommandTabStandIn : ICommandTab
    {
        internal CommandTabStandIn(int docType, string name)
        {
            DocType = docType;
            Name = name;
        }

        public int DocType { get; }
        public string Name { get; }
        public List<CommandTabBoxStandIn> Boxes { get; } = new List<CommandTabBoxStandIn>();

        public ICommandTabBox AddCommandTabBox()
        {
            var box = new CommandTabBoxStandIn();
            Boxes.Add(box);
            return box;
        }
    }

    public sealed class CommandTabBoxStandIn : ICommandTabBox
    {
        public List<int> CommandIds { get; } = new List<int>();

        /// <summary>
        /// TextTypes is ignored here; in SolidWorks it sets how each button's text shows beside its
        /// icon.
        /// </summary>
        public bool AddCommands(int[] commandIds, int[] textTypes)
        {
            CommandIds.AddRange(commandIds);
            return true;
        }
    }
}
