using System;
using Autodesk.AutoCAD.Geometry;
using System.Xml.Serialization;
using SBinStorage = System.Collections.Generic.IDictionary<string, object>;

namespace Autodesk.ZenlaTro.Iso.Data
{
    [Serializable]
    [XmlInclude(typeof(Pipe))]
    [XmlInclude(typeof(Fitting))]
    public abstract class PipeRunComponent : Component
    {
        /// <summary>
        /// Parameter indicating that this component should appear in the ISO drawing as an existing component
        /// </summary>
        [XmlAttribute]
        public bool Existing { get; set; }
        /// <summary>
        /// Parameter indicating that this component is a continuation of a previously sent pipe and should be left out of the BOM
        /// unless specifically chosen by the user to be included.
        /// </summary>
        [XmlAttribute]
        public bool Continuation { get; set; }

        /// <summary>
        /// Code defaults to empty rather than null so it serializes and copies without null checks.
        /// </summary>
        [XmlAttribute]
        public string Code = string.Empty;


        /// <summary>
        /// When true, the component will have Insulation added to it when the ISO is generated.
        /// </summary>
        [XmlIgnore]
        public bool HasInsulation { get; set; }

        /// <summary>
        /// When true, the component will have heat tracing added to it when the ISO is generated.
        /// </summary>
        [XmlIgnore]
        public bool HasHeatTracing { get; set; }

        /// <summary>
        ///  When true, the component is asymmetric. The AsymmetricPointName
        ///  member stores which of the two start or end points of the
        ///  component is the critical end.
        /// </summary>
        [XmlIgnore]
        public bool IsAsymmetric { get; set; }

        /// <summary>
        /// Stores the name of the start or end point that is critical
        /// for fabrication of an asymmetric component.
        /// </summary>
        public string AsymmetricPointName { get; set; }
        public PipeRunComponent()
        {
            // ClassName holds the runtime type name, which IsTypeOf matches by prefix.
            ClassName = GetType().Name;
            IsAsymmetric = false;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="comp"></param>
        public PipeRunComponent(PipeRunComponent comp)
            : base(comp)
        {
            this.Code = comp.Code;
            this.Existing = comp.Existing;
            this.Continuation = comp.Continuation;
            this.HasInsulation = comp.HasInsulation;
            this.HasHeatTracing = comp.HasHeatTracing;
            this.IsAsymmetric = comp.IsAsymmetric;
            this.AsymmetricPointName = comp.AsymmetricPointName;
        }

        public abstract override Component Clone();

        /// <summary>
        /// Checks the classname
        /// </summary>
        /// <param name="compType"></param>
        /// <returns>result</returns>
        public bool IsTypeOf(String compType)
        {
            if (string.IsNullOrEmpty(compType))
            {
                throw new ArgumentNullException();
            }

            // This is a case-sensitive prefix match, so "Pipe" also matches any class name
            // starting with "Pipe".
            return !string.IsNullOrEmpty(ClassName) && ClassName.StartsWith(compType);
        }

        public static readonly string Size = IsoAttribute.Size.ToString();
        public static readonly string PartNumber = IsoAttribute.PartNumber.ToString();
        public static readonly string Description = IsoAttribute.Description.ToString();

        public const String CenterParameter = "CP";
        public const String Center1Parameter = "CP1";
        public const String Branch1Parameter = "Port3";
        public const String Branch2Parameter = "Port4";
        public const String EndParameter = "Port2";
        public const String DynamicPointParameter = "TapPoint";
        public const String StartParameter = "Port1";
        public const String StartDistanceParameter = "Distance1";
        public const String EndDistanceParameter = "Distance2";
        public const String EndAngleParameter = "Angle2";
        public const String Branch1AngleParameter = "Angle1";
        public const String Branch1DistanceParameter = "Distance3";

        public const String RoundSquareStatusParameter = "RoundSquareStatus"; 
        public const String RoundParameter = "Round"; 
        public const String SquareParameter = "Square";


        public override string ToString()
        {
            // This indexes Attributes by key, so it depends on those keys being present.
            return string.Format(Properties.Resources.ToStringPipeRunComponent, base.ToString(),
                                 Attributes[PartNumber], Attributes[Size], Attributes[Description]);
        }

        #region overrides of Component fields

        public override void SwapStartEndPoints()
        {
            base.SwapStartEndPoints();

            if (IsAsymmetric)
            {
                // After the base swap, the critical name is moved to the other end so it still
                // refers to the same physical point. The match ignores case.
                if (string.Compare(Start.Name, AsymmetricPointName, true) == 0)
                {
                    AsymmetricPointName = End.Name;
                }
                else if (string.Compare(End.Name, AsymmetricPointName, true) == 0)
                {
                    AsymmetricPointName = Start.Name;
                }
            }
        }

        #endregion
    }
}
