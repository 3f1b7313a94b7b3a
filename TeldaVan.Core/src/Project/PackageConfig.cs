/*
 * Describes one downloadable package of project items and manages its files under the packages
 * directory. XmlElem properties are read from and saved to an XML config; Download fetches the
 * config, downloads the zip from ZipUrl, unpacks it into ItemsFolder and writes the config file.
 * UpgradeIfNeeded compares a freshly downloaded config with this one and reinstalls when it
 * differs. Every file path goes through PackagePath, and PackageList holds the packages read from
 * a listing URL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TeldaVan.Core.Utility;
using Ionic.Zip;
using DbShell.Driver.Common.Utility;
using System.Xml.Linq;
using System.Net;

namespace TeldaVan.Core.Project
{
    public class PackageConfig
    {
        /// <summary>
        /// IsEnabled defaults to true until a loaded config says otherwise.
        /// </summary>
        public PackageConfig()
        {
            IsEnabled = true;
        }
        
        [XmlElem]
        public DateTime? LastModified { get; set; }

        [XmlElem]
        public string Version { get; set; }

        [XmlElem]
        public string PackageUrl { get; set; }
        
        [XmlElem]
        public string ZipUrl { get; set; }

        [XmlElem]
        public string UniqueName { get; set; }

        [XmlElem]
        public string DisplayName { get; set; }

        [XmlElem]
        public string Description { get; set; }

        [XmlElem]
        public bool IsEnabled { get; set; }

        private DatabaseProject _project;

        public void DownloadZip()
        {
            using (WebClient wc = new WebClient())
            {
                var content = wc.DownloadData(ZipUrl);
                File.WriteAllBytes(ZipDataFile, content);
            }
        }
        
        /// <summary>
        /// Created and loaded on first access, then reused; the project refers back to this
        /// package.
        /// </summary>
        public DatabaseProject Project
        {
            get
            {
                if (_project == null)
                {
                    _project = new DatabaseProject
                    {
                        Package = this
                    };
                    _project.LoadExisting();
                }
                return _project;
            }
        }

        public string ItemsFolder
        {
            get
            {
                return PackagePath(UniqueName);
            }
        }

        /// <summary>
        /// Resolves name inside the packages directory and throws InvalidOperationException when
        /// the result is the directory itself or lies outside it: for "..\other" GetFullPath leaves
        /// the directory and the call throws, while "pkg.zip" resolves to a file directly inside
        /// it.
        /// </summary>
        private string PackagePath(string name)
        {
            var baseDir = Path.GetFullPath(Directories.PackagesDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var path = Path.GetFullPath(Path.Combine(baseDir, name));
            if (path.Length <= baseDir.Length || !path.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Invalid package name: " + name);
            }
            return path;
        }

        public string ZipDataFile
        {
            get
            {
                return PackagePath(UniqueName + ".zip");
            }
        }

        public string XmlConfigFile
        {
            get
            {
                return PackagePath(UniqueName + ".xml");
            }
        }

        /// <summary>
        /// Creation errors are ignored; a folder that still does not exist makes the GetFiles call
        /// in UnpackZip throw.
        /// </summary>
        void WantItemsFolder()
        {
            try
            {
                Directory.CreateDirectory(ItemsFolder);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Deletes only the files directly in ItemsFolder, keeping subfolders, then extracts every
        /// zip entry. An entry whose full path does not start with the items folder plus a
        /// separator is skipped; directory entries only create folders, and file entries create
        /// their parent folder first.
        /// </summary>
        public void UnpackZip()
        {
            WantItemsFolder();
            foreach (var fi in Directory.GetFiles(ItemsFolder))
            {
                File.Delete(fi);
            }

            var baseFolder = Path.GetFullPath(ItemsFolder);
            if (!baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFolder += Path.DirectorySeparatorChar;
            }

            using (var zip = new ZipFile(ZipDataFile))
            {
                foreach (ZipEntry e in zip)
                {
                    var path = Path.GetFullPath(Path.Combine(ItemsFolder, e.FileName));
                    if (!path.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (e.IsDirectory)
                    {
                        Directory.CreateDirectory(path);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (var stream = e.OpenReader())
                    {
                        using (var fsout = File.OpenWrite(path))
                        {
                            IOTool.CopyStream(stream, fsout);
                        }
                    }
                }
            }
            
        }

        public string DownloadConfig(string url)
        {
            return XmlTool.DownloadProperties(this, url);
        }

        /// <summary>
        /// Order: config first, then the zip from ZipUrl and its unpacking; the config text reaches
        /// XmlConfigFile only after unpacking finished.
        /// </summary>
        public void Download(string url)
        {
            var conf = DownloadConfig(url);
            DownloadZip();
            UnpackZip();            
            File.WriteAllText(XmlConfigFile, conf);
        }

        public void Load(string file)
        {
            XmlTool.LoadProperties(this, file);
        }

        public void SaveConfig()
        {
            XmlTool.SaveProperties(this, XmlConfigFile);
        }

        /// <summary>
        /// Removes the items folder, zip and config where present, then takes this package out of
        /// the manager's list while holding a lock on that list.
        /// </summary>
        public void Uninstall()
        {
            if (Directory.Exists(ItemsFolder))
            {
                Directory.Delete(ItemsFolder, true);
            }
            if (File.Exists(ZipDataFile))
            {
                File.Delete(ZipDataFile);
            }
            if (File.Exists(XmlConfigFile))
            {
                File.Delete(XmlConfigFile);
            }
            lock (PackageManager.Instance.Packages)
            {
                PackageManager.Instance.Packages.Remove(this);
            }
        }

        /// <summary>
        /// A change in Version or LastModified triggers Upgrade; any exception from the check or
        /// the upgrade is swallowed.
        /// </summary>
        public void UpgradeIfNeeded()
        {
            try
            {
                var cfgnew = new PackageConfig();                
                cfgnew.DownloadConfig(this.PackageUrl);

                if (cfgnew.Version != this.Version || cfgnew.LastModified != this.LastModified)
                {
                    Upgrade();
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Keeps the current IsEnabled across the download and saves the config with it afterwards.
        /// </summary>
        void Upgrade()
        {
            var e = IsEnabled;
            Download(PackageUrl);
            IsEnabled = e;
            SaveConfig();
        }

    }

    /// <summary>
    /// Listing of available packages, loaded from a URL into Packages.
    /// </summary>
    public class PackageList
    {
        [XmlCollection(typeof(PackageConfig), "Package")]
        public List<PackageConfig> Packages { get; set; }

        public void LoadFromUrl(string url)
        {
            XmlTool.DownloadProperties(this, url);            
        }

    }
}
