/*
 * Stores the values of every settings class that names this provider in one XML file, with one
 * element per settings group. GetPropertyValues rereads the file on each call and returns only
 * serialized strings, so deserialization and defaults are left to the settings base class.
 * SetPropertyValues reloads the file, replaces the elements of the passed values and saves it.
 * Both methods use one static lock, so a load and a save in this process don't interleave. A
 * missing or unreadable file counts as an empty document.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Xml;
using DbShell.Driver.Common.Utility;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.Settings
{
    /// <summary>
    /// Keeps the user's application settings in one XML file (settings.xml in the application data
    /// folder): an element per settings class, holding an element per setting with its serialized
    /// value. Settings absent from the file take their default values.
    /// </summary>
    public class UserSettingsProvider : SettingsProvider
    {
        private static readonly object _lock = new object();

        public static string SettingsFile
        {
            get { return Path.Combine(Directories.AppDataDirectory, "settings.xml"); }
        }

        /// <summary>
        /// The setter is ignored, so the name stays fixed.
        /// </summary>
        public override string ApplicationName { get { return "TeldaVan"; } set { } }

        public override void Initialize(string name, NameValueCollection config)
        {
            // The base class needs a provider name, so the type name is used when none is given.
            base.Initialize(name ?? GetType().Name, config);
        }

        private static XmlDocument LoadDocument()
        {
            if (File.Exists(SettingsFile))
            {
                try
                {
                    // A null resolver keeps the loader from fetching external DTDs or entities.
                    var doc = new XmlDocument { XmlResolver = null };
                    doc.Load(SettingsFile);
                    return doc;
                }
                catch (Exception)
                {
                    // a damaged file falls back to the defaults
                }
            }
            // A new document is returned when the file is absent or fails to load, so every
            // setting falls back to its default.
            return XmlTool.CreateDocument("Settings");
        }

        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
        {
            XmlElement group;
            // GroupName from the context picks this settings class's element. It is null if the
            // class was never saved.
            lock (_lock) group = LoadDocument().DocumentElement.FindElement((string)context["GroupName"]);
            var res = new SettingsPropertyValueCollection();
            foreach (SettingsProperty prop in collection)
            {
                var value = new SettingsPropertyValue(prop);
                var elem = group != null ? group.FindElement(prop.Name) : null;
                // Left unset, SerializedValue stays null and the base class applies the property's
                // default value.
                if (elem != null)
                    value.SerializedValue = elem.InnerText;
                // Freshly loaded values are marked unchanged.
                value.IsDirty = false;
                res.Add(value);
            }
            return res;
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
        {
            lock (_lock)
            {
                var doc = LoadDocument();
                string groupName = (string)context["GroupName"];
                // The group element is created on the first save of that class.
                var group = doc.DocumentElement.FindElement(groupName) ?? doc.DocumentElement.AddChild(groupName);
                foreach (SettingsPropertyValue value in collection)
                {
                    var old = group.FindElement(value.Name);
                    // The old element is removed first, so each setting keeps at most one element.
                    if (old != null)
                        group.RemoveChild(old);
                    var text = value.SerializedValue as string;
                    // A value whose serialized form is not a string writes no element, and it
                    // reads back as its default.
                    if (text != null)
                        group.AddChild(value.Name).InnerText = text;
                    value.IsDirty = false;
                }
                // Makes sure the application data folder exists before the first save.
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
                doc.Save(SettingsFile);
            }
        }
    }
}
