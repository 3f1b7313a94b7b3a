using System;

namespace TeldaVan.Core
{
    public static class AppInfoEx
    {
        public const string HttpWebHome = "http://" + AppInfo.WebHome;
        public const string HttpWebPurchase = "http://" + AppInfo.WebPurchase;
        public const string HttpWebProducts = "http://" + AppInfo.WebProducts;
        public const string HttpWebDownload = "http://" + AppInfo.WebDownload;

        /// <summary>
        /// These are static readonly because a Uri is built at run time; the constructor throws for
        /// an address it cannot parse.
        /// </summary>
        public static readonly Uri WebHomeUri = new Uri(HttpWebHome);
        public static readonly Uri WebPurchaseUri = new Uri(HttpWebPurchase);
        public static readonly Uri WebProductsUri = new Uri(HttpWebProducts);
        public static readonly Uri WebDownloadUri = new Uri(HttpWebDownload);
    }
}
