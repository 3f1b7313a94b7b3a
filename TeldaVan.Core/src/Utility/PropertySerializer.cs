/*
 * Encodes a type name and string properties into one string of the form type||key=value||..., then
 * decodes it back. Keys are sorted, so equal property sets give identical text. Each "||" inside a
 * value is written as "^^" so it cannot break the separators, and a null value is written as
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TeldaVan.Core.Utility
{
    public static class PropertySerializer
    {
        public static string Serialize(string type, Dictionary<string, string> props)
        {
            var buf = new StringBuilder();
            buf.Append(type);
            var keys = new List<string>(props.Keys);
            keys.Sort();
            foreach (var key in keys)
            {
                buf.Append("||");
                var value = props[key];
                buf.AppendFormat("{0}={1}", key, value == null ? "" : value.Replace("||", "^^"));
            }
            return buf.ToString();
        }

        /// <summary>
        /// Arguments are read as alternating keys and values; for example, ("Col", "A", "Width",
        /// "10") gives Col=A and Width=10, and a repeated key keeps its last value.
        /// </summary>
        public static string Serialize(string type, params string[] props)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            for (int i=0;i<props.Length;i+=2)
            {
                dict[props[i]] = props[i + 1];
            }
            return Serialize(type, dict);
        }

        public static string Deserialize(string serializedValue, Dictionary<string, string> props)
        {
            if (string.IsNullOrEmpty(serializedValue))
                return null;
            var parts = serializedValue.Split(new string[] { "||" }, StringSplitOptions.None);
            for (int i = 1; i < parts.Length; i++)
            {
                // Splits at the first '=' only, so "Table||Name=x=1" returns "Table" and sets Name
                // to "x=1".
                var keys = parts[i].Split(new char[] { '=' }, 2);
                props[keys[0]] = keys[1].Replace("^^", "||");
            }
            return parts[0];
        }
    }
}
