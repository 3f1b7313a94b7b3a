/*
 * Attributes that mark methods as popup menu commands. PopupMenuAttribute gives the menu path plus
 * shortcut, image, ordering weights, group and multi-selection mode, while the Enabled and Visible
 * attributes carry only a path and may be applied several times to one method.
 */
using System;
using System.Windows.Forms;

namespace TeldaVan.Core.Interfaces
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true, Inherited = true)]
    public class PopupMenuEnabledAttribute : Attribute
    {
        public readonly string Path;
        public PopupMenuEnabledAttribute(string path)
        {
            Path = path;
        }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true, Inherited = true)]
    public class PopupMenuVisibleAttribute : Attribute
    {
        public readonly string Path;
        public PopupMenuVisibleAttribute(string path)
        {
            Path = path;
        }
    }

    /// <summary>
    /// AllowMultiple is false, so a method carries at most one menu entry of this kind, and derived
    /// overrides inherit it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class PopupMenuAttribute : Attribute
    {
        public readonly string Path;
        public Keys Shortcut;
        public string ShortcutDisplayString;
        public string ImageName;
        public int Weight;
        public string RequiredFeature;
        public int GroupWeight;
        /// <summary>
        /// Unless set where the attribute is applied, an entry goes in group "misc" with MultiMode
        /// SingleOnly.
        /// </summary>
        public string GroupName = "misc";
        public bool HideIfNoChildren;
        public bool IsDefault;
        public MultipleMode MultiMode = MultipleMode.SingleOnly;

        public PopupMenuAttribute(string path)
        {
            Path = path;
        }
    }
}
