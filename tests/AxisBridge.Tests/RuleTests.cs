/*
 * Tests the attribute rules directly on objects added to an empty `RhinoDoc`. The areas covered
 * are key and family naming in `AxKeys`, reading through `AttrReader`, per-type writing through
 * `AttrWriter.ApplyEdit`, merging several objects into a `SelectionState`, and `LoadRow` parsing
 * and formatting. Parsed load text is checked against its canonical form, so these tests pin down
 * how loose input is normalised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AxisBridge.Attributes;
using AxisBridge.Loads;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace AxisBridge.Tests
{
    /// <summary>The attribute rules the jobs rest on, against stand-in documents.</summary>
    public class RuleTests
    {
        /// <summary>
        /// User strings come as key, value pairs; an odd count throws on the missing value. Each
        /// line runs 1000 units along X.
        /// </summary>
        static RhinoObject AddLine(RhinoDoc doc, params string[] userStrings)
        {
            var attrs = new ObjectAttributes();
            for (int i = 0; i < userStrings.Length; i += 2) attrs.SetUserString(userStrings[i], userStrings[i + 1]);
            return doc.Objects.FindId(doc.Objects.AddCurve(new LineCurve(Point3d.Origin, new Point3d(1000, 0, 0)), attrs));
        }

        [Fact]
        public void FamiliesAreReadInSuffixOrderAndOnlyDigitSuffixesCount()
        {
            Assert.Equal("Ax_PointLoad", AxKeys.BaseKey("Ax_PointLoad.12"));
            // Only an all-digit suffix marks a family member, so `.v2` is kept and the key is not
            // recognised.
            Assert.Equal("Ax_Note.v2", AxKeys.BaseKey("Ax_Note.v2"));
            Assert.Equal("Ax_NodalLoad", AxKeys.FamilyKey("Ax_NodalLoad", 0));
            Assert.Equal("Ax_NodalLoad.3", AxKeys.FamilyKey("Ax_NodalLoad", 3));
            Assert.False(AxKeys.IsKnown("Ax_Note.v2"));
            // Members are stored out of order, and `.3` holds only a dash.
            RhinoObject o = AddLine(new RhinoDoc(), "Ax_DistLoad.10", "ten", "Ax_DistLoad", "zero", "Ax_DistLoad.2", "two",
                "Ax_DistLoad.3", " - ", "Ax_Section", "IPE300", "Note", "x");
            // Suffixes sort numerically (0, 2, 10) rather than as text, and the dash-only member
            // is left out of the list.
            Assert.Equal(new[] { "zero", "two", "ten" }, AttrReader.GetAttributeList(o, "Ax_DistLoad"));
            // The count includes the dash-only member: four `Ax_DistLoad` keys plus `Ax_Section`,
            // while `Note` is not counted.
            Assert.Equal(5, AttrReader.GetAxAttributes(o).Count);
        }

        [Fact]
        public void ApplyEditWritesFamiliesAndCleansUpPerType()
        {
            var doc = new RhinoDoc();
            RhinoObject o = AddLine(doc, "Ax_Type", "Beam", "Ax_Release", "pin", "Ax_Material", "S355", "Ax_PointLoad.1", "old",
                "Ax_UserTag", "keep", "Comment", "keep");
            var edit = new AttrEdit();
            edit.Scalars["Ax_Type"] = "truss";
            // A dash value removes the key, and the section value is trimmed on write.
            edit.Scalars["Ax_Material"] = "-";
            edit.Scalars["Ax_Section"] = " CHS168.3x8 ";
            // The blank family entry is dropped, not kept as an empty member.
            edit.Families["Ax_PointLoad"] = new List<string> { "a", " ", "b" };
            Assert.Equal(1, AttrWriter.ApplyEdit(doc, new[] { o }, edit, AxGeomKind.Line));

            var keys = o.Attributes.GetUserStrings().AllKeys.OrderBy(k => k).ToArray();
            // After switching to truss, `Ax_Release` and the point-load family are cleared and
            // `Ax_Material` is deleted. `Ax_Guid` is stamped, while non-structural keys survive.
            Assert.Equal(new[] { "Ax_Guid", "Ax_Section", "Ax_Type", "Ax_UserTag", "Comment" }, keys);
            Assert.Equal("CHS168.3x8", o.Attributes.GetUserString("Ax_Section"));
            Assert.Equal(o.Id.ToString(), o.Attributes.GetUserString("Ax_Guid"));

            edit.Scalars["Ax_Type"] = "Beam";
            AttrWriter.ApplyEdit(doc, new[] { o }, edit, AxGeomKind.Line);
            // Back on Beam the family is written; with the blank dropped, `b` moves up to index 1.
            Assert.Equal("a", o.Attributes.GetUserString("Ax_PointLoad"));
            Assert.Equal("b", o.Attributes.GetUserString("Ax_PointLoad.1"));
        }

        [Fact]
        public void SelectionStateTellsSameVariesAbsentAndTheUsedLoadCases()
        {
            var doc = new RhinoDoc();
            var objects = new List<RhinoObject>
            {
                AddLine(doc, "Ax_Material", "S355", "Ax_Section", "IPE300", "Ax_PointLoad", "LC=Snow; F=1", "Ax_DistLoad", "LC=Dead; q1=1"),
                AddLine(doc, "Ax_Material", " S355 ", "Ax_Section", "HEA200", "Ax_PointLoad", "LC=Snow; F=1", "Ax_DistLoad", "LC=Wind; q1=1"),
            };
            SelectionState s = SelectionState.From(objects, new[] { "Ax_Material", "Ax_Section", "Ax_Parts" },
                new[] { "Ax_PointLoad", "Ax_DistLoad", "Ax_NodalLoad" });
            // The padded `" S355 "` compares equal to `"S355"`, so the field is Same.
            Assert.Equal(FieldState.Of("S355"), s.Get("Ax_Material"));
            Assert.Equal(FieldStateKind.Varies, s.Get("Ax_Section").Kind);
            Assert.Equal(FieldStateKind.AbsentAll, s.Get("Ax_Parts").Kind);
            Assert.Equal(FieldStateKind.Same, s.GetFamilyState("Ax_PointLoad").Kind);
            Assert.Equal(new[] { "LC=Snow; F=1" }, s.GetFamily("Ax_PointLoad"));
            Assert.Equal(FieldStateKind.Varies, s.GetFamilyState("Ax_DistLoad").Kind);
            // A family whose lists differ between objects reports no common list.
            Assert.Empty(s.GetFamily("Ax_DistLoad"));
            Assert.Equal(FieldStateKind.AbsentAll, s.GetFamilyState("Ax_NodalLoad").Kind);
            // Load cases are listed once each in first-seen order: Snow, Dead, then Wind from the
            // second object.
            Assert.Equal(new[] { "Snow", "Dead", "Wind" }, s.UsedLoadCases);
        }

        [Theory]
        [InlineData(LoadKind.Nodal, "LC=Live; F=1,0,-2.5,0,0,0")]
        [InlineData(LoadKind.MemberPoint, "LC=Dead; sys=Local; at=len:2500; F=0,0,-10,0,0,0")]
        [InlineData(LoadKind.MemberDist, "LC=Dead; sys=Global; from=len:0; q1=0,0,-5,0,0,0; q2=0,0,-8,0,0,0")]
        [InlineData(LoadKind.SurfaceArea, "LC=Snow; sys=Projected; q=0,0,-1.2")]
        [InlineData(LoadKind.SurfacePoint, "LC=Dead; sys=Global; at=1000,2000,0; F=0,0,-10,0,0,0")]
        public void LoadRowsReadBackAsTheyWereWritten(LoadKind kind, string text)
        {
            Assert.True(LoadRow.TryParse(kind, text, out LoadRow row));
            // Text already in canonical form must format back to exactly the same string.
            Assert.Equal(text, row.Format(kind));
        }

        [Fact]
        public void LoadRowPositionsAndEndValuesFollowTheirRules()
        {
            // `case=` is read as `LC`, `40%` and a bare `0.8` become ratios, and `q` becomes `q1`,
            // padded to six components with `sys` defaulting to Global.
            LoadRow.TryParse(LoadKind.MemberDist, "case=Live; from=40%; to=0.8; q=0,0,-3", out LoadRow ratio);
            Assert.False(ratio.ByLength);
            Assert.Equal("LC=Live; sys=Global; from=ratio:0.4; to=ratio:0.8; q1=0,0,-3,0,0,0", ratio.Format(LoadKind.MemberDist));
            // Equal `q1` and `q2` describe a uniform load, so `To` stays NaN and the formatted
            // text drops `q2`.
            LoadRow.TryParse(LoadKind.MemberDist, "LC=Dead; from=len:500; q1=0,0,-3; q2=0,0,-3", out LoadRow uniform);
            Assert.True(double.IsNaN(uniform.To));
            Assert.Equal("LC=Dead; sys=Global; from=len:500; q1=0,0,-3,0,0,0", uniform.Format(LoadKind.MemberDist));
            Assert.Equal("Dead: qz=-3", uniform.Summary(LoadKind.MemberDist));
            // Blank text does not parse.
            Assert.False(LoadRow.TryParse(LoadKind.Nodal, " ", out _));
        }
    }
}
