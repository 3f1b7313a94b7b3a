using System;
using System.Net.Http;
using System.Xml;

namespace TeldaVan.Core
{
    /// <summary>
    /// Addresses of the program's web services. They are read once per run from the descriptor at
    /// AppInfo.ApiDescUrl (an XML document whose root holds a RemoteLicense element); when it
    /// cannot be read, the addresses on the product web site are used. Only addresses are kept
    /// here: the licence server's answer is checked by Licensing.
    /// </summary>
    public class ApiDescriptor
    {
        private static readonly object _lock = new object();
        private static ApiDescriptor _instance;

        /// <summary>
        /// Remote licence validation; the licence number is added as "?license=...".
        /// </summary>
        public string RemoteLicense { get; private set; }

        /// <summary>
        /// The first call downloads the descriptor and blocks for up to ten seconds, so it belongs
        /// on a worker thread.
        /// </summary>
        public static ApiDescriptor GetInstance()
        {
            lock (_lock)
            {
                if (_instance == null)
                    _instance = Load();
                return _instance;
            }
        }

        private static ApiDescriptor Load()
        {
            var res = new ApiDescriptor { RemoteLicense = AppInfoEx.HttpWebHome + "/api/remote-license" };
            try
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                {
                    var doc = new XmlDocument { XmlResolver = null };
                    doc.LoadXml(client.GetStringAsync(AppInfo.ApiDescUrl).GetAwaiter().GetResult());
                    var node = doc.DocumentElement.SelectSingleNode("RemoteLicense");
                    if (node != null && !String.IsNullOrWhiteSpace(node.InnerText))
                        res.RemoteLicense = node.InnerText.Trim();
                }
            }
            catch (Exception)
            {
                // No descriptor reachable: the defaults stay.
            }
            return res;
        }
    }
}
