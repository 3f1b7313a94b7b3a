/*
 * Holds application-wide constants: display names, host-relative web addresses, the per-user
 * registry location, the free edition's name, a numeric constant and a fixed table of index pairs
 * exposed through a callback. All members are compile-time constants or statics, so callers read
 * them without creating anything.
 */
using System;

namespace TeldaVan.Core
{
    public static class AppInfo
    {
        public const string AppShortName = "SDS";
        public const string AppLongName = "SQL Database Studio";
        public const string Manufacturer = "Sample Author";

        public const string WebHome = "www.product-site.example";
        public const string WebPurchase = "www.product-site.example/buy";
        public const string WebProducts = "www.product-site.example/download";
        public const string WebDownload = "www.product-site.example/download";

        public const string CompareProductsTitle = "Compare EXPRESS and PRO versions";
        public const bool UseWindowSplash = true;
        public const string RegistryKey = @"HKEY_CURRENT_USER\Software\SDS";

        public const string FreeProductName = "EXPRESS";
        public const int Modul = 7648337;

        /// <summary>
        /// Calls the supplied delegate once for each of ten fixed index pairs, always in this
        /// order; the caller decides what swapping two indices means.
        /// </summary>
        public static void SwapBits(Action<int, int> swap)
        {
            swap(0, 13);
            swap(1, 19);
            swap(2, 27);
            swap(3, 15);
            swap(4, 10);
            swap(5, 22);
            swap(6, 26);
            swap(7, 16);
            swap(8, 11);
            swap(9, 29);
        }

        public static string ApiDescUrl = "http://www.product-site.example/apidesc.xml";
    }
}
