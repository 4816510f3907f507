using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;


using Autodesk.ZenlaTro.Iso.Data;
using Autodesk.ZenlaTro.Iso.Config;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Dimension = Autodesk.ZenlaTro.Iso.Data.Dimension;
using System.Xml;
using System.Linq.Expressions;
using System.Xml.XPath;
using System.Xml.Serialization;


namespace Autodesk.ZenlaTro.Iso
{
    public static partial class Util 
    {
        /// <summary>
        /// Returns true as soon as any representation in the model touches the reference
        /// dimension's line, or, when extension lines are shown, the extension lines. Reference
        /// dimensions and reference pipes are skipped so the reference does not hit itself.
        /// </summary>
        static bool CheckIfHasOverlap(IsoModel model, Dimension referenceDimension, bool IsShowExtensionLine)
        {
            IEnumerable<Component> Branchcomponents = from o in model.Components select o.Representation;
            LineSegment3d refBranchLine = referenceDimension.RibbonPlane.DimensionLine;
            Plane plane = new Plane(Point3d.Origin, model.ViewDirection);
            Matrix3d proj = Matrix3d.WorldToPlane(plane);

            foreach (var branch in Branchcomponents)
            {
                ReferenceDimensionComponent branchDimension = branch as ReferenceDimensionComponent;
                Skew branchSkew = branch as Skew;
                Dimension branchtDimension = branch as Dimension;
                Pipe branchPipe = branch as Pipe;
                if (branchDimension != null)
                {
                    Vector3d tempDirection = GetDirection(branchDimension);
                    // With extension lines shown, another reference dimension clashes only if it
                    // runs parallel to an extension line in the view and starts on it. Index 0 and
                    // 1 are the two ends.
                    if (IsShowExtensionLine)
                    {
                        Vector3d branchDimensionDirection = tempDirection.OrthoProjectTo(model.Controller.Config.Settings.View.Direction).GetNormal();
                        Vector3d refBranchExDirection = referenceDimension.RibbonPlane.ExtensionLines[0].Direction.OrthoProjectTo(model.Controller.Config.Settings.View.Direction).GetNormal();
                        if (branchDimensionDirection.IsApproxParallelTo(refBranchExDirection))
                        {
                            if (referenceDimension.RibbonPlane.ExtensionLines[0].IsOn(branchDimension.Start))
                                return true;
                        }

                        branchDimensionDirection = tempDirection.OrthoProjectTo(model.Controller.Config.Settings.View.Direction).GetNormal();
                        refBranchExDirection = referenceDimension.RibbonPlane.ExtensionLines[1].Direction.OrthoProjectTo(model.Controller.Config.Settings.View.Direction).GetNormal();
                        if (branchDimensionDirection.IsApproxParallelTo(refBranchExDirection))
                        {
                            if (referenceDimension.RibbonPlane.ExtensionLines[1].IsOn(branchDimension.Start))
                                return true;
                        }
                    }
                    else
                    {
                        // Without extension lines, only the dimension line itself is compared.
                        Vector3d branchDimensionDirection = tempDirection.OrthoProjectTo(model.Controller.Config.Settings.View.Direction).GetNormal();
                        Vector3d refBranchDirection = refBranchLine.Direction.OrthoProjectTo(model.Controller.Config.Settings.View.Direction).GetNormal();
                        if (branchDimensionDirection.IsApproxParallelTo(refBranchDirection))
                        {
                            if (refBranchLine.IsOn(branchDimension.Start))
                                return true;
                        }
                    }

                }
                if (branchSkew != null)
                {
                    foreach (var segment in branchSkew.Segments.OfType<LineSegment3d>())
                    {
                        if (CheckIfHasOverlapHelper(segment, refBranchLine))
                            return true;
                    }
                }

                if (branchtDimension != null)
                {
                    if (branchtDimension.IsReferenceDimension)
                        continue;
                    if (CheckIfHasOverlapHelper(branchtDimension.RibbonPlane.DimensionLine, refBranchLine))
                        return true;
                    if (!branchtDimension.ExtensionLinesSupressStatus[0] && CheckIfHasOverlapHelper(refBranchLine, branchtDimension.ExtensionLines[0]))
                        return true;
                    if (!branchtDimension.ExtensionLinesSupressStatus[1] && CheckIfHasOverlapHelper(refBranchLine, branchtDimension.ExtensionLines[1]))
                        return true;

                    // Also compares the two dimension lines after projecting them into the view
                    // plane. Lines apart in 3D can still overlap once drawn.
                    Point3d start2d = refBranchLine.StartPoint;
                    Point3d end2d = refBranchLine.EndPoint;

                    Point3d pS2d = branchtDimension.RibbonPlane.DimensionLine.StartPoint;
                    Point3d pE2d = branchtDimension.RibbonPlane.DimensionLine.EndPoint;

                    start2d = GetXY3D(start2d, plane, proj);
                    end2d = GetXY3D(end2d, plane, proj);
                    
                    pS2d = GetXY3D(pS2d, plane, proj);
                    pE2d = GetXY3D(pE2d, plane, proj);

                    if (CheckIfHasOverlapHelper(new LineSegment3d(start2d, end2d), new LineSegment3d(pS2d, pE2d)))
                        return true;
                    
                }
                if (branchPipe != null)
                {
                    if (branch is ReferenceDimensionPipe)
                        continue;

                    LineSegment3d branchLine = new LineSegment3d(branchPipe.Start, branchPipe.End);
                    if (CheckIfHasOverlapHelper(branchLine, refBranchLine))
                        return true;
                    // Suppressed extension lines are not drawn, so they cannot clash with a pipe.
                    if (!referenceDimension.ExtensionLinesSupressStatus[0] && CheckIfHasOverlapHelper(branchLine, referenceDimension.RibbonPlane.ExtensionLines[0]))
                        return true;
                    if (!referenceDimension.ExtensionLinesSupressStatus[1] && CheckIfHasOverlapHelper(branchLine, referenceDimension.RibbonPlane.ExtensionLines[1]))
                        return true;
                }
            }
            return false;
        }

        public static bool ValidateAddingComponentToBranch(Branch branch, Component comp)
        {
            if (branch == null || comp == null)
                throw new ArgumentNullException();

            if (IsReferenceDimensionBranch(branch) && !IsReferenceDimensionStuff(comp))
                return false;

            return true;
        }

        /// <summary>
        /// For metric, the text must parse as a number equal to zero. Otherwise imperial text is
        /// split on the inch mark, empty pieces are dropped, and every remaining piece must be
        /// exactly "0". Empty text has no pieces, so it counts as zero.
        /// </summary>
        public static bool IsFormatedDimensionTextZero(string text, bool isMetric)
        {
            if (isMetric)
            {
                double val = 0d;
                if (!double.TryParse(text, out val))
                    return false;
                return val == 0d;
            }

            IEnumerable<string> values = text.Split('"').Where(o => !string.IsNullOrEmpty(o));
            return !values.Any(e => e != "0");
        }

        /// <summary>
        /// Returns each branch at most once. Fitting-to-fitting branches are kept only by the
        /// fitting-to-fitting config themes.
        /// </summary>
        public static List<IsoComponent> GetBranchesToDimension(IsoModel model)
        {
            List<IsoComponent> retVal = new List<IsoComponent>();
            List<IsoComponent> allBranches = model.Find(RelationType.BranchConnectsTo).ToList();
            HashSet<IsoComponent> fittingToFittingBranches = Util.GetFittingToFittingBranches(model);
            ILookup<IsoConfig, IsoComponent> themes = model.ComponentsByTheme;

            foreach (IsoComponent c in allBranches)
            {
                bool shouldDimension = true;
                if (fittingToFittingBranches.Contains(c))
                {
                    Branch fittingToFittingBranch = (Branch)c.Model;
                    foreach (IGrouping<IsoConfig, IsoComponent> component in themes)
                    {
                        IIsoFittingToFittingConfig fittingToFittingConfigBase = component.Key as IIsoFittingToFittingConfig;
                        if (fittingToFittingConfigBase != null)
                        {
                            // When several themes carry this config, only the last one in the
                            // lookup decides, because each pass overwrites the result.
                            shouldDimension = ShouldDimension(fittingToFittingBranch, fittingToFittingConfigBase);
                        }
                    }

                }
                if (shouldDimension && !retVal.Contains(c))
                {
                    retVal.Add(c);
                }
            }
            return retVal;
        }
        #region Vector3d Methods
        /// <summary>
        /// True if both double precision values are within tolerance of each other.
        /// True if the absolute value of the difference between the two values is less than the absolute value of ANGLE_TOLERANCE
        /// </summary>
        /// <param name="angle1">Angle 1</param>
        /// <param name="angle2">Angle 2</param>
        /// <returns>True if the angles are approximately equal</returns>
        public static bool IsAngleApproxEqualTo(this double angle1, double angle2)
        {
            return Math.Abs(angle1 - angle2) < Math.Abs(ANGLE_TOLERANCE);
        }
        public static bool IsAngleALittleBiggerThan(this double angle1, double angle2)
        {
            // Formats each angle to nine decimals and then drops the last digit, so the comparison
            // below works at eight decimals. For example, 1.234567891 becomes 1.23456789. On a
            // parse failure the original doubles are kept. Parsing uses the current culture, which
            // matches the culture used by ToString.
            string sangle1 = angle1.ToString("0.000000000");
            string sangle2 = angle2.ToString("0.000000000");
            sangle1 = sangle1.Substring(0, sangle1.Length - 1);
            sangle2 = sangle2.Substring(0, sangle2.Length - 1);
            try
            {
                angle1 = Convert.ToDouble(sangle1);
                angle2 = Convert.ToDouble(sangle2);
            }
            catch (FormatException) { }
            catch (OverflowException) { }
            // True only if angle1 is strictly above angle2 and less than ANGLE_TOLERANCE above it.
            // Equal angles return false.
            return (angle1 > angle2 && angle1 < (angle2 + ANGLE_TOLERANCE));
        }
        public static bool IsAngleALittleSmallerThan(this double angle1, double angle2)
        {
            string sangle1 = angle1.ToString("0.000000000");
            string sangle2 = angle2.ToString("0.000000000");
            sangle1 = sangle1.Substring(0, sangle1.Length - 1);
            sangle2 = sangle2.Substring(0, sangle2.Length - 1);
            try
            {
                angle1 = Convert.ToDouble(sangle1);
                angle2 = Convert.ToDouble(sangle2);
            }
            catch (FormatException) { }
            catch (OverflowException) { }
            // Unlike the bigger-than check, this one treats equal angles as a little smaller (the
            // range is half-open).
            return (angle1 > (angle2 - ANGLE_TOLERANCE)) && (angle1 <= angle2);
        }
        /// <summary>
        /// True if Vector3d is perpendicular to otherVec.
        /// ANGLE_TOL_DEGREES is used to reduce Tolerance for this comparison.
        /// </summary>
        /// <param name="otherVec"></param>
        /// <returns>True if Vector3d is perpendicular to otherVec</returns>
        public static bool IsApproxPerpendicularTo(this Vector3d vector, Vector3d otherVec)
        {
            return IsApproxPerpendicularTo(vector, otherVec, ANGLE_TOL_DEGREES);
        }

        /// <summary>
        /// Returns true if vector is perpendicular to otherVec, otherwise false.
        /// Vectors are perpendicular if they lie at right angles to each other to within the specified tolerance angle.
        /// </summary>
        /// <param name="otherVec">second vector to test</param>
        /// <param name="angleTol">angle tolerance test in degrees</param>
        /// <returns>true if vectors are perpendicular</returns>
        public static bool IsApproxPerpendicularTo(this Vector3d vector, Vector3d otherVec, double angleTol)
        {
            if (angleTol < 0)
                angleTol = ANGLE_TOL_DEGREES;

            // Converts an angle in degrees into the chord length between two unit vectors that are
            // that angle apart, computed as sqrt(2 - 2cos a). For example, 1 degree gives about
            // 0.01745. The value is used as the vector tolerance, and the point tolerance stays
            // global.
            double tolerance = Math.Sqrt(2 - 2 * Math.Cos(angleTol * Math.PI / 180));

            Tolerance tol = new Tolerance(tolerance, Tolerance.Global.EqualPoint);
            return vector.IsPerpendicularTo(otherVec, tol);
        }
        /// <summary>
        /// True if Vector3d points in the same direction as otherVec.
        /// ANGLE_TOL_DEGREES is used to reduce Tolerance for this comparison.
        /// </summary>
        /// <param name="otherVec"></param>
        /// <returns>True if Vector3d points in the same direction as otherVec</returns>
        public static bool IsApproxCodirectionalTo(this Vector3d vector, Vector3d otherVec)
        {
            return IsApproxCodirectionalTo(vector, otherVec, ANGLE_TOL_DEGREES);
        }
        /// <summary>
        /// Returns true if vector is co-directional to otherVec, otherwise false.
        /// Two vectors are co-directional if they point in the same direction to within the specified tolerance angle.
        /// </summary>
        /// <param name="otherVec">second vector to test</param>
        /// <param name="angleTol">angle tolerance in degrees</param>
        /// <returns>true if vectors are co-directional</returns>
        public static bool IsApproxCodirectionalTo(this Vector3d vector, Vector3d otherVec, double angleTol)
        {
            if (angleTol < 0)
                angleTol = ANGLE_TOL_DEGREES;

            double tolerance = Math.Sqrt(2 - 2 * Math.Cos(angleTol * Math.PI / 180));
            Tolerance tol = new Tolerance(tolerance, Tolerance.Global.EqualPoint);
            return vector.IsCodirectionalTo(otherVec, tol);
        }
        /// <summary>
        /// True if Vector3d is parallel to otherVec.
        /// ANGLE_TOL_DEGREES is used to reduce Tolerance for this comparison.
        /// </summary>
        /// <param name="otherVec"></param>
        /// <returns>True if Vector3d is parallel to otherVec</returns>
        public static bool IsApproxParallelTo(this Vector3d vector, Vector3d otherVec)
        {
            return IsApproxParallelTo(vector, otherVec, ANGLE_TOL_DEGREES);
        }

		public static bool IsApproxParallelTo_WithSlopeFactor(this Vector3d vector, Vector3d otherVec)
		{
			// A fixed 5 degree tolerance, wider than the default, for sloped runs.
			return IsApproxParallelTo(vector, otherVec, 5);
		}

		public static bool HasSkewOnXYPlane(Vector3d branchDirection)
        {
            if (branchDirection.IsZeroLength())
                return false;
            bool hasSkewInXYPlane = false;
            // Projecting onto the Z axis normal removes the vertical part. A purely vertical
            // direction becomes zero length and counts as having no skew.
            Vector3d branchDirOnXY = branchDirection.OrthoProjectTo(Vector3d.ZAxis);
            if (!branchDirOnXY.IsZeroLength() && !Util.IsApproxParallelTo(branchDirOnXY, Vector3d.XAxis) && !Util.IsApproxParallelTo(branchDirOnXY, Vector3d.YAxis))
            {
                hasSkewInXYPlane = true;
            }
            return hasSkewInXYPlane;
        }

        /// <summary>
        /// Returns true if vector is parallel to otherVec, otherwise false.
        /// Vectors are parallel if they point in the same direction or exactly opposite directions to within the specified tolerance angle.
        /// </summary>
        /// <param name="othervec">second vector to test</param>
        /// <param name="anglet">angle tolerance in degrees</param>
        /// <returns>true if vectors are parallel</returns>
        public static bool IsApproxParallelTo(this Vector3d vector, Vector3d otherVec, double angleTol)
        {
            // A zero-length vector has no direction, so it is never reported as parallel, even to
            // another zero vector.
            if (vector.IsZeroLength() || otherVec.IsZeroLength())
                return false;

            if (angleTol < 0)
                angleTol = ANGLE_TOL_DEGREES;

            double tolerance = Math.Sqrt(2 - 2 * Math.Cos(angleTol * Math.PI / 180));
            Tolerance tol = new Tolerance(tolerance, Tolerance.Global.EqualPoint);
            return vector.IsParallelTo(otherVec, tol);
        }

        /// <summary>
        /// True if this curve contains the given point to within the precision ANGLE_TOL_DEGREES.
        /// </summary>
        public static bool IsApproxOn(this Curve3d curve, Point3d pt)
        {
            return IsApproxOn(curve, pt, ANGLE_TOL_DEGREES);
        }

        /// <summary>
        /// True if this curve contains the given point to within the precision specified by angleTol.
        /// </summary>
        public static bool IsApproxOn(this Curve3d curve, Point3d pt, double angleTol)
        {
            if (angleTol < 0)
                angleTol = ANGLE_TOL_DEGREES;

            // Uses the same chord value for both point and vector tolerance, so the angle argument
            // also sets the distance within which a point counts as on the curve.
            double tolerance = Math.Sqrt(2 - 2 * Math.Cos(angleTol * Math.PI / 180));
            Tolerance tol = new Tolerance(tolerance, tolerance);
            return curve.IsOn(pt, tol);
        }

        /// <summary>
        /// Returns a vector thats perpendicular to the current vector, rotated
        /// an equal amount away from the reference vector on each side.
        /// </summary>
        /// <param name="refVector">The reference vector.</param>
        /// <returns>A vector perpendicular to the input vector.</returns>
        public static Vector3d GetPerpendicularVector(this Vector3d vector, Vector3d refVector)
        {
            Vector3d perpVector1 = vector.GetPerpendicularVector().GetNormal();
            if (refVector.IsZeroLength() || vector.IsParallelTo(refVector))
                return perpVector1;     // a random vector perp to the input vector if the reference vector is zero length or is parallel with the input vector

            // Rotate the random perpendicular vector about the input vector by 45 degrees if the random perpendicular
            // vector is perpendicular to the reference vector, and then check to see if it's perpendicular.
            if (FuzzyZero(refVector.DotProduct(perpVector1)))
                perpVector1 = perpVector1.RotateBy(Math.PI / 4, vector);

            bool isPerp = FuzzyZero(refVector.DotProduct(perpVector1));
            if (isPerp)
                return perpVector1;         // if it's perpendicular, return the random vector now, since rotating it would cause it to become not perpendicular to the reference vector

            // If we're still here, the random perpendicular vector is not perpendicular to the reference vector
            // (an extremely rare case as far as I can tell), so take the refVecor and then roatate it towards the
            // random vector until the 2 angles are equivalent.  This will result in a vector that is perpendicular to
            // the input vector but is guaranteed to also be perpendicular to the reference vector.
            Vector3d perpVector2 = vector.CrossProduct(perpVector1).GetNormal();		// vector that is perpendicular to "vector" and "perpVector1"

            // Builds the second axis of the plane perpendicular to the input, so that any vector
            // in that plane is a mix of perpVector1 and perpVector2. The division assumes
            // refVector is not perpendicular to perpVector1, which the earlier 45 degree rotation
            // and the isPerp check are meant to ensure.
            double cosOfTheta = refVector.DotProduct(perpVector2) / refVector.DotProduct(perpVector1);
            // Turns the ratio into a sine through t / sqrt(t*t + 1), which is the sine of atan(t).
            // For example, a ratio of 1 gives about 0.7071, which is 45 degrees.
            double sinOfTheta = cosOfTheta / Math.Sqrt(cosOfTheta * cosOfTheta + 1);
            // Math.Abs keeps rounding from making the square root argument slightly negative and
            // returning NaN.
            double cosOfPhi = Math.Sqrt(Math.Abs(1 - sinOfTheta * sinOfTheta));

            // The two candidates are perpVector1 rotated by plus and minus the derived angle
            // inside the plane perpendicular to the input vector.
            Vector3d newPerpVector1 = perpVector1.MultiplyBy(cosOfPhi) + perpVector2.MultiplyBy(sinOfTheta);
            Vector3d newPerpVector2 = perpVector1.MultiplyBy(cosOfPhi) - perpVector2.MultiplyBy(sinOfTheta);

            // Keeps the candidate whose angle to refVector has the smaller absolute cosine, which
            // is the one closer to perpendicular to refVector.
            if (Math.Abs(Math.Cos(refVector.GetAngleTo(newPerpVector1))) < Math.Abs(Math.Cos(refVector.GetAngleTo(newPerpVector2))))
                newPerpVector1 = newPerpVector2;

            if (newPerpVector1.DotProduct(refVector) < 0)
                newPerpVector1 = newPerpVector1.Negate();       // make sure were pointing in the same general direction as the reference vector

            return newPerpVector1.GetNormal();	// one of the 2 newVector should be perpendicular to both refVector and vector now.
        }

        #endregion

        #region Serialization Methods
        /// <summary>
        /// Filter names in attributes are replaced in place by their expressions before
        /// deserializing. Any failure, including a missing file or bad XML, returns null instead of
        /// throwing.
        /// </summary>
        public static IsoConfigDefinition DeserializeIsoConfigDefinition(string path)
        {
            if (String.IsNullOrEmpty(path))
                throw new ArgumentNullException("path");

            IsoConfigDefinition config = null;
            XmlDocument doc = new XmlDocument();

            try
            {
                doc.Load(path);

                XmlNodeList filterNodes = doc.SelectNodes("/IsoConfigDefinition/Filters/Filter");
                foreach (XmlElement filterNode in filterNodes)
                {
                    if (filterNode.HasAttribute("Name") && filterNode.HasAttribute("Value"))
                    {
                        string filterName = filterNode.Attributes["Name"].Value;
                        string filterExpression = filterNode.Attributes["Value"].Value;

                        TranslateFilterNameToExpression(doc, filterName, filterExpression);
                    }
                }

                // now do the same thing with the field filters
                XmlNodeList fieldFiltersNodes = doc.SelectNodes("/IsoConfigDefinition/Filters/FieldFilter");
                foreach (XmlElement fieldFilterNode in fieldFiltersNodes)
                {
                    if (fieldFilterNode.HasAttribute("Name") && fieldFilterNode.HasAttribute("Template") && fieldFilterNode.HasAttribute("Fields"))
                    {
                        string templaateString = fieldFilterNode.Attributes["Template"].Value;
                        string fieldsString = fieldFilterNode.Attributes["Fields"].Value;
                        if (!String.IsNullOrEmpty(templaateString) && fieldsString != null)
                        {
                            // split the field list into seperate items
                            string[] fieldsList = fieldsString.Split((char[])null);

                            // use it to crete the expression from the template
                            string formattedString = null;
                            try
                            {
                                formattedString = String.Format(templaateString, fieldsList);
                            }
                            catch (System.FormatException)
                            {
                                // A template that refers to more fields than are listed is
                                // skipped, and its references keep the filter name.
                                continue;
                            }

                            // correct all references to the filter throughout the file
                            string filterName = fieldFilterNode.Attributes["Name"].Value;
                            TranslateFilterNameToExpression(doc, filterName, formattedString);
                        }
                    }
                }

                // now save the new data to a memory stream
                using (MemoryStream mem = new MemoryStream())
                {
                    doc.Save(mem);
                    // Rewinds the stream so the serializer reads from the start of what was just
                    // written.
                    mem.Position = 0;

                    // now serialize the version with the expressions in place
                    config = Deserialize<IsoConfigDefinition>(mem);
                }
            }
            catch (Exception)
            {
            }

            return config;
        }

        private static void TranslateFilterNameToExpression(XmlDocument doc, string name, string expression)
        {
            // find all of the references
            string referenceXPath = String.Format("//*[@Filter='{0}']", name);
            XmlNodeList references = doc.SelectNodes(referenceXPath);
            foreach (XmlNode reference in references)
            {
                // and repalce the reference the expression
                reference.Attributes["Filter"].Value = expression;
            }
        }

        /// <summary>
        /// Reads the contect of an xml file at the specified path and deseriazlies
        /// it into an object of the specified type.
        /// </summary>
        /// <param name="path">Path to xml file.</param>
        public static T Deserialize<T>(string path)
        {
            if (String.IsNullOrEmpty(path))
                throw new ArgumentNullException("path");

            T objectFromFile = default(T);
            using (FileStream stream = File.OpenRead(path))
            {
                objectFromFile = Deserialize<T>(stream);
            }
            return objectFromFile;
        }

        /// <summary>
        /// Desterilization of xml object from  stream.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="stream">stream read the object to deserialize.</param>
        /// <returns></returns>
        public static T Deserialize<T>(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");

            var serializer = new XmlSerializer(typeof(T));
            return (T)serializer.Deserialize(stream);
        }

        /// <summary>
        /// Serializes the specified object to an xml file to the specifed path.
        /// If the existing file has comments in it preserving comments is turned on,
        /// these comemnts will be saved when the object is serializd so that they
        /// exist still after the new objec is written to the file.
        /// </summary>
        /// <param name="path">Path to write the xml file.</param>
        /// <param name="obj">The object to serialize</param>
        /// <param name="preserveComments">Moves the file comments to the correct page.</param>
        public static void Serialize(string path, object obj, bool preserveComments)
        {
            if (String.IsNullOrEmpty(path) || obj == null)
                throw new ArgumentNullException();

            try
            {
                // does the inputted path exist already, and if so does it have comments in it we want to preserve
                bool preserveFileComments = false;
                XmlDocument commentsOnlyDoc = null;
                // The old file has to be read before File.Create truncates it. Otherwise its
                // comments would be lost.
                if (preserveComments && File.Exists(path))
                {
                    commentsOnlyDoc = new XmlDocument();
                    commentsOnlyDoc.Load(path);

                    preserveFileComments = true;
                }

                using (FileStream stream = File.Create(path))
                {
                    Serialize(stream, obj);
                }

                #region move file comments (if necessary)

                // if we have a comments file to work with and we should preserve the comments in this file then do so...
                if (preserveFileComments && commentsOnlyDoc != null)
                {
                    XmlDocument newSettingsDoc = new XmlDocument();
                    newSettingsDoc.Load(path);

                    List<XmlNode> commentNodes = FindCommentNodes(commentsOnlyDoc);

                    // now the fun begins......
                    foreach (XmlNode comment in commentNodes)
                    {
                        try
                        {
                            // ignore this scenario becuase we can't attach it to a node
                            if (comment.NextSibling == null && comment.PreviousSibling == null)
                                continue;

                            bool commentPrefersNextSibling = true;

                            // get route to next non-comment sibling (if we have one)
                            XmlNode nextSibling = comment.NextSibling;
                            XmlNode prevSibling = comment.PreviousSibling;
                            // Comments are anchored to the next non-comment sibling. If there is
                            // none, they go after the previous one. If neither exists, the comment
                            // is dropped.
                            while (nextSibling != null && nextSibling.NodeType == XmlNodeType.Comment)
                                nextSibling = nextSibling.NextSibling;

                            // do not have any actual content siblings
                            if (nextSibling == null)
                            {
                                // get route to previous non-comment sibling (if we have one)
                                while (prevSibling != null && prevSibling.NodeType == XmlNodeType.Comment)
                                    prevSibling = prevSibling.PreviousSibling;

                                if (prevSibling != null)
                                {
                                    commentPrefersNextSibling = false;
                                }
                                else
                                {
                                    continue;
                                }
                            }

                            // pick them method for getting the path to the intended node
                            string pathToChild = commentPrefersNextSibling ? FindXPath(nextSibling) : FindXPath(prevSibling);
                            if (!String.IsNullOrEmpty(pathToChild))
                            {
                                XmlNode child = newSettingsDoc.SelectSingleNode(pathToChild);
                                if (child != null)
                                {
                                    XmlComment newComment = newSettingsDoc.CreateComment(comment.Value);
                                    if (commentPrefersNextSibling)
                                    {
                                        child.ParentNode.InsertBefore(newComment, child);
                                    }
                                    else
                                    {
                                        // skip past any comment siblings that follow the child...
                                        while (child.NextSibling != null && child.NextSibling.NodeType == XmlNodeType.Comment)
                                        {
                                            child = child.NextSibling;
                                        }

                                        child.ParentNode.InsertAfter(newComment, child);
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // re-serialize -- takes care of any formatting needed when comments are entered in...
                    newSettingsDoc.Save(path);
                }
                #endregion
            }
            catch (Exception)
            {
                throw;
            }
        }

        private static List<XmlNode> FindCommentNodes(XmlNode parentNode)
        {
            List<XmlNode> commentNodes = new List<XmlNode>();

            XmlNodeList children = parentNode.ChildNodes;
            foreach (XmlNode child in children)
            {
                if (child.NodeType == XmlNodeType.Comment)
                {
                    commentNodes.Add(child);
                }
                else
                {
                    // Recurses depth-first so the comments come back in document order.
                    commentNodes.AddRange(FindCommentNodes(child));
                }
            }
            return commentNodes;
        }

        private static string FindXPath(XmlNode node)
        {
            StringBuilder builder = new StringBuilder();
            while (node != null)
            {
                switch (node.NodeType)
                {
                    case XmlNodeType.Attribute:
                        builder.Insert(0, "/@" + node.Name);
                        node = ((XmlAttribute)node).OwnerElement;
                        break;
                    case XmlNodeType.Element:
                        // XPath positions start at 1 and count only same-name element siblings, so
                        // the result selects exactly this element.
                        int index = FindElementIndex((XmlElement)node);
                        builder.Insert(0, "/" + node.Name + "[" + index.ToString() + "]");
                        node = node.ParentNode;
                        break;
                    case XmlNodeType.Document:
                        return builder.ToString();
                    default:
                        throw new ArgumentException("Only elements and attributes are supported");
                }
            }
            throw new ArgumentException("Node was not in a document");
        }

        private static int FindElementIndex(XmlElement element)
        {
            XmlNode parentNode = element.ParentNode;
            if (parentNode is XmlDocument)
            {
                return 1;
            }
            XmlElement parent = (XmlElement)parentNode;
            int index = 1;
            foreach (XmlNode candidate in parent.ChildNodes)
            {
                if (candidate is XmlElement && candidate.Name == element.Name)
                {
                    if (candidate == element)
                    {
                        return index;
                    }
                    index++;
                }
            }
            throw new ArgumentException("Couldn't find element within parent");
        }


        /// <summary>
        /// Serializes the specified object as xml into the given stream.
        /// </summary>
        /// <param name="stream">Stream to write the xml to.</param>
        /// <param name="obj">The object to serialize</param>
        public static void Serialize(Stream stream, object obj)
        {
            if (stream == null || obj == null)
                throw new ArgumentNullException();

            XmlSerializer serializer = new XmlSerializer(obj.GetType());
            serializer.Serialize(stream, obj);
        }

        /// <summary>
        /// Replaces any invalid chars (works for windows OS) in a filename with an empty string.
        /// </summary>
        /// <param name="filename">Filename of title to remove characters from.</param>
        /// <returns>The filename of title with characters removed.</returns>
        public static string RemoveInvalidFileNameChars(string filename)
        {
            return InvalidFileNameRegex.Replace(filename, String.Empty);
        }
        #endregion
        #region Database Methods
        /// <summary>
        /// Obtains a list of 3d points that are the result of the given width and height
        /// of a table point (used for plotting primarily).
        /// </summary>
        /// <param name="width">Width of desired rectangle.</param>
        /// <param name="height">Height of desired rectangle.</param>
        /// <returns>An array of 3d points that represent the 4 corners of the rectangle.</returns>
        public static Point3d[] GetBoundingVertices(double width, double height)
        {
            return new Point3d[] {
				new Point3d(0,0,0),
				new Point3d(0,height,0),
				new Point3d(width,height,0),
				new Point3d(width,0,0)
			};
        }
        public static ObjectId FindRecord(this ObjectId tableId, string recordName)
        {
            if (String.IsNullOrEmpty(recordName) || tableId.IsNull)
                throw new ArgumentNullException();

            ObjectId id = ObjectId.Null;
            // The read-only lookup aborts instead of committing, because nothing was changed.
            using (Transaction trans = tableId.Database.TransactionManager.StartTransaction())
            {
                SymbolTable table = (SymbolTable)trans.GetObject(tableId, OpenMode.ForRead);
                if (table.Has(recordName))
                {
                    id = table[recordName];
                }
                trans.Abort();
            }
            return id;
        }

        /// <summary>
        /// Method to Append entities into ModelSpace
        /// </summary>
        /// <param name="entities">Intities list to be appended</param>
        /// <param name="db">Database object</param>
        /// <returns>List of ObjectIds of entities that are appended to Modelspace</returns>
        public static IEnumerable<ObjectId> AppendToModelSpace(IEnumerable<Entity> entities, Database db)
        {
            if (entities == null || db == null)
                throw new ArgumentNullException();

            List<ObjectId> ids = new List<ObjectId>();

            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                BlockTableRecord btr = (BlockTableRecord)trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                foreach (var ent in entities)
                {
                    ObjectId id = btr.AppendEntity(ent);
                    ids.Add(id);
                    // Defaults are applied after AppendEntity while the record is open for write,
                    // and before the entity is registered with the transaction.
                    ent.SetDatabaseDefaults(db);
                    trans.AddNewlyCreatedDBObject(ent, true);
                }

                // Without the commit, the appended entities would be rolled back when the
                // transaction is disposed.
                trans.Commit();
            }

            return ids;
        }
        public static ObjectId AppendToModelSpace(Autodesk.AutoCAD.DatabaseServices.Entity entity, Database db)
        {
            if (entity == null || db == null)
                throw new ArgumentNullException();
            ObjectId id = ObjectId.Null;

            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                BlockTableRecord btr = (BlockTableRecord)trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                id = btr.AppendEntity(entity);
                entity.SetDatabaseDefaults(db);
                trans.AddNewlyCreatedDBObject(entity, true);
                trans.Commit();
            }

            return id;
        }

        /// <summary>
        /// Clones the the record from the source table to the dest table with the given record name.
        /// If the record already exists in the destTable the it's record object id is returned without
        /// being cloned.
        /// </summary>
        /// <param name="sourceTableId">source id</param>
        /// <param name="destTableId">destination id</param>
        /// <param name="recordName">record to clone</param>
        /// <returns>cloned id</returns>
        public static ObjectId CloneRecord(this ObjectId sourceTableId, ObjectId destTableId, string recordName)
        {
            if (String.IsNullOrEmpty(recordName))
                throw new ArgumentNullException();
            if (sourceTableId.IsNull || destTableId.IsNull)
                throw new ArgumentNullException();

            // check to see if the record already exists in the dest table, if so then return it...
            ObjectId id = FindRecord(destTableId, recordName);
            if (!id.IsNull)
                return id;

            // find the source record in the source table and clone it into the dest table...
            ObjectId sourceId = FindRecord(sourceTableId, recordName);
            if (sourceId.IsNull)
                return ObjectId.Null;

            return CloneRecord(destTableId, sourceId);
        }

        public static ObjectId CloneRecord(ObjectId destTableId, ObjectId sourceId)
        {
            if (sourceId.IsNull || destTableId.IsNull)
                throw new ArgumentNullException();

            // clone the record into the destination (have to use a collection here otherwise errors)
            ObjectIdCollection origId = new ObjectIdCollection();
            origId.Add(sourceId);
            IdMapping mapping = CloneRecords(destTableId, origId);
            return mapping[sourceId].Value;
        }
        #endregion
    }

}
