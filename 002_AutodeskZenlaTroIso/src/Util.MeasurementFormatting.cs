/*
 * Provides helpers for isometric export: it relates an add-on fitting to the pipe or fitting it
 * sits on, formats and rounds measurements through AutoCAD dimension styles, converts lengths to
 * output units, stores and reads labels as XData, snaps points to an isometric grid and classifies
 * components. The measurement-formatting overloads funnel into the eight-argument
 * FormatMeasurement. That method opens a transaction on the symbol template database and picks a
 * dimension style record. It overwrites "Standard" with the ISO unit style when one is found, or
 * else uses the named style as is. It then formats through a temporary dimension and aborts the
 * transaction, which rolls back the style edits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Dimension = Autodesk.AutoCAD.DatabaseServices.Dimension;

using Autodesk.ZenlaTro.Iso.Config;
using Autodesk.ZenlaTro.Iso.Core.Service;
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso
{
    /// <summary>
    /// Class containing various utilities for use with ISO Export
    /// </summary>
    public static partial class Util
    {
        #region Relation Helpers

        /// <summary>
        /// An add-on fitting is one that goes between two other
        /// components, connecting them.  Example would be a weld
        /// between pipe and flange.
        /// </summary>
        /// <param name="currentComp"></param>
        /// <param name="model"></param>
        /// <param name="componentDictionary"></param>
        /// <param name="connector"></param>
        static private void RelateAddOnFitting(IsoComponent currentComp, IsoModel model,
                                               Dictionary<Point3d, List<IsoComponent>> componentDictionary,
                                               IsoComponent connector)
        {
            // start chooses which end of the fitting becomes the dynamic connection and also the
            // direction of the relations written below; match stays null when nothing connects.
            IsoComponent match = null;
            bool start = false;
            // Both are 'as' casts of the same model; maker is non-null only when the current
            // component is an AnchorFitting, which enables the fitting-to-fitting anchor branch in
            // the loop.
            Fitting fit = currentComp.Model as Fitting;
            AnchorFitting maker = currentComp.Model as AnchorFitting;

            // Candidates are the model's components followed by every list in componentDictionary,
            // joined lazily, so one component can appear more than once.
            IEnumerable<IsoComponent> searchList = model.Components;

            componentDictionary.Values.ToList().ForEach( l => searchList = searchList.Concat( l ) );

            // Ordering by a bool puts pipes (true) first while keeping the original order
            // otherwise, so any connected pipe is chosen before any fitting is even considered.
            searchList = searchList.OrderByDescending( c => c.Model is Pipe );

            foreach( IsoComponent iso in searchList )
            {
                // The first pipe on which the fitting is connected wins and the search stops.
                if( iso.Model is Pipe )
                {
                    Pipe pipe = (Pipe)iso.Model;

                    // Must have exactly one instersection to be considered a match
                    if( !IsFittingConnectedOnPipe( fit, pipe ) )
                        continue;

                    match = iso;
                    start = true;
                    break;
                }



                else if( maker != null && iso.Model is Fitting )
                {

                    // An anchor fitting may not match itself or the connector that will be placed
                    // between the two parts.
                    if( currentComp == iso || connector == iso ) continue;

                    // This test receives the candidate and currentComp as IsoComponents rather
                    // than raw models.
                    if( !IsAnchorFittingConnectedOnFitting( maker, iso, currentComp ) )
                        continue;

                    match = iso;
                    start = true;
                    break;
                }
                else if( iso.Model is Fitting && !( iso.Model is EndConnection ) )
                {
                    // Traverse through list and look for something to connect with
                    if( currentComp == iso || connector == iso ) continue;

                    // Plain fittings are tried only when the current component is not an anchor
                    // fitting, and EndConnection fittings are excluded from them.
                    Fitting match_fit = (Fitting)iso.Model;
                    if( IsFittingConnectedOnFitting( fit, match_fit ) )
                    {
                        match = iso;
                        start = true;
                        break;
                    }
                }
            }// end foreach so far

            // Without a match, no connection point or relation is added.
            if( match != null )
            {
                Component matchComp = match.Model;
                Component reprecomp = match.Representation;

                // The first sized port of the match lends its diameter to any fitting end whose
                // diameter is 0. For example, with a match diameter of 4, a Start of 0 and an End
                // of 2, Start becomes 4 and End stays 2.
                IsoPoint3d sizedPoint = matchComp.ConnectionPoints.FirstOrDefault( p => p.Diameter != 0 );
                double diameter = sizedPoint.Diameter;

                if( diameter != 0 )
                {
                    if( fit.Start.Diameter == 0 )
                        fit.Start.Diameter = diameter;

                    if( fit.End.Diameter == 0 )
                        fit.End.Diameter = diameter;
                }

                // dynConnId keeps the fitting end's own port name before it is overwritten below;
                // that old name names currentComp's side in every relation.
                IsoPoint3d dynConn = start ? fit.Start : fit.End;
                string dynConnId = dynConn.Name;

                // The new dynamic port on the matched part points along the fitting's Y axis.
                dynConn.Direction = fit.YAxis;

                // When the match already has a dynamic port at this location, its name is reused
                // so that add-ons at one spot share one port instead of adding a second.
                if( matchComp.DynamicConnectionPoints.Any( p => p.Point.IsEqualTo( dynConn ) ) )
                {
                    // = located at dynamic connection already take the dynConnId
                    dynConn.Name = matchComp.DynamicConnectionPoints.Find( p => p.Point.IsEqualTo( dynConn ) ).Name;
                }
                else
                {
                    // New ports are numbered from the current count, so with two existing dynamic
                    // ports the new one gets number 3. It is added to both the model and the
                    // representation lists so the two stay in step.
                    dynConn.Name = string.Format( DYNAMIC_CONN_FORMAT, matchComp.DynamicConnectionPoints.Count + 1 );

                    matchComp.DynamicConnectionPoints.Add( dynConn );
                    reprecomp.DynamicConnectionPoints.Add( dynConn );
                }

                // For the start case the relations run match → currentComp. For the end case they
                // run currentComp → match. A distinct connector, when given, is placed between
                // them and uses its own Start and End port names.
                if( start )
                {
                    if( connector != null && connector != match )
                    {
                        model.Relate( RelationType.ConnectsTo, match, connector,
                                  dynConn.Name, connector.Model.Start.Name );

                        model.Relate( RelationType.ConnectsTo, connector, currentComp,
                                  connector.Model.End.Name, dynConnId );
                    }
                    else
                    {
                        model.Relate( RelationType.ConnectsTo, match, currentComp,
                                  dynConn.Name, dynConnId );
                    }
                }
                else
                {
                    if( connector != null && connector != match )
                    {
                        model.Relate( RelationType.ConnectsTo, currentComp, connector,
                                  dynConnId, connector.Model.Start.Name );

                        model.Relate( RelationType.ConnectsTo, connector, match,
                                  connector.Model.End.Name, dynConn.Name );

                    }
                    else
                    {
                        model.Relate( RelationType.ConnectsTo, currentComp, match,
                                  dynConnId, dynConn.Name );
                    }
                }
            }

        }



        /// <summary>
        /// Encodes a number using specified characters
        /// </summary>
        /// <param name="number"> long integer to encode </param>
        /// <param name="characters">
        /// character array containing desired characters
        /// </param>
        /// <returns>the encoded string</returns>
        public static string BaseEncode( long number, char[] characters )
        {
            // Rejects a null alphabet, fewer than two characters and negative numbers; each throws
            // without a message.
            if( characters == null )
            {
                throw new ArgumentNullException();
            }
            else if( characters.Length < 2 )
            {
                throw new ArgumentException();
            }
            else if( number < 0 )
            {
                throw new ArgumentOutOfRangeException();
            }

            // The base is the alphabet length, and digits are built right to left by prepending.
            long baseVal = characters.Length;
            string encodedString = string.Empty;

            // The post-decrement after each division makes the encoding bijective, like
            // spreadsheet column letters. With A–Z: 0→"A", 25→"Z", 26→"AA" (26%26 gives 'A',
            // 26/26=1, then 1 decrements to 0 and gives 'A'). With "AB": 0→A, 1→B, 2→AA, 3→AB.
            do
            {
                encodedString = characters[number % baseVal].ToString() + encodedString;
                number /= baseVal;
            } while( number-- != 0 );

            return encodedString;
        }

        /// <summary>Attempts to calculate the greatest common
        /// denominator of 2 integers.</summary>
        private static int GreatestCommonDenominator( int a, int b )
        {
            // Euclid's algorithm: (12, 8) → (8, 4) → (4, 0) returns 4.
            if( b == 0 )
            {
                return a;
            }
            else
                return GreatestCommonDenominator( b, a % b );
        }

        #endregion Relation helpers

        #region Appearance Helpers

        /// <summary>
        /// Formats a measurement according to a
        /// specified AutoCAD DimensionStyle
        /// </summary>
        /// <param name="measurement">
        /// Measurement to format (unscaled inches for english)
        /// </param>
        /// <param name="type">Type of measurement</param>
        /// <param name="config">Units config</param>
        /// <param name="system">Measurement system</param>
        /// <param name="symbols">Symbol library</param>
        /// <returns>Formatted string according to drafting standards</returns>
        public static string FormatMeasurement( double measurement, MeasurementType type, IsoUnitsConfig config,
                                              MeasurementSystems system, SymbolService symbols )
        {
            if( config == null || system == null ) throw new ArgumentNullException();
            // Weight is never styled: its raw ToString gets the configured string for the type and
            // system appended.
            if( type == MeasurementType.Weight ) return measurement.ToString() + config[ type, system ];
            // Rounding applies only to bolt length, pipe length and alternate pipe length, and
            // only when the matching config style has Rounded set.
            bool roundingNeeded = ( type == MeasurementType.BoltLength && config.BoltLengthStyle.Rounded )
                || ( type == MeasurementType.PipeLength && config.PipeLengthStyle.Rounded )
                || ( type == MeasurementType.PipeLengthAlt && config.PipeLengthAltStyle.Rounded )
                ;

            bool isMetric = system[ type ].IsMetric;

            // Delegates to the full overload with mtextFormat false, so MText codes are stripped,
            // and as a length rather than an angle.
            return FormatMeasurement( config, measurement, config[ type, system ], false, symbols, roundingNeeded, isMetric, false );
        }

        /// <summary>
        /// Unlike FormatMeasurement, this returns a number: the value, optionally rounded by the
        /// dimension style, divided into the output unit.
        /// </summary>
        public static double FormatLengthMeasurement( double measurement, MeasurementType type, IsoUnitsConfig unitConfig,
                                                      MeasurementSystems system, SymbolService symbols, bool needsRounding )
        {
            if( unitConfig == null || system == null ) throw new ArgumentNullException();
            double returnMeasurement = measurement;

            bool isMetric = system[ type ].IsMetric;

            // Without rounding requested or without a ready symbol template, the measurement skips
            // rounding and is only divided below.
            if( needsRounding && unitConfig != null
                && unitConfig.Styles != null && symbols != null
                && symbols.IsInitialized && symbols.Template != null )
            {
                string styleName = unitConfig[ type, system ];
                if( string.IsNullOrEmpty( styleName ) )
                    throw new ArgumentNullException( "No dimension style is specified." );

                IsoUnitsStyle styleInfo = unitConfig.FindStyle( styleName, isMetric );
                // When an ISO unit style exists for the name, the template's "Standard" record is
                // rewritten from it; otherwise the named AutoCAD style is used unchanged.
                string standardStyle = styleInfo == null ? styleName : "Standard";

                // Do measurement rounding in working units.
                using( Transaction acTrans = symbols.Template.TransactionManager.StartTransaction() )
                {
                    DimStyleTable dimTable = (DimStyleTable)acTrans.GetObject( symbols.Template.DimStyleTableId, OpenMode.ForRead );
                    if( dimTable.Has( standardStyle ) )
                    {
                        // The record is opened for write so the ISO style can be applied to it;
                        // the Abort below rolls that change back, leaving the template untouched.
                        DimStyleTableRecord dimRecord = (DimStyleTableRecord)acTrans.GetObject( dimTable[ standardStyle ], OpenMode.ForWrite );

                        if( styleInfo != null ) styleInfo.SetDimensionStyleFromIsoUnitsStyle( dimRecord );

                        // If the template has no such style, the measurement stays unrounded.
                        returnMeasurement = GetRoundedMeasurement( measurement, dimRecord );
                    }
                    acTrans.Abort();
                }
            }


            // convert to SC output
            if( !isMetric )
            {
                // SC for Imperial is always inches, so divide by 12.
                returnMeasurement /= 12;
            }
            else
            {
                // SC for metric is always mm, so divide by 1000
                returnMeasurement /= 1000;
            }

            // Rounding happens before the unit division; for example, 30 imperial becomes 2.5 and
            // 1500 metric becomes 1.5.
            return returnMeasurement;
        }

        /// <summary>Gets Ansi or Decimal increment</summary>
        /// <param name="unitFormat">Format for Linear Unit</param>
        /// <param name="precision">Decimal precision</param>
        /// <returns></returns>
        private static double GetRoundingUnit( int unitFormat, int precision )
        {
            // unitFormat is a DIMLUNIT value and precision a DIMDEC value. Decimal-type formats
            // step by 10^-precision (2 → 0.01), architectural and fractional by 2^-precision (3 →
            // 0.125, an eighth). Any other format gives 0, which RoundUp treats as "leave
            // unchanged".
            switch( unitFormat )
            {
                case 1: //Scientific
                case 2: // Decimal
                case 3: //Engineering
                case 6: //Windows_Decimal
                    return Math.Pow( 10, -precision );
                case 4: //Architectural
                case 5://Fractional
                    return Math.Pow( 2, -precision );
                default:
                    return 0;
            }
        }


        /// <summary>
        /// This method will calculate the precise value to be set to round up the isometric dimensions.
        /// For ex:-If 1.35 have to rounded to one decimal place, it will calculate 1.4 (and not 1.4999999999….)
        /// </summary>
        /// <param name="value">The value to be rounded up</param>
        /// <param name="unit">The scale to which the value needs to be rounded up to</param>
        /// <returns>A double value of the rounded up number</returns>
        public static double RoundUp( double value, double unit )
        {
            // A zero unit means no rounding step is known, so the value passes through.
            if( unit == 0 )
            {
                return value;
            }
            // This always rounds upward, not to the nearest step. For value 1.35 and unit 0.1 the
            // remainder is about 0.05, giving about 1.4; 1.31 also becomes about 1.4.
            double remainder = value % unit;
            // A value that already sits on a step, as judged by FuzzyZero with a double.Epsilon
            // tolerance, is returned unchanged.
            if( FuzzyZero( remainder, double.Epsilon ) )
            {
                return value;
            }

            value += ( unit - remainder );

            return value;
        }


        /// <summary>Computes the rounded measurement length
        /// scaled by the dimlfac.</summary>
        /// <param name="measurement">Measurement to round</param>
        /// <param name="dtr">Dimstyle tanble record</param>
        /// <returns></returns>
        private static double GetRoundedMeasurement( double measurement, DimStyleTableRecord dtr )
        {
            // Without a style record there is nothing to round by.
            if( dtr == null )
                return measurement;

            // Negative input throws, so a negative measurement with rounding requested fails in
            // every caller.
            if( Math.Sign( measurement ) < 0 )
            {
                throw new ArgumentOutOfRangeException( "measurement" );
            }

            double roundedMeasurement = measurement;
            // Rounding is done in displayed units: the value is multiplied by DIMLFAC first and
            // divided back afterwards. A zero DIMLFAC skips both steps.
            if( !FuzzyZero( dtr.Dimlfac, double.Epsilon ) )
            {
                roundedMeasurement *= dtr.Dimlfac;
            }

            // Example: measurement 10.3, DIMLFAC 2, decimal format with DIMDEC 0 → 20.6 rounds up
            // to 21 → returned as 10.5.
            double roundingUnit = GetRoundingUnit( dtr.Dimlunit, dtr.Dimdec );
            double roundedUpItem = Util.RoundUp( roundedMeasurement, roundingUnit );

            // Avoid precision issues by returning the input measurement if values are equal.
            if( roundedUpItem == roundedMeasurement )
                return measurement;

            // Safe to assign new measurement
            roundedMeasurement = roundedUpItem;

            if( !FuzzyZero( dtr.Dimlfac, double.Epsilon ) )
            {
                roundedMeasurement /= dtr.Dimlfac;
            }

            return roundedMeasurement;
        }

        /// <summary>
        /// Creates a temporary AutoCAD dimension entity
        /// </summary>
        /// <param name="value">Value of dimension</param>
        /// <param name="dtr">AutoCAD dimension style record</param>
        /// <param name="isAngular">True if dimension is angular</param>
        /// <returns></returns>
        private static Dimension CreateAcadDimension( double value, DimStyleTableRecord dtr, bool isAngular )
        {
            // The dimension is created in memory only and never added to a database; it exists to
            // borrow AutoCAD's text formatting for the style.
            Dimension dim;
            if( isAngular )
            {
                dim = new Point3AngularDimension();
            }
            else
            {
                dim = new AlignedDimension();
            }

            if( isAngular )
            {
                // For angles, value is in radians: the first extension line runs from the origin
                // to (1,0,0), the second is the X axis rotated by value about Z, and the arc point
                // is half the sum of the two end points, so the measured angle equals value.
                Point3AngularDimension angDim = dim as Point3AngularDimension;
                angDim.CenterPoint = Point3d.Origin;
                angDim.XLine1Point = new Point3d( 1, 0, 0 );
                Vector3d temp = Vector3d.XAxis;
                temp = temp.RotateBy( value, Vector3d.ZAxis );
                angDim.XLine2Point = new Point3d( temp.ToArray() );
                angDim.ArcPoint = ( angDim.XLine1Point + angDim.XLine2Point.GetAsVector() ) / 2;
            }
            else
            {
                ( dim as AlignedDimension ).XLine2Point = new Point3d( value, 0, 0 );
            }
            // Style data is copied from the record, which may hold the ISO settings applied inside
            // the caller's transaction.
            dim.DimensionStyle = dtr.ObjectId;
            dim.SetDimstyleData( dtr );
            return dim;
        }

        /// <summary>
        /// Formats a measurement according to a
        /// specified AutoCAD DimensionStyle
        /// </summary>
        /// <param name="unitConfig">Units config</param>
        /// <param name="measurement">
        /// Measurement to format (unscaled inches for english)
        /// </param>
        /// <param name="styleName">AutoCAD DimensionStyleTableRecord name</param>
        /// <param name="mtextFormat">True to preserve MText embedded codes</param>
        /// <param name="symbols">Symbol library</param>
        /// <param name="needsRounding">True to round the measurement first</param>
        /// <param name="isMetric">True if measurement is metric</param>
        /// <param name="isAngular">
        /// True if measurement is an angle; 
        /// false if measurement is a length
        /// </param>
        /// <returns>Formatted string according to drafting standards</returns>
        public static string FormatMeasurement( IsoUnitsConfig unitConfig, double measurement, string styleName,
                                              bool mtextFormat, SymbolService symbols, bool needsRounding, bool isMetric,
                                              bool isAngular )
        {
            // The raw ToString is both the fallback when the config or template is unavailable and
            // the result when the style is missing from the template.
            string returnString = measurement.ToString();

            if( unitConfig == null || unitConfig.Styles == null || symbols == null
                || !symbols.IsInitialized || symbols.Template == null )
            {
                return returnString;
            }

            if( string.IsNullOrEmpty( styleName ) )
                throw new ArgumentNullException( "No dimension style is specified." );

            IsoUnitsStyle styleInfo = unitConfig.FindStyle( styleName, isMetric );
            // Same style choice as FormatLengthMeasurement: "Standard" rewritten from the ISO
            // style, or the named AutoCAD style as is.
            string standardStyle = styleInfo == null ? styleName : "Standard";

            // Measurements as passed in are unscaled Inches for English
            // and Millimeters for metric.
            using( Transaction acTrans = symbols.Template.TransactionManager.StartTransaction() )
            {
                DimStyleTable dimTable = (DimStyleTable)acTrans.GetObject( symbols.Template.DimStyleTableId, OpenMode.ForRead );
                if( dimTable.Has( standardStyle ) )
                {
                    DimStyleTableRecord dimRecord = (DimStyleTableRecord)acTrans.GetObject( dimTable[ standardStyle ], OpenMode.ForWrite );

                    if( styleInfo != null ) styleInfo.SetDimensionStyleFromIsoUnitsStyle( dimRecord );

                    // Do measurement rounding in working units.
                    if( needsRounding )
                    {
                        // GetRoundedMeasurement throws for negative values, so negatives reach the
                        // code below only when rounding is off.
                        measurement = GetRoundedMeasurement( measurement, dimRecord );
                    }

                    Dimension dim = CreateAcadDimension( measurement, dimRecord, isAngular );

                    // "<>" in a dimension prefix stands for the measured text, so "-<>" places a
                    // minus before the formatted value.
                    if( measurement < 0 ) // Custom Iso Value Like pivot has -0.50
                        dim.Prefix = "-<>";
                    // An empty override string makes AutoCAD produce the text from the measurement
                    // and the style; the result can contain MText codes such as stacked fractions.
                    returnString = dim.FormatMeasurement( measurement, string.Empty );
                    dim.Dispose();

                }

                // Generate text representation of MText
                if( !mtextFormat )
                {
                    // Reading Text back from an MText whose Contents holds the formatted string
                    // yields the plain text without formatting codes; callers wanting the codes
                    // pass mtextFormat true.
                    MText text = new MText();
                    text.Contents = returnString;
                    returnString = text.Text;
                    text.Dispose();
                }

                // Aborting rolls back the edits made to the style record, so the template keeps
                // its stored settings.
                acTrans.Abort();
            }

            return returnString;
        }

        #endregion Appearance Helpers

        /// <summary>
        /// Formats a measurement according to a specified AutoCAD DimensionStyle
        /// </summary>
        /// <param name="measurement">String measurement to format (unscaled inches for English)</param>
        /// <param name="type">Type of measurement</param>
        /// <param name="config">Units config</param>
        /// <param name="system">Measurement system</param>
        /// <param name="symbols">Symbol library</param>
        /// <returns>Formatted string according to drafting standards</returns>
        public static string FormatMeasurement( string measurement, MeasurementType type, IsoUnitsConfig config,
                                              MeasurementSystems system, SymbolService symbols )
        {
            // Unlike the numeric overloads, this one throws instead of falling back when the
            // input, config or symbol service is missing or not ready.
            if( String.IsNullOrEmpty( measurement ) )
                throw new ArgumentNullException();

            if( config == null || symbols == null ) throw new ArgumentNullException();

            if( !symbols.IsInitialized || symbols.Template == null )
                throw new ArgumentException( "Symbol service / library not initialized." );

            double d = 0.0;
            // Text that does not parse as a number is never styled.
            if( !TryParseInvariant( measurement, out d ) )
            {
                // For size and bolt types, unparsed text still gets the linear unit suffix of the
                // type's measurement system, e.g. "1/2" plus the imperial suffix; other types are
                // returned verbatim.
                if( type == MeasurementType.Size
                    || type == MeasurementType.BoltDiameter
                    || type == MeasurementType.BoltLength )
                {
                    bool isMetric = system[ type ].IsMetric;

                    string suffix = ( isMetric ? config.LinearUnits.Metric
                                                : config.LinearUnits.Imperial );

                    return measurement + suffix;
                }
                return measurement;
            }

            // Parsed values go through the numeric overload, which also applies weight handling
            // and length rounding.
            return Util.FormatMeasurement( d, type, config, system, symbols );
        }

        /// <summary>
        /// Formats a measurement according to a specified AutoCAD DimensionStyle without rounding
        /// </summary>
        public static string FormatMeasurement( IsoUnitsConfig config, double measurement, string style, bool isMetric,
                                              bool mtextFormat, SymbolService symbols, bool isAngular )
        {
            // Reorders the arguments into the full overload with needsRounding false.
            return FormatMeasurement( config, measurement, style, mtextFormat, symbols, false, isMetric, isAngular );
        }

        /// <summary>
        /// Formats a pulled pipe bend measurement using the decimal precision
        /// of the specified AutoCAD DimensionStyle
        /// </summary>
        public static string FormatMeasurementForPulledPipeBend( IsoUnitsConfig unitConfig, double measurement, string styleName,
                                                               SymbolService symbols, bool isMetric )
        {
            // Returned as is when the config or template is unavailable or the style is not in the
            // template.
            string returnString = measurement.ToString();

            if( unitConfig == null || unitConfig.Styles == null || symbols == null
                || !symbols.IsInitialized || symbols.Template == null )
            {
                return returnString;
            }

            if( string.IsNullOrEmpty( styleName ) )
                throw new ArgumentNullException( "No dimension style is specified." );

            IsoUnitsStyle styleInfo = unitConfig.FindStyle( styleName, isMetric );
            // The style is chosen as in the other formatters, but only its decimal-place count is
            // read.
            string standardStyle = styleInfo == null ? styleName : "Standard";

            using( Transaction acTrans = symbols.Template.TransactionManager.StartTransaction() )
            {
                DimStyleTable dimTable = (DimStyleTable)acTrans.GetObject( symbols.Template.DimStyleTableId, OpenMode.ForRead );
                if( dimTable.Has( standardStyle ) )
                {
                    DimStyleTableRecord dimRecord = (DimStyleTableRecord)acTrans.GetObject( dimTable[ standardStyle ], OpenMode.ForWrite );

                    if( styleInfo != null ) styleInfo.SetDimensionStyleFromIsoUnitsStyle( dimRecord );

                    // Only DIMDEC is used, as a fixed-point .NET format; e.g. 2 places gives
                    // 12.346 → "12.35". Units, rounding steps and the suffix are ignored.
                    returnString = measurement.ToString( string.Format( "F{0}", dimRecord.Dimdec ) );
                }
                // Aborting discards the ISO settings written to the style record.
                acTrans.Abort();
            }

            return returnString;
        }

        /// <summary>
        /// Stores a label on an entity as extended data of the given application
        /// </summary>
        public static void AddLabelAsXData( string label, string regAppName, Entity entity )
        {
            // Empty names or labels and a null entity throw, and the entity must already belong to
            // a database.
            if( string.IsNullOrEmpty( regAppName ) || string.IsNullOrEmpty( label ) )
                throw new ArgumentNullException();

            if( entity == null )
                throw new ArgumentNullException();

            if( entity.Database == null )
                throw new InvalidOperationException( "Entity must belong to a database." );

            Database db = entity.Database;
            // The transaction opens only the RegAppTable, not the entity, so the entity has to be
            // writable as passed in.
            using( Transaction acTrans = db.TransactionManager.StartTransaction() )
            {
                RegAppTable appTable = (RegAppTable)acTrans.GetObject( db.RegAppTableId, OpenMode.ForWrite, false );
                // XData can only be attached under a registered application name, so the name is
                // added to the table the first time it is used.
                if( !appTable.Has( regAppName ) )
                {
                    RegAppTableRecord appRecord = new RegAppTableRecord();
                    appRecord.Name = regAppName;
                    appTable.Add( appRecord );
                    acTrans.AddNewlyCreatedDBObject( appRecord, true );
                }

                // The buffer holds the application name group followed by one ASCII string group
                // with the label.
                TypedValue[] values = new TypedValue[]
                {
                    new TypedValue( (int)DxfCode.ExtendedDataRegAppName, regAppName ),
                    new TypedValue( (int)DxfCode.ExtendedDataAsciiString, label )
                };

                using( ResultBuffer buffer = new ResultBuffer( values ) )
                {
                    // Assigning XData replaces any earlier data stored under this application on
                    // the entity.
                    entity.XData = buffer;
                }

                // Committing keeps a newly registered application record in the database.
                acTrans.Commit();
            }
        }

        /// <summary>
        /// Reads a label stored on an entity as extended data of the given application
        /// </summary>
        public static string GetLabelFromXData( string regAppName, Entity entity )
        {
            if( string.IsNullOrEmpty( regAppName ) )
                throw new ArgumentNullException();

            if( entity == null )
                throw new ArgumentNullException();

            if( entity.Database == null )
                throw new InvalidOperationException( "Entity must belong to a database." );

            // The XData buffer is disposed after reading; an entity without XData yields an empty
            // string.
            using( ResultBuffer buffer = entity.XData )
            {
                if( buffer == null )
                    return string.Empty;

                ResultBufferEnumerator iter = buffer.GetEnumerator();
                iter.Reset();
                // appFound turns true at this application's name group, and the first ASCII string
                // after that point is the label; with no matching group, an empty string is
                // returned.
                bool appFound = false;
                while( iter.MoveNext() )
                {
                    short typeCode = iter.Current.TypeCode;
                    if( typeCode == (short)DxfCode.ExtendedDataAsciiString )
                    {
                        if( appFound && iter.Current.Value is string )
                            return (string)iter.Current.Value;
                    }
                    else if( typeCode == (short)DxfCode.ExtendedDataRegAppName )
                    {
                        if( iter.Current.Value is string && (string)iter.Current.Value == regAppName )
                            appFound = true;
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets the isometric grid points closest to the given point
        /// </summary>
        public static Point2dCollection GetClosestIsoPoint( double isounit, Point2d point )
        {
            // The grid is built from cells √3·isounit wide and isounit high; their corners and
            // centres form the isometric lattice.
            double width = Math.Sqrt( 3 ) * isounit;
            double height = isounit;
            // Floor picks the cell containing the point, also for negative coordinates.
            double column = Math.Floor( point.X / width );
            double row = Math.Floor( point.Y / height );

            Point2dCollection candidates = new Point2dCollection();
            Point2d origin = new Point2d( column * width, row * height );
            candidates.Add( origin );
            candidates.Add( origin.Add( new Vector2d( width, 0 ) ) );
            candidates.Add( origin.Add( new Vector2d( width, height ) ) );
            candidates.Add( origin.Add( new Vector2d( 0, height ) ) );
            // The five candidates are the cell's four corners and its centre. For isounit 1 and
            // point (0.9, 0.5), the centre (0.866, 0.5) is about 0.034 away, while every corner is
            // about 0.97 or more, so only the centre is returned.
            candidates.Add( origin.Add( new Vector2d( width / 2, height / 2 ) ) );

            // -1 marks "no distance yet", so the first candidate always seeds the result.
            double minDistance = -1;
            Point2dCollection closest = new Point2dCollection();
            foreach( Point2d candidate in candidates )
            {
                double distance = candidate.GetDistanceTo( point );
                if( minDistance == -1 )
                {
                    minDistance = distance;
                    closest.Add( candidate );
                    if( FuzzyEqual( minDistance, 0 ) )
                        break;
                    continue;
                }

                // Ties within FuzzyEqual are all kept, so the result can hold several equally near
                // points. An exact hit stops the search with that single point.
                bool isSame = FuzzyEqual( minDistance, distance );
                if( !isSame && minDistance > distance )
                {
                    minDistance = distance;
                    closest.Clear();
                    closest.Add( candidate );
                    if( FuzzyEqual( minDistance, 0 ) )
                        break;
                    continue;
                }

                if( isSame )
                    closest.Add( candidate );
            }

            return closest;
        }

        public static bool IsFieldItem( IsoComponent isocomp, IsoModel model )
        {
            if( isocomp == null || model == null )
                throw new ArgumentNullException();

            // Field items are defined by the split filter named "FieldItem"; the first such filter
            // decides, and a null filter list or no such filter means false.
            IsoSplitConfig splitConfig = model.Controller.Config.Settings.Split;
            Collection<FilterItem> filters = splitConfig.SplitFilters;
            if( filters == null )
                return false;

            foreach( FilterItem filter in filters )
            {
                if( filter.Name == "FieldItem" )
                    return model.IncludesComponent( filter, isocomp );
            }

            return false;
        }

        public static bool IsFieldWeld( IsoComponent isocomp, IsoModel model )
        {
            if( isocomp == null )
                throw new ArgumentNullException();

            // A field weld is any Connector model that the "FieldItem" split filter includes; a
            // null model throws from IsFieldItem.
            return IsWeld( isocomp.Model ) && IsFieldItem( isocomp, model );
        }

        public static bool IsElbow( Component comp )
        {
            if( comp == null )
                throw new ArgumentNullException();

            // Excludes elbow types that are also three-port fittings.
            return comp is Elbow && !( comp is ThreePortFitting );
        }

        public static bool IsWeld( Component comp )
        {
            if( comp == null )
                throw new ArgumentNullException();

            return comp is Connector;
        }

        public static bool IsMessage( Component comp )
        {
            if( comp == null )
                throw new ArgumentNullException();

            // The class-name checks here and below compare case-insensitively against the
            // component's OrigClassName.
            return comp is AnchorFitting && string.Compare( comp.OrigClassName, "MESSAGE", true ) == 0;
        }

        public static bool IsGasket( Component comp )
        {
            if( comp == null )
                throw new ArgumentNullException();

            return comp is Fitting && string.Compare( comp.OrigClassName, "GASKET", true ) == 0;
        }

        public static bool IsBolt( Component comp )
        {
            if( comp == null )
                throw new ArgumentNullException();

            return comp is Fitting && string.Compare( comp.OrigClassName, "BOLT", true ) == 0;
        }

        public static bool IsSupport( Component comp )
        {
            if( comp == null )
                throw new ArgumentNullException();

            return comp is Fitting && string.Compare( comp.OrigClassName, "SUPPORT", true ) == 0;
        }

        public static bool IsReinforcementPad( Component comp )
        {
            if( comp == null )
                throw new ArgumentNullException();

            return comp is Fitting && string.Compare( comp.OrigClassName, "REINFORCEMENT-PAD", true ) == 0;
        }

        public static bool IsEccentricReducer( Component comp )
        {
            if( comp == null )
                throw new ArgumentNullException();

            // A reducer counts only when it is also a Fitting, whose IsEccentric flag decides.
            if( comp is IReducer )
            {
                Fitting fit = comp as Fitting;
                if( fit != null )
                    return fit.IsEccentric;
            }

            return false;
        }

        public static bool IsOlet( Component comp )
        {
            if( comp == null )
                throw new ArgumentNullException();

            // An olet is taken to be a three-port fitting whose length is zero within FuzzyZero's
            // tolerance.
            return comp is ThreePortFitting && FuzzyZero( comp.Length );
        }

        public static bool IsPipeBasedComponent( Component comp )
        {
            // No null check is needed: a null or non-elbow component gives false.
            Elbow elbow = comp as Elbow;
            return elbow != null && elbow.PipeBased;
        }

        public static bool IsTapWeld( Component comp, IsoModel model, ModelType type )
        {
            if( comp == null || model == null )
                throw new ArgumentNullException( "comp" );

            // Resolves the IsoComponent for this component in the given model type and delegates
            // to the IsoComponent overload.
            return IsTapWeld( GetIsoComponent( model, comp, type ), model );
        }

    }

}
