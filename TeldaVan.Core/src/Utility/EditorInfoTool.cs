/*
 * Reads the editor marker embedded in a SQL text, and encodes variable names reversibly by
 * interleaving dots.
 */
using DbShell.Driver.Common.Utility;
using System;
using System.Linq;
using System.Text;

namespace TeldaVan.Core.Utility
{
    public static class EditorInfoTool
    {

        /// <summary>
        /// Returns RelatedDataSync only when the extracted info, with trailing whitespace trimmed,
        /// ends with the closing RelatedDataSync tag and the licence has the related_data_sync
        /// feature; null info gives None.
        /// </summary>
        public static EditorInfoType ExtractEditorType(string sql) {
            var edInfo = SqlEditorInfoTool.ExtractEditorInfo(sql)?.TrimEnd();
            if (edInfo != null && edInfo.EndsWith("</RelatedDataSync>") && TeldaVan.Core.Project.Licensing.HasFeature("related_data_sync")) {
                return EditorInfoType.RelatedDataSync;
            }
            return EditorInfoType.None;
        }

        /// <summary>
        /// Puts a dot between characters, so "abc" becomes "a.b.c"; UnmangleVariableName keeps the
        /// characters at even indexes and so reverses it.
        /// </summary>
        public static string MangleVariableName(string value) {
            if (value == null) { return null; }
            StringBuilder res = new StringBuilder();
            for (int i = 0; i < value.Length; ++i) {
                if (i > 0) {
                    res.Append(".");
                }
                res.Append(value[i]);
            }
            return res.ToString();
        }
        public static string UnmangleVariableName(string value) {
            if (value == null) { return null; }
            StringBuilder res = new StringBuilder();
            for (int i = 0; i < value.Length; i += 2) {
                res.Append(value[i]);
            }
            return res.ToString();
        }
    }
}
