/*
 * Keeps a project's materials, sections and load cases as one JSON string in the Rhino document's
 * string table, under a fixed section and entry. Load deserializes that string, and falls back to
 * a built-in default set when nothing is stored or the text cannot be read. Save normalizes the
 * lists before writing them, so the stored lists hold no null entries, no blank names, and no
 * names that differ only by case or surrounding spaces. The Ensure methods add a name only when it
 * is absent and return true, which tells the caller to call Save. LibSection derives display text
 * and conventional names from its shape and its B/H/T dimensions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Rhino;

namespace AxisBridge.Library
{
    /// <summary>One model material. <see cref="Family"/> is informational (Steel/Concrete/Timber/Other).</summary>
    public class LibMaterial
    {
        /// <summary>
        /// Both default to empty strings; Normalize later drops entries whose trimmed name is
        /// empty.
        /// </summary>
        [JsonProperty("name")]   public string Name   { get; set; } = "";
        [JsonProperty("family")] public string Family { get; set; } = "";
    }

    /// <summary>
    /// One model section. <see cref="Shape"/> says how it is created in AxisVM:
    /// Catalog = find it by name in the AxisVM library, Rectangle/Circle/Pipe/RectHollow = a
    /// parametric section defined by B, H and T.
    /// </summary>
    public class LibSection
    {
        /// <summary>
        /// Describe and AutoName compare Shape against these constants exactly, so a differently
        /// cased value such as "rectangle" is handled as a catalog section.
        /// </summary>
        public const string Catalog = "Catalog";
        public const string Rectangle = "Rectangle";
        public const string Circle = "Circle";
        public const string Pipe = "Pipe";
        public const string RectHollow = "RectHollow";

        public static readonly string[] Shapes = { Catalog, Rectangle, Circle, Pipe, RectHollow };

        [JsonProperty("name")]  public string Name  { get; set; } = "";
        /// <summary>
        /// A JSON entry without "shape" therefore reads as a catalog section, and its B, H and T
        /// stay 0.
        /// </summary>
        [JsonProperty("shape")] public string Shape { get; set; } = Catalog;
        [JsonProperty("b")] public double B { get; set; } // width [mm]
        [JsonProperty("h")] public double H { get; set; } // height / diameter [mm]
        [JsonProperty("t")] public double T { get; set; } // wall thickness [mm]

        public string Describe()
        {
            // Shape values not in the listed cases, including null and other casings, take the
            // default branch.
            switch (Shape)
            {
                case Rectangle:
                    // The invariant culture keeps a decimal point whatever Rhino's locale is;
                    // B=300, H=500 gives "Rectangle b=300 h=500 mm".
                    return string.Format(CultureInfo.InvariantCulture, "Rectangle b={0} h={1} mm", B, H);
                case Circle:
                    // Circle and Pipe use H as the diameter, and B is not read for them.
                    return string.Format(CultureInfo.InvariantCulture, "Circle d={0} mm", H);
                case Pipe:
                    return string.Format(CultureInfo.InvariantCulture, "Pipe d={0} t={1} mm", H, T);
                case RectHollow:
                    return string.Format(CultureInfo.InvariantCulture, "Hollow rect b={0} h={1} t={2} mm", B, H, T);
                default:
                    return "AxisVM catalog profile";
            }
        }

        /// <summary>Conventional name, e.g. 300x500.</summary>
        public string AutoName()
        {
            switch (Shape)
            {
                case Rectangle: return string.Format(CultureInfo.InvariantCulture, "{0}x{1}", B, H);
                case Circle: return string.Format(CultureInfo.InvariantCulture, "D{0}", H);
                case Pipe: return string.Format(CultureInfo.InvariantCulture, "CHS{0}x{1}", H, T);
                // H comes before B here: H=200, B=100, T=8 gives "RHS200x100x8".
                case RectHollow: return string.Format(CultureInfo.InvariantCulture, "RHS{0}x{1}x{2}", H, B, T);
                // Catalog and unknown shapes keep the stored name, since they have no dimensions
                // to build one from.
                default: return Name;
            }
        }
    }

    /// <summary>
    /// Name is the identity used for lookup and duplicate removal; Description is free text and is
    /// never compared.
    /// </summary>
    public class LibLoadCase
    {
        [JsonProperty("name")]        public string Name        { get; set; } = "";
        [JsonProperty("description")] public string Description { get; set; } = "";
    }

    /// <summary>
    /// The model library: what materials, sections and load cases a project uses.
    /// Stored as JSON inside the Rhino document.
    /// </summary>
    public class AxLibrary
    {
        /// <summary>
        /// Section and entry keys of the document string table that holds the serialized library.
        /// </summary>
        const string DocSection = "AxisBridge";
        const string DocEntry = "Library";

        /// <summary>
        /// The initializers give empty lists, but JSON can still assign null explicitly, and
        /// Normalize replaces that null.
        /// </summary>
        [JsonProperty("materials")]  public List<LibMaterial>  Materials  { get; set; } = new List<LibMaterial>();
        [JsonProperty("sections")]   public List<LibSection>   Sections   { get; set; } = new List<LibSection>();
        [JsonProperty("loadCases")]  public List<LibLoadCase>  LoadCases  { get; set; } = new List<LibLoadCase>();

        /// <summary>Known materials offered as presets.</summary>
        public static readonly string[][] MaterialPresets = {
            new[] { "Steel", "S235" }, new[] { "Steel", "S275" }, new[] { "Steel", "S355" }, new[] { "Steel", "S460" },
            new[] { "Concrete", "C20/25" }, new[] { "Concrete", "C25/30" }, new[] { "Concrete", "C30/37" }, new[] { "Concrete", "C35/45" }, new[] { "Concrete", "C40/50" }, new[] { "Concrete", "C45/55" },
            new[] { "Timber", "C24" }, new[] { "Timber", "GL24h" }, new[] { "Timber", "GL28h" }, new[] { "Timber", "GL32h" }
        };

        /// <summary>Common section catalog names offered as presets.</summary>
        public static readonly string[] SectionPresets =
        {
            "IPE200", "IPE240", "IPE300", "IPE360", "IPE400", "HEA160", "HEA200", "HEA240", "HEA300",
            "HEB200", "HEB300", "UPN200", "SHS100x100x6", "RHS200x100x8", "CHS168.3x8"
        };

        public static AxLibrary Load(RhinoDoc doc)
        {
            // With a null document the null-conditional yields null, so Load returns the defaults.
            string json = doc?.Strings.GetValue(DocSection, DocEntry);
            if (!string.IsNullOrEmpty(json))
            {
                try
                {
                    // The JSON text "null" deserializes to null, which falls through to the
                    // defaults below.
                    var lib = JsonConvert.DeserializeObject<AxLibrary>(json);
                    if (lib != null) { lib.Normalize(); return lib; }
                }
                catch (Exception ex)
                {
                    // A read error is reported on the command line rather than thrown, and the
                    // stored string stays as it is until the next Save replaces it.
                    RhinoApp.WriteLine("AxisBridge: the stored library could not be read (" + ex.Message +
                                       "); using defaults.");
                }
            }
            // Reached for a null document, an empty entry, a null result or a parse exception.
            return Defaults();
        }

        public void Save(RhinoDoc doc)
        {
            // With no document, nothing is written and nothing is normalized.
            if (doc == null) return;
            Normalize();
            // Compact single-line JSON that overwrites any earlier entry under the same keys.
            doc.Strings.SetString(DocSection, DocEntry, JsonConvert.SerializeObject(this, Formatting.None));
        }

        public static AxLibrary Defaults()
        {
            // Each call builds a new instance, so callers may change it freely; the collection
            // initializers add to the lists that the property initializers created.
            return new AxLibrary
            {
                Materials = { new LibMaterial { Name = "S355", Family = "Steel" },
                              new LibMaterial { Name = "C30/37", Family = "Concrete" },
                              new LibMaterial { Name = "GL24h", Family = "Timber" } },
                Sections = { new LibSection { Name = "IPE300", Shape = LibSection.Catalog },
                             new LibSection { Name = "HEA200", Shape = LibSection.Catalog },
                             new LibSection { Name = "300x500", Shape = LibSection.Rectangle, B = 300, H = 500 } },
                LoadCases = { new LibLoadCase { Name = "Dead", Description = "Permanent - self weight / finishes" },
                              new LibLoadCase { Name = "Live", Description = "Imposed / variable" } }
            };
        }

        /// <summary>Trim, drop empty/duplicate entries.</summary>
        public void Normalize()
        {
            // These guards cover lists that JSON set to null, so Distinct never receives null.
            if (Materials == null) Materials = new List<LibMaterial>();
            if (Sections == null) Sections = new List<LibSection>();
            if (LoadCases == null) LoadCases = new List<LibLoadCase>();
            // Each call builds a new list in which the first occurrence of a name wins: "S355"
            // followed by " s355 " keeps only the first. Names are trimmed for the comparison
            // only; the kept entry's Name is stored as it was.
            Materials = Distinct(Materials, m => m.Name);
            Sections = Distinct(Sections, s => s.Name);
            LoadCases = Distinct(LoadCases, c => c.Name);
        }

        private static List<T> Distinct<T>(List<T> items, Func<T, string> name)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<T>();
            foreach (var item in items)
            {
                // Null elements, which JSON can produce, are dropped without any message.
                if (item == null) continue;
                string n = (name(item) ?? "").Trim();
                // seen.Add returns false for a name already taken under the case-insensitive
                // comparer, and that later duplicate is skipped.
                if (n.Length == 0 || !seen.Add(n)) continue;
                result.Add(item);
            }
            return result;
        }

        public List<string> MaterialNames()
        {
            // Names are returned in library order, one per entry.
            return Names(Materials, m => m.Name);
        }

        public List<string> SectionNames()
        {
            return Names(Sections, s => s.Name);
        }

        public List<string> LoadCaseNames()
        {
            return Names(LoadCases, c => c.Name);
        }

        private static List<string> Names<T>(List<T> items, Func<T, string> name)
        {
            var result = new List<string>();
            foreach (var item in items) result.Add(name(item));
            return result;
        }

        public LibSection FindSection(string name)
        {
            // The name is matched case-insensitively but is not trimmed here. The first match is
            // returned, or null when there is none.
            foreach (var s in Sections)
                if (string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }

        /// <summary>True when the library changed; the caller stores it.</summary>
        public bool EnsureMaterial(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            // The stored names are compared against the trimmed argument, so "s355 " finds an
            // existing "S355", returns false and adds nothing.
            foreach (var m in Materials)
                if (string.Equals(m.Name, name.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
            // GuessFamily trims and uppercases on its own, so passing the untrimmed name is
            // harmless.
            Materials.Add(new LibMaterial { Name = name.Trim(), Family = GuessFamily(name) });
            return true;
        }

        /// <summary>A new name becomes a catalog section, or a rectangle when it reads as BxH.</summary>
        public bool EnsureSection(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            // FindSection does not trim, so the name is trimmed before the lookup.
            if (FindSection(name.Trim()) != null) return false;
            var s = new LibSection { Name = name.Trim(), Shape = LibSection.Catalog };
            double b, h;
            // "300x500" becomes a rectangle with B=300 and H=500. "IPE300" has no separator, and
            // "RHS200x100x8" has two separators, so both stay catalog sections.
            if (TryParseRect(name, out b, out h)) { s.Shape = LibSection.Rectangle; s.B = b; s.H = h; }
            Sections.Add(s);
            return true;
        }

        public bool EnsureLoadCase(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            foreach (var c in LoadCases)
                if (string.Equals(c.Name, name.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
            // A load case added this way gets an empty description.
            LoadCases.Add(new LibLoadCase { Name = name.Trim() });
            return true;
        }

        /// <summary>Family guessed from the material name; a hint only.</summary>
        public static string GuessFamily(string name)
        {
            // The name is uppercased with all spaces removed, so "gl 24h" is tested as "GL24H".
            string n = (name ?? "").Trim().ToUpperInvariant().Replace(" ", "");
            // The timber test runs before the concrete test because both can start with C. "C24"
            // has no slash and at most three characters, so it is Timber, while "C30/37" fails
            // this test and is Concrete below.
            if (n.StartsWith("GL") || (n.StartsWith("C") && !n.Contains("/") && n.Length <= 3) ||
                (n.StartsWith("D") && n.Length <= 3)) return "Timber";
            if (n.StartsWith("C") && n.Contains("/")) return "Concrete";
            // "S355" is Steel; any name that matches none of these tests is Other.
            if (n.StartsWith("S")) return "Steel";
            return "Other";
        }

        /// <summary>"300x500" / "300X500" / "300 x 500" - millimetres. False when not a rectangle name.</summary>
        public static bool TryParseRect(string text, out double b, out double h)
        {
            // Both outputs are zeroed first, so a false result always leaves b and h at 0.
            b = h = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Lowercasing makes 'X' act as a separator, and '*' is mapped to 'x' as well; "300 x
            // 500" splits into "300 " and " 500", which are trimmed below.
            var parts = text.Trim().ToLowerInvariant().Replace('*', 'x').Split('x');
            // Exactly one separator is required, so names like "SHS100x100x6" are rejected.
            if (parts.Length != 2) return false;
            // Float style accepts a decimal point and an exponent but not thousands separators,
            // and both sizes must be positive, so "300x0" returns false.
            return double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out b) &&
                   double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out h) &&
                   b > 0 && h > 0;
        }
    }
}
