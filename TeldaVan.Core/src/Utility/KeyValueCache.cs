/*
 * Persists string settings for one database project in cache.xml inside the project folder. The
 * file is loaded lazily on the first read or write, and the whole file is rewritten after every
 * set. Named properties map to fixed keys. The nested collection classes turn a property name plus
 * a per-item key into a composite key such as "SelectedColumnLayout[Orders]", stored in the same
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TeldaVan.Core.Project;
using System.Xml.Linq;

namespace TeldaVan.Core.Utility
{
    public class KeyValueCache
    {
        /// <summary>
        /// Maps item keys to values under one property prefix; a null item key reads as null, and
        /// writing under it is ignored.
        /// </summary>
        public class IndexedCollection
        {
            private KeyValueCache _cache;
            private string _propertyName;
            public IndexedCollection(KeyValueCache cache, string propertyName)
            {
                _cache = cache;
                _propertyName = propertyName;
            }
            public string this[string key]
            {
                get
                {
                    if (key == null) return null;
                    var fullKey = string.Format("{0}[{1}]", _propertyName, key);
                    return _cache[fullKey];
                }
                set
                {
                    if (key == null) return;
                    var fullKey = string.Format("{0}[{1}]", _propertyName, key);
                    _cache[fullKey] = value;
                }
            }
        }
        /// <summary>
        /// Uses the same prefixing as IndexedCollection but stores a three-state bool: true as "1"
        /// and false as "0". Any other stored text, or a missing key, reads back as null.
        /// </summary>
        public class IndexedBoolCollection
        {
            private KeyValueCache _cache;
            private string _propertyName;
            public IndexedBoolCollection(KeyValueCache cache, string propertyName)
            {
                _cache = cache;
                _propertyName = propertyName;
            }
            public bool? this[string key]
            {
                get
                {
                    if (key == null) return null;
                    var fullKey = string.Format("{0}[{1}]", _propertyName, key);
                    var val = _cache[fullKey];
                    if (val == "1") return true;
                    if (val == "0") return false;
                    return null;
                }
                set
                {
                    if (key == null) return;
                    var fullKey = string.Format("{0}[{1}]", _propertyName, key);
                    if (value == true) _cache[fullKey] = "1";
                    if (value == false) _cache[fullKey] = "0";
                    // Null is written as an empty string rather than removing the key, so the
                    // entry stays in cache.xml and reads back as null.
                    if (value == null) _cache[fullKey] = "";
                }
            }
        }
        private DatabaseProject _project;

        /// <summary>
        /// Each collection gets this instance, so its reads and writes go through the indexer below
        /// and share its loading and saving.
        /// </summary>
        public KeyValueCache(DatabaseProject project)
        {
            _project = project;
            SelectedColumnLayout = new IndexedCollection(this, "SelectedColumnLayout");
            UseTableOffline = new IndexedCollection(this, "UseTableOffline");
            TableOfflineRows = new IndexedCollection(this, "TableOfflineRows");
            TableIsOfflineRowsLimit = new IndexedCollection(this, "TableIsOfflineRowsLimit");
            SelectedObjectView = new IndexedCollection(this, "SelectedObjectView");
            UseTransactionForDocument = new IndexedBoolCollection(this, "UseTransactionForDocument");
            UseSingleCommandForDocument = new IndexedBoolCollection(this, "UseSingleCommandForDocument");
            UnlimitedColumnWidth = new IndexedBoolCollection(this, "UnlimitedColumnWidth");
            MultilineColumn = new IndexedBoolCollection(this, "MultilineColumn");
        }
        
        bool _fileIsLoaded;
        /// <summary>
        /// Public and changed in place; edits made directly to it reach the file only on the next
        /// SaveFile call or indexer set.
        /// </summary>
        public Dictionary<string, string> Data = new Dictionary<string, string>();
        string FileName { get { return Path.Combine(_project.ProjectFolder, "cache.xml"); } }

        /// <summary>
        /// Loads cache.xml into Data at most once per instance. Each Item element's Key and Value
        /// attributes become one entry, and a later duplicate key overwrites an earlier one. If the
        /// file does not exist, Data starts empty and the first save creates the file.
        /// </summary>
        void WantFile()
        {
            if (_fileIsLoaded) return;
            _fileIsLoaded = true;
            if (File.Exists(FileName))
            {
                var doc = XDocument.Load(FileName);
                foreach(var el in doc.Root.Elements("Item"))
                {
                    Data[(string)el.Attribute("Key")] = (string)el.Attribute("Value");
                }
            }
        }

        public string this[string key]
        {
            get
            {
                WantFile();
                if (key == null) return null;
                if (Data.ContainsKey(key)) return Data[key];
                return null;
            }
            set
            {
                if (key == null) return;
                WantFile();
                // Setting null removes the entry, so a later read returns null, the same as for a
                // key that was never set.
                if (value == null)
                {
                    if (Data.ContainsKey(key))
                        Data.Remove(key);
                }
                else
                    Data[key] = value;
                // Every assignment rewrites the full file, so setting several values costs one
                // save each.
                SaveFile();
            }
        }

        public void SaveFile()
        {
            // Loading first means that saving before any read keeps the stored entries instead of
            // overwriting the file with only what was set in memory.
            WantFile();
            var doc = new XDocument();
            var root = new XElement("Cache");
            doc.Add(root);

            foreach (var kvp in Data)
            {
                var el = new XElement("Item");
                el.SetAttributeValue("Key", kvp.Key);
                el.SetAttributeValue("Value", kvp.Value);
                root.Add(el);
            }

            doc.Save(FileName);
        }

        /// <summary>
        /// Follows whichever project DatabaseProject.Instance currently holds, so the cache changes
        /// when that project does.
        /// </summary>
        public static KeyValueCache Current
        {
            get
            {
                return DatabaseProject.Instance.KeyValueCache;
            }
        }

        public string SelectedLayout
        {
            get { return this["SelectedLayout"]; }
            set { this["SelectedLayout"] = value; }
        }

        public string SqlFilterHistory
        {
            get { return this["SqlFilterHistory"]; }
            set { this["SqlFilterHistory"] = value; }
        }

        public string GlobalWorkspaceVersion
        {
            get { return this["GlobalWorkspaceVersion"]; }
            set { this["GlobalWorkspaceVersion"] = value; }
        }

        public string MapProvider
        {
            get { return this["MapProvider"]; }
            set { this["MapProvider"] = value; }
        }

        public bool DisabledFilteringFavorites
        {
            // Stored as bool.ToString text, "True" or "False"; a missing key or any other text
            // reads as false.
            get { return this["DisabledFilteringFavorites"] == "True"; }
            set { this["DisabledFilteringFavorites"] = value.ToString(); }
        }

        public IndexedCollection SelectedColumnLayout { get; private set; }
        public IndexedCollection UseTableOffline { get; private set; }
        public IndexedCollection TableOfflineRows { get; private set; }
        public IndexedCollection TableIsOfflineRowsLimit { get; private set; }
        public IndexedCollection SelectedObjectView { get; private set; }
        public IndexedBoolCollection UseTransactionForDocument { get; private set; }
        public IndexedBoolCollection UseSingleCommandForDocument { get; private set; }
        public IndexedBoolCollection UnlimitedColumnWidth { get; private set; }
        public IndexedBoolCollection MultilineColumn { get; private set; }

        public string CurrentWorkspaceName
        {
            get { return this["CurrentWorkspaceName"]; }
            set { this["CurrentWorkspaceName"] = value; }
        }
    }
}
