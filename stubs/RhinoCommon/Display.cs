// Stand-in for Rhino (RhinoCommon), which cannot run here: the viewport. A redraw runs every enabled conduit and
// each draw call prints one line, so that what the viewport would show can be read. Not McNeel's code.
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum PointStyle { Simple, RoundActivePoint }

    public abstract class DisplayConduit
    {
        static readonly List<DisplayConduit> enabled = new List<DisplayConduit>();

        public bool Enabled
        {
            get { return enabled.Contains(this); }
            set { if (!value) enabled.Remove(this); else if (!Enabled) enabled.Add(this); }
        }

        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }

        protected virtual void DrawForeground(DrawEventArgs e) { }

        internal static void DrawAll()
        {
            foreach (DisplayConduit c in enabled.ToArray())
            {
                c.CalculateBoundingBox(new CalculateBoundingBoxEventArgs());
                c.DrawForeground(new DrawEventArgs());
            }
        }
    }

    public class CalculateBoundingBoxEventArgs : EventArgs
    {
        public BoundingBox BoundingBox = BoundingBox.Empty;

        public void IncludeBoundingBox(BoundingBox box) => BoundingBox.Union(box);
    }

    public class DrawEventArgs : EventArgs
    {
        public DisplayPipeline Display { get; } = new DisplayPipeline();
    }

    /// <summary>
    /// Thickness, text height, justification, point style and radius are ignored here, and
    /// DrawCurve reports only the curve's end points, whereas Rhino's pipeline draws with all of
    /// them.
    /// </summary>
    public class DisplayPipeline
    {
        static void Print(string what, string where, Color color) =>
            Console.WriteLine("[viewport] {0} {1} colour {2},{3},{4}", what, where, color.R, color.G, color.B);

        public void DrawArrow(Line line, Color color) => Print("arrow", line.From + " -> " + line.To, color);

        public void Draw2dText(string text, Color color, Point3d worldLocation, bool middleJustified, int height) =>
            Print("text '" + text + "'", "at " + worldLocation, color);

        public void DrawCurve(Curve curve, Color color, int thickness) =>
            Print("curve", curve.PointAtStart + " -> " + curve.PointAtEnd, color);

        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) => Print("point", "at " + point, color);
    }
}
