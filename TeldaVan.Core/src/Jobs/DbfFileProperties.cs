/*
 * Holds the text encoding for DBF files as a web name, defaulting to "utf-8", lists the names
 * offered and applies the choice to a DbfFile by converting the name to an Encoding.
 */
using TeldaVan.Core.Utility;
using DbShell.Core.Utility;
using DbShell.Driver.Common.Utility;
using System.Collections.Generic;
using System.Text;
using DbShell.Driver.Common.Structure;
using DbShell.Dbf;

namespace TeldaVan.Core.Jobs
{
    public class DbfFileProperties : ViewModelBase
    {
        string _encoding;

        public DbfFileProperties()
        {
            Encoding = "utf-8";
        }
        [XmlElem]
        public string Encoding
        {
            get
            {
                return _encoding;
            }
            set
            {
                _encoding = value;
                NotifyChanged("Encoding");
            }
        }

        public System.Collections.Generic.List<string> Encodings
        {
            get { return EncodingTypeConverter.WebNames; }
        }

        public void FillDbfFileProps(DbfFile file)
        {
            // The stored name is converted at call time, so a later change affects only files
            // filled afterwards.
            file.Encoding = EncodingTypeConverter.EncodingFromWebName(Encoding);
        }
    }
}
