/*
 * Reads an object's Ax user strings. GetAxAttributes gathers every user string whose key starts
 * with "Ax_" into a case-insensitive dictionary. GetFamily takes such a dictionary and returns,
 * for one base key, the non-blank values in suffix order. ParseFields splits one value of the form
 * "key=value;key=value" into its own dictionary. GetAttributeList chains the first two.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Rhino.DocObjects;

namespace AxisBridge.Attributes
{
    public static class AttrReader
    {
        public static Dictionary<string, string> GetAxAttributes(RhinoObject obj)
        {
            // The comparer makes later lookups such as "Ax_Type" match a stored "ax_type". Two
            // keys that differ only in case collapse into one, and the later one wins.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (obj == null) return result;

            NameValueCollection nv = obj.Attributes.GetUserStrings();
            for (int i = 0; i < nv.Count; i++)
            {
                string key = nv.GetKey(i);
                if (!key.StartsWith("Ax_", StringComparison.OrdinalIgnoreCase)) continue;
                result[key] = nv.Get(key);
            }
            return result;
        }

        public static string GetAttribute(RhinoObject obj, string key)
        {
            if (obj == null || string.IsNullOrEmpty(key)) return null;
            string v = obj.Attributes.GetUserString(key);
            // A whitespace-only value is neither null nor empty, so it comes back as "" rather
            // than null.
            return string.IsNullOrEmpty(v) ? null : v.Trim();
        }

        public static List<string> GetAttributeList(RhinoObject obj, string baseKey)
            => GetFamily(GetAxAttributes(obj), baseKey);

        public static List<string> GetFamily(IDictionary<string, string> attrs, string baseKey)
        {
            var found = new List<KeyValuePair<int, string>>();
            if (attrs != null)
                foreach (var kv in attrs)
                {
                    if (!string.Equals(AxKeys.BaseKey(kv.Key), baseKey, StringComparison.OrdinalIgnoreCase)) continue;
                    string v = kv.Value == null ? "" : kv.Value.Trim();
                    // "-" is treated as a blank placeholder, the same way AttrWriter treats it, so
                    // it never shows up as a family member.
                    if (v.Length == 0 || v == "-") continue;
                    found.Add(new KeyValuePair<int, string>(AxKeys.SuffixOf(kv.Key), v));
                }

            // Entries are ordered by AxKeys.SuffixOf. List.Sort is not stable, so the relative
            // order of two entries with the same suffix is unspecified.
            found.Sort((a, b) => a.Key.CompareTo(b.Key));
            var list = new List<string>();
            foreach (var kv in found) list.Add(kv.Value);
            return list;
        }

        public static Dictionary<string, string> ParseFields(string text)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(text)) return result;

            foreach (string part in text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                // A part with no '=' or with '=' in first place is skipped. For example,
                // "LC=2;=5;x" yields only LC → "2", and a repeated key keeps its last value.
                if (eq <= 0) continue;
                string key = part.Substring(0, eq).Trim();
                string val = part.Substring(eq + 1).Trim();
                result[key] = val;
            }
            return result;
        }
    }
}
