using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace TeldaVan.Core.Utility
{
    /// <summary>
    /// Loads each image once and shares the frozen bitmap, so it can be used from any thread. A
    /// path starting with "/" names an application resource, such as "/Images/tablesmall.png". A
    /// missing image gives null, and that is remembered too.
    /// </summary>
    public static class BitmapCache
    {
        private static readonly Dictionary<string, BitmapSource> _cache = new Dictionary<string, BitmapSource>();

        public static BitmapSource GetBitmap(string path)
        {
            if (String.IsNullOrEmpty(path))
                return null;
            lock (_cache)
            {
                BitmapSource res;
                if (_cache.TryGetValue(path, out res))
                    return res;
                try
                {
                    string uri = path.Contains("://") ? path : "pack://application:,,," + (path.StartsWith("/") ? "" : "/") + path;
                    var image = new BitmapImage();
                    image.BeginInit();
                    image.UriSource = new Uri(uri, UriKind.Absolute);
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.EndInit();
                    image.Freeze();
                    res = image;
                }
                catch (Exception)
                {
                    res = null;
                }
                _cache[path] = res;
                return res;
            }
        }
    }
}
