// Stand-in for Rhino (RhinoCommon), which cannot run here: document objects, their attributes and layers,
// written from how AxisBridge calls them. Not McNeel's code.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType
    {
        /// <summary>
        /// TextDot, Extrusion and EdgeFilter have other values here than in RhinoCommon, where they
        /// are 0x2000, 0x40000000 and 0x200000, so a stored or cast number does not mean the same
        /// in both.
        /// </summary>
        None = 0, Point = 1, Curve = 4, Surface = 8, Brep = 16, Mesh = 32, TextDot = 64, Extrusion = 128,
        EdgeFilter = 256, AnyObject = 0x0FFFFFFF
    }

    public enum ObjectDecoration { None, StartArrowhead, EndArrowhead, BothArrowhead }

    public enum ObjectColorSource { ColorFromLayer, ColorFromObject }

    public class ObjectEnumeratorSettings
    {
        public bool NormalObjects { get; set; } = true;
        public bool LockedObjects { get; set; } = true;
    }

    public class RhinoObject
    {
        internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes, uint serial)
        {
            Geometry = geometry;
            Attributes = attributes;
            RuntimeSerialNumber = serial;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; internal set; }
        public bool IsDeleted { get; internal set; }
        /// <summary>The number the command line and the example host's List show for this object.</summary>
        public uint RuntimeSerialNumber { get; }
        /// <summary>
        /// A bool property in this stub; in RhinoCommon IsSelected is a method that takes
        /// checkSubObjects and returns 0, 1 or 2.
        /// </summary>
        public bool IsSelected { get; private set; }

        /// <summary>The attributes are edited in place here, so there is nothing more to write back.</summary>
        public bool CommitChanges() => !IsDeleted;

        public int Select(bool on)
        {
            IsSelected = on && !IsDeleted;
            return IsSelected ? 1 : 0;
        }
    }

    public class ObjectAttributes
    {
        List<KeyValuePair<string, string>> userStrings = new List<KeyValuePair<string, string>>();

        public int LayerIndex { get; set; }
        public string Name { get; set; }
        public ObjectDecoration ObjectDecoration { get; set; }
        public ObjectColorSource ColorSource { get; set; }
        public Color ObjectColor { get; set; } = Color.Black;

        public string GetUserString(string key)
        {
            int i = userStrings.FindIndex(kv => kv.Key == key);
            return i < 0 ? null : userStrings[i].Value;
        }

        public bool SetUserString(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return false;
            int i = userStrings.FindIndex(kv => kv.Key == key);
            // A null value is stored here as an empty string, whereas RhinoCommon removes the key
            // when the value is null.
            var kvNew = new KeyValuePair<string, string>(key, value ?? "");
            if (i < 0) userStrings.Add(kvNew);
            else userStrings[i] = kvNew;
            return true;
        }

        public bool DeleteUserString(string key) => userStrings.RemoveAll(kv => kv.Key == key) > 0;

        public NameValueCollection GetUserStrings()
        {
            var nv = new NameValueCollection();
            foreach (var kv in userStrings) nv.Add(kv.Key, kv.Value);
            return nv;
        }

        public ObjectAttributes Duplicate()
        {
            var copy = (ObjectAttributes)MemberwiseClone();
            copy.userStrings = new List<KeyValuePair<string, string>>(userStrings);
            return copy;
        }
    }

    public class Layer
    {
        public string Name { get; set; } = "";
        public Guid Id { get; } = Guid.NewGuid();
        public Guid ParentLayerId { get; set; }
        public Color Color { get; set; } = Color.Black;
        public bool IsDeleted { get; internal set; }
        public int Index { get; internal set; } = -1;
        internal LayerTable Table;

        /// <summary>"Parent::Child::Leaf".</summary>
        public string FullPath
        {
            get
            {
                Layer parent = ParentLayerId == Guid.Empty || Table == null ? null : Table.FindId(ParentLayerId);
                return parent == null ? Name : parent.FullPath + "::" + Name;
            }
        }
    }

    /// <summary>What was picked: an object, or an edge or face of a polysurface.</summary>
    public class ObjRef
    {
        readonly RhinoObject obj;
        readonly BrepEdge edge;
        readonly BrepFace face;

        public ObjRef(RhinoObject obj, BrepEdge edge = null, BrepFace face = null)
        {
            this.obj = obj;
            this.edge = edge;
            this.face = face;
        }

        public RhinoObject Object() => obj;
        public Guid ObjectId => obj.Id;
        public Curve Curve() => edge ?? obj.Geometry as Curve;
        public BrepEdge Edge() => edge;
        public BrepFace Face() => face;
        public Brep Brep() => face != null ? face.Brep : obj.Geometry as Brep;
    }
}
