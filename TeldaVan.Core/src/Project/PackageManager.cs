/*
 * Keeps the in-memory list of installed packages, filled from the XML files in the packages
 * directory when the shared instance is first built. A background task fetches a default package
 * list, downloads any of its packages not yet installed, then asks each installed package to
 * upgrade itself. The add, lookup and item-gathering methods lock on the list itself, and GetItems
 * merges items only from enabled packages into a caller's dictionary.
 */
using TeldaVan.Core.ProjectItems;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.Project
{
    public class PackageManager
    {
        static PackageManager _instance;
        /// <summary>
        /// Created on first read; its constructor reads every package file from disk.
        /// </summary>
        public static PackageManager Instance
        {
            get 
            {
                if (_instance == null)
                {
                    _instance = new PackageManager();
                }
                return _instance;
            }
        }

        public List<PackageConfig> Packages = new List<PackageConfig>();

        public PackageManager()
        {
            Load();
        }

        public System.Threading.Tasks.Task StartUpgradeTask()
        {
            return System.Threading.Tasks.Task.Run(() =>
                {
                    UpgradeIfNeeded();
                });
        }
        
        void UpgradeIfNeeded()
        {
            // A failed download is ignored, and the null check below then decides whether any
            // default packages are installed.
            DefaultList = new PackageList();
            try
            {
                DefaultList.LoadFromUrl("https://www.packages-vendor.example/packages/default.xml");
            }
            catch
            {
            }

            if (DefaultList.Packages != null)
            {
                foreach (var pkg in DefaultList.Packages)
                {
                    // Each package is tried on its own, so one failing download does not stop the
                    // rest.
                    try
                    {
                        AddPackageIfNotExists(pkg.PackageUrl);
                    }
                    catch
                    {
                    }
                }
            }
            
            List<PackageConfig> packages;
            lock (Packages)
            {
                // A copy is taken under the lock so the upgrades run without holding it.
                packages = Packages.ToList();
            }
            foreach (PackageConfig pkg in packages)
            {
                pkg.UpgradeIfNeeded();
            }
        }

        public bool IsPackage(string url)
        {
            lock (Packages)
            {
                return Packages.Any(x => x.PackageUrl == url);
            }
        }

        public void Load()
        {
            // Files that fail to load are skipped, so one bad file does not stop the others.
            foreach (string file in Directory.GetFiles(Directories.PackagesDirectory, "*.xml"))
            {
                try
                {
                    PackageConfig pkg = new PackageConfig();
                    pkg.Load(file);
                    Packages.Add(pkg);
                }
                catch
                {
                }
            }
        }

        public PackageList DefaultList;

        public PackageConfig AddPackage(string url)
        {
            // Duplicates are judged by exact PackageUrl string match, so adding the same URL twice
            // throws.
            if (IsPackage(url))
            {
                throw new Exception("DBSH-00182 Package already installed:" + url);
            }

            PackageConfig pkg = new PackageConfig();
            // The download runs outside the lock, so other threads can still query the list
            // meanwhile.
            pkg.Download(url);
            lock (Packages)
            {
                Packages.Add(pkg);
            }
            return pkg;
        }

        /// <summary>
        /// Returns null when the url is already installed, otherwise the newly downloaded package.
        /// </summary>
        public PackageConfig AddPackageIfNotExists(string url)
        {
            if (!IsPackage(url))
            {
                return AddPackage(url);
            }
            return null;
        }

        /// <summary>
        /// Each enabled package's project adds its own items of type T into the caller's
        /// dictionary, in list order.
        /// </summary>
        public void GetItems<T>(Dictionary<string, T> dct) where T : ProjectItemBase
        {
            lock (Packages)
            {
                foreach (PackageConfig pkg in Packages)
                {
                    if (pkg.IsEnabled)
                    {
                        pkg.Project.GetOwnItems<T>(dct);
                    }
                }
            }
        }
    }

}
