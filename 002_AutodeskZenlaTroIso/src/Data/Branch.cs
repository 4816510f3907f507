using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using QuikGraph;
using System.Xml.Serialization;
using System.ComponentModel;
using Autodesk.ZenlaTro.Iso.Config;
namespace Autodesk.ZenlaTro.Iso.Data
{
	//
	// Branch(IsoModel class) represents a Branch(IsoComponents. e.g: pipe, fitting) on a pipeline. A pipeline consists
	// of a series of Branches connected together. In general, a Branch is a sequence of components which meets
	// the following conditions:
	//      1. The components in a branch forms a continuously route with its two ends open to connect with
	//         Branches on the pipeline. For most cases, a branch may contain only 1 component.
	//      2. All components in a branch belong to the same route. e.g, if there are a pipe and an elbow in
	//         a branch, the elbow must be on the path which the input pipe extends along. One exception is when
	//         both the input and output directions of an elbow are combined into a branch, there will be 2 loops
	//         on the branch.
	//      3. All components in a branch are structurally connected.
	// Note that it's not necessarily true that a branch contains all the components on a path. In such cases, some
	// components will be treated as sub-components. e.g: if there is a tee (or a reducer, a valve or an elbow) on a
	// straight pipe, the tee will be treated as a sub-component in the default case. In general, sub-components are the
	// components which have both their two ends connected with Branches.
	//

	public class Branch : Component, IDisposable
	{
		#region members

		private List<PipeRunComponent> _components;
		private List<PipeRunComponent> _ordered;
		private Dictionary<PipeRunComponent, List<PipeRunComponent>> _subcomponents;

		// Indicates whether the direction of the start and end points of the Branch(IsoModel class) is initialized or not.
		private bool _startEndDirInitialized;

		private EndPointType startPointType;
		private EndPointType endPointType = EndPointType.End;

		private RibbonPlane ribbonPlane;

		private bool _disposed = false;
		// Direction of support. Gitlab:1739
		private const string Support_direction = "SUPPORT-DIRECTION";
		// Skey of support. Gitlab:1171
		private const string Skey = "SKEY";
        #endregion

        #region dispose implementation for branch
        /// <summary>
        /// Dispose the resource
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Dispose resources
        /// </summary>
        /// <param name="disposing">flag to indicate whether this instance is being disposed through GC finalize or programmatically</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // The ribbon plane is only disposed when called from code; the finalizer path
                    // just drops the reference.
                    if (ribbonPlane != null)
                        ribbonPlane.Dispose();
                }

                // Dispose the unmanaged resource managed by this class if there is any. 
                ribbonPlane = null;
                _disposed = true;
            }
        }
        /// <summary>
        /// Finalize method: for safety net
        /// This finalize is required for normal .net resource.
        /// In AutoCAD mananged C++ object applications, you should comment out this method because it
        /// caused multi-threaded access to the AutoCAD object(the GC thread is different from the main AutoCAD
        /// thread). In fact, we recommend you don't use the lifecycle pattern with AutoCAD objects
        /// </summary>
        ~Branch()
        {
            Dispose(false);
        }
        #endregion


        #region Property Methods

        // Return the sorted list with the order of traceback for serialziation.
        public List<PipeRunComponent> OrderedComponents
        {
            get
            {
                // Until BuildOrderedComponentList runs, or after AddComponent clears the list, the
                // plain component order is used and no subcomponents appear.
                return _ordered != null ? _ordered : _components;
            }
        }

        // Build the serializing list with the order of traceback
        public void BuildOrderedComponentList(IsoModel model, ModelType type = ModelType.Geometric)
        {
            // Without a model the previous ordering, if any, is kept.
            if (model == null)
                return;

            _ordered = new List<PipeRunComponent>();
			// A main component already reached through an earlier component's connections is not
			// added again. Its subcomponents are still framed once, when the loop reaches it.
			foreach (PipeRunComponent comp in _components)
            {
				BuildOrderedComponentList(model, comp, type);
				AddSubComponents(comp);
			}
        }

        private void AddSubComponents(PipeRunComponent comp)
        {
            // Only hosts already in the ordered list get their subcomponents, and only if the host
            // is a key in _subcomponents.
            if(_ordered != null && _ordered.Contains(comp))
            {
                if (_subcomponents.ContainsKey(comp))
                {
                    foreach (var subcomp in _subcomponents[comp])
                    {
                        // Each subcomponent is inserted after the last copy of its host and
                        // followed by another copy of the host. A host A with subcomponents s1 and
                        // s2 gives A, s1, A, s2, A. OrderedComponents can therefore hold a host
                        // several times, which is why callers apply Distinct() and why IndexOf
                        // only finds its first copy.
                        int index = _ordered.LastIndexOf(comp);
                        _ordered.Insert(index + 1, subcomp);
                        _ordered.Insert(index + 2, comp);
                    }
                }
            }
        }

        // Build the serializing list with the order of traceback
        private void BuildOrderedComponentList(IsoModel model, PipeRunComponent comp, ModelType type)
        {
            // This also stops cycles in the connection graph.
            if(_ordered.Contains(comp))
                return;

			_ordered.Add(comp);
			IEnumerable<Connection<IsoComponent>> conns = model.FindConnections(Util.GetIsoComponent(model, comp, type));
            foreach (var conn in conns)
            {
				// Only connections leaving comp and ending at a component of this branch are
				// followed, depth first. The ordered list therefore follows connection direction
				// rather than insertion order.
				if (conn.Source[type] != comp) continue;
				var nextComp = (PipeRunComponent)conn.Target[type];
				if (_components.Contains(nextComp))
				{
					BuildOrderedComponentList(model, nextComp, type);
				}
			}
        }

        /// <summary>
        /// Get/Set the route plane
        /// </summary>
        public RibbonPlane RibbonPlane
        {
            get
            {
                return this.ribbonPlane;
            }

            set
            {
                // Set the route plane of branch and its components accordingly.
                ribbonPlane = value;

                // Setting null only drops the plane; normals and orientations stay as they were.
                double[] v = (value == null) ? null : value.NormalVector.ToArray() ;
                if (v != null)
                {
                    this.Normal = v;
                    // Normals go to the components first, because the point fittings then take
                    // their orientation from neighbouring components. Supports are excluded from
                    // that step and oriented last by SetSupportRotateAngle.
                    var orderedPointFitting = OrderedComponents.Distinct().OfType<Fitting>().Where(f => Util.IsPointComponent(f));
                    var supportFittings = orderedPointFitting.Where(f => Util.IsSupport(f));
                    foreach (PipeRunComponent comp in OrderedComponents.Distinct())
                    {
                        SetComponentNormal(comp, new Vector3d(v));
                    }

                    foreach(var fitting in orderedPointFitting.Except(supportFittings))
                    {
                        SetComponentOrientation(fitting);
                    }
                    foreach(var support in supportFittings)
                    {
                        SetSupportRotateAngle(support);
                    }
                   
                }
            }
        }

        // The constructor for IO serialization
        internal Branch(IEnumerable<PipeRunComponent> comps,
                        Dictionary<PipeRunComponent, List<PipeRunComponent>> subcomps,
                        Point3d sPoint, Point3d ePoint)
            : this()
        {
            // Throws ArgumentNullException for null lists, and ArgumentException for coincident
            // end points, an empty list, or points that are not end points of the first and last
            // components.
            if (comps == null || subcomps == null)
                throw new ArgumentNullException();

            if (sPoint == ePoint || comps.Count() <= 0)
                throw new ArgumentException();

            // Validate if the assigned connection points match valid components in branch
            IEnumerable<EndPointType> p1 = Util.GetEndPointType(comps.First(), sPoint);
            IEnumerable<EndPointType> p2 = Util.GetEndPointType(comps.Last(), ePoint);
            // When a point matches several end types of a component, the first one is used.
            if (p1.Count() <= 0 || p2.Count() <= 0)
            {
                throw new ArgumentException();
            }

            // Set connection point types
            this.startPointType = p1.FirstOrDefault();
            this.endPointType = p2.FirstOrDefault();
            _components.AddRange(comps);
            _subcomponents = subcomps;
            base.Start.Point = sPoint;
            base.End.Point = ePoint;
            SetStartEndDirections();

        }
        #endregion

        #region Constructors
        public Branch()
            : base()
        {
            _components = new List<PipeRunComponent>();
            _subcomponents = new Dictionary<PipeRunComponent, List<PipeRunComponent>>();
        }

        public Branch(Branch obj)
            : base(obj)
        {
            _components = new List<PipeRunComponent>(obj._components);
            // The new dictionary holds the same List instances as obj. In-place changes to a
            // host's list, such as the Reverse in SwapStartEndPoints, therefore show in both
            // branches. _ordered is not copied, so the copy uses _components until
            // BuildOrderedComponentList runs.
            _subcomponents = new Dictionary<PipeRunComponent, List<PipeRunComponent>>(obj._subcomponents);

            // Set other attributes
            this._startEndDirInitialized = obj._startEndDirInitialized;
            this.startPointType = obj.startPointType;
            this.endPointType = obj.endPointType;
            if (obj.ribbonPlane != null)
            {
                // The plane is cloned so that disposing one branch leaves the other's plane
                // intact.
                this.ribbonPlane = obj.ribbonPlane.Clone();
            }
        }
        // Create Branch attach to View/Geometric Model

        public Branch(Branch branchGeo, IsoModel model, ModelType mType)
            : this(branchGeo)
        {
            // Each component is looked up through the IsoComponent that holds it under the other
            // model type and replaced by that IsoComponent's mType counterpart. Start and end
            // points and their types come from branchGeo; only the directions are recomputed.
            ModelType type = (mType == ModelType.Geometric) ? ModelType.Representation : ModelType.Geometric;
            _components.Clear();
            _subcomponents.Clear();

            // Update _components
            foreach (var comp in branchGeo._components)
            {
                _components.Add((PipeRunComponent)Util.GetIsoComponent(model, comp, type)[mType]);
            }

            // Update _subcomponents
            foreach (var pair in branchGeo._subcomponents)
            {
                var key = (PipeRunComponent)Util.GetIsoComponent(model, pair.Key, type)[mType];
                var comps = new List<PipeRunComponent>();
                foreach (var comp in pair.Value)
                {
                    comps.Add((PipeRunComponent)Util.GetIsoComponent(model, comp, type)[mType]);
                }
                _subcomponents.Add(key, comps);
            }
            SetStartEndDirections();
        }
        #endregion

        #region Helpers

        // Logic:
        // To set the start/end direction of a Branch(IsoModel class) by its 1st middle eccentric reducer. Since the direction
        // is flipped when eccentric reducers connect in a reverse way, we need to find the first middle reducer with the IsEccentricComponent
        // function. If there is no reducer, then the normal of the branch should remained unchanged, we should only
        // update the start and end point accordingly.
        private void SetStartEndDirections()
        {
            // Need to find the first eccentric reducer.
            PipeRunComponent comp = (from c in _components where Util.IsEccentricReducer(c) select c).FirstOrDefault();
            // Without an eccentric reducer both directions point outward along the straight line.
            // Start (0,0,0) and End (10,0,0) give End.Direction (1,0,0) and Start.Direction
            // (-1,0,0).
            if (comp == null)
            {
                Vector3d vecDir = Start.Point.GetVectorTo(End).GetNormal();
                base.Start.Direction = vecDir.Negate();
                base.End.Direction = vecDir;
            }
            else
            {
                // The order of its directions is decided by its connection point.
                if (Start.Point.DistanceTo(comp.Start) < Start.Point.DistanceTo(comp.End))
                {
                    // The reducer's own directions are used, swapped when the branch Start is
                    // nearer the reducer's End.
                    base.Start.Direction = comp.Start.Direction;
                    base.End.Direction = comp.End.Direction;
                }
                else
                {
                    base.Start.Direction = comp.End.Direction;
                    base.End.Direction = comp.Start.Direction;
                }
            }

            _startEndDirInitialized = true;
        }
        #endregion

        public override Component Clone()
        {
            return new Branch(this);
        }

        public override void SwapStartEndPoints()
        {
            // Swap branch's start/end points by default.
            base.SwapStartEndPoints();

            // Swap connction point types
            Util.Swap(ref startPointType, ref endPointType);

            // Reverse components
            _components.Reverse();

            // Reverse subcomponents
            foreach (var comps in _subcomponents.Values)
            {
                comps.Reverse();
            }

            if (_ordered != null) 
                _ordered.Reverse();
        }

        // Overload this property for XmlSerializaer.
        [XmlIgnore]
        public List<PipeRunComponent> Components
        {
            get { return _components; }
        }

        public void SetSupportOrientation(Fitting support)
        {
            if (Util.IsSupport(support))
                SetSupportRotateAngle(support);
        }

        /// <summary>
        /// Set support orientation
        /// </summary>
        /// <param name="support"></param>
        private void SetSupportRotateAngle(Fitting support)
        {
            // worldYAxis starts as world +Z. SUPPORT-DIRECTION can turn it to -Z or a horizontal
            // world axis; any other value keeps +Z.
            Vector3d worldYAxis = Vector3d.ZAxis;
            //modify normal of support according to support direction
            if (support.Attributes.AllKeys.Contains(Support_direction))
            {
                switch (support.Attributes[Support_direction])
                {
                    case "DOWN":
                        worldYAxis = -Vector3d.ZAxis;
                        break;
                    case "SOUTH":
                        worldYAxis = -Vector3d.YAxis;
                        break;
                    case "NORTH":
                        worldYAxis = Vector3d.YAxis;
                        break;
                    case "EAST":
                        worldYAxis = Vector3d.XAxis;
                        break;
                    case "WEST":
                        worldYAxis = -Vector3d.XAxis;
                        break;
                }
            }
            // The support normal is first made perpendicular to that direction.
            var normal = support.NormalVector = Util.GetPerpendicularVector(worldYAxis, support.NormalVector);
            // The comparison ignores case, and a missing SKEY compares unequal to "DUCK". Only
            // DUCK supports keep the normal from the line above. All others get the direction made
            // perpendicular to the branch XAxis and the normal set to XAxis × direction.
            if (string.Compare(support.Attributes[Skey], "DUCK", true) != 0)
            {
                worldYAxis = Util.GetPerpendicularVector(XAxis, worldYAxis).GetNormal();
                normal = support.NormalVector = XAxis.CrossProduct(worldYAxis).GetNormal();
            }

            // The rotation is the angle from a reference vector in the support's plane, derived
            // from the normal alone, to the support direction, measured about the normal.
            Vector3d extru = normal.CrossProduct(normal.GetPerpendicularVector()).GetNormal();
            support.Rotation = extru.GetAngleTo(worldYAxis, normal);
        }

        [XmlIgnore]
        public override Vector3d NormalVector
        {
            get
            {
                return base.NormalVector;
            }
            set
            {
                // Set the normal vector of branch;
                base.NormalVector = value;
                // This follows the same order as the RibbonPlane setter: component normals first,
                // then orientations of non-support point fittings, then supports. The ribbon plane
                // is updated last.
                var orderedPointFitting = OrderedComponents.Distinct().OfType<Fitting>().Where(f => Util.IsPointComponent(f));
                var supportFittings = orderedPointFitting.Where(f => Util.IsSupport(f));
                // Set the normal vector of its components accordingly.
                foreach (PipeRunComponent comp in OrderedComponents.Distinct())
                {
                    SetComponentNormal(comp, value);
                }

                foreach (var fitting in orderedPointFitting.Except(supportFittings))
                {
                    SetComponentOrientation(fitting);
                }
                foreach (var support in supportFittings)
                {
                    SetSupportRotateAngle(support);
                }
                if (ribbonPlane != null)
                    ribbonPlane.NormalVector = value;
            }
        }

		/// <summary>
		/// Only components whose length or height is zero take the branch normal. Floor fittings
		/// and end connections with a dynamic connection keep their own normal in any case.
		/// </summary>
		private static void SetComponentNormal(PipeRunComponent comp, Vector3d vecNormal)
		{
			// For certain component type: VALVE, STRAIGHT-INST, EQUIP, SUPPORT, the two end points should be different. 
			// Otherwise, the orientation of these components will be inaccurate.
			// Issue 835: gasket does not have length nor height, but the orientation is still needed, hence skip the check.
			// Issue 1877: Floor part has no length, but it should keep original orientation after rotate.
            if (!Util.FuzzyZero(comp.Length) && !Util.FuzzyZero(comp.Height))
                return;
			var fitting = comp as Fitting;
			if (fitting != null && fitting.IsFloor) return;
			var endConn = comp as EndConnection;
			if (endConn != null && endConn.DynamicConnection) return;
			comp.NormalVector = vecNormal;
		}

		/// <summary>
		/// Issue 9: Set component orientation to the specific fitting
		/// </summary>
		/// <param name="fitting"></param>
		public void SetComponentOrientation(Fitting fitting)
		{
			// Only point components are oriented. The fitting's position is its first copy in
			// OrderedComponents.
			if (!Util.IsPointComponent(fitting)) return;
			var indexOfFitting = OrderedComponents.IndexOf(fitting);
			var nextIndexOfFitting = indexOfFitting;
			//the closest point will put on the pos/neg direction in branch
			List<(int, PipeRunComponent)> distanceList = new List<(int, PipeRunComponent)>();
			// Lambda function to check whether the component is suitable to take reference orientation
			Func<int, bool> result = (int i) =>
			{
				// A neighbour can serve as reference only if it is not a Connector, has no
				// zero-length direction on any connection point other than dynamic and
				// reference-dimension points, and does not collapse to a single point on the
				// branch.
				var component = OrderedComponents[i];
				var hasTap = component is Connector;
				var hasDynamic =
					component.ConnectionPoints
					.Where(c => !Util.IsDynamicPoint(c.Name) && !Util.IsReferenceDimensionPoint(c.Name))
					.Any(c => c.Direction.IsZeroLength());
				// Check if the start point equals the end point, meaning it's a little component.
				// We must skip the little component to take the reference orientation.
				var isLittle = GetPointOnBranch(i, EndPointType.Start).IsEqualTo(GetPointOnBranch(i, EndPointType.End));
				return !hasTap && !hasDynamic && !isLittle;
			};
			//Find out the component with the shortest distance at a certain direction
			while (--indexOfFitting >= 0)
			{
				// Searching outward, the nearest usable neighbour on each side is recorded with
				// its index distance, so there are at most two candidates.
				if (result(indexOfFitting))
				{
					distanceList.Add(new ValueTuple<int, PipeRunComponent>(Math.Abs(indexOfFitting - nextIndexOfFitting), OrderedComponents[indexOfFitting]));
					break;
				}
			}
			indexOfFitting = nextIndexOfFitting;
			while (++indexOfFitting < Count)
			{
				if (result(indexOfFitting))
				{
					distanceList.Add(new ValueTuple<int, PipeRunComponent>(Math.Abs(indexOfFitting - nextIndexOfFitting), OrderedComponents[indexOfFitting]));
					break;
				}
			}
			// Without any usable neighbour the fitting keeps its orientation.
			if (distanceList.Count <= 0) return;
			// With the fitting at index 5 and usable neighbours at 3 and 6, the distances are 2
			// and 1, so index 6 comes first. List.Sort is unstable, so two equal distances have no
			// fixed order.
			distanceList.Sort((x, y) => x.Item1 - y.Item1);
			// Preference goes to the nearest non-gasket Fitting, then the nearest non-gasket
			// component, then the nearest of all.
			var temp = distanceList.Select(c => c.Item2);
			//First find a fitting that is not a gasket, if there is none, return the first component that is not a gasket
			var simpleRefComponent = temp.FirstOrDefault(c => c is Fitting && !Util.IsGasket(c)) ?? temp.FirstOrDefault(c => !Util.IsGasket(c)) ?? temp.FirstOrDefault();
			//set orientation
			fitting.SetOrientation(simpleRefComponent);
		}

		public override void TransformBy(Matrix3d matrix)
        {
            // The start and end points are not moved here; only the directions, the normal and the
            // ribbon plane are transformed.
            base.Start.Direction = base.Start.Direction.TransformBy(matrix);
            base.End.Direction = base.End.Direction.TransformBy(matrix);
            // The normal is transformed only when one has been set.
            if (Normal != null)
            {
                Normal = NormalVector.TransformBy(matrix).ToArray();
            }

            if (ribbonPlane != null)
                ribbonPlane.TransformBy(matrix);
        }
        public override void SetDefaults(IsoConfigDefinition settings)
        {
            base.SetDefaults(settings);

            // Setting of branch's normal vector, Gitlab:1;367
            // If component is not reducer, take a reference component at first and set the new normal vector
            if (!Components.Any(c=>Util.IsEccentricReducer(c)) )
            {
                // Only branches without eccentric reducers take a planar component's normal, and
                // only when the branch axis is skewed or that component's normal is not.
                var refComponent = Components.FirstOrDefault(c=>Util.IsPlanarComponent(c));
                if (refComponent != null)
                {
                    //If XAxis of this branch is skewed or the refComponent is not skewed, set branch normal by refComponent's normal
                    if (Util.IsSkewed(XAxis) || !Util.IsSkewed(refComponent.NormalVector) )
                    {
                        NormalVector = refComponent.NormalVector;
                        return;
                    }
                }
            }
            // Assigning the current normal to itself reruns the NormalVector setter. That pushes
            // the normal to components, fittings and supports and to the ribbon plane.
            NormalVector = NormalVector;
        }

        public override Vector3d XAxis
        {
            // Gitlab:1555;
            // For Branches without eccentric reducers, directly calculate the direction from the branch's points.
            // This method will guarantee that complicated components' own logics will be reserved.
            get
            {
                if((IsoPoint3d?)Start != null && (IsoPoint3d?)End != null)
                {
                    if (_components.All(c => !Util.IsEccentricReducer(c)))
                    {
                        // The result is not normalised; its length is the start-to-end distance.
                        // Start (0,0,0) and End (0,5,0) give (0,5,0). BranchLine relies on this
                        // length.
                        return base.Start.Point.GetVectorTo(base.End.Point);
                    }
                }
                return base.XAxis;
            }
            
        }
        public override Vector3d YAxis
        {
            get
            {
                var result = new Vector3d(0, 0, 0);
                var reducers = _components.FindAll(c => Util.IsEccentricReducer(c));
                if (reducers == null || reducers.Count <= 0) return result;
                foreach (var reducer in reducers)
                {
                    // The first reducer's YAxis sets the sense, and later ones are flipped to
                    // match before being added. YAxis values of (0,0,1) and (0,0,-1) give (0,0,2).
                    // Without eccentric reducers the result is the zero vector.
                    if (result.IsZeroLength())
                    {
                        result = reducer.YAxis;
                    }else if (Util.IsApproxCodirectionalTo(result, reducer.YAxis))
                    {
                        result += reducer.YAxis;
                    }
                    else
                    {
                        result += reducer.YAxis.Negate();
                    }
                }
                return result;
            }
        }
        public override Point3d CenterPoint
        {
            // Gitlab:1555;
            get
            {
                if ((IsoPoint3d?)Start != null && (IsoPoint3d?)End != null)
                {
                    return base.CenterPoint;
                }
                // Without a start or end the origin is returned.
                return new Point3d();
            }
        }
        /// <summary>
        /// Start point of Branch(IsoModel class), it should linked with Start Point of first component
        /// In the case that components were changed but user didn't click recalc, return the Branch(IsoModel class) Start pt
        /// </summary>
        public IsoPoint3d Start
        {
            get
            {
                // If Branch(IsoModel class) is empty, return the base value as the start pt
                if (_components.Count <= 0)                  
                    return base.Start;

                // Reading Start can rewrite base.Start.Point with the first component's current
                // end point of startPointType, so the branch start follows edits to that
                // component. If the component lacks that end type, the stored point is kept.
                IDictionary<EndPointType, Point3d> pts = _components.First().GetEndPoints();

                // If the Branch(IsoModel class).startPointType doesn't exist in the first component,
                // it means this point does not belong to the Branch(IsoModel class) anymore. return base start pt instead.
                if (!pts.ContainsKey(startPointType))
                    return base.Start;

                // If the first component's start point is different from the Branch(IsoModel class) start point,
                // update the pt and return.
                if (!pts[startPointType].IsEqualTo(base.Start))
                    base.Start.Point = pts[startPointType];

                return base.Start;
            }
            // Note taht we should not add extra check when adding new components to ensure the continuity between components.
            // Because if user changed a component manually, then the continuity/conintuity might be broken, we want to keep the info
            // not the relationship.
            set { base.Start = value; }
        }


        public IsoPoint3d End
        {
            // Same logics as start point above
            get
            {
                // If branch is empty, return base value
                if (_components.Count <= 0) 
                    return base.End;                

                // As with Start, reading End can rewrite base.End.Point from the last component.
                IDictionary<EndPointType, Point3d> pts = _components.Last().GetEndPoints();
                
                // If the Branch(IsoModel class).endPointType doesn't exist in the last component,
                // it means this point does not belong to the Branch(IsoModel class) anymore. return base end pt instead.
                if (!pts.ContainsKey(endPointType))
                    return base.End;
                
                // If the last component's end point is different from the branch end point,
                // update the pt and return.
                if (!pts[endPointType].IsEqualTo(base.End))
                    base.End.Point = pts[endPointType];

                return base.End;
            }
            set { base.End = value; }
        }

        public int Count
        {
            // This counts OrderedComponents, so once ordered, a host with subcomponents is counted
            // once per copy.
            get { return OrderedComponents.Count; }
        }

        // Get the IsoComponent at "index" in current branch's list.
        public PipeRunComponent this[int index]
        {
            get
            {
                if (index < 0 || index >= OrderedComponents.Count)
                    throw new ArgumentOutOfRangeException();

                return OrderedComponents[index];
            }
        }

        #region general Methods
        public bool Contains(PipeRunComponent comp)
        {
            if (comp == null)
                throw new ArgumentNullException();

            // Subcomponents count as members even though they are not in _components.
            if (!_components.Contains(comp))
            {
                if (_subcomponents.Values.SelectMany(v => v).Contains(comp))
                    return true;

                return false;
            }
            return true;
        }

        // Logic:
        // The method to calculate the intersection components with the first and the second Branch(IsoModel class)
        public IEnumerable<PipeRunComponent> Intersects(Branch branch)
        {
            if (branch == null)
                throw new ArgumentNullException();

            return OrderedComponents.Intersect(branch.OrderedComponents).Distinct();
        }

        /// <summary>
        /// Search components in a certain range.
        /// </summary>
        /// <param name="comp1">one END component, if null, set to first component of array</param>
        /// <param name="comp2">the other END component, if null, set to last component of array</param>
        /// <param name="compType">only collect the component with the type of CompType, empty type means no restriction</param>
        /// <returns>the collection of PipeRunComponent instance that satisfy the conditions</returns>
        public IEnumerable<PipeRunComponent> GetComponentsBetween(PipeRunComponent comp1, PipeRunComponent comp2, Type compType)
        {
            // An empty branch makes First() and Last() throw InvalidOperationException.
            if (comp1 == null) comp1 = OrderedComponents.First();
            if (comp2 == null) comp2 = OrderedComponents.Last();

            if (null == compType)
                compType = typeof(PipeRunComponent);

            // Positions are first occurrences. comp1 and comp2 may come in either order, and the
            // range includes both.
            int i = OrderedComponents.IndexOf(comp1);
            int j = OrderedComponents.IndexOf(comp2);
            if (i < 0 || j < 0) throw new ArgumentException();
            var result = new List<PipeRunComponent>();
            //Adjust the search direction
            if (j < i) Util.Swap(ref i, ref j);
            for (int k = i; k <= j; ++k)
            {
                // Repeated host copies are returned once.
                if (compType.IsAssignableFrom(OrderedComponents[k].GetType()) && !result.Contains(OrderedComponents[k]))
                {
                    result.Add(OrderedComponents[k]);
                }
            }
            return result;
        }

        //intend to get MAX pipe size in this branch
        public double MaxPipeSize {
            get
            {
                var pipes = _components.FindAll(c => c is Pipe);
                if (pipes == null || pipes.Count <= 0) return 0;
                // Only each pipe's start diameter is compared; the result is 0 when the branch has
                // no pipe.
                return pipes.Max(p => (p as Pipe).Start.Diameter);
            }
        }

        /// <summary>
        /// A route line for calculation.
        /// The direction of input is ceil while output is floor.
        /// </summary>
        public LineSegment3d BranchLine
        {
            // The line starts at Start shifted by half of YAxis and runs along XAxis. Without
            // eccentric reducers YAxis is zero, so the line is simply Start to End.
            get { return new LineSegment3d(Start + YAxis.DivideBy(2), XAxis); }
        }

        /// <summary>
        /// Get route lines for calculation.
        /// </summary>
        public IEnumerable<LineSegment3d> BranchLines
        {
            get
            {
                var result = new List<LineSegment3d>();
                if (_components.All(c => !Util.IsEccentricReducer(c))){
                    result.Add(this.BranchLine);
                    return result;
                }
                // With eccentric reducers the route is split at each reducer. For one reducer
                // spanning A to B this gives Start to A, A to B, then B to End. A zero-length
                // lead-in segment is left out.
                Point3d start = Start;
                Point3d end;
                for (int i = 0; i < _components.Count; ++i)
                {
                    if (Util.IsEccentricReducer(_components[i]))
                    {
                        LineSegment3d line = new LineSegment3d(start, GetPointOnBranch(i, EndPointType.Start, true));
                        if (!Util.FuzzyZero(line.Length))
                        {
                            result.Add(line);
                        }
                        end = GetPointOnBranch(i, EndPointType.End, true);
                        result.Add(new LineSegment3d(line.EndPoint, end));
                        start = end;
                    }
                }
                // The closing segment is added only when the last reducer does not already end at
                // End.
                if (!start.IsEqualTo(End))
                {
                    // Add the last segment.
                    result.Add(new LineSegment3d(start, End));
                }
                return result;
            }
        }
        /// <summary>
        /// Check whether Branch(IsoModel class) is colinear to the "ptsToBeMatched"
        /// </summary>
        /// <param name="ptsToBeMatched">IsoComponent's conn pt</param>
        /// <returns>is colinear or not(SkipParallelCheck will be true, either ptsToBeMatched is a reducer, or it's UNI-OLET</returns>
        public bool IsColinearTo(IEnumerable<IsoPoint3d> ptsToBeMatched, Vector3d dir, Func<PipeRunComponent, bool> SkipParallelCheck)
        {
            // Only the branch's two end points are matched; a point in the middle of the branch
            // never counts.
            var comps = new List<PipeRunComponent>();
            // Check whether pts in ptsToBeMatched is in the startpoint or endpoint, if so,
            // add these corresponding comps to comps, and check whether the comp is reducer or not
            // Or check if the comp is UNI-OLET.
            // Why we need to add the conditon of comp instanceof UNI-OLET? According to CIIAF-1225,
            // if User add a Uni-olet and its help point/open point, in the first place, the help point will be added into the branches.
            // But the iso code generation should not concern about it, we need to skip these kind of points, and set bool
            // SkipParallelCheck to be true.
            
            if (ptsToBeMatched.Any(pt => Start.Equals(pt)))
                comps.Add(_components.First());

            if (ptsToBeMatched.Any(pt => End.Equals(pt)))
                comps.Add(_components.Last());
            // If comps == 0, it means the ptsToBeMatched is not on the start/endpoint of the Branch(IsoModel class), return false.
            if (comps.Count == 0)
                return false;
            // If any comp is (reducer or uniOlet)  and dir is parallel to the XAxis, return true, else return false.
            return comps.Any(comp => SkipParallelCheck(comp)) || Util.IsApproxParallelTo(dir, XAxis);
        }

        /// <summary>
        /// Check whether a point on this branch or not
        /// </summary>
        /// <param name="pt"></param>
        /// <returns></returns>
        public bool IsOn(Point3d pt)
        {
            // Three tests are tried in turn: the route lines, then each main component's own span
            // (only with more than one component), then the components' dynamic connection points.
            var branchLines = BranchLines;
            bool result = branchLines.Any(b => Util.IsApproxOn(b, pt));
            foreach (var line in branchLines)
            {
                // Avoid memory leak
                line.Dispose();
            }
            if (!result && _components.Count > 1)
            {
                using (var line = new LineSegment3d())
                {
                    for (int i = 0; i < _components.Count; ++i)
                    {
                        Point3d start = GetPointOnBranch(i, EndPointType.Start, true);
                        Point3d end = GetPointOnBranch(i, EndPointType.End, true);
                        // A component that collapses to one point matches only that point.
                        if (start.IsEqualTo(end))
                        {
                            result = start.IsEqualTo(pt);
                        }
                        else
                        {
                            line.Set(start, end);
                            result = line.IsOn(pt);
                        }
                        if (result) break;
                    }
                }
            }
            if (!result)
            {
                // If the point is on one of its dynamic points.
                var comp = _components.FirstOrDefault(c => c.DynamicConnectionPoints.Any(p => pt.IsEqualTo(p)));
                if (comp != null)
                {
                    var segs =
                        Util.GetComponentSegments(comp)
                        .OfType<LineSegment3d>();
                    // A component with fewer than two straight segments accepts any of its dynamic
                    // points.
                    if (segs.Count() < 2)
                    {
                        // Use all ordinate as original in GetPointOnBranch
                        result = true;
                    }
                    else
                    {
                        // Filter segments in accordance with the branch's route direction.
                        double distance = 0;
                        // Otherwise the segment nearest the point must start at the component's
                        // start or end on the branch and run parallel to the branch axis.
                        LineSegment3d seg = null;
                        foreach (var line in segs)
                        {
                            var tmp = line.GetDistanceTo(pt);
                            if (null == seg || tmp < distance)
                            {
                                seg = line;
                                distance = tmp;
                            }
                        }
                        if (seg.StartPoint.IsEqualTo(GetPointOnBranch(comp, EndPointType.Start)) ||
                            seg.StartPoint.IsEqualTo(GetPointOnBranch(comp, EndPointType.End)))
                        {
                            if (Util.IsApproxParallelTo(seg.Direction, XAxis))
                            {
                                result = true;
                            }
                        }
                    }
                }
            }
            return result;
        }

        private void AddComponentToStart(PipeRunComponent comp, Point3d sPoint, IEnumerable<EndPointType> sTypes, Point3d ePoint, IEnumerable<EndPointType> eTypes)
        {
            // The point farther from the current Start becomes the new Start. With Start (0,0,0),
            // sPoint (0,0,0) and ePoint (-5,0,0), ePoint and its types are taken. Equal distances
            // choose ePoint.
            var types = sPoint.DistanceTo(Start) > ePoint.DistanceTo(Start) ? sTypes : eTypes;
            base.Start.Point = types == sTypes ? sPoint : ePoint;
            startPointType = types.FirstOrDefault();
            _components.Insert(0, comp);
            _subcomponents[comp] = new List<PipeRunComponent>();
        }

        private void AddComponentToEnd(PipeRunComponent comp, Point3d sPoint, IEnumerable<EndPointType> sTypes, Point3d ePoint, IEnumerable<EndPointType> eTypes)
        {
            // The point farther from End becomes the new End. With End (10,0,0), sPoint (10,0,0)
            // and ePoint (15,0,0), End moves to ePoint. Equal distances choose sPoint.
            var types = sPoint.DistanceTo(End) < ePoint.DistanceTo(End) ? eTypes : sTypes;
            base.End.Point = types == eTypes ? ePoint : sPoint;
            endPointType = types.FirstOrDefault();
            _components.Add(comp);
            _subcomponents[comp] = new List<PipeRunComponent>();
        }

        public void RefreshEndTypes()
        {
            var startComp = Components.FirstOrDefault();
            var endComp = Components.LastOrDefault();
            if (null == startComp || null == endComp) return;

            IDictionary<EndPointType, Point3d> pts = startComp.GetEndPoints();
            // An end type changes only when it still exists on the end component, its point no
            // longer lies on the branch end, and another end type of that component does.
            // Otherwise it is kept.
            if (pts.ContainsKey(startPointType))
            {
                if (!pts[startPointType].IsEqualTo(base.Start))
                {
                    var l = from p in pts where p.Value.IsEqualTo(base.Start) select p.Key;
                    if (l.Count() > 0)
                    {
                        startPointType = l.FirstOrDefault();
                    }
                }
            }
            pts = endComp.GetEndPoints();
            if (pts.ContainsKey(endPointType))
            {
                if (!pts[endPointType].IsEqualTo(base.End))
                {
                    var l = from p in pts where p.Value.IsEqualTo(base.End) select p.Key;
                    if (l.Count() > 0)
                    {
                        endPointType = l.FirstOrDefault();
                    }
                }
            }
        }

        private bool AddComponentToMiddle(PipeRunComponent comp, Point3d sPoint, Point3d ePoint)
        {
            // sDis is the signed distance of sPoint along the branch axis from Start. Nothing is
            // ever inserted ahead of the first component, so a negative sDis lands at index 1.
            Vector3d dir = XAxis.GetNormal();

            // Calculate the distance from comp points to Branch's Start pt. 
            double sDis = (sPoint - Start).DotProduct(dir);
            int len = _components.Count;     
            bool result = false;
            for (int i = 0; i < len; ++i)
            {
                var cur = _components[i];
                // A point component on a dynamic connection point of an existing component becomes
                // that component's subcomponent, not a new entry in _components. The count does
                // not grow, so the true result is what tells AddComponent the branch changed.
                // Every component in _components must be a key in _subcomponents for this lookup.
                if (cur.DynamicConnectionPoints.Any(p => sPoint.IsEqualTo(p)))
                {
                    _subcomponents[cur].Add(comp);
					_subcomponents[cur].Sort((x, y) => Start.Point.DistanceTo(x.Start).CompareTo(Start.Point.DistanceTo(y.Start)));
					result = true;
                    break;
                }
                // Gitlab-1782: Merge two branches, segmentation can not be distinct when a branch has two components that are of same length and both of them are none-extendable.
                if (i >= (len - 1))
                    break;
				// Comp is inserted before the first following component whose start projects at or
				// beyond sPoint. With Start (0,0,0), direction (1,0,0), components starting at x =
				// 0, 3 and 6, and sPoint at x = 4: at i = 0, 4 > 3; at i = 1, 4 <= 6, so comp
				// lands at index 2. When no following component qualifies, comp is not added and
				// false is returned.
				Point3d ptEnd = GetPointOnBranch(i + 1, EndPointType.Start, true);
                // Calcualte distance from ptStart of the comp(i+1) to Branch Start Pt.
                double ptDis = (ptEnd - Start).DotProduct(dir);

                // If sDis <= ptDis or sDis == ptDis
                if (sDis <= ptDis || Util.FuzzyEqual(sDis, ptDis))
                {
                    // Insert the comp to current position of Branch(IsoModel class).
                    _components.Insert(i + 1, comp);
                    _subcomponents[comp] = new List<PipeRunComponent>();
                    break;
                }        
            }
            return result;
        }

        // Logic:
        // Base on the start/end points of the added segment and the current start/end points of the
        // Branch(IsoModel class), there are 3 cases:
        //
        //   1. If one of its points is equal to the Branch start point(while the other is not), the found
        //      component type when comparing to the Branch's start point will be added to the head of the
        //      Branch's list(not its last start point).
        //   2. If one of its points is equal to the Branch end point(while the other is not), it will be added
        //      to the end of the Branch's list.
        //   3. Otherwise, it will be added somewhere in the middle of the Branch's list, the position is detected
        //      based on its distance to the Branch's start point.
        public bool AddComponent(PipeRunComponent comp, Point3d sPoint, Point3d ePoint)
        {
            if (comp == null)
                throw new ArgumentNullException();

			// Rejection by the validator or unknown end types return false with no change.
			if (!Util.ValidateAddingComponentToBranch(this, comp))
                return false;
            IEnumerable<EndPointType> sTypes = Util.GetEndPointType(comp, sPoint);
            IEnumerable<EndPointType> eTypes = Util.GetEndPointType(comp, ePoint);
            // Can't add the comp into Branch if cannot find corresponding pts type.
            if (sTypes.Count() <= 0 || eTypes.Count() <= 0)
                return false;

            // Backup original Branch components count in branch.
            int originCount = _components.Count;
            bool result = false;

            // 2 conditions
            // 1st: comp is not the first comp added to the Branch
            // 2nd: comp has no dimensions
            bool elbow = comp is Elbow;
            bool eccentricReducer = Util.IsEccentricReducer(comp);

            if (_components.Count > 0)
            {
                // A component with two distinct points must touch Start or End and must not span
                // exactly from Start to End. A single-point component must lie on the branch.
                if (!sPoint.IsEqualTo(ePoint))
                {
                    // If the comp connect points does not belong to Branch(IsoModel class), return false.
                    if (!sPoint.IsEqualTo(Start) && !sPoint.IsEqualTo(End) && !ePoint.IsEqualTo(Start) && !ePoint.IsEqualTo(End))
                        return false;

                    // If (sPoint == start && ePoint == end) || (ePoint == start && sPoint == end) return false.
                    if ((sPoint.IsEqualTo(Start) && ePoint.IsEqualTo(End)) || (ePoint.IsEqualTo(Start) && sPoint.IsEqualTo(End)))
                        return false;
                }
                else
                {
                    // If it is a connection dummy, check whether it is on the branch. 
                    // Not a connection dummy points will be verified in Branch.AddComponent for performance.
                    if (!IsOn(sPoint)) return false;
                }
            }
            else if (sPoint == ePoint)
            {
                // We are non acceptable for createging single point branch
                return false;
            } 
            
            // If comp is exist in the Branch(IsoModel class) directly return true
            if (Contains(comp))
            {
                // A component already present as a main or subcomponent counts as added, and the
                // branch is not changed.
                return true;
            }

            // If components count in Branch(IsodModel class) is 0, add comp directly to components list.
            if (_components.Count <= 0)
            {
                // For the first component both directions point outward: at Start from ePoint
                // toward sPoint, at End from sPoint toward ePoint.
                base.Start.Point = sPoint;
                base.Start.Direction = ePoint.GetVectorTo(sPoint).GetNormal();
                base.End.Point = ePoint;
                base.End.Direction = sPoint.GetVectorTo(ePoint).GetNormal();

                // Setup Start/End Direction by eccentric reducer. For some reason, the geometric logics
                // for start/end direction of eccentric reducer and elbow componenets are reversed.
                // Therefore, we can't calculate the direction from 1st and last components of the branch.
                // In this case, we should get general information from input parameters and calculate the real values after branch are built completely.
                if (eccentricReducer)
                {
                    if (sPoint.IsEqualTo(comp.Start))
                    {
                        base.Start.Direction = comp.Start.Direction;
                        base.End.Direction = comp.End.Direction;
                    }
                    else
                    {
                        base.Start.Direction = comp.End.Direction;
                        base.End.Direction = comp.Start.Direction;
                    }
                }
                // Only a first component that is an elbow and not an eccentric reducer leaves the
                // directions uninitialised. They are recomputed once a non-elbow or an eccentric
                // reducer is added later.
                _startEndDirInitialized = eccentricReducer || !elbow;
                startPointType = sTypes.FirstOrDefault();
                endPointType = eTypes.FirstOrDefault();
                _components.Add(comp);
                _subcomponents[comp] = new List<PipeRunComponent>();
            }
            // Other three cases.
            else if (ePoint.IsEqualTo(Start) || sPoint.IsEqualTo(Start))
            {
                AddComponentToStart(comp, sPoint, sTypes, ePoint, eTypes);
            }
            else if (sPoint.IsEqualTo(End) || ePoint.IsEqualTo(End))
            {
                AddComponentToEnd(comp, sPoint, sTypes, ePoint, eTypes);
            }
            else
            {
                result = AddComponentToMiddle(comp, sPoint, ePoint);
            }

            // Mark the branch updated if there are new components added.
            result = _components.Count > originCount || result;

            if (result)
            {
                // Any change invalidates the ordered list. OrderedComponents falls back to
                // _components until BuildOrderedComponentList is called again.
                _ordered = null;

                // There is special cautions when insert elbow to branch, because its orientation will be reversed
                // when an elbow is connected with two reducers, refer to IIAF-1032 for more details.
                if (!_startEndDirInitialized)
                {
                    // At least one component is setup before current Add occured. so we reset the
                    // _startEndDirInitialized firstly if there are eccentric reducers so that Start/End dir can be set more accurate
                    // If this branch doesn't contain any reducer, the Start/End dirs will be reset if elbow added, SO there is no problem
                    // for direction calculating.
                    if (originCount > 0 && (eccentricReducer || !elbow))
                    {
                        SetStartEndDirections();
                    }
                }
            }

            return result;
        }

        public PipeRunComponent GetComponentAtPoint(Point3d point, bool bRoughCheck)
        {
            for (int i = 0; i < _components.Count; ++i)
            {
                Point3d start = GetPointOnBranch(i, EndPointType.Start, true);
                Point3d end = GetPointOnBranch(i, EndPointType.End, true);
                // Exact endpoint matches are checked first, and the first component in _components
                // order wins. A component that collapses to a point can only match this way.
                if (start.IsEqualTo(point) || end.IsEqualTo(point)) return _components[i];

                if (!start.IsEqualTo(end))
                {
                    if (!bRoughCheck)
                    {
                        using (var line = new LineSegment3d(start, end))
                        {
                            if (Util.IsApproxOn(line, point))
                            {
                                return _components[i];
                            }
                        }
                    }
                    else
                    {
                        // Rough check: a negative dot product means the angle at the point between
                        // the two endpoints is over 90 degrees. The point then lies inside the
                        // sphere whose diameter is the segment, not necessarily on it. For start
                        // (0,0,0) and end (10,0,0), the point (5,3,0) gives -25 + 9 = -16 and
                        // matches, while (5,6,0) gives -25 + 36 = 11 and does not.
                        if (point.GetVectorTo(start).DotProduct(point.GetVectorTo(end)) < 0.0)
                            return _components[i];
                    }
                }
            }
            return null;
        }

        public PipeRunComponent GetComponentAtPoint(Point3d point)
        {
            return GetComponentAtPoint(point, false);
        }

        // Get the point by giving a component in the Branch.
        public Point3d GetPointOnBranch(PipeRunComponent comp, EndPointType ptType)
        {
            if (comp == null || (ptType != EndPointType.Start && EndPointType.End != ptType))
                throw new ArgumentException();

            // The first copy of comp in OrderedComponents is used.
            int index = OrderedComponents.IndexOf(comp);
            if (index < 0)
                throw new ArgumentException();

            return GetPointOnBranch(index, ptType);
        }
        // Get the point by giving its index in the Branch.
        public Point3d GetPointOnBranch(int compIndex, EndPointType pointType)
        {
            return GetPointOnBranch(compIndex, pointType, false);
        }
        // Get the point by giving its index in the Branch.
        private Point3d GetPointOnBranch(int compIndex, EndPointType pointType, bool ignoreSubComponents)
        {
            // Redirect indexers.
            var lstComps = ignoreSubComponents ? _components : OrderedComponents;
            // The index refers to _components when subcomponents are ignored and to
            // OrderedComponents otherwise. Callers must pass an index from the matching list.
            if (compIndex < 0 || compIndex >= lstComps.Count ||
                (pointType != EndPointType.Start && EndPointType.End != pointType))
                throw new ArgumentOutOfRangeException();

            PipeRunComponent comp = lstComps[compIndex];
            bool eccentricReducer = Util.IsEccentricReducer(comp);

            LinearEntity3d beginSegment = null;
            var segments = Util.GetComponentSegments(comp);
            // Filter segements according to the branch's xaxis.
            if (!eccentricReducer)
            {
                var xAxis = XAxis;
                // For other components, the segment used is chosen by its alignment with the
                // branch axis.
                var ss = segments.Where(s => Util.IsApproxParallelTo(xAxis, s.Direction));
                if (ss.Count() < 1)
                {
                    if (segments.Count() > 0)
                    {
                        // In this case, there is no parallel segement in component. It mostly happened when
                        // showing a reducing tee. So we shift to choose segment by a perpendicular direction.
                        var angles = segments.Select(s => xAxis.GetAngleTo(s.Direction));
                        // Angles are folded into 0..π/2 so the sense of a segment does not matter:
                        // 170 degrees counts as 10.
                        angles = angles.Select(a => a > Math.PI / 2.0 ? Math.PI - a : a);
                        int index = angles.ToList().IndexOf(angles.Min());
                        beginSegment = segments.ElementAt(index);
                    }
                }
                else if (ss.Count() == 1)
                    beginSegment = ss.First();
                else
                {
                    // If the segments is more than one, filter them by distance.
                    // According to the logic of Branch.IsOn(point), we can get the segment
                    // of the first component by the "Segments(comp)".
                    // Because the original connection point must be on the segment.
                    // And we just need to check whether one of its points(Start or End) is equal to the original(Branch connection) point or not.
                    var lines = BranchLines;
                    // With several parallel segments, the one nearest any route line wins.
                    double distance = 0;
                    foreach (var seg in ss)
                    {
                        // Use all ordinate as original in IsOn
                        var tmp = lines.Min(b => b.GetDistanceTo(seg));// by spontaneity of BranchLines, the range of Y coord is only 1 unit
                        if (null == beginSegment || tmp < distance)
                        {
                            beginSegment = seg;
                            distance = tmp;
                        }
                    }
                    foreach (var line in lines)
                    {
                        // Avoid memory leak
                        line.Dispose();
                    }
                }
            }
            else
            {
                // When it's a eccentric reducing tee, we need to return to it's original point.
                beginSegment = new LineSegment3d(comp.Start, comp.End);
            }

            if (null == beginSegment)
            {
                foreach (var seg in segments)
                {
                    // Avoid memory leak
                    seg.Dispose();
                }
                // Without any segment, the component's Start is returned for both end types.
                return comp.Start;
            }
            else if (!ignoreSubComponents && pointType == EndPointType.Start && compIndex > 0)
            {
                // Adjust point Position to get more accurate result.
                var last = lstComps.ElementAt(compIndex - 1);
                if (!_subcomponents.ContainsKey(last))
                {
                    foreach (var seg in segments)
                    {
                        // Avoid memory leak
                        seg.Dispose();
                    }
                    var result = last.Start.Point;
                    if (eccentricReducer)
                    {
                        result = beginSegment.GetProjectedClosestPointTo(result, YAxis).Point;
                        // Avoid memory leak
                        beginSegment.Dispose();
                    }
                    return result;
                }
            }
            else if (EndPointType.End == pointType && compIndex < lstComps.Count - 1)
            {
                // Adjust point Position to get more accurate result.
                var next = lstComps.ElementAt(compIndex + 1);
                // The next component's start is used as this end only when the next component has
                // no _subcomponents entry; every component added through AddComponent has one. For
                // an eccentric reducer, that point is projected onto the reducer's line along
                // YAxis.
                if (!_subcomponents.ContainsKey(next))
                {
                    foreach (var seg in segments)
                    {
                        // Avoid memory leak
                        seg.Dispose();
                    }
                    var result = next.Start.Point;
                    if (eccentricReducer)
                    {
                        result = beginSegment.GetProjectedClosestPointTo(result, YAxis).Point;
                        // Avoid memory leak
                        beginSegment.Dispose();
                    }
                    return result;
                }
            }
            // Otherwise the segment endpoint nearer the branch Start, or End, is returned.
            Point3d finalPoint;
            if (pointType == EndPointType.Start)
                finalPoint = beginSegment.StartPoint.DistanceTo(Start) < beginSegment.EndPoint.DistanceTo(Start) ?
                    beginSegment.StartPoint : beginSegment.EndPoint;
            else
                finalPoint = beginSegment.EndPoint.DistanceTo(End) < beginSegment.StartPoint.DistanceTo(End) ?
                    beginSegment.EndPoint : beginSegment.StartPoint;
            // A reducer's segment was created here and is disposed on its own. For other
            // components beginSegment is one of the segments and is disposed in the loop below.
            if (eccentricReducer)
            {
                // Avoid memory leak
                beginSegment.Dispose();
            }
            foreach (var seg in segments)
            {
                // Avoid memory leak
                seg.Dispose();
            }
            return finalPoint;
        }

        // Joint the given Branch(IsoModel class) to current Branch(IsoModel class)
        public bool Join(Branch branch)
        {
            // Throws ArgumentException for a null or empty branch.
            if (branch == null || branch.Count <= 0)
                throw new ArgumentException();

            // Revert 2 branches if it's necessary.
            if (End == branch.End)
                branch.SwapStartEndPoints();
            else if (Start == branch.Start)
                SwapStartEndPoints();
            else if (Start == branch.End)
            {
                SwapStartEndPoints();
                branch.SwapStartEndPoints();
            }

            // The swaps above orient the branches so that this End should meet branch.Start. If
            // they still do not meet, false is returned and either branch may already be reversed.
            if (End != branch.Start)
                return false;

            _components.AddRange(branch._components);
            foreach (var comp in branch._components)
            {
                // The subcomponent lists are taken over by reference. Every component of branch
                // must be a key in its _subcomponents.
                _subcomponents[comp] = branch._subcomponents[comp];
            }
            End = branch.End;
            endPointType = branch.endPointType;
            _ordered = null;

            return true;
        }

        // Check whether "path" is connected with current Branch(IsoModel class)
        public bool IsConnectedTo(Branch branch)
        {
            Point3d point;
            return IsConnectedTo(branch, out point);
        }

        public bool IsConnectedTo(Branch branch, out Point3d connectPt)
        {
            connectPt = new Point3d();
            // Throws ArgumentException for a null or empty branch.
            if (branch == null || branch.Count <= 0)
                throw new ArgumentException();

            bool ret = false;
            
            var lines1 = BranchLines;
            var lines2 = branch.BranchLines;
            foreach (var line1 in lines1)
            {
                foreach (var line2 in lines2)
                {
                    var points = line1.GetClosestPointTo(line2);
                    if (points != null && points.Length > 1)
                    {
                        // Two route lines touch only where their closest points coincide. If that
                        // point joins two pipes and is not a dynamic connection point of either,
                        // the search goes on through the remaining line pairs. connectPt keeps the
                        // last touching point even when the result is false.
                        if (points[0].Point.IsEqualTo(points[1].Point))
                        {
                            var pt = points[0].Point;
                            connectPt = pt;
                            var comp1 = GetComponentAtPoint(pt);
                            var comp2 = branch.GetComponentAtPoint(pt); 
                            bool bPipe1, bPipe2;
                            // A missing component at the point counts as a non-pipe, so a touch
                            // where either side has no component reports a connection.
                            bPipe1 = (comp1 as Pipe !=null);
                            bPipe2 = (comp2 as Pipe !=null);
                            // CIIAF-1225
                            // If both components are not pipe, we know for sure that these
                            // branch are connected.
                            if (!bPipe1 || !bPipe2)
                            {
                                ret = true;
                                break;
                            }

                            if (bPipe1 && bPipe2)
                            {
                                if (comp1.DynamicConnectionPoints.Contains(new IsoPoint3d(pt)) ||
                                    comp2.DynamicConnectionPoints.Contains(new IsoPoint3d(pt)))
                                {
                                    ret = true;
                                    break;
                                }


                            }
                        }
                    }
                }
                if (ret)
                {
                    break;
                }
            }

            return ret;
        }

        #endregion
    }
}
