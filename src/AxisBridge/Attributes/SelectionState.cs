/*
 * Summarises the Ax attributes of a selection of objects. For each requested scalar key it records
 * whether every object shares one value, none has one, or they differ. For each requested family
 * it stores either the common ordered list or Varies. While scanning families it also gathers
 * every distinct LC field found in the entries. AttrEdit is the matching change set that
 * AttrWriter.ApplyEdit consumes.
 */
using System;
using System.Collections.Generic;
using Rhino.DocObjects;

namespace AxisBridge.Attributes
{
    public enum FieldStateKind { AbsentAll, Same, Varies }

    /// <summary>
    /// Value is meaningful only when Kind is Same.
    /// </summary>
    public struct FieldState
    {
        public FieldStateKind Kind;
        public string Value;
        public static FieldState Absent => new FieldState { Kind = FieldStateKind.AbsentAll };
        public static FieldState Mixed => new FieldState { Kind = FieldStateKind.Varies };
        public static FieldState Of(string v) => new FieldState { Kind = FieldStateKind.Same, Value = v };
    }

    public class SelectionState
    {
        public int Count;
        public readonly Dictionary<string, FieldState> Scalars     = new Dictionary<string, FieldState>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, FieldState> FamilyStates = new Dictionary<string, FieldState>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, List<string>> Families   = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds load case names in first-seen order, de-duplicated without regard to case.
        /// </summary>
        public readonly List<string> UsedLoadCases = new List<string>();

        public FieldState Get(string key) => Scalars.TryGetValue(key, out var s) ? s : FieldState.Absent;
        public FieldState GetFamilyState(string baseKey) => FamilyStates.TryGetValue(baseKey, out var s) ? s : FieldState.Absent;
        /// <summary>
        /// A family that wasn't requested returns a fresh empty list that is never stored.
        /// </summary>
        public List<string> GetFamily(string baseKey) => Families.TryGetValue(baseKey, out var s) ? s : new List<string>();

        public static SelectionState From(IList<RhinoObject> objects, IEnumerable<string> scalarKeys, IEnumerable<string> familyKeys)
        {
            // Count includes null entries. GetAxAttributes returns an empty dictionary for null,
            // so a null object counts as having no attributes.
            var state = new SelectionState { Count = objects == null ? 0 : objects.Count };
            var attrsPerObject = new List<Dictionary<string, string>>();
            if (objects != null)
                foreach (RhinoObject o in objects) attrsPerObject.Add(AttrReader.GetAxAttributes(o));

            foreach (string key in scalarKeys)
            {
                bool first = true;
                string common = null;
                bool mixed = false;
                foreach (var attrs in attrsPerObject)
                {
                    attrs.TryGetValue(key, out string value);
                    value = Clean(value);
                    // Missing, "", and "-" all clean to null and compare equal. The comparison is
                    // ordinal and case-sensitive, so "S235" against "s235", or against null, gives
                    // Varies. An empty selection leaves common null, which gives Absent.
                    if (first) { common = value; first = false; continue; }
                    if (!string.Equals(common, value, StringComparison.Ordinal)) { mixed = true; break; }
                }

                if (mixed) state.Scalars[key] = FieldState.Mixed;
                else if (common == null) state.Scalars[key] = FieldState.Absent;
                else state.Scalars[key] = FieldState.Of(common);
            }

            var usedCases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string key in familyKeys)
            {
                List<string> common = null;
                bool mixed = false;
                foreach (var attrs in attrsPerObject)
                {
                    List<string> values = AttrReader.GetFamily(attrs, key);
                    foreach (string v in values)
                    {
                        var fields = AttrReader.ParseFields(v);
                        // Load cases are collected from every object even when the family turns
                        // out mixed. That is why the loop does not break on a mismatch.
                        if (fields.TryGetValue("LC", out string lc) && lc.Length > 0 && usedCases.Add(lc))
                            state.UsedLoadCases.Add(lc);
                    }
                    if (common == null) common = values;
                    else if (!SameList(common, values)) mixed = true;
                }

                if (common == null) common = new List<string>();
                if (mixed)
                {
                    state.FamilyStates[key] = FieldState.Mixed;
                    // For Varies the stored list is emptied, so a caller sees no entries for the
                    // family.
                    state.Families[key] = new List<string>();
                }
                else
                {
                    // Same with an empty value marks a shared non-empty list; the list itself is
                    // kept in Families.
                    state.FamilyStates[key] = common.Count == 0 ? FieldState.Absent : FieldState.Of("");
                    state.Families[key] = common;
                }
            }

            return state;
        }

        private static string Clean(string v)
        {
            if (v == null) return null;
            v = v.Trim();
            return v.Length == 0 || v == "-" ? null : v;
        }

        private static bool SameList(List<string> a, List<string> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if (!string.Equals(a[i], b[i], StringComparison.Ordinal)) return false;
            return true;
        }
    }

    /// <summary>
    /// Changes to write with AttrWriter.ApplyEdit. A scalar value that is blank or "-" deletes its
    /// key, and each family list replaces every existing entry with that base key.
    /// </summary>
    public class AttrEdit
    {
        public readonly Dictionary<string, string> Scalars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, List<string>> Families = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        public bool IsEmpty => Scalars.Count == 0 && Families.Count == 0;
    }
}
