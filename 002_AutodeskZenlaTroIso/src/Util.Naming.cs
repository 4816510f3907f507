/*
 * Static helpers of the partial Util class. One group scales a 2d view offset into a 3d distance.
 * Another builds file, drawing and spool names from configuration, model attributes and
 * auto-number labels. Others parse numbers with the invariant culture, resolve table schemes to
 * data list configs, build a fitting's coordinate system and trim extents around title block
 * areas. On the naming path, GenerateFileName and GenerateDrawingName hand off to either
 * GenerateSpoolName or ConcatName. Both of those join a prefix from GetModelProperties, a
 * GenerateLabel number through ConcatLabel, and suffix properties, and the result passes through
 * GetCheckedName. The table lookups chain in a fixed order: table type to one scheme, to enabled
 * table types using that scheme, to a data link by table name, to an aggregated data list by name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.IO;
using Autodesk.ZenlaTro.Iso.Data;
using Autodesk.ZenlaTro.Iso.Config;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Core;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;

namespace Autodesk.ZenlaTro.Iso
{
    public static partial class Util
    {
        /// <summary>
        /// Calculate Vector3d that would result in offsetting 2d entity on a dViewOffsetDistance away in 3d space
        /// </summary>
        /// <param name="dViewPlaneDistance">Distance of 2d point of segment in view plan from view point</param>
        /// <param name="vec3dOffset">Vector where first 2d point offsets to</param>
        /// <param name="viewDirection">Normalized view direction vector</param>
        /// <returns></returns>
        public static double Get3dOffsetDistance(double dViewPlaneDistance, Vector3d vec3dOffset, Vector3d viewDirection)
        {
            //x is the distance between the coordinate of the offset in the plan in the current view 
            //and the coordinate of the same offset in the same view but in 3d
            //x1/x2=dViewPlanDistance/distanceIn3d;
            //x1 is the distance between the coordinate of the offset in the plan in the current view 
            //and the intersection of the plan containing the offset and parallel to the view plane 3d1.
            //x2+d=distanceIn3d
            //d is the distance of the 3d offset vector projected along the view plane vector
            double distanceIn3d = dViewPlaneDistance;
            // The offset is rescaled to length dViewPlaneDistance along its own direction, then
            // projected with OrthoProjectTo against viewDirection; d is the length of that
            // projection.
            vec3dOffset = ((vec3dOffset.GetNormal()) * dViewPlaneDistance);
            var vecOffsetProjected = vec3dOffset.OrthoProjectTo(viewDirection);

            double d = vecOffsetProjected.Length;
            // A fuzzy-zero projection leaves the distance unchanged instead of dividing by zero.
            // Otherwise the result is dViewPlaneDistance squared over d; for example distance 10
            // with a projected length of 5 gives ratio 2 and a returned distance of 20.
            if (!FuzzyZero(d))
            {
                double ratio = dViewPlaneDistance / d;
                distanceIn3d *= ratio;
            }

            return distanceIn3d;
        }

        /// <summary>
        /// Same computation as Get3dOffsetDistance, but it returns only the scale factor, so
        /// Get3dOffsetDistance equals dViewPlaneDistance times this ratio. The ratio stays 1.0 when
        /// the projection is fuzzy zero.
        /// </summary>
        public static double GetOffsetDistanceRatio(double dViewPlaneDistance, Vector3d vec3dOffset, Vector3d viewDirection)
        {
            //x is the distance between the coordinate of the offset in the plan in the current view 
            //and the coordinate of the same offset in the same view but in 3d
            //x1/x2=dViewPlanDistance/distanceIn3d;
            //x1 is the distance between the coordinate of the offset in the plan in the current view 
            //and the intersection of the plan containing the offset and parallel to the view plane 3d1.
            //x2+d=distanceIn3d
            //d is the distance of the 3d offset vector projected along the view plane vector
            double ratio = 1.0;
            vec3dOffset = ((vec3dOffset.GetNormal()) * dViewPlaneDistance);
            var vecOffsetProjected = vec3dOffset.OrthoProjectTo(viewDirection);
            double d = vecOffsetProjected.Length;
            if (!FuzzyZero(d))
            {
                ratio = dViewPlaneDistance / d;
            }
            return ratio;
        }

        // Check whether an autocad entity can be further exploded
        public static bool IsEntityExplodable(Entity entity)
        {
            // The `is` checks also match subclasses of the listed types, so those report false
            // too; every other entity type reports true.
            if ((entity is Line) ||
                (entity is Arc) ||
                (entity is Circle) ||
                (entity is Ellipse) ||
                (entity is Leader) ||
                (entity is Ray) ||
                (entity is Xline) ||
                (entity is Face) ||
                (entity is DBPoint) ||
                (entity is PolygonMesh) ||
                (entity is Shape) ||
                (entity is Solid) ||
                (entity is DBText) ||
                (entity is Trace) ||
                (entity is Hatch)
                )
                return false;
            return true;
        }

        /// <summary>
        /// Replaces the file contents with header followed by the old contents, reading the whole
        /// file into memory. A null or empty path throws; an empty header returns true without
        /// touching the file. Any exception from reading or writing, such as a missing file or
        /// denied access, is swallowed and reported as false.
        /// </summary>
        public static bool PrependAllText(String path, String header)
        {
            if (String.IsNullOrEmpty(path)) { throw new ArgumentNullException("path"); }
            if (String.IsNullOrEmpty(header)) { return true; }

            bool bRet;
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(header);
                sb.Append(File.ReadAllText(path));
                File.WriteAllText(path, sb.ToString());
                bRet = true;
            }
            catch
            {
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// The spool-name branch passes no spool, so an in-place spool number property is searched
        /// across all model components. The other branch numbers with the SheetNumber
        /// auto-numbering settings.
        /// </summary>
        public static string GenerateFileName( IsoModel isomodel, uint iCurrentNumber)
        {
            IsoFileNameFormatConfig isofilenameformatconfig = isomodel.Controller.Config.Settings.FileNameFormat;

            string strFileName = string.Empty;
            if(isofilenameformatconfig.UseSpoolNameAsFileName)
            {
                strFileName=GenerateSpoolName(isomodel,iCurrentNumber);
            }
            else
            {            
                strFileName = ConcatName(isomodel, isofilenameformatconfig.PrefixModelProperties, isofilenameformatconfig.SheetNumber, isofilenameformatconfig.SuffixModelProperties, iCurrentNumber);
            }
            //filename sanity check
            strFileName = GetCheckedName(strFileName);
            return strFileName;
        }


        /// <summary>
        /// Same flow as GenerateFileName but driven by the DrawingNameFormat settings and their
        /// UseSpoolNameAsDrawingName flag.
        /// </summary>
        public static string GenerateDrawingName(IsoModel isomodel, uint iCurrentNumber)
        {
            IsoDrawingNameFormatConfig isodrawingnameformatconfig = isomodel.Controller.Config.Settings.DrawingNameFormat;
            string strFileName = string.Empty;
            if (isodrawingnameformatconfig.UseSpoolNameAsDrawingName)
            {
                strFileName = GenerateSpoolName(isomodel, iCurrentNumber);
            }
            else
            {
                strFileName = ConcatName(isomodel, isodrawingnameformatconfig.PrefixModelProperties, isodrawingnameformatconfig.SheetNumber, isodrawingnameformatconfig.SuffixModelProperties, iCurrentNumber);
            }
            //filename sanity check
            strFileName = GetCheckedName(strFileName);
            return strFileName;
        }

        /// <summary>
        /// Passes the spool through, so an in-place spool number property is looked up only among
        /// that spool's components.
        /// </summary>
        public static string GenerateSpoolNumber(IsoModel isomodel, uint iSpoolNumber, Spool spool)
        {
            return GenerateSpoolName(isomodel, iSpoolNumber, spool);
        }
        //if Spool is null, use iCurrentSpoolNumber
        //if Spool is not null, use Spool attribute instead of iCurrentSpoolNumber
        private static string GenerateSpoolName(IsoModel isomodel, uint iCurrentSpoolNumber, Spool spool = null)
        {
            // A configured property of this reserved name is replaced by the text of
            // IsoAttribute.SpoolNumber before the attribute lookup.
            string reservedModelProperty = "SPOOL-IDENTIFIER";
            string spoolnumber = IsoAttribute.SpoolNumber.ToString();
            SpoolSplitConfig splitconfig = isomodel.Controller.Config.Settings.Split.Spool;

            IsoSpoolNameFormatConfig spoolnameformatconfig = splitconfig.SpoolNameFormat;
            IsoSpoolNumberConfig spoolnumberFormatconfig = spoolnameformatconfig.SpoolNumber;

            // use model property to in place generate spool number
            string spoolnumberlabel = string.Empty;
            // All three must hold: the spool split method is OnPropertyChange, the split property
            // equals the configured spool number property, and UseModelPropertyAsSpoolNumber is
            // on.
            bool useInPlacePropertyAsSpoolNumber = (splitconfig.SpoolSplitMethod == SpoolSplitMethod.OnPropertyChange) && (splitconfig.PropertyChange == spoolnumberFormatconfig.ModelPropertyForSpoolNumber) && (spoolnumberFormatconfig.UseModelPropertyAsSpoolNumber);

            // Use spool attribute instead of spool.SpoolNumber, won't change existing design
            if (useInPlacePropertyAsSpoolNumber)
            {
                string strSpoolNumberPropertyName = spoolnumberFormatconfig.ModelPropertyForSpoolNumber;
                if(strSpoolNumberPropertyName == reservedModelProperty) 
                {
                    strSpoolNumberPropertyName = spoolnumber;
                }

                if (spool != null)
                {
                    // Takes the first component, in collection order, whose attributes contain the
                    // property key; later components with other values are ignored.
                    IsoComponent spoolnumberComponent = spool.Components.Where(C => C.Model.Attributes.AllKeys.Contains(strSpoolNumberPropertyName)).FirstOrDefault();
                    if (spoolnumberComponent != null)
                    {
                        spoolnumberlabel = spoolnumberComponent.Model.Attributes[strSpoolNumberPropertyName];
                    }
                }
                else
                {
                    IsoComponent spoolnumberComponent = isomodel.Components.Where(C => C.Model.Attributes.AllKeys.Contains(strSpoolNumberPropertyName)).FirstOrDefault();
                    if (spoolnumberComponent != null)
                    {
                        spoolnumberlabel = spoolnumberComponent.Model.Attributes[strSpoolNumberPropertyName];
                    }
                }

                // A found value is returned as is, without prefix, suffix or GetCheckedName. A
                // missing or empty value falls through to the numbered naming below.
                if (!string.IsNullOrEmpty(spoolnumberlabel))
                {
                    return spoolnumberlabel;
                }
            }

            // Number 0 leaves the label empty, which ConcatLabel then treats as no label.
            if (iCurrentSpoolNumber > 0)
            {
                spoolnumberlabel = GenerateLabel(iCurrentSpoolNumber, spoolnumberFormatconfig);
            }
            // The literal Prefix goes before the prefix property values, each value followed by
            // its delimiter. Example: Prefix "SP-", one property "L100" with delimiter "-" and
            // label "01" gives "SP-L100-01"; with an empty label the trailing "-" is stripped,
            // giving "SP-L100".
            string concated = GetModelProperties(isomodel, spoolnameformatconfig.PrefixModelProperties, true);
            concated = spoolnameformatconfig.Prefix + concated;
            if (spoolnameformatconfig.PrefixModelProperties.Count > 0)
            {
                concated = ConcatLabel(concated, spoolnumberlabel, spoolnameformatconfig.PrefixModelProperties.Last().Delimiter);
            }
            else
            {
                concated += spoolnumberlabel;
            }
            // Suffix properties add delimiter then value even for empty values, so an empty suffix
            // value still leaves its delimiter in the name.
            concated += GetModelProperties(isomodel, spoolnameformatconfig.SuffixModelProperties, false);
            concated += spoolnameformatconfig.Suffix;

            // When everything is empty the model's LineNumber is used; if that is also empty,
            // GetCheckedName substitutes a random name.
            if (string.IsNullOrEmpty(concated))
            {
                concated = isomodel.LineNumber;
            }

            return GetCheckedName(concated);
        }

        /// <summary>
        /// Numbers are 1-based: 0 yields an empty string, and the decrement makes number 1 map onto
        /// the StartFrom value. Options other than Alphabet and Number also yield an empty string.
        /// </summary>
        private static string GenerateLabel(uint iCurrentNumber, IsoAutoNumberingConfig autonumberingconfig)
        {
            AutoLabelOption autolabeloption = autonumberingconfig.AutoLabelOption;
            uint iPrecision = autonumberingconfig.NumberOfDigits;
            string strStart = autonumberingconfig.StartFrom;
            
            string strCombined= string.Empty;
            if (iCurrentNumber == 0) { return strCombined; }
            iCurrentNumber--;//for backward compatibility
            if ((autolabeloption == AutoLabelOption.Alphabet))
            {
                //26 alphabet code
                char[] pchArray = new char[26];
                pchArray[0] = 'A';
                for (int l = 0; l < 26; l++)
                {
                    pchArray[l] = (char)((int)'A' + l);
                }

                char chStart;
                // Char.TryParse succeeds only for a single-character string, so "AB" or an empty
                // StartFrom falls back to 'A'; a lowercase letter is accepted after upper-casing.
                if (!Char.TryParse(strStart, out chStart))
                {
                    chStart = 'A';
                }
                else
                {
                    chStart = Char.ToUpper(chStart);
                    if (chStart < 'A' || chStart > 'Z')
                    {
                        chStart = 'A';
                    }
                }
                // Example: StartFrom "C" and number 1 give offset 2 and code 0 + 2 = 2, which
                // BaseEncode turns into text using the 26-letter table.
                int iOffset = chStart - 'A';
                int iLabelCode = (int)iCurrentNumber + iOffset;
                strCombined = BaseEncode((int)iLabelCode, pchArray);
            }
            else if (autolabeloption == AutoLabelOption.Number)
            {
                // The digit count is at least 1 and at least the length of StartFrom, so a start
                // such as "0010" keeps four digits even when NumberOfDigits is smaller.
                if (iPrecision == 0) { iPrecision = 1; }
                if (strStart.Length > iPrecision) { iPrecision = (uint)strStart.Length; }
                string strFormat = "{0:D" + iPrecision.ToString() + "}";
                int iOffset;
                // An unparsable or negative StartFrom counts from 1.
                if (!TryParseInvariant(strStart, out iOffset))
                {
                    iOffset = 1;
                }
                else if(iOffset<0)
                {
                    iOffset =1;
                }
                // The uint plus int sum is computed as long. Example: NumberOfDigits 3, StartFrom
                // "5" and number 4 give 3 + 5 = 8, formatted as "008".
                strCombined = string.Format(CultureInfo.InvariantCulture, strFormat, (iCurrentNumber + iOffset));
            }

            return strCombined;
        }

        /// <summary>
        /// The PIPELINE_REFERENCE name maps to the model's LineNumber; other names read the model
        /// attribute of that name. Entries with an empty name are skipped. Prefix mode writes value
        /// then delimiter and drops empty values with their delimiter; suffix mode always writes
        /// delimiter then value. Example: properties with values "A1" and "" and delimiters "-" and
        /// "_" give "A1-" as prefix and "-A1_" as suffix.
        /// </summary>
        public static string GetModelProperties(IsoModel isomodel, Collection<IsoModelPropertyInName> modelproperties, bool bPrefix)
        {
            string concated = string.Empty;
            foreach (IsoModelPropertyInName property in modelproperties)
            {
                if (string.IsNullOrEmpty(property.Name))
                {
                    continue;
                }
                string str = string.Empty;
                if (property.Name == PIPELINE_REFERENCE)
                {
                    str = isomodel.LineNumber;
                }
                else
                {
                    str = isomodel.Attributes[property.Name];
                }

                if (bPrefix)
                {
                    if (!string.IsNullOrEmpty(str))//if we hard code the value or simply occur an empty string as spool prefix, the concated string should without that prefix
                    {
                        concated += str;
                        concated += property.Delimiter;
                    }
                }
                else
                {
                    concated += property.Delimiter;
                    concated += str;
                }
            }

            return concated;
        }

        /// <summary>
        /// True only when the reference is the line number followed by "-" and one or more digits.
        /// For example "L100-2" against "L100" is true, while "L100-2a" and "L100" are false. The
        /// length check rules out equal strings, and the start comparison is what actually enforces
        /// the prefix.
        /// </summary>
        private static bool IsExtraIndexOnLineNumber(string strPipeLineReference, string strLineNumber)
        {
            if (string.IsNullOrEmpty(strPipeLineReference) || string.IsNullOrEmpty(strLineNumber))
            {
                return false;
            }
            if (strPipeLineReference.Length <= strLineNumber.Length)
            {
                return false;
            }
            if (!strPipeLineReference.Contains(strLineNumber))
            {
                return false;
            }
            string strTmp = strPipeLineReference.Substring(0, strLineNumber.Length);
            if (string.Compare(strTmp, strLineNumber) != 0)
            {
                return false;
            }
            else
            {
                string strLastPart = strPipeLineReference.Substring(strLineNumber.Length);
                Regex re = new Regex(@"^-\d+$");
                Match m = re.Match(strLastPart);
                return m.Success;
            }
        }

        /// <summary>
        /// Same composition rules as GetModelProperties, except the PIPELINE_REFERENCE value comes
        /// from GetLineNumber(isomodel) rather than the LineNumber property.
        /// </summary>
        public static string GetModelPropertyComposition(IsoModel isomodel, Collection<IsoModelPropertyInName> modelproperties, bool bPrefix)
        {
            string concated = string.Empty;
            foreach (IsoModelPropertyInName property in modelproperties)
            {
                if (string.IsNullOrEmpty(property.Name))
                {
                    continue;
                }
                string str = string.Empty;
                if (property.Name == PIPELINE_REFERENCE)
                {
                    str = GetLineNumber(isomodel);
                }
                else
                {
                    str = isomodel.Attributes[property.Name];
                }

                if (bPrefix)
                {
                    if (!string.IsNullOrEmpty(str))//if we hard code the value or simply occur an empty string as spool prefix, the concated string should without that prefix
                    {
                        concated += str;
                        concated += property.Delimiter;
                    }
                }
                else
                {
                    concated += property.Delimiter;
                    concated += str;
                }
            }

            return concated;
        }

        //If strName is empty, give it an random non-empty name
        private static string GetCheckedName(string strName)
        {
            string strFileName = string.Empty;
            if (!string.IsNullOrEmpty(strName))
            {
                strFileName = RemoveInvalidFileNameChars(strName);
            }
            else
            {
                strFileName = Path.GetRandomFileName();                
            }

            return strFileName;
        }

        //We concate the Label in the end of name to the first property if the property is not empty.
        private static string ConcatLabel(string strName, string strLabel, string strLastDelimiter)
        {
            string strRet = strName;
            if (string.IsNullOrEmpty(strLabel))
            {
                if (!string.IsNullOrEmpty(strName) && !string.IsNullOrEmpty(strLastDelimiter) && strName.EndsWith(strLastDelimiter))
                {
                    strRet = strName.Substring(0, strName.Length - strLastDelimiter.Length);
                }
            }
            else
            {
                strRet = strName + strLabel;
            }

            return strRet;
        }
        
        /// <summary>
        /// Unlike GenerateSpoolName there is no literal prefix or suffix and no LineNumber
        /// fallback. With no prefix properties the name starts with the label alone, and an empty
        /// result is left for GetCheckedName in the callers.
        /// </summary>
        private static string ConcatName(IsoModel isomodel, Collection<IsoModelPropertyInName> prefixmodelproperties, IsoAutoNumberingConfig autonumberingconfig, Collection<IsoModelPropertyInName> suffixmodelproperties, uint iCurrentNumber)
        {
            string concated = string.Empty;
            
            concated = GetModelProperties(isomodel, prefixmodelproperties, true);
            string label = GenerateLabel(iCurrentNumber, autonumberingconfig);
            if (prefixmodelproperties.Count > 0)
            {
                concated = ConcatLabel(concated, label, prefixmodelproperties.Last().Delimiter);
            }
            else 
            {
                concated = label;
            }
            concated+=GetModelProperties(isomodel, suffixmodelproperties, false);      

            return concated;
        }

        /// <summary>
        /// These parse with the invariant culture, so '.' is the decimal separator regardless of
        /// the user's locale. The Float style accepts surrounding whitespace, a sign, a decimal
        /// point and an exponent, but no thousands separators.
        /// </summary>
        public static bool TryParseInvariant(string s, out double result)
        {
            return Double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        public static bool TryParseInvariant(string s, out int result)
        {
            return Int32.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Unlike the TryParse forms, this throws on null or badly formed input.
        /// </summary>
        public static double ParseInvariant(string s)
        {
            return Double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null config or a null scheme list throws. Zero matching schemes, or more than one,
        /// returns null, so duplicate schemes for a table type count as no scheme.
        /// </summary>
        public static TableScheme OnTableTypeGetScheme(IsoTableConfig tableConfig, TableType tabletype)
        {
            if (tableConfig == null || tableConfig.TableSchemes == null)
            {
                throw new ArgumentNullException();
            }

            var schemes = tableConfig.TableSchemes.Where(s => s.TableType == tabletype);
            if (schemes.Count() != 1)
            {
                return null;
            }

            return schemes.First();
        }

        // This function would find all data list configs that has the table with given table type name
        // This would return an empty list when the table does not exist or 
        // return null when has schema missing for its given table type name
        public static IEnumerable<IsoDataListConfig> OnTableTypeFindDataListConfigs(IsoConfigDefinition config, TableType tabletype)
        {
            var tableConfig = config.Table;
            var bomScheme = OnTableTypeGetScheme(tableConfig, tabletype);
            if (bomScheme == null)
            {
                return null;
            }
            // Collects every enabled table type whose scheme name matches; none enabled returns
            // null rather than an empty list.
            var tables = tableConfig.TableTypes.Where(tt => tt.Enabled && tt.SchemeName == bomScheme.Name);
            if (tables.Count() == 0)
                return null;

            var result = new List<IsoDataListConfig>();
            foreach (var table in tables)
            {
                // Resolves through the name-based overload. Tables without a matching data link or
                // data list are skipped, so the returned list can be empty.
                var datalist = OnTableTypeFindDataListConfig(config, table.Name);
                if (datalist != null)
                {
                    result.Add(datalist);
                }
            }
            return result;
        }

        // This function would find the first data list config that has the table with given table type
        // This would return null when the table does not exist or 
        // This would return null when has no schema missing for its given table type name
        public static IsoDataListConfig OnTableTypeFindDataListConfig(IsoConfigDefinition config, TableType tabletype)
        {
            var tableConfig = config.Table;

            var bomScheme = OnTableTypeGetScheme(tableConfig, tabletype);
            if (bomScheme == null)
            {
                return null;
            }
            // Only the first enabled table type in configured order is used, unlike the plural
            // version, which gathers all of them.
            var matchingTable = tableConfig.TableTypes.Where(tt => tt.Enabled && tt.SchemeName == bomScheme.Name).FirstOrDefault();
            if (matchingTable == null)
            {
                return null;
            }
            return OnTableTypeFindDataListConfig(config, matchingTable.Name);
        }

        /// <summary>
        /// Table and list names are compared ignoring case. The first data link for the table wins;
        /// a missing link, an empty DataListName, or no aggregated list of that name returns null.
        /// </summary>
        public static IsoDataListConfig OnTableTypeFindDataListConfig(IsoConfigDefinition config, string tableTypeName)
        {
            var tableConfig = config.Table;

            // search for data link
            var datalinks = tableConfig.DataLinks;
            if (datalinks == null)
            {
                return null;
            }
            string datalistname = string.Empty;
            foreach (IsoTableDataLink datalink in datalinks)
            {
                if (string.Compare(datalink.TableName, tableTypeName, true) == 0)
                {
                    datalistname = datalink.DataListName;
                    break;
                }
            }

            // if we don't have a datalist, return null
            if (string.IsNullOrEmpty(datalistname))
            {
                return null;
            }

            var dataConfig = config.Data;

            if (dataConfig.AggregatedLists == null)
            {
                return null;
            }
            foreach (IsoDataListConfig datalist in dataConfig.AggregatedLists)
            {
                if (string.Compare(datalist.Name, datalistname, true) == 0)
                {
                    return datalist;
                }
            }

            return null;
        }

        /// <summary>
        /// Generates component coordinate system for given fitting component
        /// </summary>
        /// <param name="fitting"></param>
        /// <param name="viewUpVector"></param>
        /// <param name="_log"></param>
        /// <returns></returns>
        public static CoordinateSystem3d GetCoordinateSystem(Fitting fitting, Vector3d viewUpVector, ILogger _log)
        {
            
            // Three- and four-port flanges take the start point plus half the X axis. Pipe split
            // marks take their start point, other fittings their center, and every origin is then
            // shifted by the fitting's Offset.
            Point3d origin;

            if (fitting is ThreePortFlange || 
                fitting is FourPortFlange)
            {
                origin = fitting.Start + fitting.XAxis / 2.0;
            }
            else if (IsPipeSplitMark(fitting))
            {
                origin = fitting.Start.Point;
            }
            else
            {
                origin = fitting.CenterPoint;
            }
            origin += fitting.Offset;

            //actually logic to define normal and xaxis could be used as part of component interface to return normalized vectors.
            var xaxis = fitting.XAxis;
            Vector3d normal;
            // A connector with a non-zero display vector uses it as normal, with an arbitrary
            // perpendicular as X axis. A reference dimension component is forced onto the world X
            // normal with zero rotation, and this is written back into the fitting itself.
            var conn = fitting as Connector;
            if (conn != null && !conn.DisplayVector.IsZeroLength())
            {
                normal = conn.DisplayVector;
                xaxis = normal.GetPerpendicularVector();
            }
            else if(fitting is ReferenceDimensionComponent)
            {
                normal = Vector3d.XAxis;
                fitting.NormalVector = normal;
                fitting.Rotation = 0d;
            }
            else
            {
                normal = fitting.NormalVector;
            }
            if (!normal.IsZeroLength())
            {
                normal = normal.GetNormal();
            }
            if (!xaxis.IsZeroLength())
            {
                xaxis = xaxis.GetNormal();
            }
            
            var yaxis = fitting.YAxis;

            if (!yaxis.IsZeroLength())
            {
                yaxis = yaxis.GetNormal();
            }
            // X axis fallback: with no X or Y axis, any vector perpendicular to the normal is
            // used; with only a Y axis, X is Y cross normal.
            if (xaxis.IsZeroLength() && yaxis.IsZeroLength())
            {
                xaxis = normal.GetPerpendicularVector();
            }
            else if (xaxis.IsZeroLength() && !yaxis.IsZeroLength())
            {
                xaxis = yaxis.CrossProduct(normal).GetNormal();
            }

            // When X and the normal are not perpendicular, the X axis is kept and the normal is
            // replaced by a vector perpendicular to it. Y is then rebuilt as normal cross X, so
            // the three axes always form a right-handed orthogonal frame.
            if (!normal.IsPerpendicularTo(xaxis))
            {
                if (_log != null)
                {
                    _log.MessageFormat(LogLevel.Debug, "Invalid drafting plane: X-Axis = {0}, Normal = {1}", xaxis, normal);
                }
                normal = xaxis.CrossProduct(xaxis.GetPerpendicularVector());
            }
            
            //3rd axis from cross product
            yaxis = normal.CrossProduct(xaxis);
           
            bool asymmetric = fitting.IsAsymmetric;
            bool isElbow = fitting is Elbow;
            // True when exactly one of the start and end ports has a connection type, for fittings
            // that are neither elbows nor asymmetric.
            bool explicitlyDefinedGender =  !isElbow && !asymmetric && (string.IsNullOrEmpty(fitting.Start.ConnectionType) != string.IsNullOrEmpty(fitting.End.ConnectionType));
            // Fittings in this group are only rotated by Rotation radians about the normal and
            // never flipped by the size, asymmetry or view-up rules below.
            if ((isElbow && !asymmetric)
                || fitting.IsCap
                || fitting.IsPlug
                || fitting.IsStubEnd
                || fitting.Orientable 
                || FuzzyZero(fitting.Length) || explicitlyDefinedGender)
            {
                xaxis = xaxis.RotateBy(fitting.Rotation, normal);
                yaxis = yaxis.RotateBy(fitting.Rotation, normal);

                return new CoordinateSystem3d(origin, xaxis, yaxis);
            }
            
            // Sign records whether X and Y were flipped, so the eccentric reducer check compares
            // against the fitting's Y axis in the same sense.
            int sign = 1;
            // invert if Start is smaller than End or x axis is in opposite direction of End-Port direction 
            bool isReducer = (fitting is Reducer);
            // Because && binds tighter than ||, a flip happens in three cases. One is a reducer
            // whose start diameter is smaller than its end. Another is an asymmetric fitting whose
            // end port is the asymmetric point. The last is a symmetric non-reducer whose Y axis
            // points away from a given view up vector. IsInCludedSpecialCase can veto the flip.
            if (isReducer && fitting.Start.Diameter < fitting.End.Diameter ||
                (fitting.IsAsymmetric && string.Equals(fitting.End.Name, fitting.AsymmetricPointName) || !isReducer && !fitting.IsAsymmetric && !viewUpVector.IsZeroLength() && yaxis.DotProduct(viewUpVector) < 0))
            {
                if (!IsInCludedSpecialCase(fitting))
                {
                    xaxis = xaxis.Negate();
                    yaxis = yaxis.Negate();
                    sign = -1;
                }
            }

            //Eccentric reducer is special case direction is mirrored
            if (IsEccentricReducer(fitting) && IsApproxCodirectionalTo(yaxis, sign * fitting.YAxis))
            {
                yaxis = yaxis.Negate();
                normal = normal.Negate();
            }

            // Rotation is applied last, about the possibly negated normal, so it follows the final
            // orientation of the frame.
            xaxis = xaxis.RotateBy(fitting.Rotation, normal);
            yaxis = yaxis.RotateBy(fitting.Rotation, normal);

            return new CoordinateSystem3d(origin, xaxis, yaxis);
        }
        /// <summary>
        /// A title block area that misses s entirely returns s unchanged; an area that only touches
        /// an edge still counts as overlapping. Otherwise the area is removed by moving one edge,
        /// on the axis needing the smaller cut, with ties cutting X. Example: s from (0,0) to
        /// (100,50) and an area at (80,0), size 20 by 10, give x cuts 100 and 20 and y cuts 10 and
        /// 50. Y wins, so the result runs from (0,10) to (100,50).
        /// </summary>
        public static Extents3d SubtractExtents(Extents3d s, IsoTitleBlockArea d)
        {
            double X1_start = s.MinPoint.X;
            double Y1_start = s.MinPoint.Y;
            double W1 = Math.Abs(s.MaxPoint.X  - s.MinPoint.X);
            double H1 = Math.Abs(s.MaxPoint.Y - s.MinPoint.Y);
            if ((d.Origin[0] + d.Width < X1_start) ||
                (d.Origin[0] > X1_start + W1) ||
                (d.Origin[1] + d.Height < Y1_start) ||
                (d.Origin[1] > Y1_start + H1)) return s;

            // Delta 1 moves the start edge past the area's far side; delta 2 pulls the far edge
            // back to the area's start. Only one edge on one axis moves, so the whole strip beside
            // the area is given up.
            double x1_delta = ((d.Origin[0] + d.Width) - X1_start);
            double x2_delta = (X1_start + W1 - d.Origin[0]);
            double min_delta_x = Math.Abs(Math.Min(x1_delta, x2_delta));
            double y1_delta = ((d.Origin[1] + d.Height) - Y1_start);
            double y2_delta = (Y1_start + H1 - d.Origin[1]);
            double min_delta_y = Math.Abs(Math.Min(y1_delta, y2_delta));
            if (min_delta_x > min_delta_y)
            {
                if (y1_delta < y2_delta)
                {
                    Y1_start += y1_delta;
                    H1 -= y1_delta;
                }
                else
                {
                    H1 -= y2_delta;
                }
            }
            else if (x1_delta < x2_delta)
            {
                X1_start += x1_delta;
                W1 -= x1_delta;
            }
            else
            {
                W1 -= x2_delta;
            }

            var p1 = new Point3d(X1_start, Y1_start, 0);
            return new Extents3d(p1, p1 + new Vector3d(W1, H1, 0));
        }        

        // ****************************************************************************************
        // Converts bottom left corner of the drawing area block to Extents3d
        // **************************************************************************
        public static Extents3d GetDrawingAreaExtents(IsoViewConfig viewConfig, double paddingX, double paddingY)
        {

            // Only the first Draw area is used; without one an empty Extents3d is returned.
            var drawArea = viewConfig.TitleBlockArea.DrawingAreas.FirstOrDefault((a) => a.AreaType == AreaType.Draw);
            if (drawArea == null) return new Extents3d();

            double x1_start = drawArea.Origin[0];
            double y1_start = drawArea.Origin[1];
            double X1 = drawArea.Width;
            double Y1 = drawArea.Height;

            // The padding shrinks every side. Example: width 400 and paddingX 10 give start +10
            // and width 380.
            double x_diff = paddingX;
            double y_diff = paddingY;
            x1_start = x1_start + x_diff;
            X1 = X1 - 2 * x_diff;
            y1_start = y1_start + y_diff;
            Y1 = Y1 - 2 * y_diff;

            var nondrawareas = viewConfig.TitleBlockArea.DrawingAreas
                .Where((a) => AreaType.NoDraw == a.AreaType);

            // North-arrow candidates are NoDraw areas whose origin lies in the left third and the
            // top third of the unpadded draw area. The smallest by area, the first on a tie, is
            // exempt from the cuts below. With no candidates northArrow is null and nothing is
            // exempted.
            var northables = nondrawareas.Where((a) => a.Origin[0] < drawArea.Origin[0]+ drawArea.Width/3.0 && a.Origin[1] > drawArea.Origin[1] + 2.0 *drawArea.Height/3.0);
            double northArrowDims = northables.Count()>0? northables.Min(a=> a.Height * a.Width) : 0;
            var northArrow = northables.Where(a => FuzzyEqual(a.Height * a.Width, northArrowDims)).FirstOrDefault();

            nondrawareas = nondrawareas.Where((a)=>a!=northArrow);
            foreach (var d in nondrawareas)
            {
                // The overlap test and the deltas use the padded, running start and size. The cuts
                // are applied one after another, so each area works on the running start and the
                // running size.
                if ((d.Origin[0] + d.Width < x1_start) ||
                    (d.Origin[0] > x1_start + X1) ||
                    (d.Origin[1] + d.Height < y1_start) ||
                    (d.Origin[1] > y1_start + Y1))
                {
                    continue;
                }


                // These cuts follow the same rule as SubtractExtents. Because each cut changes the
                // running bounds, the configured order of the NoDraw areas can change the final
                // extents.
                double x1_delta = ((d.Origin[0] + d.Width) - x1_start);
                double x2_delta = (x1_start + X1 - d.Origin[0]);
                double min_delta_x = Math.Abs(Math.Min(x1_delta, x2_delta));
                double y1_delta = ((d.Origin[1] + d.Height) - y1_start);
                double y2_delta = (y1_start + Y1 - d.Origin[1]);
                double min_delta_y = Math.Abs(Math.Min(y1_delta, y2_delta));

                if (min_delta_x > min_delta_y)
                {
                    if (y1_delta < y2_delta)
                    {
                        y1_start += y1_delta;
                        Y1 -= y1_delta;
                    }
                    else
                    {
                        Y1 -= y2_delta;
                    }
                }
                else if (x1_delta < x2_delta)
                {
                    x1_start += x1_delta;
                    X1 -= x1_delta;
                }
                else
                {
                    X1 -= x2_delta;
                }
            }

            var p1 = new Point3d(x1_start, y1_start, 0);
            return new Extents3d(p1, p1 + new Vector3d(X1, Y1, 0));
        }



    }
}
