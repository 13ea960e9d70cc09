/*
 * Holds one load entry and converts it to and from a semicolon-separated "key=value" attribute
 * text, with the keys chosen by LoadKind. Format writes the case name, coordinate system,
 * positions and value arrays with invariant-culture numbers. TryParse reads the text back through
 * AttrReader.ParseFields, accepts several alias keys, and keeps the field defaults for missing
 * ones. Positions carry a "len:" or "ratio:" tag taken from ByLength, so a Format/TryParse round
 * trip keeps their meaning. Summary builds a shorter tooltip text from the nonzero components.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using AxisBridge.Attributes;

namespace AxisBridge.Loads
{
    /// <summary>
    /// One load record of an element, read from and written to an attribute string.
    /// </summary>
    public class LoadRow
    {
        /// <summary>
        /// Sanitize also writes "Dead" when Case is blank.
        /// </summary>
        public string Case = "Dead";
        public string System = "Global";     // Global | Local | Projected
        public double Pos = 0.5;             // point load position
        public bool ByLength;                // true: Pos / From / To are lengths from member start
        public double From = 0.0, To = 1.0;  // distributed span (NaN To = to the end)
        public double[] V = new double[6];   // forces then moments, or q1 for distributed loads
        public double[] V2;                  // q2 end values of a varying distributed load
        /// <summary>
        /// Written and read only for SurfacePoint, as the "at=" coordinate triple.
        /// </summary>
        public double X;
        public double Y;
        public double Z;

        /// <summary>
        /// MemberwiseClone copies the scalar fields and the array references; the arrays are then
        /// cloned, so edits to the copy's values leave this row unchanged.
        /// </summary>
        public LoadRow Clone()
        {
            var row = (LoadRow)this.MemberwiseClone();
            row.V = (double[])V.Clone();
            row.V2 = V2 == null ? null : (double[])V2.Clone();
            return row;
        }

        /// <summary>Attribute string, e.g. "LC=Dead; F=-0.25,0,0,0,0,0".</summary>
        public string Format(LoadKind kind)
        {
            var sb = new System.Text.StringBuilder();
            // ';' and '=' separate the fields, so they are replaced by spaces to keep the case
            // name inside one field.
            sb.Append("LC=").Append(Sanitize(Case));
            switch (kind)
            {
                case LoadKind.Nodal:
                    // Nums always writes six values and pads with zeros when V is shorter.
                    sb.Append("; F=").Append(Nums(V, 6));
                    break;
                case LoadKind.MemberPoint:
                    // System is written as stored; only TryParse normalizes it to Global, Local or
                    // Projected.
                    sb.Append("; sys=").Append(System);
                    sb.Append("; at=").Append(PosText(Pos));
                    sb.Append("; F=").Append(Nums(V, 6));
                    break;
                case LoadKind.MemberDist:
                    sb.Append("; sys=").Append(System);
                    sb.Append("; from=").Append(PosText(From));
                    // A NaN end means "to the end" and leaves out "to="; TryParse then restores
                    // NaN for length-based rows.
                    if (!double.IsNaN(To)) sb.Append("; to=").Append(PosText(To));
                    sb.Append("; q1=").Append(Nums(V, 6));
                    // q2 is written only when it differs from q1, so a uniform load is stored as
                    // q1 alone.
                    if (V2 != null && !Same(V, V2)) sb.Append("; q2=").Append(Nums(V2, 6));
                    break;
                case LoadKind.SurfaceArea:
                    sb.Append("; sys=").Append(System);
                    // Area loads store only three components.
                    sb.Append("; q=").Append(Nums(V, 3));
                    break;
                case LoadKind.SurfacePoint:
                    sb.Append("; sys=").Append(System);
                    sb.Append("; at=").Append(N(X)).Append(',').Append(N(Y)).Append(',').Append(N(Z));
                    sb.Append("; F=").Append(Nums(V, 6));
                    break;
            }
            return sb.ToString();
        }

        /// <summary>Short readable summary for the object tooltip.</summary>
        public string Summary(LoadKind kind)
        {
            // Distributed and area loads get lowercase intensity names, and the other kinds get
            // force and moment names.
            string[] names = kind == LoadKind.MemberDist || kind == LoadKind.SurfaceArea
                ? new[] { "qx", "qy", "qz", "mx", "my", "mz" }
                : new[] { "Fx", "Fy", "Fz", "Mx", "My", "Mz" };
            var parts = new List<string>();
            for (int i = 0; i < 6; i++)
                if (Math.Abs(V[i]) > 1e-12) parts.Add(names[i] + "=" + N(V[i]));
            // Only the third end value of a varying load is shown, for example "Dead: qz=-1 ->-3".
            if (V2 != null && !Same(V, V2)) parts.Add("->" + N(V2[2]));
            return Case + ": " + (parts.Count == 0 ? "0" : string.Join(" ", parts.ToArray()));
        }

        private string PosText(double v)
        {
            return (ByLength ? "len:" : "ratio:") + N(v);
        }

        private static string Sanitize(string s)
        {
            // A blank case name falls back to "Dead".
            if (string.IsNullOrWhiteSpace(s)) return "Dead";
            return s.Trim().Replace(";", " ").Replace("=", " ");
        }

        /// <summary>
        /// Compares the first six entries with a 1e-12 tolerance.
        /// </summary>
        public static bool Same(double[] a, double[] b)
        {
            for (int i = 0; i < 6; i++)
                if (Math.Abs(a[i] - b[i]) > 1e-12) return false;
            return true;
        }

        private static string Nums(double[] v, int n)
        {
            var p = new string[n];
            for (int i = 0; i < n; i++) p[i] = N(i < v.Length ? v[i] : 0.0);
            return string.Join(",", p);
        }

        public static string N(double v)
        {
            // Up to nine decimals, with no trailing zeros and no group separators: 2.0 gives "2"
            // and -0.25 gives "-0.25".
            return v.ToString("0.#########", CultureInfo.InvariantCulture);
        }

        // --- parsing ---

        public static bool TryParse(LoadKind kind, string text, out LoadRow row)
        {
            // The row is created before the blank check, so the out value is never null, even when
            // false is returned.
            row = new LoadRow();
            if (string.IsNullOrWhiteSpace(text)) return false;
            var f = AttrReader.ParseFields(text);
            string v;
            // Aliases are tried in order, and the first non-empty value wins.
            if (TryField(f, out v, "LC", "LoadCase", "Case")) row.Case = v;
            if (TryField(f, out v, "sys", "system")) row.System = NormalizeSystem(v);
            switch (kind)
            {
                case LoadKind.Nodal:
                case LoadKind.MemberPoint:
                    // Nodal and MemberPoint share the force parsing; only MemberPoint reads a
                    // position.
                    if (TryField(f, out v, "F", "Force")) ParseInto(v, row.V);
                    if (kind == LoadKind.MemberPoint && TryField(f, out v, "at", "pos", "position"))
                        row.Pos = ParsePos(v, out row.ByLength);
                    return true;
                case LoadKind.MemberDist:
                    if (TryField(f, out v, "q1", "q")) ParseInto(v, row.V);
                    if (TryField(f, out v, "q2")) { row.V2 = new double[6]; ParseInto(v, row.V2); }
                    bool fromLen = false, toLen = false;
                    bool toGiven = false;
                    if (TryField(f, out v, "from", "start")) row.From = ParsePos(v, out fromLen);
                    else row.From = 0.0;
                    if (TryField(f, out v, "to", "end")) { row.To = ParsePos(v, out toLen); toGiven = true; }
                    // A row counts as length-based when either bound carries a length tag.
                    row.ByLength = fromLen || toLen;
                    // A missing end means the member end: "from=len:2" gives From=2 and To=NaN,
                    // while "from=0.2" gives To=1.0.
                    if (!toGiven) row.To = row.ByLength ? double.NaN : 1.0;
                    return true;
                case LoadKind.SurfaceArea:
                    if (TryField(f, out v, "q", "q1")) ParseInto(v, row.V);
                    return true;
                case LoadKind.SurfacePoint:
                    if (TryField(f, out v, "F", "Force")) ParseInto(v, row.V);
                    if (TryField(f, out v, "at", "pos", "position"))
                    {
                        // Missing or unreadable coordinates stay 0.
                        var pt = new double[3];
                        ParseInto(v, pt);
                        row.X = pt[0]; row.Y = pt[1]; row.Z = pt[2];
                    }
                    return true;
            }
            // Reached only for kinds that the switch does not list.
            return false;
        }

        public static string NormalizeSystem(string v)
        {
            string s = (v ?? "").Trim().ToLowerInvariant();
            // Only the first letter counts: "loc" gives Local and "proj" gives Projected; anything
            // else, including empty, gives Global.
            if (s.StartsWith("l")) return "Local";
            if (s.StartsWith("p")) return "Projected";
            return "Global";
        }

        private static bool TryField(Dictionary<string, string> f, out string value, params string[] names)
        {
            foreach (var n in names)
                if (f.TryGetValue(n, out value) && !string.IsNullOrEmpty(value)) return true;
            value = null;
            return false;
        }

        private static void ParseInto(string text, double[] target)
        {
            // Brackets are stripped and each element is parsed on its own: "[1, 2,x]" sets
            // target[0]=1 and target[1]=2, leaves target[2] unchanged, and ignores elements past
            // target's length.
            string[] parts = text.Trim().Trim('[', ']', '(', ')').Split(',');
            for (int i = 0; i < parts.Length && i < target.Length; i++)
            {
                double d;
                if (double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                    target[i] = d;
            }
        }

        /// <summary>"len:2.5" (a length), "0.4" or "ratio:0.4" (a ratio) or "40%" (always a ratio).</summary>
        private static double ParsePos(string text, out bool byLength)
        {
            byLength = false;
            string s = text.Trim();
            double d;
            if (s.EndsWith("%"))
            {
                double.TryParse(s.TrimEnd('%').Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
                // "40%" gives 0.4; the percent form never sets byLength.
                return d / 100.0;
            }
            int colon = s.IndexOf(':');
            if (colon > 0)
            {
                string tag = s.Substring(0, colon).Trim().ToLowerInvariant();
                // Only these tags mean a length; any other tag, such as "ratio", reads as a ratio.
                byLength = tag == "len" || tag == "length" || tag == "abs" || tag == "l";
                s = s.Substring(colon + 1).Trim();
            }
            // A failed parse leaves d at 0, so unreadable text gives position 0.
            double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
            return d;
        }
    }
}
