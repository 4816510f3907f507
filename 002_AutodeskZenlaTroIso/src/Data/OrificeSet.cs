/*
 * Finds orifice assemblies in an IsoModel by walking statically connected parts in the order
 * flange, gasket, bolt, orifice fitting, gasket, flange. Each found set keeps its named parts, the
 * two relations joining it to the rest of the run, and every component reachable from the first
 * flange once those two relations are cut. OrificeSets runs this search once, on first access to
 * Sets, RepPoints, GeoPoints or UpdateEndPointList, and caches the result, so later model changes
 * are not picked up. The search removes the two joining relations from the model for its traversal
 * and adds them back afterward.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.ZenlaTro.Iso.Data
{
	#region OrificeSets

	/// <summary>
	/// Read-only once built, because every setter is private.
	/// </summary>
	public class OrificeSet
	{
		#region Section : Properties

		public IEnumerable<IsoComponent> Components
		{
			get;
			private set;
		}

		public IsoComponent Flange1
		{
			get;
			private set;
		}

		public IsoComponent Flange2
		{
			get;
			private set;
		}

		public IsoComponent Gasket1
		{
			get;
			private set;
		}

		public IsoComponent Gasket2
		{
			get;
			private set;
		}

		public IsoComponent Bolt
		{
			get;
			private set;
		}

		public IsoComponent Orifice
		{
			get;
			private set;
		}

		public Relation<IsoComponent> Edge1
		{
			get;
			private set;
		}

		public Relation<IsoComponent> Edge2
		{
			get;
			private set;
		}
		#endregion

		#region Section : Constructors

		public OrificeSet( IEnumerable<IsoComponent> components,
							IsoComponent flange1, IsoComponent flange2,
							IsoComponent gasket1, IsoComponent gasket2,
							IsoComponent bolt, IsoComponent orifice,
							Relation<IsoComponent> edge1, Relation<IsoComponent> edge2)
		{
			Components = components;
			Flange1 = flange1;
			Flange2 = flange2;
			Gasket1 = gasket1;
			Gasket2 = gasket2;
			Bolt = bolt;
			Orifice = orifice;
			Edge1 = edge1;
			Edge2 = edge2;
		}

		#endregion

		#region Section : Methods

		/// <summary>
		/// True only for members of Components that are none of the six named parts, such as a part
		/// off a flange's extra port. It is false if any named part or the list is null.
		/// </summary>
		public bool IsOnOrificeBranch(IsoComponent comp)
		{
			if (Components == null || Flange1 == null || Flange2 == null || Gasket1 == null || Gasket2 == null || Bolt == null || Orifice == null)
			{
				return false;
			}

			return Components.Contains(comp) &&
				comp != Flange1 && comp != Flange2 &&
				comp != Gasket1 && comp != Gasket2 &&
				comp != Bolt && comp != Orifice;
		}
		#endregion
	}

	public class OrificeSets
	{
		private IsoModel _model;
		/// <summary>
		/// Set at the start of the search, so even a search that finds nothing is never rerun.
		/// </summary>
		private bool _processed;

		private IEnumerable<Autodesk.AutoCAD.Geometry.Point3d> _repPoints;
		private IEnumerable<Autodesk.AutoCAD.Geometry.Point3d> _geoPoints;

		private List<OrificeSet> _sets;

		#region Section : Constructors

		public OrificeSets(IsoModel model)
		{
			_model = model;
			_processed = false;

			_repPoints = null;
			_geoPoints = null;
			_sets = null;
		}
		#endregion

		#region Section : Properties

		/// <summary>
		/// Can stay null when no sets exist, in which case each read repeats the early return in
		/// UpdateEndPointList.
		/// </summary>
		public IEnumerable<Autodesk.AutoCAD.Geometry.Point3d> RepPoints
		{
			get
			{
				if (_repPoints == null)
					UpdateEndPointList(ModelType.Representation);

				return _repPoints;
			}
		}

		public IEnumerable<Autodesk.AutoCAD.Geometry.Point3d> GeoPoints
		{
			get
			{
				if (_geoPoints == null)
					UpdateEndPointList(ModelType.Geometric);

				return _geoPoints;
			}
		}

		public List<OrificeSet> Sets
		{
			get
			{
				if (!_processed)
					UpdateOrificeSets();

				return _sets;
			}
		}
		#endregion

		#region Section : Methods

		/// <summary>
		/// Recomputes a point list only when it is null or empty, and throws for any ModelType
		/// other than Geometric or Representation.
		/// </summary>
		public void UpdateEndPointList(ModelType type)
		{
			if (!_processed)
				UpdateOrificeSets();

			if (_sets == null || _sets.Count() == 0)
				return;

			switch (type)
			{
				case ModelType.Geometric:
					if (_geoPoints == null || _geoPoints.Count() == 0)
						_geoPoints = GetAllEndPoints(ModelType.Geometric);
					break;
				case ModelType.Representation:
					if (_repPoints == null || _repPoints.Count() == 0)
						_repPoints = GetAllEndPoints(ModelType.Representation);
					break;

				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Used so that the second flange of an already found set does not start a duplicate
		/// search.
		/// </summary>
		private bool Contains(IsoComponent isocomp)
		{
			if (_sets == null)
				return false;

			return _sets.Any(set => set.Components.Contains(isocomp));
		}

		/// <summary>
		/// Reads _sets directly, so it returns false until the search has been triggered by Sets,
		/// RepPoints, GeoPoints or UpdateEndPointList.
		/// </summary>
		public bool IsOnOrificeBranch(IsoComponent isocomp)
		{
			if (_sets == null)
				return false;

			return _sets.Any(set => set.IsOnOrificeBranch(isocomp));
		}

		private bool UpdateOrificeSets()
		{
			_processed = true;

			if (_model == null)
				return false;

			// find all orificeSets, update _sets
			List<IsoComponent> flanges = _model.Components.Where(comp => comp.Representation is ThreePortFlange || comp.Representation is FourPortFlange).ToList();

			// No three- or four-port flanges means no orifice sets.
			if (flanges.Count == 0)
				return false;

			for (int i = 0; i < flanges.Count; i++)
			{
				IsoComponent flange = flanges[i];

				if (Contains(flange) == false)
				{
					OrificeSet orificeSet = FindOrificeSetInModel(flange);
					if (orificeSet != null)
					{
						if (_sets == null)
						{
							_sets = new List<OrificeSet>();
						}

						_sets.Add(orificeSet);
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Each step keeps the first matching static neighbour of the previous part; any missing
		/// link returns null, so no set is recorded for that flange.
		/// </summary>
		private OrificeSet FindOrificeSetInModel(IsoComponent isoFlange)
		{
			if (_model == null || isoFlange == null || (!(isoFlange.Representation is ThreePortFlange) && !(isoFlange.Representation is FourPortFlange)))
				return null;

			IEnumerable<IsoComponent> comps = GetStaticallyConnectedComponents(isoFlange);

			if (comps == null)
				return null;

			IsoComponent isoGasket1 = comps.FirstOrDefault(comp => Util.IsGasket(comp.Representation));
			if (isoGasket1 == null)
				return null;


			comps = GetStaticallyConnectedComponents(isoGasket1);

			IsoComponent isoBolt = comps.FirstOrDefault(comp => comp.Representation is Bolt);
			if (isoBolt == null)
				return null;


			comps = GetStaticallyConnectedComponents(isoBolt);

			// The orifice is any Fitting on the bolt other than the first gasket.
			IsoComponent isoOrifice = comps.FirstOrDefault(comp => comp.Representation is Fitting && comp != isoGasket1);
			if (isoOrifice == null)
				return null;


			comps = GetStaticallyConnectedComponents(isoOrifice);

			IsoComponent isoGasket2 = comps.FirstOrDefault(comp => Util.IsGasket(comp.Representation));
			if (isoGasket2 == null)
				return null;


			comps = GetStaticallyConnectedComponents(isoGasket2);

			IsoComponent isoFlange2 = comps.FirstOrDefault(comp => comp.Representation is ThreePortFlange || comp.Representation is FourPortFlange);
			if (isoFlange2 == null)
				return null;


			// find edges
			IsoComponent isoConn1 = FindComponentConnToFlangeWhileNotInOrificeSet(isoFlange, isoGasket1);
			// The outer neighbours must meet each flange at its Start or End point, and the
			// relations found to them are the set's two edges.
			IsoComponent isoConn2 = FindComponentConnToFlangeWhileNotInOrificeSet(isoFlange2, isoGasket2);

			if (isoConn1 == null || isoConn2 == null)
				return null;

			Relation<IsoComponent> edge1 = _model.FindRelations(RelationType.ConnectsTo, isoFlange, isoConn1).FirstOrDefault();
			Relation<IsoComponent> edge2 = _model.FindRelations(RelationType.ConnectsTo, isoFlange2, isoConn2).FirstOrDefault();

			if (edge1 == null || edge2 == null)
				return null;

			// find component set after removing the edges
			_model.RemoveRelation(edge1);
			_model.RemoveRelation(edge2);


			// With both edges cut, a depth-first search from the first flange reaches only the
			// assembly and whatever hangs off it, not the rest of the run.
			QuikGraph.IBidirectionalGraph<IsoComponent, Relation<IsoComponent>> isoGraph = _model.GetGraph(RelationType.ConnectsTo);

			if (isoGraph == null)
				return null;

			var algorithm = BasicIsoModelSplitter.CreateUndirectedDFSAlgorithm(isoGraph);
			algorithm.Compute(isoFlange);

			List<IsoComponent> parts = new List<IsoComponent>();
			foreach (var isoComp in _model.Components)
			{
				// Any colour other than White marks a vertex the search discovered.
				if (algorithm.VerticesColors.ContainsKey(isoComp) && (algorithm.VerticesColors[isoComp] != QuikGraph.GraphColor.White))
				{
					parts.Add(isoComp);
				}
			}

			// The two edges are added back so the model keeps its connections after the search.
			_model.AddRelation(edge1);
			_model.AddRelation(edge2);

			return new OrificeSet(parts, isoFlange, isoFlange2, isoGasket1, isoGasket2, isoBolt, isoOrifice, edge1, edge2);
		}

		/// <summary>
		/// Returns null rather than an empty sequence when there is no model, no component or no
		/// ConnectsTo neighbour; otherwise it excludes neighbours joined by a dynamic connection.
		/// </summary>
		private IEnumerable<IsoComponent> GetStaticallyConnectedComponents(IsoComponent isocomp)
		{
			if (_model == null || isocomp == null)
			{
				return null;
			}

			IEnumerable<IsoComponent> relationComps = _model.FindRelated(RelationType.ConnectsTo, isocomp);

			if (relationComps == null || relationComps.Count() == 0)
			{
				return null;
			}

			return relationComps.Where(c => !SplitterBase.IsDynamicConnection(this._model, isocomp, c)).ToList();
		}

		private IsoComponent FindComponentConnToFlangeWhileNotInOrificeSet(IsoComponent isoFlange, IsoComponent isoGasket)
		{
			if (_model == null || isoGasket == null || isoFlange == null || (!(isoFlange.Representation is ThreePortFlange) && !(isoFlange.Representation is FourPortFlange)))
				return null;

			// The gasket is excluded, so only parts outside the assembly are checked.
			IEnumerable<IsoComponent> comps = GetStaticallyConnectedComponents(isoFlange).Except(new IsoComponent[] { isoGasket });

			foreach (IsoComponent comp in comps)
			{
				// Point comparison uses the default geometric tolerance of IsEqualTo.
				var connPoint = Util.FindConnectionPoint(_model, comp, isoFlange, ModelType.Geometric);
				if (connPoint != null)
				{
					// check whether on unified port?
					if (connPoint.Value.IsEqualTo(isoFlange.Model.Start.Point) || connPoint.Value.IsEqualTo(isoFlange.Model.End.Point))
					{
						return comp;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Gathers the connection points of every component in every set for the given model type,
		/// dropping exact duplicates after each set. For each set it then removes the two points
		/// where its edge source and target meet. What remains are the assembly's inner and branch
		/// end points, not its joints to the outer run.
		/// </summary>
		private IEnumerable<Autodesk.AutoCAD.Geometry.Point3d> GetAllEndPoints(ModelType type)
		{
			if (_model == null)
				return null;

			if (_sets == null || _sets.Count == 0)
				return null;

			List<Autodesk.AutoCAD.Geometry.Point3d> result = new List<Autodesk.AutoCAD.Geometry.Point3d>();

			foreach (OrificeSet set in Sets)
			{
				foreach (IsoComponent comp in set.Components)
				{
					result.AddRange(comp[type].ConnectionPoints.Select(isopt => isopt.Point));
				}
				result = result.Distinct().ToList();

				Relation<IsoComponent> edge1 = set.Edge1;
				Relation<IsoComponent> edge2 = set.Edge2;

				if (edge1 == null || edge2 == null)
				{
					continue;
				}
				else
				{
					// The joint is the first source connection point that matches some target
					// point within tolerance.
					IsoPoint3d conpt = edge1.Source[type].ConnectionPoints.FirstOrDefault(pt1 => edge1.Target[type].ConnectionPoints.Any(pt2 => pt1.Point.IsEqualTo(pt2.Point)));
					result.Remove(conpt.Point);

					conpt = edge2.Source[type].ConnectionPoints.FirstOrDefault(pt1 => edge2.Target[type].ConnectionPoints.Any(pt2 => pt1.Point.IsEqualTo(pt2.Point)));
					result.Remove(conpt.Point);
				}
			}

			return result;
		}
		#endregion
	}
	#endregion
}
