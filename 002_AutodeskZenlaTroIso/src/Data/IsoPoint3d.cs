/*
 * Wraps a Point3d with a name, diameter, connection type and direction so it can stand in for a
 * plain point: it converts implicitly to Point3d, compares and hashes only by its point, and
 * applies arithmetic to the inner point. As a struct it is copied on assignment, so changes come
 * back as returned values, as with TransformBy. Custom XML serialization writes all five fields as
 * attributes in invariant culture, and ReadXml parses them back.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.ZenlaTro.Iso.Properties;
using Autodesk.AutoCAD.DatabaseServices;


namespace Autodesk.ZenlaTro.Iso.Data
{
    public struct IsoPoint3d : IXmlSerializable
    {
        const string NAME = "Name";
        const string DIAMETER = "Diameter";
        const string CONNECTIONTYPE = "ConnectionType";
        const string DIRECTION = "Direction";
        const string POINT = "Point";

        public string Name;
        public double Diameter;
        public string ConnectionType;
        public Vector3d Direction;
        public Point3d Point;

        #region Constructors
        public IsoPoint3d(double[] point)
            : this(new Point3d(point))
        {

        }
        /// <summary>
        /// A bare point gets no name, zero diameter, no connection type and a zero direction.
        /// </summary>
        public IsoPoint3d(Point3d point)
            : this(null, point, 0, null, new Vector3d())
        { }

        public IsoPoint3d(string name, Point3d point, double diameter, string connectionType, Vector3d direction)
        {
            Name = name;
            Point = point;
            Diameter = diameter;
            ConnectionType = connectionType;
            Direction = direction;
        }
        #endregion

        /// <summary>
        /// transforms the ISO point by applying a matrix.
        /// </summary>
        /// <param name="matrix"></param>
        /// <returns>the tranfromaed isopoint</returns>
        public IsoPoint3d TransformBy(Matrix3d matrix)
        {
            // Works on a copy, so the value it is called on is unchanged.
            IsoPoint3d clone = this;
            clone.Point = Point.TransformBy(matrix);
            // A zero direction means none was given, so it is left zero rather than transformed.
            if (!Direction.IsZeroLength())
                clone.Direction = Direction.TransformBy(matrix);
            return clone;
        }

        /// <summary>
        /// these helper function make it so the act like a Point3d
        /// </summary>
        /// <param name="isoPoint"></param>
        /// <returns>point3d</returns>
        public static implicit operator Point3d(IsoPoint3d isoPoint)
        {
            return isoPoint.Point;
        }

        // operator's for making this point3d compatible
        public static bool operator ==(IsoPoint3d a, Point3d b)
        {
            // Equality looks only at Point, so values with different names or diameters but the
            // same coordinates are equal, matching GetHashCode. Comparing two IsoPoint3d values
            // also binds here, because the right operand converts implicitly to Point3d.
            return a.Equals(b);
        }

        public static bool operator !=(IsoPoint3d a, Point3d b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            if (obj is Point3d)
                return this.Point == (Point3d)obj;
            return obj is IsoPoint3d && this.Point == (Point3d)(IsoPoint3d)obj;
        }

        public override int GetHashCode()
        {
            return this.Point.GetHashCode();
        }

        // operator's that make is so that we operate on the inner point 

        public static Vector3d operator -(IsoPoint3d a, IsoPoint3d b)
        {
            return a.Point - b.Point;
        }

        public static Point3d operator -(IsoPoint3d pt, Vector3d vec)
        {
            return pt.Point - vec;
        }

        public static Point3d operator +(IsoPoint3d pt, Vector3d vec)
        {
            return pt.Point + vec;
        }

        public override string ToString()
        {
            // The argument order Name, Point, Diameter, Direction, ConnectionType must match the
            // placeholders in the resource string.
            return string.Format(CultureInfo.CurrentCulture, Resources.ToStringIsoPoint3d, new object[] { Name, Point, Diameter, Direction, ConnectionType });
        }

        /// <summary>
        /// This property is not used
        /// </summary>
        /// <returns>Null</returns>
        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            try
            {
                Name = reader.GetAttribute(NAME);
                // Invariant culture matches WriteXml, so stored files read the same under any user
                // locale.
                Diameter = double.Parse(reader.GetAttribute(DIAMETER), CultureInfo.InvariantCulture);
                ConnectionType = reader.GetAttribute(CONNECTIONTYPE);

                // Direction and Point are stored as text like "(1,2,3)"; splitting on the
                // parentheses and commas and dropping empty pieces leaves the three numbers.
                char[] delimiters = new char[] { '(', ',', ')' };

                Direction = new Vector3d(reader.GetAttribute(DIRECTION).Split(delimiters, StringSplitOptions.RemoveEmptyEntries)
                           .Select<string, double>(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray());
                Point = new Point3d(reader.GetAttribute(POINT).Split(delimiters, StringSplitOptions.RemoveEmptyEntries).Select<string, double>(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray());
            }
            catch (Exception)
            { }
            // A parse failure above is swallowed, so fields set before it keep their new values
            // and the rest keep their earlier ones; Skip then moves past the element in every
            // case.
            reader.Skip();
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteAttributeString(NAME, Name);
            writer.WriteAttributeString(DIAMETER, Diameter.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString(CONNECTIONTYPE, ConnectionType);
            // Vector and point text uses the parenthesized comma form that ReadXml splits;
            // invariant culture keeps the decimal point from clashing with the comma separator.
            writer.WriteAttributeString(DIRECTION, Direction.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString(POINT, Point.ToString(CultureInfo.InvariantCulture));
        }
    }
}
