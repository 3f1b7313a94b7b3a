/*
 * Holds one named, string-valued attribute of a map point together with its original storage type,
 * and turns lists of them into a de-duplicated list or a multi-line info text.
 */
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TeldaVan.Core.Maps
{
    public class GeoInfoValue
    {
        [XmlElem]
        public string Name { get; set; }

        [XmlElem]
        public string Value { get; set; }

        [XmlElem]
        public TypeStorage OriginalStorage { get; set; }

        /// <summary>
        /// Keeps the first occurrence of each Name/Value pair in input order; for example
        /// (a,1),(a,1),(a,2),(b,1) yields (a,1),(a,2),(b,1).
        /// </summary>
        public static List<GeoInfoValue> GetFilteredList(List<GeoInfoValue> list)
        {
            var dic = new Dictionary<string, List<string>>();
            var ret = new List<GeoInfoValue>();

            foreach (var d in list)
            {
                if (!dic.ContainsKey(d.Name))
                {
                    dic[d.Name] = new List<string>();
                }
                var cur = dic[d.Name];
                if (!cur.Contains(d.Value))
                {
                    cur.Add(d.Value);
                    ret.Add(d);
                }
            }
            return ret;
        }

        public static string GetInfoText(List<GeoInfoValue> list)
        {
            using (new NeutralCultureObject())
            {
                StringBuilder sb = new StringBuilder();
                foreach (var v in list)
                {
                    // The separator goes before every item but the first, so there is no trailing
                    // line break; an empty list gives an empty string.
                    if (sb.Length > 0)
                        sb.Append("\r\n");
                    sb.Append(v.Name + ": " + v.Value);
                }
                return sb.ToString();
            }
        }


    }
}
