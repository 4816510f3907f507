using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using Autodesk.AutoCAD.Geometry;

using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// Construction and the members that wrapped the native constraint solver. The solver is not
    /// available, so queued transforms are applied to the components directly, in queue order.
    /// </summary>
    public partial class FrustumConstraintManager
    {
        /// <summary>
        /// Creates a manager that edits the given model type of the model's components.
        /// </summary>
        /// <param name="model">The model to edit</param>
        /// <param name="modelType">Which model of each component is edited</param>
        /// <param name="viewDirection">The view direction from the configuration</param>
        public FrustumConstraintManager(IsoModel model, ModelType modelType, Vector3d viewDirection)
        {
            if (null == model)
            {
                throw new ArgumentNullException();
            }

            m_model = model;
            m_modelType = modelType;
            m_viewDirection = viewDirection;
            m_log = model.Controller.Log.GetLogger(GetType());

            m_transforms = new List<QueuedTransform>();
            m_branchMarkers = new Dictionary<Component, Stack<Matrix3d>>();

            // Every change is applied at once until the caller turns immediate evaluation off.
            m_bIsEnabled = true;
            m_bEnableTransforms = true;
            m_bImmediateEval = true;
            m_bFixedPipeLength = false;

            DetectLoops();
        }

        /// <summary>
        /// Applies the pending transforms to their components in the order they were queued and
        /// empties the queue. Then, as the solver kept connected components connected, each
        /// connected part is walked from its first component, which stays where it is, and every
        /// component reached is translated so that it meets the one it is reached from; a queued
        /// component keeps its rotation or scale.
        /// </summary>
        GeomStatus Evaluate()
        {
            foreach (QueuedTransform trans in m_transforms)
            {
                trans.Component[ModelType].TransformBy(trans.Matrix);
            }

            m_transforms.Clear();

            HashSet<IsoComponent> visitedComps = new HashSet<IsoComponent>();

            foreach (IsoComponent comp in Model.Components)
            {
                if (!visitedComps.Contains(comp))
                {
                    KeepConnected(comp, visitedComps);
                }
            }

            return GeomStatus.Success;
        }

        /// <summary>
        /// Moves each component connected to comp and not visited yet onto its connection point
        /// with comp, then walks on from it.
        /// </summary>
        void KeepConnected(IsoComponent comp, HashSet<IsoComponent> visitedComps)
        {
            visitedComps.Add(comp);

            foreach (Connection<IsoComponent> conn in Model.FindRelations(RelationType.ConnectsTo, comp).OfType<Connection<IsoComponent>>())
            {
                bool bSource = conn.Source == comp;
                IsoComponent connComp = bSource ? conn.Target : conn.Source;

                if (!visitedComps.Contains(connComp))
                {
                    Point3d pt = (Point3d)(bSource ? conn.GetSourcePoint(ModelType) : conn.GetTargetPoint(ModelType)).Value;
                    Point3d connPt = (Point3d)(bSource ? conn.GetTargetPoint(ModelType) : conn.GetSourcePoint(ModelType)).Value;

                    if (!pt.IsEqualTo(connPt))
                    {
                        connComp[ModelType].TransformBy(Matrix3d.Displacement(connPt.GetVectorTo(pt)));
                    }

                    KeepConnected(connComp, visitedComps);
                }
            }
        }

        /// <summary>
        /// Returns a copy of the component with its pending transforms applied, the counterpart of
        /// GetTransformedBranch.
        /// </summary>
        Component GetTransformedComponent(IsoComponent comp)
        {
            Component compT = comp[ModelType].Clone();

            foreach (QueuedTransform trans in m_transforms)
            {
                if (trans.Component == comp)
                {
                    compT.TransformBy(trans.Matrix);
                }
            }

            return compT;
        }

        /// <summary>
        /// Returns the centre point of a point component, the segments of any other one.
        /// </summary>
        object GetGeometry(IsoComponent comp, [MarshalAs(UnmanagedType.U1)] bool bTransformed)
        {
            Component compG = bTransformed ? GetTransformedComponent(comp) : comp[ModelType];

            if (Util.IsPointComponent(compG))
            {
                return compG.CenterPoint;
            }

            return Util.GetComponentSegments(compG);
        }

        /// <summary>
        /// Pushes an undo marker for every branch with pending transforms: the matrix that takes
        /// the branch back from where its pending transforms put it. bCommit then evaluates them.
        /// </summary>
        void CreateUndoMarker([MarshalAs(UnmanagedType.U1)] bool bCommit)
        {
            foreach (IGrouping<IsoComponent, QueuedTransform> moves in m_transforms.GroupBy(t => t.Component))
            {
                Component branch = moves.Key[ModelType];

                if (!(branch is Branch))
                {
                    continue;
                }

                Matrix3d undo = Matrix3d.Identity;

                foreach (QueuedTransform trans in moves)
                {
                    undo = trans.Matrix * undo;
                }

                if (!m_branchMarkers.ContainsKey(branch))
                {
                    m_branchMarkers[branch] = new Stack<Matrix3d>();
                }

                m_branchMarkers[branch].Push(undo.Inverse());
            }

            if (bCommit)
            {
                Evaluate();
            }
        }

        /// <summary>
        /// Releases the solver objects. The stand-in solver holds nothing, so the pointers are
        /// only cleared.
        /// </summary>
        unsafe void DestroyNative()
        {
            m_NativePtr = null;
            m_dsp = null;
            m_components = null;
            m_fixedComp = null;
        }

        /// <summary>
        /// Queues a translation of the component.
        /// </summary>
        void MoveComponent(IsoComponent comp, Vector3d translationVec)
        {
            QueueTransform(new QueuedTransform(comp, Matrix3d.Displacement(translationVec), translationVec));
        }
    }
}
