/*
 * Defines the canonical line and surface element types, their display labels, and the Ax_ base
 * keys each type permits. NormalizeLineType and NormalizeSurfaceType map free-text spellings onto
 * the canonical names. The KeyApplies methods answer AttrWriter's cleanup question of whether a
 * key survives on an object of a given type. Ax_Guid, keys that AxKeys.IsKnown rejects, and
 * objects with an unrecognised type keep everything. Cleanup therefore only removes recognised
 * keys that a recognised type does not list.
 */
using System;
using System.Collections.Generic;

namespace AxisBridge.Attributes
{
    public static class AxSchema
    {
        public const string Beam            = "Beam";
        public const string Rib             = "Rib";
        public const string Truss           = "Truss";
        public const string Spring          = "Spring";
        public const string RigidLink       = "RigidLink";
        public const string NodeLink        = "NodeLink";
        public const string EdgeHinge       = "EdgeHinge";
        public const string Simple          = "Simple";

        public const string Shell           = "Shell";
        public const string Plate           = "Plate";
        public const string Membrane        = "Membrane";
        public const string LoadPanel       = "LoadPanel";
        public const string OneWayLoadPanel = "OneWayLoadPanel";

        /// <summary>
        /// Every lookup set is case-insensitive, so stored keys match regardless of their casing.
        /// </summary>
        private static HashSet<string> Set(params string[] keys) => new HashSet<string>(keys, StringComparer.OrdinalIgnoreCase);

        public static readonly string[] LineTypes        = { Beam, Rib, Truss, Spring, RigidLink, NodeLink, EdgeHinge, Simple };
        public static readonly string[] SurfaceTypes     = { Shell, Plate, Membrane, LoadPanel, OneWayLoadPanel };
        /// <summary>
        /// The labels run parallel to LineTypes index by index, eight entries each.
        /// SurfaceTypeLabels likewise pairs with the five SurfaceTypes, so reordering one array
        /// requires reordering its partner.
        /// </summary>
        public static readonly string[] LineTypeLabels   = { Beam, "Rib (beam on a surface edge)", "Truss (axial only)", "Spring element",
                                                              "Rigid link (rigid body)", "Node-node link (coupled DOFs)",
                                                              "Edge hinge (surface edge release)", "Simple line (geometry / line support only)" };
        public static readonly string[] SurfaceTypeLabels= { "Shell domain", "Plate domain", "Membrane domain",
                                                              "Load panel - two-way", "Load panel - one-way" };

        /// <summary>
        /// Every line type allows Ax_Type and Ax_Parts. Rib is Beam plus Ax_Support, while
        /// RigidLink carries nothing beyond those two.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> LineKeys = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase)
        {
            { Beam, Set("Ax_Type", "Ax_Material", "Ax_Section", "Ax_Release", "Ax_LocalAxis", "Ax_Eccentricity",
                        "Ax_PointLoad", "Ax_DistLoad", "Ax_Parts") },
            { Rib,  Set("Ax_Type", "Ax_Material", "Ax_Section", "Ax_Release", "Ax_LocalAxis", "Ax_Eccentricity",
                        "Ax_PointLoad", "Ax_DistLoad", "Ax_Support", "Ax_Parts") },
            { Truss, Set("Ax_Type", "Ax_Material", "Ax_Section", "Ax_Parts") },
            { Spring, Set("Ax_Type", "Ax_Stiffness", "Ax_Parts") },
            { RigidLink, Set("Ax_Type", "Ax_Parts") },
            { NodeLink,  Set("Ax_Type", "Ax_CoupledDOF", "Ax_Parts") },
            { EdgeHinge, Set("Ax_Type", "Ax_Stiffness", "Ax_HingeDomains", "Ax_Parts") },
            { Simple,    Set("Ax_Type", "Ax_Support", "Ax_Parts") }
        };

        /// <summary>
        /// Structural domains share one key set. Load panels carry no material, thickness or
        /// Ax_Parts, so retyping a Shell to LoadPanel drops those keys during cleanup.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> SurfaceKeys = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase)
        {
            { Shell,    Set("Ax_FEType", "Ax_Material", "Ax_Thickness", "Ax_LocalAxis", "Ax_Eccentricity",
                            "Ax_PointLoad", "Ax_DistLoad", "Ax_Parts") },
            { Plate,    Set("Ax_FEType", "Ax_Material", "Ax_Thickness", "Ax_LocalAxis", "Ax_Eccentricity",
                            "Ax_PointLoad", "Ax_DistLoad", "Ax_Parts") },
            { Membrane, Set("Ax_FEType", "Ax_Material", "Ax_Thickness", "Ax_LocalAxis", "Ax_Eccentricity",
                            "Ax_PointLoad", "Ax_DistLoad", "Ax_Parts") },
            { LoadPanel,       Set("Ax_FEType", "Ax_LoadTargets", "Ax_PointLoad", "Ax_DistLoad") },
            { OneWayLoadPanel, Set("Ax_FEType", "Ax_SpanDirection", "Ax_EdgeSpacing", "Ax_SpanTolerance", "Ax_PointLoad", "Ax_DistLoad") }
        };

        /// <summary>
        /// Points have no type key, so the same set applies to every point.
        /// </summary>
        private static readonly HashSet<string> PointKeys = Set("Ax_Support", "Ax_NodalLoad", "Ax_Parts");

        public static string NormalizeLineType(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            // Spaces, hyphens and underscores are removed after lower-casing. For example, "
            // Rigid-Body " becomes "rigidbody", which maps to RigidLink, and "node_node link" maps
            // to NodeLink. Other punctuation is kept, so such spellings map to null.
            switch (raw.Trim().ToLowerInvariant().Replace(" ", "").Replace("-", "").Replace("_", ""))
            {
                case "beam":                           return Beam;
                case "rib":                            return Rib;
                case "truss":                          return Truss;
                case "spring":                         return Spring;
                case "rigid": case "rigidlink": case "rigidbody":             return RigidLink;
                case "link": case "nnlink": case "nodelink": case "nodenodelink": return NodeLink;
                case "hinge": case "edgehinge":        return EdgeHinge;
                case "line": case "simple": case "simpleline": return Simple;
                default:                               return null;
            }
        }

        public static string NormalizeSurfaceType(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            // For example, "One-Way" becomes "oneway", which maps to OneWayLoadPanel, and "Load
            // Panel" becomes "loadpanel", which maps to LoadPanel.
            switch (raw.Trim().ToLowerInvariant().Replace(" ", "").Replace("-", "").Replace("_", ""))
            {
                case "shell":    return Shell;
                case "plate":    return Plate;
                case "membrane": return Membrane;
                case "panel": case "loadpanel": case "twowayloadpanel": case "loadpaneltwoway": return LoadPanel;
                case "loadpaneloneway": case "onewayloadpanel": case "onewaypanel": case "oneway": return OneWayLoadPanel;
                default:         return null;
            }
        }

        public static bool IsLoadPanel(string canonicalSurfaceType)
            => canonicalSurfaceType == LoadPanel || canonicalSurfaceType == OneWayLoadPanel;

        public static bool LineKeyApplies(string type, string baseKey)
        {
            if (IsAlwaysKept(baseKey)) return true;
            string canonical = NormalizeLineType(type);
            // A missing or unrecognised type keeps every key, so an untyped line loses nothing
            // during cleanup.
            if (canonical == null || !LineKeys.TryGetValue(canonical, out var applies)) return true;
            return applies.Contains(baseKey);
        }

        public static bool SurfaceKeyApplies(string feType, string baseKey)
        {
            if (IsAlwaysKept(baseKey)) return true;
            string canonical = NormalizeSurfaceType(feType);
            if (canonical == null || !SurfaceKeys.TryGetValue(canonical, out var applies)) return true;
            return applies.Contains(baseKey);
        }

        /// <summary>
        /// Point keys do not depend on any type value.
        /// </summary>
        public static bool PointKeyApplies(string baseKey) => IsAlwaysKept(baseKey) || PointKeys.Contains(baseKey);

        /// <summary>
        /// Unknown keys are always kept, so custom Ax_ strings that AxKeys doesn't recognise
        /// survive cleanup.
        /// </summary>
        private static bool IsAlwaysKept(string baseKey)
            => string.Equals(baseKey, "Ax_Guid", StringComparison.OrdinalIgnoreCase) || !AxKeys.IsKnown(baseKey);
    }
}
