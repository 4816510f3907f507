/*
 * Describes a pipe fitting drawn as a symbol: its symbol name, scale, offset, kind flags and an
 * in-plane rotation, serialized to XML together with the fitting subtypes listed below. The copy
 * constructor and Clone duplicate every setting. SetOrientation derives Rotation from the
 * direction of the nearest connection point of a neighbouring run component, flipped for some
 * fitting kinds and measured around NormalVector.
 */
using System;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Config;
using Autodesk.ZenlaTro.Iso.Core;
using Autodesk.ZenlaTro.Iso.Properties;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Data
{
    /// <summary>
    ///     Fitting
    /// </summary>
    [XmlInclude(typeof(Bolt))]
    [XmlInclude(typeof(Connector))]
    [XmlInclude(typeof(Elbow))]
    [XmlInclude(typeof(Flange))]
    [XmlInclude(typeof(EndConnection))]
    [XmlInclude(typeof(Reducer))]
    [XmlInclude(typeof(AnchorFitting))]
    public class Fitting : PipeRunComponent, ISymbolComponent
    {
        /// <summary>
        /// Shared by every Fitting through ConnectionPointNames: the start, end and centre
        /// parameter names, in that order; subclasses may override the property to return another
        /// list.
        /// </summary>
        static readonly ReadOnlyCollection<string> _connectionPointNames = new ReadOnlyCollection<string>(new string[] { StartParameter, EndParameter, CenterParameter });
        [XmlAttribute]
        public virtual string SymbolName { get; set; }
        [XmlAttribute]
        public double Scale { get; set; }     
        [XmlIgnore]
        public Vector3d Offset { get; set; }
        [XmlIgnore]
        public bool IsEccentric { get; set; }
        [XmlIgnore]
        public bool IsFloor { get; set; }
        [XmlIgnore]
        public bool IsCap { get; set; }
        [XmlIgnore]
        public bool IsPlug { get; set; }
        [XmlIgnore]
        public bool IsBlindFlange { get; set; }
        [XmlIgnore]
        public bool IsStubEnd { get; set; }
        [XmlIgnore]
        public bool IsElbowReducing { get; set; }
        [XmlIgnore]
        public bool IsNipple { get; set; }

        /// <summary>
        /// Angle in radians about NormalVector, set by SetOrientation; it is a public field, so the
        /// XML serializer writes it as an attribute like the properties.
        /// </summary>
        [XmlAttribute]
        public double Rotation;
        [XmlAttribute]
        public double[] SpindleDirection;
        [XmlAttribute]
        public double RepadRotation { get; set; }
        [XmlIgnore]
        public Vector3d RepadNormalVector { get; set; }
        [XmlIgnore]
        public virtual ReadOnlyCollection<string> ConnectionPointNames
        {
            get { return _connectionPointNames; }
        }
        [XmlAttribute]
        public bool IsAddOn;

        /// <summary>
        ///     Constructor
        /// </summary>
        public Fitting()
        {
            // Default symbol scale for new fittings; setting IsoComponent.Config replaces it with
            // the configured symbol scale when the fitting is that component's representation.
            Scale = 20;
        }

        public Fitting(Fitting obj)
            : base(obj)
        {
            SymbolName = obj.SymbolName;
            Rotation = obj.Rotation;
            Offset = obj.Offset;
            Scale = obj.Scale;

            RepadNormalVector = obj.RepadNormalVector;
            RepadRotation = obj.RepadRotation;

            IsAddOn = obj.IsAddOn;

            IsEccentric = obj.IsEccentric;
            IsFloor = obj.IsFloor;
            IsCap = obj.IsCap;
            IsPlug = obj.IsPlug;
            IsBlindFlange = obj.IsBlindFlange;
            IsStubEnd = obj.IsStubEnd;
            IsElbowReducing = obj.IsElbowReducing;
            IsNipple = obj.IsNipple;

            // The array is cloned so the copy and the source never share one spindle direction
            // array; a null source leaves the copy's field null.
            if (obj.SpindleDirection != null)
                SpindleDirection = (double[])obj.SpindleDirection.Clone();
        }

        public override Component Clone()
        {
            return new Fitting(this);
        }

        /// <summary>
        ///     Set Orientation of Component
        /// </summary>
        public void SetOrientation(PipeRunComponent comp)
        {
            if (comp == null)
            {
                throw new ArgumentNullException();
            }
            // Only point-like fittings get a rotation; any other fitting returns here with
            // Rotation untouched.
            if (!Util.IsPointComponent(this))
            {
                return;
            }

            // Reference-dimension points are skipped, and the remaining points are sorted by
            // distance from this fitting's centre, so First is the connection nearest to it; if
            // none remain, First throws.
            var connPts = comp.ConnectionPoints
                .Where(c => !c.Name.Contains(ReferenceDimensionComponent.REFERENCE_PREFIX))
                .OrderBy(p => CenterPoint.DistanceTo((Point3d)p));

            var vec = connPts.First().Direction;
            var isEnd = this is Connector;

            // Only the first matching case applies: add-ons follow the neighbour's X axis,
            // reversed when this fitting is Orientable, while connectors on a pipe or nipple,
            // point flanges and connectors at a male end point the other way from the connection
            // direction.
            if (IsAddOn)
            {
                vec = (Orientable ? comp.XAxis.Negate() : comp.XAxis);
            }
            else if (isEnd && ((comp is Pipe) || (Util.IsNipple(comp))))
            {
                vec = vec.Negate();
            }
            else if (this is IFlange && Util.IsPointComponent(this))
            {
                vec = vec.Negate();
            }
            else if (isEnd && Util.IsMaleEndType(connPts.First()))
            {
                vec = vec.Negate();
            }

            // Floor fittings get a normal perpendicular to the neighbour's axis taken from its
            // higher end toward its lower end, so the result does not depend on which end is
            // Start; this runs before the rotation step because Rotation is measured around
            // NormalVector.
            if (IsFloor)
            {
                if (comp.Start.Point.Z < comp.End.Point.Z)
                {
                    NormalVector = comp.End.Point.GetVectorTo(comp.Start).GetPerpendicularVector().GetNormal();
                }
                else
                {
                    NormalVector = comp.Start.Point.GetVectorTo(comp.End).GetPerpendicularVector().GetNormal();
                }
            }

            // A zero direction has no angle, so Rotation keeps its previous value; otherwise it is
            // the angle from a perpendicular of NormalVector to vec, measured about NormalVector,
            // so vec equal to that perpendicular gives 0.
            if (vec.IsZeroLength() == false)
            {
                Rotation = NormalVector.GetPerpendicularVector().GetAngleTo(vec, NormalVector);
            }
        }

        public override string ToString()
        {
            return string.Format(Resources.ToStringFitting, base.ToString(), SymbolName);
        }
    }
}
