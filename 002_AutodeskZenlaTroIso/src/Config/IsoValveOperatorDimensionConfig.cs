/*
 * Groups the valve operator dimension settings for XML: a DimensionType attribute plus two child
 * elements, Basic and Dimensioned. Parameterless constructors set defaults for serialization. Copy
 * constructors copy each value and throw ArgumentNullException on null, and the outer copy builds
 * new nested instances so the copy shares no nested object with its source.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using Autodesk.ZenlaTro.Iso.Core;
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Config
{
    [Serializable]
    public class IsoValveOperatorDimensionConfig
    {
        #region Atributes

        [XmlAttribute]
        public ValveOperatorDimension DimensionType { get; set; }


        [XmlElement("Basic")]
        public ValveOperatorBasicDimension Basic { get; set; }


        [XmlElement("Dimensioned")]
        public ValveOperatorDimensioned Dimensioned { get; set; }
       

        #endregion

        #region Constructor

        /// <summary>
        /// Creates both nested objects, so Basic and Dimensioned are non-null unless a caller or
        /// the XML replaces them. DimensionType keeps its enum default.
        /// </summary>
        public IsoValveOperatorDimensionConfig()
        {
            Basic = new ValveOperatorBasicDimension();
            Dimensioned = new ValveOperatorDimensioned();
        }

        public IsoValveOperatorDimensionConfig(IsoValveOperatorDimensionConfig obj)
        {
            if (obj == null) throw new ArgumentNullException();

            DimensionType = obj.DimensionType;
            // Passing obj.Basic or obj.Dimensioned as null makes the nested copy constructor throw
            // ArgumentNullException.
            Basic = new ValveOperatorBasicDimension(obj.Basic);
            Dimensioned = new ValveOperatorDimensioned(obj.Dimensioned);
        }

        #endregion
    }

    #region Basic Dimension Config

    [Serializable]
    public class ValveOperatorBasicDimension
    {
        #region Atributes

        [XmlAttribute]
        public ValveOperatorDirection ValveOperatorDirection { get; set; }

        [XmlAttribute]
        public bool Enabled
        {
            get;
            set;
        }
        #endregion


        #region Constructor

        /// <summary>
        /// Leaves the direction at its enum default and Enabled at false.
        /// </summary>
        public ValveOperatorBasicDimension()
        {

        }

        public ValveOperatorBasicDimension(ValveOperatorBasicDimension obj)
        {
            if (obj == null) throw new ArgumentNullException();

            ValveOperatorDirection = obj.ValveOperatorDirection;
            Enabled              = obj.Enabled;
        }

        #endregion
    }

    #endregion

    #region Operator Dimensioned Config

    [Serializable]
    public class ValveOperatorDimensioned
    {
        #region Constructor

        public ValveOperatorDimensioned()
        {
            HorizontalAngleText         = "H";
            VerticalAngleText           = "V";
            AngleSymbol                 = "°";
            // Declared as short, so a value outside the short range cannot be stored.
            ColorIndexOfAngularDimExtLine = 256;
            AnnoWithPrimaryDirections   = false;
            OperatorTxt                 = "OPERATOR";
            // Dimensioned output defaults to on, unlike Basic, whose Enabled starts false.
            Enabled                     = true;
        }

        public ValveOperatorDimensioned(ValveOperatorDimensioned obj)
        {
            if (obj == null) throw new ArgumentNullException();

            // Strings are copied by reference, which is harmless here because .NET strings cannot
            // be changed.
            HorizontalAngleText             = obj.HorizontalAngleText;
            VerticalAngleText               = obj.VerticalAngleText;
            AngleSymbol                     = obj.AngleSymbol;
            ColorIndexOfAngularDimExtLine   = obj.ColorIndexOfAngularDimExtLine;
            AnnoWithPrimaryDirections       = obj.AnnoWithPrimaryDirections;
            OperatorTxt                     = obj.OperatorTxt;
            Enabled                         = obj.Enabled;
        }
        #endregion

        #region Atributes
        
        [XmlAttribute]
        public string HorizontalAngleText { get; set; }

        [XmlAttribute]
        public string VerticalAngleText { get; set; }

        [XmlAttribute]
        public string AngleSymbol { get; set; }

        [XmlAttribute]
        public short ColorIndexOfAngularDimExtLine { get; set; }

        [XmlAttribute]
        public bool AnnoWithPrimaryDirections { get; set; }

        [XmlAttribute]
        public string OperatorTxt { get; set; }

        [XmlAttribute]
        public bool Enabled
        {
            get;
            set;
        }

        #endregion
    }

    #endregion
}
