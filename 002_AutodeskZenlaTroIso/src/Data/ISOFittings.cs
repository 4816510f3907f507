using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Config;

namespace Autodesk.ZenlaTro.Iso.Data
{
    /// <summary>
    /// <remarks>This class allows the user to define the origin of Bolt within the Model.
    /// </remarks>
    /// </summary>
    public class Bolt : Fitting
    {
        [XmlAttribute]
        // number of bolts
        public double BoltQuantity;
        [XmlAttribute]
        // Bolt diameter in numerical
        public string BoltDiameter;
        [XmlAttribute]
        // Bolt length in numerical
        public string BoltLength;
        public Bolt() { }

        public Bolt(Bolt bolt)
            : base(bolt)
        {
            // bolt is dereferenced here after base(bolt), so a null argument throws.
            this.BoltQuantity = bolt.BoltQuantity;
            this.BoltDiameter = bolt.BoltDiameter;
            this.BoltLength = bolt.BoltLength;
        }

        public override Component Clone()
        {
            return new Bolt(this);
        }
    }

    /// <summary>
    /// <remarks>This class allows the user to define the origin of Connector within the Model.
    /// </remarks>
    /// </summary>
    public class Connector : Fitting
    {
        /// <summary>
        /// Gets or sets AdditionalLength
        /// </summary>
        [XmlAttribute]
        public double AdditionalLength { get; set; }

        /// <summary>
        /// Used to solve for direction prim when painting endconnection with top-level Connector containing piping tags
        /// </summary>
        [XmlIgnore]
        public Vector3d DisplayVector { get; set; }
        public Connector()
            : base()
        {
        }

        public Connector(Connector connector)
            : base(connector)
        {
            // DisplayVector is not serialized, so it survives a Clone but not an XML round trip.
            this.AdditionalLength = connector.AdditionalLength;
            this.DisplayVector = connector.DisplayVector;

        }
        public static string DuplicateNumber = "DuplicateNumber";

        public override Component Clone()
        {
            return new Connector(this);
        }
    }

    [XmlInclude(typeof(ThreePortFitting))]
    [XmlInclude(typeof(ReturnElbow))]
    [Serializable]
    public class Elbow : Fitting
    {
        /// <summary>
        /// Gets or sets CenterPoint
        /// </summary>
        [XmlIgnore]
        public override Point3d CenterPoint
        {
            get
            {
                return this.Center;
            }
        }

        /// <summary>
        /// Center is also the corner point: XAxis runs Start to Center and YAxis runs Center to
        /// End.
        /// </summary>
        public IsoPoint3d Center;

        [XmlIgnore]
        public override Vector3d XAxis
        {
            get
            {
                return Start.Point.GetVectorTo(Center);
            }
        }
        [XmlIgnore]
        public override Vector3d YAxis
        {
            get
            {
                return this.CenterPoint.GetVectorTo(this.End);
            }
        }

        [XmlAttribute]
        public BendElbowRepresentation CornerType;

        public bool Planar { get; set; }

        /// <summary>
        /// Special property for Bends that are really pipes (outside diameters)
        /// without corner types
        /// </summary>
        public bool PipeBased { get; set; }

        private static readonly ReadOnlyCollection<string> _connectionPointNames =
            new ReadOnlyCollection<string>(new string[] { Fitting.StartParameter, Fitting.CenterParameter, Fitting.Branch1Parameter });

        [XmlIgnore]
        public override ReadOnlyCollection<string> ConnectionPointNames
        {
            get
            {
                return _connectionPointNames;
            }

        }

        #region Constructor
        public Elbow()
            : base()
        {
        }

        public Elbow(Elbow obj)
            : base(obj)
        {
            this.CornerType = obj.CornerType;
            this.Center = obj.Center;
            this.Planar = obj.Planar;
            this.PipeBased = obj.PipeBased;
        }
        #endregion

        /// <summary>
        /// Clone a new instance
        /// </summary>
        public override Component Clone()
        {
            return new Elbow(this);
        }

        /// <summary>
        /// Spatially Transform a bend
        /// </summary>
        public override void TransformBy(Matrix3d matrix)
        {
            // Run the base transformations first
            base.TransformBy(matrix);

            // Transform the center point as well
            this.Center = this.Center.TransformBy(matrix);
        }

        /// <summary>
        /// Calculates the normal for the given tee using its orientation
        /// </summary>
        protected override Vector3d CalculateNormal()
        {
            // Start, Center and End in a straight line give a zero cross product, and the normal
            // cannot be normalized from it.
            Vector3d result = XAxis.CrossProduct(this.YAxis);
            return result.GetNormal();
        }

        public override void SetDefaults(IsoConfigDefinition settings)
        {
            base.SetDefaults(settings);
        }

        #region EndPoint Handling

        public override IDictionary<EndPointType, Point3d> GetEndPoints()
        {
            IDictionary<EndPointType, Point3d> points = base.GetEndPoints();
            // Add throws if the base dictionary already holds a Center entry.
            points.Add(EndPointType.Center, this.CenterPoint);
            return points;
        }

        public override bool TrySetEndPoint(EndPointType type, Point3d point)
        {
            if (EndPointType.Center == type)
            {
                // Writes into the Center field itself since IsoPoint3d is assigned back as a whole
                // on transform below.
                this.Center.Point = point;
            }
            else
            {
                return base.TrySetEndPoint(type, point);
            }
            return true;
        }

        public override bool TryTransformPoint(EndPointType type, Matrix3d mat)
        {
            if (EndPointType.Center == type)
            {
                this.Center = this.Center.TransformBy(mat);
            }
            else
            {
                return base.TryTransformPoint(type, mat);
            }
            return true;
        }

        #endregion

        public override Extents3d GetExtents()
        {
            Extents3d result = base.GetExtents();
            result.AddPoint(this.Center);
            return result;
        }

        public override IEnumerable<LinearEntity3d> GetLinearRepresentation()
        {
            List<LinearEntity3d> lines = new List<LinearEntity3d>();
            // Drawn as two straight legs meeting at Center, not as an arc.
            lines.Add(new LineSegment3d(this.Start, this.Center));
            lines.Add(new LineSegment3d(this.Center, this.End));
            return lines;
        }
    }

    /// <summary>
    /// <remarks>Specifically for reference/Nonreference to be represented as a string/ not reference to a model
    /// </remarks>
    /// </summary>
    public class EndConnection : Fitting
    {
        /// <summary>
        /// Gets or sets DynamicConnection
        /// </summary>
        public bool DynamicConnection { get; set; }

        /// <summary>
        /// Gets or sets IsClosed. Yes if closed and no otherwise
        /// </summary>
        public bool IsEndPositionClosed { get; set; }

        /// <summary>
        /// Gets or sets IsEndConnectionPipe. True if EndConnection is Pipe
        /// </summary>
        public bool IsEndConnectionPipe { get; set; }

        [XmlIgnore]
        public bool SplitMark { get; set; }

        /// <summary>
        /// Gets Dictionary that keeps track of the Reference type Attributes that has a string value
        /// </summary>
        [XmlIgnore]
        public Dictionary<string, IsoComponent> RefModelDict { get; private set; }

        /// <summary>
        /// Gets or sets RefComp
        /// </summary>
        [XmlIgnore]
        public IsoComponent RefComp { get; set; }
        /// <summary>
        /// Readonly instance fields, not constants; their values come from the enum names.
        /// </summary>
        public readonly string RefDwgSheetIndexAttName = DataColumns.Index.ToString();
        public readonly string SheetCountAttName = DataColumns.Count.ToString();
        public const string ReferenceToAttributeName = "REFERENCE-TO";
        public const string ReferenceFromAttributeName = "REFERENCE-FROM";
        public const string PipelineReferenceAttributeName = "PIPELINE-REFERENCE";
        public const string ConnectionReferenceAttributeName = "CONNECTION-REFERENCE";

        /// <summary>
        /// In a .NET regex, the double backslash matches one literal backslash, so a reference like
        /// \#LINE\# is delimited by backslash-hash pairs.
        /// </summary>
        public const string PipeLineReferencePatten = @"\\#(.+?)\\#";

        public EndConnection()
            : base()
        {
            this.SplitMark = false;
            this.DynamicConnection = false;
            this.IsEndPositionClosed = false;
            this.RefModelDict = new Dictionary<string, IsoComponent>();
            this.RefComp = null;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        public EndConnection(EndConnection end)
            : base(end)
        {
            this.SplitMark = end.SplitMark;
            this.DynamicConnection = end.DynamicConnection;
            this.IsEndPositionClosed = end.IsEndPositionClosed;
            this.IsEndConnectionPipe = end.IsEndConnectionPipe;
            // The dictionary is copied, so calling SetReference on a clone leaves the source as it is.
            this.RefModelDict = new Dictionary<string, IsoComponent>(end.RefModelDict);
            this.RefComp = end.RefComp;
        }

        /// <summary>
        /// Clone a new instance
        /// </summary>
        public override Component Clone()
        {
            return new EndConnection(this);
        }

        /// <summary>
        /// Replace attribute value to filename if the model is modified when sheeting
        /// </summary>
        public void SetStringReference(IsoModel ownerModel, IDictionary<IsoComponent, IsoModel> dict)
        {
            // Without a component-to-model map there is nothing to resolve, so attributes stay
            // unchanged.
            if (dict == null || dict.Count() == 0)
                return;

            // For pipe ConnectionNumbers: REFERENCE-FROM or REFERENCE-TO attribute with PIPELINE-REFERENCE attribute
            if (this.IsEndConnectionPipe)
            {
                bool contains = Attributes.AllKeys.Contains(EndConnection.PipelineReferenceAttributeName);
                if (!contains)
                    return;
                // endConnectionComp is the sheeted pipe -> component in the same model
                // refModel is referenced to the sheeted pipe -> component is in a different model from EndConnection
                if (this.RefComp == null || !dict.ContainsKey(this.RefComp))
                    return;

                var refModel = dict[this.RefComp];
                if (refModel == null)
                    return;
                // EndConnection is set to RefComp in the same model
                if (ownerModel == refModel)
                {
                    // Pointing at a component on the same sheet, the reference text is blanked.
                    Attributes[EndConnection.PipelineReferenceAttributeName] = string.Empty;
                    return;
                }

                string dwgName = refModel.DrawingName;
                if (!string.IsNullOrEmpty(dwgName))
                {
                    // Split with a capture group keeps the captured line number as a separate
                    // element, element 1, which is replaced with the drawing name before rejoining.
                    Attributes[EndConnection.PipelineReferenceAttributeName] = ParseReferenceLineWithPatten(Attributes[EndConnection.PipelineReferenceAttributeName], dwgName);
                }
            }
            else
            {
                // use Dwg name for Non-RefComp endconnection or RefComp is in different model
                if (RefModelDict.Count == 1)
                {
                    var item = RefModelDict.First();
                    // CompareTo is culture-sensitive, unlike the ordinal checks elsewhere.
                    if (item.Key.CompareTo(EndConnection.ReferenceFromAttributeName) != 0
                        && item.Key.CompareTo(EndConnection.ReferenceToAttributeName) != 0)
                        return;

                    var comp = item.Value;
                    if (comp == null || !dict.ContainsKey(comp))
                        return;

                    var refModel = dict[comp];
                    if (refModel == null)
                        return;

                    if (ownerModel == refModel)
                    {
                        Attributes[item.Key] = string.Empty;
                        return;
                    }

                    string dwgName = refModel.DrawingName;
                    if (!string.IsNullOrEmpty(dwgName))
                        Attributes[item.Key] = dwgName;
                }
            }
        }

        public static string ParseReferenceLineWithPatten(string pipeRefstr, string updateLineNumber = null)
        {
            // extract reference-pipe-connection value between \\#  \\#, ie: \\#FG-SL-493-4"-102\\#-3"-RH
            var newString = System.Text.RegularExpressions.Regex.Split(pipeRefstr, EndConnection.PipeLineReferencePatten);
            if (updateLineNumber != null)
                newString[newString.Length > 1 ? 1 : 0] = updateLineNumber;
            // Aggregate throws on an empty array, but Split always yields at least one element.
            return newString.Aggregate((a, b) => a + b);
        }

        /// <summary>
        /// Set ref sheet index and count
        /// </summary>
        public void SetSheetIndex(IDictionary<string, int> dictIndex)
        {
            // update sheet indexes for REFERENCE-FROM
            if (Attributes.AllKeys.Contains(EndConnection.ReferenceFromAttributeName))
            {
                string refAttValue = Attributes[EndConnection.ReferenceFromAttributeName];
                SetSheetAttributes(dictIndex, refAttValue);
            }
            // update sheet indexes for REFERENCE-TO
            if (Attributes.AllKeys.Contains(EndConnection.ReferenceToAttributeName))
            {
                string refAttValue = Attributes[EndConnection.ReferenceToAttributeName];
                SetSheetAttributes(dictIndex, refAttValue);
            }
            // update sheet indexes for PIPELINE-REFERENCE
            if (Attributes.AllKeys.Contains(EndConnection.PipelineReferenceAttributeName))
            {
                string pipeAttValue = Attributes[EndConnection.PipelineReferenceAttributeName];
                SetSheetAttributes(dictIndex, pipeAttValue);
            }
        }

        private void SetSheetAttributes(IDictionary<string, int> dictIndex, string strDrawingName)
        {
            if (string.IsNullOrEmpty(strDrawingName))
                return;

            // dictIndex cannot be null, otherwise not return
            if (!dictIndex.Keys.Contains(strDrawingName))
                return;

            var indexValue = dictIndex[strDrawingName];
            // The number of keys in dictIndex is used as the sheet count.
            var sheetCount = dictIndex.Count();
            // Single-sheet sets and index 0 are skipped, so those drawings get no index or count
            // attributes.
            if (sheetCount > 1 && indexValue > 0)
            {
                Attributes[RefDwgSheetIndexAttName] = indexValue.ToString();
                Attributes[SheetCountAttName] = sheetCount.ToString();
            }
        }

        [XmlIgnore]
        public bool ReferenceFrom
        {
            get
            {
                // Only one entry is expected; with any other count neither direction is reported.
                if (this.RefModelDict.Count == 1)
                    return string.Compare(this.RefModelDict.First().Key, EndConnection.ReferenceFromAttributeName) == 0;
                return false;
            }
        }

        [XmlIgnore]
        public IsoComponent ReferenceFromComponent
        {
            get
            {
                if (!ReferenceFrom)
                    return null;
                if (this.RefModelDict.Count == 1)
                    return this.RefModelDict.First().Value;
                return null;
            }
        }

        [XmlIgnore]
        public IsoComponent ReferenceToComponent
        {
            get
            {
                // With a single non-FROM entry the component is taken as the TO reference.
                if (ReferenceFrom)
                    return null;
                if (this.RefModelDict.Count == 1)
                    return this.RefModelDict.First().Value;
                return null;
            }
        }

        public void SetReference(IsoComponent isocomp,bool toRef)
        {
            // Clear first so the dictionary holds at most one reference; passing null leaves it
            // empty.
            this.RefModelDict.Clear();
            if (isocomp != null)
                RefModelDict[toRef ? EndConnection.ReferenceToAttributeName : EndConnection.ReferenceFromAttributeName] = isocomp;
        }
    }
}
