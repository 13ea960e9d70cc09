using System;
using System.Collections.Generic;
using System.Globalization;

namespace AxisBridge.Attributes
{
    /// <summary>
    /// Attribute keys of the model objects, and the rules for keys that may occur several times
    /// on one object, told apart by a ".N" instance suffix.
    /// </summary>
    public static class AxKeys
    {
        public const string Prefix = "Ax_";
        public const string Guid = Prefix + "Guid";
        public const string Support = Prefix + "Support";
        public const string NodalLoad = Prefix + "NodalLoad";
        public const string Type = Prefix + "Type";
        public const string Material = Prefix + "Material";
        public const string Section = Prefix + "Section";
        public const string Release = Prefix + "Release";
        public const string LocalAxis = Prefix + "LocalAxis";
        public const string Eccentricity = Prefix + "Eccentricity";
        public const string PointLoad = Prefix + "PointLoad";
        public const string DistLoad = Prefix + "DistLoad";
        public const string Stiffness = Prefix + "Stiffness";
        public const string HingeDomains = Prefix + "HingeDomains";
        public const string CoupledDof = Prefix + "CoupledDOF";
        public const string FeType = Prefix + "FEType";
        public const string Thickness = Prefix + "Thickness";
        public const string SpanDirection = Prefix + "SpanDirection";
        public const string EdgeSpacing = Prefix + "EdgeSpacing";
        public const string SpanTolerance = Prefix + "SpanTolerance";
        public const string LoadTargets = Prefix + "LoadTargets";
        public const string Parts = Prefix + "Parts";

        /// <summary>Keys that may occur several times. Everything else is singular.</summary>
        public static readonly string[] Families =
            new[] { NodalLoad, PointLoad, DistLoad };

        /// <summary>Exact single-valued keys. This is a manifest, not an open Ax_ namespace.</summary>
        private static readonly HashSet<string> ExactKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Guid, Support, Type, Material, Section, Release, LocalAxis, Eccentricity, Stiffness, HingeDomains,
            CoupledDof, FeType, Thickness, SpanDirection, EdgeSpacing, SpanTolerance, LoadTargets, Parts
        };

        /// <summary>Key without its ".N" instance suffix. Only an all-digit suffix is stripped,
        /// so a user tag with its own dot survives untouched.</summary>
        public static string BaseKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return key;
            int dot = key.LastIndexOf('.');
            // A leading dot (".5"), a trailing dot ("Ax_NodalLoad.") or no dot at all leaves the
            // key as it is.
            if (dot <= 0 || dot == key.Length - 1) return key;
            // "Ax_NodalLoad.2" becomes "Ax_NodalLoad", while "Ax_Tag.v2" keeps its dot and suffix
            // because "v2" is not all digits.
            for (int i = dot + 1; i < key.Length; i++)
                if (!char.IsDigit(key[i])) return key;
            return key.Substring(0, dot);
        }

        /// <summary>Instance suffix of a key as an int; 0 = no suffix.</summary>
        public static int SuffixOf(string key)
        {
            if (string.IsNullOrEmpty(key)) return 0;
            int dot = key.LastIndexOf('.');
            if (dot <= 0) return 0;
            int n;
            // A suffix that does not parse as an int gives 0, the same as no suffix, so
            // "Ax_PointLoad" and "Ax_PointLoad.0" both read as instance 0.
            return int.TryParse(key.Substring(dot + 1), out n) ? n : 0;
        }

        public static string FamilyKey(string baseKey, int index)
        {
            // Instance 0 is the bare key with no suffix. FamilyKey(PointLoad, 2) gives
            // "Ax_PointLoad.2". The invariant culture keeps the digits plain ASCII.
            return index == 0 ? baseKey : baseKey + "." + index.ToString(CultureInfo.InvariantCulture);
        }

        public static bool IsFamily(string baseKey)
        {
            // The match ignores case, like the comparer of ExactKeys.
            foreach (var f in Families) if (string.Equals(f, baseKey, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>True for a manifest key or a key of a multi-instance family.</summary>
        public static bool IsKnown(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            // The suffix is stripped before the lookup, so a suffixed singular key such as
            // "Ax_Support.1" also counts as known.
            string b = BaseKey(key);
            return ExactKeys.Contains(b) || IsFamily(b);
        }
    }
}
