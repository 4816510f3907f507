/*
 * Provides lookup and comparison helpers over iso models and AutoCAD objects. They find connected
 * components, connection points and the model that holds a component, and register application
 * names. They also turn dimensions into polylines and size elbows and view offsets.
 * IsPropertyChanged reads the "Components" data table, walks past welds, bolts and anchor fittings
 * with GetConnectedComponentsOnPMC, then compares with CheckPropertyChanged, which has extra rules
 * for Size. The fuzzy model searches change static FuzzyComponentComparer flags and restore them
 * in a finally block. GetElbowSize returns the ElbowSize field when it is positive and otherwise
 * measures fitting symbol blocks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Autodesk.ZenlaTro.Iso.Data;
using Autodesk.ZenlaTro.Iso.Config;
using Autodesk.ZenlaTro.Iso.Core;

using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;

using Autodesk.ZenlaTro.Iso;

namespace Autodesk.ZenlaTro.Iso
{
	/// <summary>
	/// This class offers many helper functions.
	/// </summary>
    public static partial class  Util
    {
        #region Computation methods

        /// <summary>
        /// Returns the component joined to isocomp by a ConnectsTo relation whose shared connection
        /// point equals point, or null if none matches. For each neighbour it checks only the first
        /// of isocomp's connection points that also appears among the neighbour's points.
        /// </summary>
        public static Autodesk.ZenlaTro.Iso.Data.IsoComponent OnConnectionPointFindConnectedComponent(
            Autodesk.ZenlaTro.Iso.Data.IsoModel model, Autodesk.ZenlaTro.Iso.Data.IsoComponent isocomp, Point3d point)
        {
            if (model == null || isocomp == null) throw new System.ArgumentNullException();

            var ParConnComps = model.FindRelated(Autodesk.ZenlaTro.Iso.Data.RelationType.ConnectsTo, isocomp);
            // Count() walks the whole related sequence; no related components gives null before
            // any geometry is read.
            if (ParConnComps.Count() == 0) return null;

            foreach (var othercomp in ParConnComps)
            {
                var othercoords = othercomp.Model.GetConnectionPoints();
                var pt = (from pnt in isocomp.Model.GetConnectionPoints()
                          where othercoords.Contains(pnt)
                          select pnt).FirstOrDefault();
                if (pt == point) return othercomp;
            }

            return null;
        }
        /// <summary>
        /// Returns the ObjectId of the registered application named id, adding a new
        /// RegAppTableRecord only when the name is not already in the table.
        /// </summary>
        public static Autodesk.AutoCAD.DatabaseServices.ObjectId AddRegAppId(Autodesk.AutoCAD.DatabaseServices.Database db, string id)
        {
            if (db == null || string.IsNullOrEmpty(id))
                throw new System.ArgumentNullException();

            ObjectId val = ObjectId.Null;
            using (Transaction transaction = db.TransactionManager.StartTransaction())
            {
                RegAppTable table = (RegAppTable)transaction.GetObject(db.RegAppTableId, OpenMode.ForWrite, false);
                // Returning here leaves the transaction uncommitted, so the caller gets
                // ObjectId.Null and the database is unchanged.
                if (table == null) return val;

                // An existing name returns its id at once; nothing was changed, so skipping the
                // commit loses nothing.
                if (table.Has(id)) return table[id];
                RegAppTableRecord record = new RegAppTableRecord();

                record.Name = id;
                val = table.Add(record);
                // The transaction must take ownership of the new record and then be committed
                // before disposal; otherwise disposing the transaction aborts it and the added
                // record is rolled back.
                transaction.AddNewlyCreatedDBObject(record, true);
                transaction.Commit();
            }
            return val;
        }

        /// <summary>
        /// Merges overlay into target by Name, ignoring case: each matching target slot is replaced
        /// in place, and overlay items that match nothing are appended in overlay order. Example:
        /// target [A, B] with overlay [b, C] becomes [A, b, C]. Each overlay item is removed from
        /// the working list once used, so it replaces at most one target entry. A null overlay
        /// leaves target untouched.
        /// </summary>
        public static void OverlayNamedItems<T>(System.Collections.ObjectModel.Collection<T> target, IEnumerable<T> overlay) where T : INamedItem
        {
            if (target == null) throw new ArgumentNullException("target");
            if (overlay == null) return;

            // Copies the overlay to a list so matched items can be removed without altering the
            // caller's sequence.
            List<T> list = overlay.ToList();
            for (int i = 0; i < target.Count; i++)
            {
                for (int j = 0; j < list.Count; j++)
                {
                    T item = list[j];
                    if (string.Equals(target[i].Name, item.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        target[i] = item;
                        list.RemoveAt(j);
                        break;
                    }
                }
            }
            foreach (T item in list) target.Add(item);
        }
        
        /// <summary>
        /// List any table type from scheme with the table type supplied.
        /// </summary>
        public static IEnumerable<IsoTableType> OnTableTypeGetTableTypes(IsoTableConfig tableConfig, TableType tt)
        {
            // Both lookups compare names ignoring case. Only the first scheme whose TableType
            // equals tt is used, and the result is empty when no scheme matches.
            if (tableConfig == null) throw new System.ArgumentNullException();
            List<IsoTableType> tableTypes = new List<IsoTableType>();

            foreach (TableScheme scheme in tableConfig.TableSchemes)
            {
                if (scheme.TableType == tt)
                {
                    foreach (IsoTableType tableType in tableConfig.TableTypes)
                    {
                        if (string.Compare(tableType.SchemeName, scheme.Name, true) == 0)
                        {
                            tableTypes.Add(tableType);
                        }
                    }
                    // Stops after the first matching scheme, so table types of later schemes with
                    // the same TableType are not included.
                    break;
                }
            }
            return tableTypes;
        }

        /// <summary>
        /// Estimates an elbow size as the largest width or height of any fitting's symbol block
        /// extents, scaled by that component's symbol scale or, without component config, the
        /// default theme scale. Example: extents 2 by 3 at scale 0.5 give 1.5. With no fittings, or
        /// only zero-size extents, the default theme scale is returned. The measured value is not
        /// written back to ElbowSize here.
        /// </summary>
        public static double GetElbowSize(IsoModel model)
        {
            if (ElbowSize > 0.0) return ElbowSize; // return it directly if already cached
            double totalSize = 0.0;
            double modelScale = model.Controller.Config.Settings.DefaultTheme.Symbols.Scale;
            foreach (IsoComponent comp in model.Components.Where(c => c.Representation is Fitting))
            {
                double size;
                double compScale = comp.Config != null ? comp.Config.Symbols.Scale : modelScale;
                Fitting fitting = comp.Representation as Fitting;
                // Connectors and end connections are looked up with inPS false; all other fittings
                // with inPS true.
                bool inPS = !(fitting is Connector) && !(fitting is EndConnection);
                ObjectId id = model.Controller.Symbol.FindBlock(fitting.SymbolName, inPS);
                Extents3d ext = model.Controller.Symbol.GetBlockExtents(id, fitting);
                size = (ext.MaxPoint.X - ext.MinPoint.X) * compScale;
                double size2 = (ext.MaxPoint.Y - ext.MinPoint.Y) * compScale;
                // Keeps the running maximum across both dimensions of every fitting.
                totalSize = Math.Max(size2, Math.Max(size, totalSize));
            }
            if (0.0 != totalSize) return totalSize;
            return modelScale;
        }

        /// <summary>
        /// Gets all the components who are considered to be between the first branch to the second branch on the supplied branch.
        /// </summary>
        /// <param name="branch1">The from branch.</param>
        /// <param name="branch2">The to branch.</param>
        /// <param name="onBranch">The branch on which to look for the components.</param>
        /// <returns>An enumeration of all the components present between branch1 to branch2 on the supplied branch.</returns>
        public static IEnumerable<PipeRunComponent> GetComponentsInBetween(Branch branch1, Branch branch2, Branch onBranch)
        {
            // Any null branch gives an empty list rather than an exception.
            if (branch1 == null || branch2 == null || onBranch == null) return new List<PipeRunComponent>();

            // Intersect keeps the order of its first sequence, so startCmp is the first component
            // in branch1's order that also lies on onBranch. endCmp is the first in onBranch's
            // order that also lies on branch2.
            PipeRunComponent startCmp = branch1.OrderedComponents.Distinct().Intersect(onBranch.OrderedComponents.Distinct()).FirstOrDefault();
            PipeRunComponent endCmp = onBranch.OrderedComponents.Distinct().Intersect(branch2.OrderedComponents.Distinct()).FirstOrDefault();

            LineSegment3d branchLine = onBranch.BranchLine;
            // Without a shared component, the nearest point between the two branch lines is used
            // instead. The second entry of GetClosestPointTo is taken as the point on onBranch's
            // line, and the component there becomes the bound.
            if (startCmp == null)
            {
                var firstBranchLine = branch1.BranchLine;
                PointOnCurve3d[] branch1Points = firstBranchLine.GetClosestPointTo(branchLine);
                if (branch1Points != null && branch1Points.Length > 1)
                    startCmp = onBranch.GetComponentAtPoint(branch1Points[1].Point, true);
                firstBranchLine.Dispose();
            }
            if (endCmp == null)
            {
                var secondBranchLine = branch2.BranchLine;
                PointOnCurve3d[] branch2Points = secondBranchLine.GetClosestPointTo(branchLine);
                if (branch2Points != null && branch2Points.Length > 1)
                    endCmp = onBranch.GetComponentAtPoint(branch2Points[1].Point, true);
                secondBranchLine.Dispose();
            }
            // Each branch line used here is disposed once its closest-point queries are done.
            branchLine.Dispose();

            // startCmp or endCmp can still be null here if neither the shared-component nor the
            // closest-point lookup found one.
            return onBranch.GetComponentsBetween(startCmp, endCmp, null);
        }

        /// <summary>
        /// Gets the branch for a linear pipe run component.
        /// </summary>
        /// <param name="model">The iso model which contains LPRC cache.</param>
        /// <param name="component">The linear pipe run component whose branch is to be retrieved.</param>
        /// <returns>Returns the branch object for a linear component.</returns>
        public static Branch GetBranch(IsoModel model, IsoComponent component)
        {
            // Uses the first component related by a Branches relation; returns null when there is
            // none or its representation is not a Branch.
            Branch branch = null;
            IsoComponent cmp = model.FindRelated(RelationType.Branches, component).FirstOrDefault();
            if (cmp != null) branch = cmp.Representation as Branch;
            return branch;
        }

        /// <summary>
        /// Builds an open four-vertex 3D polyline that traces a rotated dimension. It runs from the
        /// first extension-line point to its foot on the dimension line, across to the foot of the
        /// second point, then out to the second extension-line point. The new polyline is not added
        /// to any database; the caller owns it.
        /// </summary>
        public static Polyline3d ConvertDimensionToPolyline(RotatedDimension dim)
        {
            if (null == dim) throw new ArgumentNullException();
            Point3dCollection collectionpoints = new Point3dCollection();
            collectionpoints.Add(dim.XLine1Point);

            Vector3d vec = dim.Normal.GetPerpendicularVector();
            // The dimension line direction is a vector perpendicular to the normal, rotated by the
            // dimension's Rotation about that normal; the line passes through DimLinePoint.
            Vector3d offset = vec.RotateBy(dim.Rotation, dim.Normal);

            Line3d line = new Line3d(dim.DimLinePoint, offset);
            collectionpoints.Add(line.GetClosestPointTo(dim.XLine1Point).Point);
            collectionpoints.Add(line.GetClosestPointTo(dim.XLine2Point).Point);
            collectionpoints.Add(dim.XLine2Point);
            line.Dispose();

            Polyline3d retObj = new Polyline3d(Poly3dType.SimplePoly, collectionpoints, false);
            collectionpoints.Dispose();
            return retObj;
        }
        #endregion

        #region Internal Methods

        private static bool IsPropertyMissingComponent(IsoComponent isocomp)
        {
            // Welds, bolts and anchor fittings are the component kinds treated as possibly lacking
            // their own properties.
            return (IsWeld(isocomp.Model) || isocomp.Model is Bolt || isocomp.Model is AnchorFitting);
        }

        /// <summary>
        /// When exactly one of the two directly connected components is a weld, bolt or anchor
        /// fitting, walks on from it away from the other through ConnectsTo neighbours until a
        /// component of another kind is found. That component then replaces the ref. Example: pipe
        /// P, weld W, bolt B, flange F in a row, called with (P, W), steps W to B to F and sets
        /// isocomp2 to F. It returns false if both or neither are of those kinds, if the two are
        /// not directly related, or if the walk reaches a dead end.
        /// </summary>
        private static bool GetConnectedComponentsOnPMC(IsoModel model, ref IsoComponent isocomp1, ref IsoComponent isocomp2)
        {
            bool missIso1 = IsPropertyMissingComponent(isocomp1);
            bool missIso2 = IsPropertyMissingComponent(isocomp2);

            if (missIso1 && missIso2) return false; // both of them are missing components.
            if (missIso1 || missIso2)
            {
                bool retVal = false;
                int cnt = model.FindRelations(RelationType.ConnectsTo, isocomp1, isocomp2).Count();
                if (cnt == 0) return retVal;

                IsoComponent tmpIso1;
                IsoComponent tmpIso2;

                if (missIso1)
                {
                    tmpIso1 = isocomp1;
                    tmpIso2 = isocomp2;
                }
                else // missingIso2
                {
                    tmpIso1 = isocomp2;
                    tmpIso2 = isocomp1;
                }

                IsoComponent currIso = tmpIso1;
                while (IsPropertyMissingComponent(currIso))
                {
                    tmpIso1 = currIso;
                    // Excludes only the component just stepped from; where several neighbours
                    // remain, the first is followed.
                    var relatedComps = model.FindRelated(RelationType.ConnectsTo, tmpIso1).Except(new IsoComponent[] { tmpIso2 });
                    if (relatedComps.Count() > 0)
                    {
                        tmpIso2 = tmpIso1;
                        currIso = relatedComps.First();
                    }
                    else
                    {
                        return retVal;
                    }
                }

                if (missIso1) isocomp1 = currIso; else isocomp2 = currIso;

                retVal = true;
                return retVal;
            }
            return false;
        }

        public static Point3d? FindConnectionPoint(IsoModel model, IsoComponent isocomp1, IsoComponent isocomp2)
        {
            // Use this to call for the ModelType.Representation
            return FindConnectionPoint(model, isocomp1, isocomp2, ModelType.Representation);
        }

        /// <summary>
        /// Takes the first ConnectsTo relation between the two components that is a Connection of
        /// IsoComponent and returns its source point in the requested model type. Null arguments,
        /// no such relation or no point all give null.
        /// </summary>
        public static Point3d? FindConnectionPoint(IsoModel model, IsoComponent isocomp1, IsoComponent isocomp2, ModelType type)
        {
            if (model == null || isocomp1 == null || isocomp2 == null) return null;
            
            var associatedComps = model.FindRelations(RelationType.ConnectsTo, isocomp1, isocomp2).OfType<Connection<IsoComponent>>();
            if (associatedComps.Count() == 0) return null;

            IsoPoint3d? connpoint = associatedComps.First().GetSourcePoint(type);
            if (!connpoint.HasValue) return null;
            return (Point3d)connpoint.Value;
        } 
        #endregion

        #region Private Comparison helper functions

        /// <summary>
        /// Returns the first model holding a component that FuzzyComponentComparer, set to
        /// geometric-only and less fuzzy matching, considers equal to comp; end connection
        /// components are never matched. The static comparer flags are restored in finally, so an
        /// early return or exception still leaves them as they were.
        /// </summary>
        public static IsoModel OnIsoComponentFuzzyFindModel(
            IEnumerable<IsoModel> models,
            IsoComponent comp
            )
        {
            if (models == null || comp == null) return null;
            bool preFuzz = FuzzyComponentComparer.MoreFuzzy;
            bool preGeo = FuzzyComponentComparer.GeometricOnly;
            FuzzyComponentComparer.MoreFuzzy = false;
            FuzzyComponentComparer.GeometricOnly = true;
            try
            {
                foreach (IsoModel model in models)
                {
                    if (model.Components.Any(c => (IsEndConnection(c.Model) ? false : FuzzyComponentComparer.Default.Equals(comp, c))))
                    {
                        return model;
                    }
                }
            }
            finally
            {
                FuzzyComponentComparer.GeometricOnly = preGeo;
                FuzzyComponentComparer.MoreFuzzy = preFuzz;
            }
            return null;
        }

        /// <summary>
        /// Same fuzzy search as above but skips excludedModel by reference inequality and, unlike
        /// the other overload, does not skip end connection components.
        /// </summary>
        public static IsoModel OnIsoComponentFuzzyFindModel(
            IEnumerable<IsoModel> models,
            IsoComponent comp,
            IsoModel excludedModel
            )
        {
            if (models == null || comp == null) return null;
            bool preFuzz = FuzzyComponentComparer.MoreFuzzy;
            bool preGeo = FuzzyComponentComparer.GeometricOnly;
            FuzzyComponentComparer.MoreFuzzy = false;
            FuzzyComponentComparer.GeometricOnly = true;
            try
            {
                foreach (IsoModel model in models)
                {
                    if (model != excludedModel)
                    {
                        if (model.Components.Any(c => FuzzyComponentComparer.Default.Equals(comp, c)))
                        {
                            return model;
                        }
                    }
                }
            }
            finally
            {
                FuzzyComponentComparer.GeometricOnly = preGeo;
                FuzzyComponentComparer.MoreFuzzy = preFuzz;
            }
            return null;
        }

        /// <summary>
        /// Exact variant: matches components by Id only and leaves the fuzzy comparer settings
        /// alone.
        /// </summary>
        public static IsoModel OnIsoComponentFindModel(
            IEnumerable<IsoModel> models,
            IsoComponent comp,
            IsoModel excludedModel)
        {
            if (models == null || comp == null) return null;
            foreach (IsoModel model in models)
            {
                if (model != excludedModel)
                {
                    if (model.Components.Any(c => c.Id == comp.Id))
                    {
                        return model;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Reports whether the representation's connection points with non-zero diameter do not all
        /// share one diameter within fuzzy tolerance. Example: diameters 0, 4, 2 compare 4 with 2
        /// and give true; diameters 0 and 4 leave a single point and give false.
        /// </summary>
        private static bool IsSizeChangedInComponent(IsoComponent isocomp)
        {
            if (isocomp == null) return false;

            var connPoints = (from pt in isocomp.Representation.ConnectionPoints
                              where !FuzzyZero(pt.Diameter)
                              select pt);

            if (connPoints.Count() < 2)
                return false;

            double diameter = connPoints.First().Diameter;
            foreach (IsoPoint3d pt in connPoints.Skip(1))
            {
                if (false == FuzzyEqual(diameter, pt.Diameter))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compares one property of two connected components using the "Components" table. For
        /// Size, bolts never count as a change, and olets and size-changing components are judged
        /// by geometry before the plain table comparison is used.
        /// </summary>
        private static bool CheckPropertyChanged(IsoModel model, IsoComponent isocomp1, IsoComponent isocomp2, DataTable compTable, string prop)
        {
            string strProp1 = string.Empty;
            string strProp2 = string.Empty;
            Point3d? connpoint = null;

            if (0 == string.Compare("Size", prop, true))
            {
                if (isocomp1.Representation is Bolt || isocomp2.Representation is Bolt)
                {
                    return false;
                }

                // Check for Olet connections, as we cannot trust Size property for Out Main Pipe.
                IsoComponent oletComp = null;
                if (IsOlet(isocomp1.Representation))
                {
                    oletComp = isocomp1;
                }
                else if (IsOlet(isocomp2.Representation))
                {
                    oletComp = isocomp2;
                }
                if (oletComp != null)
                {
                    connpoint = FindConnectionPoint(model, isocomp1, isocomp2, ModelType.Geometric);
                    if (connpoint.HasValue && connpoint != null)
                    {
                        // First() expects the olet to have an end point equal to the connection
                        // point and throws if none matches.
                        var endptType = (from p in oletComp.Model.GetEndPoints()
                                         where Autodesk.ZenlaTro.Iso.Data.Point3dComparer.Default.Equals(p.Value, connpoint.Value)
                                         select p).First().Key;

                        // Only a connection at the olet's Branch1 end goes on to the outlet
                        // comparison; any other end returns false.
                        if (endptType != EndPointType.Branch1) return false; // bail out for Inpipe.

                        IsoComponent conncomp = isocomp1 == oletComp ? isocomp2 : isocomp1;
                        // For a Branch1 connection, compares the Size of the component at the
                        // olet's other side with the connected component's. If either value cannot
                        // be read, the size-within-component check below runs instead.
                        IsoComponent outOletComp = model.FindRelated(RelationType.ConnectsTo, oletComp).Except(new IsoComponent[] { conncomp }).FirstOrDefault();
                        if (outOletComp != null && GetPropertyForComponent(outOletComp, compTable, prop, ref strProp1) &&
                            GetPropertyForComponent(conncomp, compTable, prop, ref strProp2))
                        {
                            return (strProp1 != strProp2);
                        }
                    }
                }

                // Check if the size is changed within the component itself
                IsoComponent comp = null;
                if (IsSizeChangedInComponent(isocomp1))
                {
                    comp = isocomp1;
                }
                else if (IsSizeChangedInComponent(isocomp2))
                {
                    comp = isocomp2;
                }
                if (comp != null)
                {
                    connpoint = FindConnectionPoint(model, isocomp1, isocomp2, ModelType.Geometric);
                    if (connpoint.HasValue && connpoint != null)
                    {
                        IsoPoint3d pt = (from p in comp.Model.ConnectionPoints
                                         where Autodesk.ZenlaTro.Iso.Data.Point3dComparer.Default.Equals((Point3d)p, connpoint.Value)
                                         select p).First();

                        var otherPts = comp.Model.ConnectionPoints.Except(new IsoPoint3d[] { pt }, IsoPoint3dNameComparer.Default);
                        // A change is reported only when the connecting point's diameter is
                        // smaller than that of the first other connection point. Example: a 6-to-4
                        // reducer joined at its 4 end gives true, joined at its 6 end gives false.
                        return (otherPts.Count() > 0 && (pt.Diameter < otherPts.First().Diameter));
                    }
                }
            }
            // default
            return (GetPropertyForComponent(isocomp1, compTable, prop, ref strProp1) &&
                GetPropertyForComponent(isocomp2, compTable, prop, ref strProp2) &&
                strProp1 != strProp2);
        }

        /// <summary>
        /// Returns true when the named property differs between two connected components of model.
        /// Placeholders, or a model without a "Components" table, give false. If a weld, bolt or
        /// anchor fitting has an empty value, the comparison moves to the next component beyond it.
        /// In that case comp1 or comp2 is updated through the ref parameters.
        /// </summary>
        public static bool IsPropertyChanged(string PropertyName, ref IsoComponent comp1, ref IsoComponent comp2, IsoModel model)
        {
            if (string.IsNullOrEmpty(PropertyName) || comp1 == null || comp2 == null || model == null) return false;
            if (IsPlaceHolder(comp1.Model) || IsPlaceHolder(comp2.Model)) // don't check for change if either are placeholders.
                return false;

            DataTable compTable = null;
            if (model.Data != null && model.Data.Tables.Contains("Components"))
            {
                compTable = model.Data.Tables["Components"];
            }

            if (compTable == null) return false;
            string strProp1 = string.Empty;
            string strProp2 = string.Empty;
            bool retVal = false;

            if (GetPropertyForComponent(comp1, compTable, PropertyName, ref strProp1) &&
                (GetPropertyForComponent(comp2, compTable, PropertyName, ref strProp2)))
            {
                if ((string.IsNullOrEmpty(strProp1) && IsPropertyMissingComponent(comp1)) ||
                       (string.IsNullOrEmpty(strProp2) && IsPropertyMissingComponent(comp2)))
                {
                    // When the walk past the component lacking properties fails, retVal stays
                    // false.
                    if (GetConnectedComponentsOnPMC(model, ref comp1, ref comp2))
                    {
                        retVal = CheckPropertyChanged(model, comp1, comp2, compTable, PropertyName);
                    }
                }
                else
                {
                    retVal = CheckPropertyChanged(model, comp1, comp2, compTable, PropertyName);
                }
            }
            return retVal;
        }
        

        /// <summary>
        /// Scales vec3dOffset so that its part lying in the plane normal to viewDirection has
        /// length dViewPlaneDistance. Example: offset (3,0,4), view (0,0,1) and distance 6 give an
        /// in-plane length of 3, a factor of 2 and (6,0,8). An offset parallel to the view
        /// direction has no in-plane part and is returned unchanged.
        /// </summary>
        public static Vector3d Get3dOffset(double dViewPlaneDistance, Vector3d vec3dOffset, Vector3d viewDirection)
        {
            Vector3d result = vec3dOffset;
            Vector3d vecProOffset = vec3dOffset.OrthoProjectTo(viewDirection);
            double dNorm = vecProOffset.Length;

            if (!FuzzyZero(dNorm))
            {
                double dMultiplyFactor = dViewPlaneDistance / dNorm;
                result = vec3dOffset * dMultiplyFactor;
            }

            return result;
        }

        #endregion

    }
}
