/*
 * Publishes a package to FTP in two uploads. It downloads the current package description from
 * PackageUrl, bumps its version and timestamp, and uploads it as XML. It then zips the listed
 * project files and uploads the archive. GetItems turns the multi-line Items text into relative
 * paths, and UploadFile sends each upload with the shared login settings. The description goes up
 * before the archive is built, so an error while zipping or sending the archive leaves the new
 * description already uploaded.
 */
using TeldaVan.Core.Project;
using DbShell.Common;
using DbShell.Core.Utility;
using DbShell.Driver.Common;
using DbShell.Driver.Common.Utility;
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Markup;

namespace TeldaVan.Core.DbShellApi
{
    [ContentProperty("Items")]
    public class FtpUploadPackage : RunnableBase
    {
        /// <summary>
        /// Splits Items on newlines and trims each line, which also drops a trailing carriage
        /// return, and skips blank lines. Null or empty Items gives an empty list, so the archive
        /// gets no entries.
        /// </summary>
        List<string> GetItems()
        {
            List<string> res = new List<string>();

            if (!String.IsNullOrEmpty(Items))
            {
                foreach (var irec in Items.Split('\n'))
                {
                    string nrec = irec.Trim();
                    if (String.IsNullOrEmpty(nrec))
                    {
                        continue;
                    }
                    res.Add(nrec);
                }
            }

            return res;
        }

        [XamlProperty]
        public string Items { get; set; }

        [XamlProperty]
        public string PackageUrl { get; set; }

        [XamlProperty]
        public string PackageFtpPath { get; set; }

        [XamlProperty]
        public string ZipFtpPath { get; set; }

        [XamlProperty]
        public string Login { get; set; }

        [XamlProperty]
        public string Password { get; set; }

        [XamlProperty]
        public string PasswordEncoded { get; set; }

        [XamlProperty]
        public bool PassiveMode { get; set; }

        /// <summary>
        /// Sends data to the FTP URL in path as one binary upload on a connection that is not kept
        /// alive, then logs the server's status text. When PasswordEncoded is set, its value
        /// decoded through XmlTool overrides Password.
        /// </summary>
        void UploadFile(string path, byte[] data, IShellContext context)
        {
            string pass = Password;
            if (!String.IsNullOrEmpty(PasswordEncoded))
            {
                pass = XmlTool.SafeDecodeString(PasswordEncoded);
            }
            FtpWebRequest writereq = (FtpWebRequest)WebRequest.Create(path);
            writereq.Method = WebRequestMethods.Ftp.UploadFile;
            writereq.KeepAlive = false;
            writereq.UseBinary = true;
            writereq.UsePassive = PassiveMode;
            writereq.ContentLength = data.Length;
            writereq.Credentials = new NetworkCredential(Login, pass);

            using (var stream = writereq.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }

            FtpWebResponse writeresp = (FtpWebResponse)writereq.GetResponse();
            context.OutputMessage(String.Format("Uploading {0} ... {1}", path, writeresp.StatusDescription));
            writeresp.Close();
        }

        protected override void DoRun(IShellContext context)
        {
            TeldaVan.Core.Project.PackageConfig cfg = new Project.PackageConfig();
            cfg.DownloadConfig(PackageUrl);
            int? nvers = null;
            int cvers = 0;
            // Only an integer version is bumped: "12" becomes "13". A null or non-numeric version
            // is left as it is, though LastModified still changes.
            if (cfg.Version != null && Int32.TryParse(cfg.Version, out cvers))
            {
                nvers = cvers + 1;
            }
            cfg.LastModified = DateTime.Now;
            if (nvers != null)
            {
                cfg.Version = nvers.ToString();
            }

            var doc = XmlTool.CreateDocument("Package", false);
            XmlTool.SaveProperties(cfg, doc.DocumentElement);
            var cfgmem = new MemoryStream();
            doc.Save(cfgmem);

            UploadFile(PackageFtpPath, cfgmem.ToArray(), context);

            {
                var zipmem = new MemoryStream();
                using (var zip = new ZipOutputStream(zipmem))
                {
                    foreach (var item in GetItems())
                    {
                        zip.PutNextEntry(item);
                        // Each entry is named by the Items line itself and read from that path
                        // under the project folder. A missing file throws and stops the run before
                        // the archive upload.
                        using (var fl = File.OpenRead(Path.Combine(DatabaseProject.Instance.ProjectFolder, item))) { 
                            IOTool.CopyStream(fl, zip);
                        }
                    }
                }

                // The bytes are taken after the using block because disposing the ZipOutputStream
                // finishes writing the archive. MemoryStream.ToArray still works on a closed
                // stream.
                UploadFile(ZipFtpPath, zipmem.ToArray(), context);
            }
        }
    }
}
