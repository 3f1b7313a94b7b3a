using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.Project;

namespace TeldaVan.Core.Utility
{
    /// <summary>
    /// Builds a context menu for one or more objects. Entries come from IExplicitMenuContainer.CreateMenu
    /// and from [PopupMenu] methods, shown when every [PopupMenuVisible] method for the path returns
    /// true and enabled when every [PopupMenuEnabled] method does. Entries with the same path from
    /// several objects merge into one: a NativeMulti method runs once with all the objects that
    /// offer it, a Sequencable one runs on each object in turn, and a SingleOnly one is hidden when
    /// more than one object offers it. "/" in a path makes a submenu. Within a level, groups are
    /// ordered by group weight and then name, with separators between them, and items by weight
    /// and then by the order they were added. An entry for which any object names a RequiredFeature
    /// runs only when the licence has the feature; otherwise the not-supported dialog appears.
    /// </summary>
    public class MenuBuilder : IMenuBuilder
    {
        private const string DefaultGroup = "misc";

        /// <summary>
        /// One menu entry; Path is its full path, such as "Generate SQL/Select".
        /// </summary>
        public class MenuCommand
        {
            internal MenuCommand(string path, int order)
            {
                Path = path;
                Order = order;
            }

            public string Path { get; private set; }

            internal readonly int Order;
            internal string Image;
            internal int Weight;
            internal string Group = DefaultGroup;
            internal float GroupWeight;
            internal string RequiredFeature;
            internal bool IsDefault;
            internal bool IsEnabled = true;
            internal MultipleMode MultiMode = MultipleMode.NativeMulti;
            internal Action Action;
            internal Action<object[]> MultiAction;
            internal readonly List<object> BaseObjects = new List<object>();
            internal readonly List<KeyValuePair<object, MethodInfo>> Targets = new List<KeyValuePair<object, MethodInfo>>();

            internal bool CanRun
            {
                get { return Action != null || MultiAction != null || Targets.Count > 0; }
            }

            internal bool IsVisible
            {
                get { return MultiMode != MultipleMode.SingleOnly || Targets.Count <= 1; }
            }
        }

        private class Node
        {
            public string Name;
            public int Order;
            public MenuCommand Command;
            public readonly List<Node> Children = new List<Node>();

            public bool HasContent
            {
                get { return (Command != null && Command.CanRun) || Children.Any(x => x.HasContent); }
            }

            public bool HasSubmenu
            {
                get { return Children.Any(x => x.HasContent); }
            }

            public string Group { get { return Command != null ? Command.Group : DefaultGroup; } }
            public float GroupWeight { get { return Command != null ? Command.GroupWeight : 0; } }
            public int Weight { get { return Command != null ? Command.Weight : 0; } }
        }

        private readonly List<MenuCommand> _commands = new List<MenuCommand>();
        private readonly Dictionary<string, MenuCommand> _commandByPath = new Dictionary<string, MenuCommand>();
        private readonly HashSet<object> _reflectedObjects = new HashSet<object>(ReferenceEqualityComparer.Instance);

        /// <summary>
        /// An IExplicitMenuContainer builds its own entries, unless forceImplicitContainer asks for
        /// the object's [PopupMenu] methods (which its CreateMenu does for itself). Each object's
        /// methods are read once per builder.
        /// </summary>
        public void AddObject(object obj, bool forceImplicitContainer = false)
        {
            if (obj == null)
                return;
            var container = obj as IExplicitMenuContainer;
            if (container != null && !forceImplicitContainer)
            {
                container.CreateMenu(this);
                return;
            }
            if (!_reflectedObjects.Add(obj))
                return;

            var methods = obj.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance);
            foreach (var method in methods)
            {
                var attr = method.GetCustomAttribute<PopupMenuAttribute>(true);
                if (attr == null)
                    continue;
                if (!TestMethods<PopupMenuVisibleAttribute>(obj, methods, attr.Path, x => x.Path))
                    continue;
                bool isNew;
                var cmd = GetCommand(attr.Path, out isNew);
                if (isNew)
                {
                    cmd.Image = attr.ImageName;
                    cmd.Weight = attr.Weight;
                    cmd.Group = attr.GroupName ?? DefaultGroup;
                    cmd.GroupWeight = attr.GroupWeight;
                    cmd.IsDefault = attr.IsDefault;
                    cmd.MultiMode = attr.MultiMode;
                }
                // The entry needs the licence feature of any object that asks for one.
                if (String.IsNullOrEmpty(cmd.RequiredFeature))
                    cmd.RequiredFeature = attr.RequiredFeature;
                cmd.Targets.Add(new KeyValuePair<object, MethodInfo>(obj, method));
                if (!TestMethods<PopupMenuEnabledAttribute>(obj, methods, attr.Path, x => x.Path))
                    cmd.IsEnabled = false;
            }
        }

        /// <summary>
        /// Adding a path again merges into the first entry: its look stays, a missing action is
        /// filled in and baseObject joins the objects passed to multiAction.
        /// </summary>
        public void AddItem(string path, Action action = null, Action<object[]> multiAction = null, object baseObject = null,
            string image = null, int weight = 0, string group = null, float groupWeight = 0)
        {
            bool isNew;
            var cmd = GetCommand(path, out isNew);
            if (isNew)
            {
                cmd.Weight = weight;
                cmd.Group = group ?? DefaultGroup;
                cmd.GroupWeight = groupWeight;
            }
            if (cmd.Image == null)
                cmd.Image = image;
            if (cmd.Action == null)
                cmd.Action = action;
            if (cmd.MultiAction == null)
                cmd.MultiAction = multiAction;
            if (baseObject != null && !cmd.BaseObjects.Contains(baseObject))
                cmd.BaseObjects.Add(baseObject);
        }

        /// <summary>
        /// The entries that can run, in the order they were added.
        /// </summary>
        public List<MenuCommand> EnumerateCommands()
        {
            return _commands.Where(x => x.IsVisible && x.CanRun).ToList();
        }

        /// <summary>
        /// Runs the entry with this path; nothing happens when the objects no longer offer it.
        /// </summary>
        public void RunCommand(string path)
        {
            var cmd = EnumerateCommands().FirstOrDefault(x => x.Path == path);
            if (cmd != null)
                Execute(cmd);
        }

        public void GetMenuItems(ItemCollection items)
        {
            AddItems(items, BuildTree().Children, MenuBuilderCreateItemType.MenuItem);
        }

        /// <summary>
        /// Top-level entries become buttons; a submenu opens below its button.
        /// </summary>
        public void GetRibbonItems(ItemCollection items)
        {
            AddItems(items, BuildTree().Children, MenuBuilderCreateItemType.Ribbon);
        }

        private MenuCommand GetCommand(string path, out bool isNew)
        {
            MenuCommand cmd;
            isNew = !_commandByPath.TryGetValue(path, out cmd);
            if (isNew)
            {
                cmd = new MenuCommand(path, _commands.Count);
                _commands.Add(cmd);
                _commandByPath[path] = cmd;
            }
            return cmd;
        }

        private static bool TestMethods<T>(object obj, MethodInfo[] methods, string path, Func<T, string> getPath)
            where T : Attribute
        {
            foreach (var method in methods)
            {
                if (method.GetCustomAttributes<T>(true).Any(x => getPath(x) == path) && !(bool)Invoke(method, obj, null))
                    return false;
            }
            return true;
        }

        private Node BuildTree()
        {
            var root = new Node();
            var nodes = new Dictionary<string, Node>();
            foreach (var cmd in _commands)
            {
                if (cmd.IsVisible)
                    GetNode(root, nodes, cmd.Path, cmd.Order).Command = cmd;
            }
            return root;
        }

        private static Node GetNode(Node root, Dictionary<string, Node> nodes, string path, int order)
        {
            Node node;
            if (nodes.TryGetValue(path, out node))
                return node;
            int slash = path.LastIndexOf('/');
            var parent = slash < 0 ? root : GetNode(root, nodes, path.Substring(0, slash), order);
            node = new Node { Name = path.Substring(slash + 1), Order = order };
            parent.Children.Add(node);
            nodes[path] = node;
            return node;
        }

        private void AddItems(ItemCollection items, List<Node> nodes, MenuBuilderCreateItemType type)
        {
            string lastGroup = null;
            foreach (var node in nodes.Where(x => x.HasContent)
                .OrderBy(x => x.GroupWeight).ThenBy(x => x.Group, StringComparer.Ordinal).ThenBy(x => x.Weight).ThenBy(x => x.Order))
            {
                if (type == MenuBuilderCreateItemType.MenuItem && lastGroup != null && node.Group != lastGroup)
                    items.Add(new Separator());
                lastGroup = node.Group;
                items.Add(CreateItem(node, type));
            }
        }

        private FrameworkElement CreateItem(Node node, MenuBuilderCreateItemType type)
        {
            var cmd = node.Command;
            var bitmap = BitmapCache.GetBitmap(cmd != null ? cmd.Image : null);
            var icon = bitmap != null ? new Image { Source = bitmap, Width = 16, Height = 16 } : null;
            bool enabled = cmd == null || cmd.IsEnabled;

            if (type == MenuBuilderCreateItemType.MenuItem)
            {
                var item = new MenuItem { Header = node.Name.Replace("_", "__"), Icon = icon, IsEnabled = enabled };
                if (node.HasSubmenu)
                {
                    AddItems(item.Items, node.Children, type);
                }
                else
                {
                    if (cmd.IsDefault)
                        item.FontWeight = FontWeights.Bold;
                    item.Click += (s, e) => Execute(cmd);
                }
                return item;
            }

            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            if (icon != null)
            {
                icon.Margin = new Thickness(0, 0, 4, 0);
                panel.Children.Add(icon);
            }
            panel.Children.Add(new TextBlock { Text = node.Name, VerticalAlignment = VerticalAlignment.Center });
            var button = new Button
            {
                Content = panel,
                IsEnabled = enabled,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(2),
            };
            if (node.HasSubmenu)
            {
                var menu = new ContextMenu { PlacementTarget = button, Placement = PlacementMode.Bottom };
                AddItems(menu.Items, node.Children, MenuBuilderCreateItemType.MenuItem);
                button.Click += (s, e) => menu.IsOpen = true;
            }
            else
            {
                button.Click += (s, e) => Execute(cmd);
            }
            return button;
        }

        private static void Execute(MenuCommand cmd)
        {
            if (!String.IsNullOrEmpty(cmd.RequiredFeature) && !Licensing.CheckFeature(cmd.RequiredFeature, Licensing.MissingFeatureText))
                return;
            if (cmd.Action != null)
                cmd.Action();
            if (cmd.MultiAction != null)
                cmd.MultiAction(cmd.BaseObjects.ToArray());
            // Each method runs with the objects that offer it: a method taking the selection once,
            // any other once per object.
            foreach (var group in cmd.Targets.GroupBy(x => x.Value.MethodHandle))
            {
                var first = group.First();
                if (first.Value.GetParameters().Length == 1)
                {
                    Invoke(first.Value, first.Key, new object[] { group.Select(x => x.Key).ToArray() });
                    continue;
                }
                foreach (var target in group)
                    Invoke(target.Value, target.Key, null);
            }
        }

        /// <summary>
        /// Rethrows what the invoked method threw, not the reflection wrapper.
        /// </summary>
        private static object Invoke(MethodInfo method, object obj, object[] args)
        {
            try
            {
                return method.Invoke(obj, args);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }
}
