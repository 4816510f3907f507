using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

using Autodesk.AutoCAD.Geometry;

using Autodesk.ZenlaTro.Iso.Config;
using Autodesk.ZenlaTro.Iso.Data;

using QuikGraph;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// This class detects and resolves 
    /// constraints (connections, skews, slopes, pipe alignment, etc...)
    /// during the pipe manipulation process.
    /// </summary>
    public partial class FrustumConstraintManager : IConstraintsManager, IDisposable
    {
        static unsafe FrustumConstraintManager()
        {
            s_dcmVersion = null;
        }

        public virtual bool IsEnabled
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return m_bIsEnabled;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                m_bIsEnabled = value;
            }
        }

        public virtual bool ModelHasLoops
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return m_bModelHasLoops;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                m_bModelHasLoops = value;
            }
        }

        public virtual bool EnableTransforms
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return m_bEnableTransforms;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                m_bEnableTransforms = value;
            }
        }

        // Constraint and transform queue threshold management
        public void ImmediateEvaluationOn([MarshalAs(UnmanagedType.U1)] bool bCommitPendingChanges)
        {
            m_bImmediateEval = true;

            if (bCommitPendingChanges)
            {
                Evaluate();
            }
            else
            {
                m_transforms.Clear();
            }
        }

        public void ImmediateEvaluationOff()
        {
            m_bImmediateEval = false;
        }

        public void FixedPipeLengthOn()
        {
            m_bFixedPipeLength = true;
        }

        public void FixedPipeLengthOff()
        {
            m_bFixedPipeLength = false;
        }

        // Discard all pending changes in the queue
        public void DiscardChanges()
        {
            m_transforms.Clear();
        }

        // Fix the direction of any components that are off-axis
        public GeomStatus FixComponentDirections()
        {
            // Saves the caller's immediate-evaluation flag and turns it off, so each rotation
            // below is only queued; the flag is restored after the loop and everything queued is
            // evaluated once if it was on.
            bool bLastImmediateEval = m_bImmediateEval;
            m_bImmediateEval = false;

            List<ReturnElbow> returnElbows = new List<ReturnElbow>();

            foreach (IsoComponent branch in Model.Find(RelationType.BranchConnectsTo))
            {
                Vector3d branchDir = new Vector3d();
                Point3d branchStart = new Point3d();

                GetTransformedBranch(branch, ref branchDir, ref branchStart);

                // Find the global axis this branch is approximately parallel to
                Vector3d? axisDir = null;

                if (Util.IsApproxParallelTo(branchDir, Vector3d.XAxis))
                {
                    axisDir = Vector3d.XAxis;
                }
                else if (Util.IsApproxParallelTo(branchDir, Vector3d.YAxis))
                {
                    axisDir = Vector3d.YAxis;
                }
                else if (Util.IsApproxParallelTo(branchDir, Vector3d.ZAxis))
                {
                    axisDir = Vector3d.ZAxis;
                }

                // Tolerance.Global is process-wide state. It is tightened to 1e-12 only for the
                // exact parallel test and restored on both paths, so other geometry code never
                // runs with the tight tolerance.
                Tolerance curTolerance = Tolerance.Global;
                Tolerance localTolerance = new Tolerance(1e-12, 1e-12);
                Tolerance.Global = localTolerance;

                // A branch that is only approximately parallel to an axis gets snapped onto it.
                // Exactly parallel branches and branches near no axis are not rotated, but their
                // components are still aligned below.
                if (axisDir.HasValue && !branchDir.IsParallelTo(axisDir.Value))
                {
                    Vector3d axis = branchDir.CrossProduct(axisDir.Value);
                    double angle = branchDir.GetAngleTo(axisDir.Value, axis);
                    // Restored before RotateBranch, which may evaluate geometry with the normal
                    // tolerance.
                    Tolerance.Global = curTolerance;

                    RotateBranch(branch, branchDir, angle, axis, branchStart, returnElbows);

                    // Re-reads direction and start through the queued transforms, so the component
                    // alignment uses the snapped direction and not the stale one.
                    GetTransformedBranch(branch, ref branchDir, ref branchStart);
                }

                Tolerance.Global = curTolerance;

                // Runs for every branch, so components still get aligned to the branch even when
                // the branch itself did not rotate.
                RotateBranchComponents(branch, branchDir);
            }

            m_bImmediateEval = bLastImmediateEval;

            if (bLastImmediateEval)
            {
                return Evaluate();
            }

            return GeomStatus.Success;
        }

        public GeomStatus ManipulateSlopes()
        {
            IsoSkewConfig skewConfig = Model.Controller.Config.Settings.Skew;

            bool bLastImmediateEval = m_bImmediateEval;
            m_bImmediateEval = false;

            List<ReturnElbow> returnElbows = new List<ReturnElbow>();

            foreach (IsoComponent branch in Model.Find(RelationType.BranchConnectsTo))
            {
                Branch branchModel = (Branch)branch.Model;

                // Only branches that Util.IsSlope accepts under the configured maximum slope angle
                // and minimum slope ratio are handled.
                if (!Util.IsSlope(branchModel, skewConfig.MaxSlopeAngle, skewConfig.MinSlopeRatio))
                {
                    continue;
                }

                Vector3d branchDir = new Vector3d();
                Point3d branchStart = new Point3d();

                GetTransformedBranch(branch, ref branchDir, ref branchStart);

                // Rotation axis lies in the XY plane, perpendicular to the branch
                Vector3d branchDirXY = branchDir.OrthoProjectTo(Vector3d.ZAxis);
                // The axis is horizontal and perpendicular to the branch's XY projection, so
                // rotating about it changes only the branch's inclination. A vertical branch has a
                // zero projection here, which makes the axis degenerate.
                Vector3d axis = branchDirXY.CrossProduct(Vector3d.ZAxis);

                Vector3d modelDirXY = branchModel.XAxis.OrthoProjectTo(Vector3d.ZAxis);

                bool bSkewed = !Util.IsApproxParallelTo(modelDirXY, Vector3d.XAxis) &&
                    !Util.IsApproxParallelTo(modelDirXY, Vector3d.YAxis);

                // Angle from the horizontal projection up to the branch, measured about the axis,
                // in the range [0, 2π). Values below π mean the branch rises relative to the axis
                // orientation.
                double angle = branchDirXY.GetAngleTo(branchDir, axis);

                // A sloped skewed run is tilted to exactly 45 degrees: π/4 − angle when rising,
                // 7π/4 − angle when falling. For example, angle 0.1 rad gives a rotation of about
                // 0.685 rad, which ends at π/4.
                if (skewConfig.Slope != Slope.None && bSkewed)
                {
                    if (angle < Math.PI)
                    {
                        RotateBranch(branch, branchDir, Math.PI / 4.0 - angle, axis, branchStart, returnElbows);
                    }
                    else
                    {
                        RotateBranch(branch, branchDir, 7.0 / 4.0 * Math.PI - angle, axis, branchStart, returnElbows);
                    }
                }
                else
                {
                    // Other branches get 2π − angle, which brings the branch back onto its
                    // horizontal projection.
                    RotateBranch(branch, branchDir, 2.0 * Math.PI - angle, axis, branchStart, returnElbows);
                }
            }

            m_bImmediateEval = bLastImmediateEval;

            if (bLastImmediateEval)
            {
                return Evaluate();
            }

            return GeomStatus.Success;
        }

        public GeomStatus ExaggerateSkews()
        {
            bool bLastImmediateEval = m_bImmediateEval;
            m_bImmediateEval = false;

            // Determine the first quadrant axis from the current view
            Vector3d xAxisView = Vector3d.XAxis.OrthoProjectTo(m_viewDirection);
            Vector3d zAxisView = Vector3d.ZAxis.OrthoProjectTo(m_viewDirection);
            // The angle between the projected world X and Z axes identifies which of the four
            // isometric viewpoints is current. Each one chooses which world axis counts as the
            // first-quadrant reference. Any angle not matched keeps +X.
            double viewAngle = xAxisView.GetAngleTo(zAxisView, m_viewDirection);

            Vector3d quad1Axis = Vector3d.XAxis;

            if (Util.FuzzyEqual(viewAngle, Math.PI / 3.0))
            {
                quad1Axis = Vector3d.YAxis.Negate();
            }
            else if (Util.FuzzyEqual(viewAngle, 5.0 / 3.0 * Math.PI))
            {
                quad1Axis = Vector3d.XAxis.Negate();
            }
            else if (Util.FuzzyEqual(viewAngle, 4.0 / 3.0 * Math.PI))
            {
                quad1Axis = Vector3d.YAxis;
            }

            List<ReturnElbow> returnElbows = new List<ReturnElbow>();
            // This is set by Util.IsSkewed through its out argument and chooses between 2D and 3D
            // skew vectors. It is reused across iterations, so it holds whatever the last call
            // wrote.
            bool b2dSkew = false;

            foreach (IsoComponent branch in Model.Find(RelationType.BranchConnectsTo))
            {
                Vector3d branchDir = new Vector3d();
                Point3d branchStart = new Point3d();

                GetTransformedBranch(branch, ref branchDir, ref branchStart);

                // A branch is exaggerated only when both its transformed direction and its model
                // axis are skewed.
                if (Util.IsSkewed(branchDir, out b2dSkew) && Util.IsSkewed(branch.Model.XAxis))
                {
                    Vector3d skewVector = new Vector3d(0, 0, 0);

                    if (b2dSkew)
                    {
                        skewVector = Get2dSkewVector(branchDir, quad1Axis);
                    }
                    else
                    {
                        skewVector = Get3dSkewVector(branch, branchDir, quad1Axis);
                    }

                    Vector3d axis = branchDir.CrossProduct(skewVector);
                    double angle = branchDir.GetAngleTo(skewVector, axis);

                    // The rotation is skipped when the branch already lies on its skew vector,
                    // which avoids queuing identity transforms.
                    if (!Util.FuzzyZero(angle))
                    {
                        RotateBranch(branch, branchDir, angle, axis, branchStart, returnElbows);
                    }
                }
            }

            // Separate connected skewed branches that ended up parallel
            bool bDone;
            // Repeats until no connected pair of skewed branches is left parallel. Each pass
            // rotates one branch by −π/16 (11.25 degrees). Termination depends on those rotations
            // breaking the parallelism, because nothing else bounds the loop.
            do
            {
                bDone = true;

                foreach (Relation<IsoComponent> relation in Model.FindRelations(RelationType.BranchConnectsTo))
                {
                    IsoComponent source = relation.Source;
                    IsoComponent target = relation.Target;

                    if (Util.IsSkewed(source.Model.XAxis) && Util.IsSkewed(target.Model.XAxis))
                    {
                        Vector3d sourceDir = new Vector3d();
                        Vector3d targetDir = new Vector3d();
                        Point3d sourceStart = new Point3d();
                        Point3d targetStart = new Point3d();

                        GetTransformedBranch(source, ref sourceDir, ref sourceStart);
                        GetTransformedBranch(target, ref targetDir, ref targetStart);

                        IEnumerable<PipeRunComponent> shared = ((Branch)source.Model).Intersects((Branch)target.Model);

                        // A pair counts only if it shares a component and the first shared one is
                        // not a ReturnElbow, so pairs joined through a return elbow are allowed to
                        // stay parallel.
                        if (Util.IsApproxParallelTo(sourceDir, targetDir) &&
                            shared.Count() > 0 &&
                            null == (shared.First() as ReturnElbow))
                        {
                            bDone = false;

                            Vector3d axis = Vector3d.ZAxis;
                            Vector3d refDir = quad1Axis;
                            Vector3d sourceXY = source.Model.XAxis.OrthoProjectTo(Vector3d.ZAxis);
                            Vector3d targetXY = target.Model.XAxis.OrthoProjectTo(Vector3d.ZAxis);

                            // For a horizontally skewed source, rotation is about Z. In skew
                            // quadrants 2 and 5 the axis is negated so the turn goes the other
                            // way.
                            if (!Util.IsApproxParallelTo(sourceXY, Vector3d.XAxis) &&
                                !Util.IsApproxParallelTo(sourceXY, Vector3d.YAxis))
                            {
                                int skewQuadrant = GetSkewQuadrant(sourceXY, quad1Axis);

                                if (2 == skewQuadrant || 5 == skewQuadrant)
                                {
                                    axis = axis.Negate();
                                }
                            }
                            else
                            {
                                // For a source on the X or Y axis in plan, that is a
                                // vertical-plane skew, rotation happens in the branch's vertical
                                // plane, and angles are measured against its plan direction.
                                refDir = sourceXY;
                                axis = sourceXY.CrossProduct(source.Model.XAxis);
                                sourceXY = source.Model.XAxis;
                                targetXY = target.Model.XAxis;
                            }

                            double sourceAngle = refDir.GetAngleTo(sourceXY, axis);
                            double targetAngle = refDir.GetAngleTo(targetXY, axis);

                            // Rotate the branch with the smaller angle
                            IsoComponent rotBranch = source;
                            Vector3d rotDir = sourceDir;
                            Point3d rotBase = sourceStart;

                            // The branch with the smaller angle from the reference is rotated. On
                            // a tie the source is rotated.
                            if (sourceAngle > targetAngle)
                            {
                                rotBranch = target;
                                rotDir = targetDir;
                                rotBase = targetStart;
                            }

                            // Cleared on every separation step so that return elbows already
                            // rotated in earlier steps get rotated again with this branch.
                            returnElbows.Clear();
                            RotateBranch(rotBranch, rotDir, -Math.PI / 16.0, axis, rotBase, returnElbows);
                        }
                    }
                }
            } while (!bDone);

            m_bImmediateEval = bLastImmediateEval;

            if (bLastImmediateEval)
            {
                return Evaluate();
            }

            return GeomStatus.Success;
        }

        // Model getter and setter
        public virtual IsoModel Model 
        {
            get
            {
                return m_model;
            }
            set
            {
                m_model = value;
            }
        }

        // Model type getter
        public virtual ModelType ModelType
        {
            get
            {
                return m_modelType;
            }
        }

        // Scale fitting
        public virtual GeomStatus ScaleFitting(IsoComponent comp, double xScale, double yScale)
        {
            // Zero or negative scale factors are rejected, because they would collapse or mirror
            // the fitting.
            if (null == comp || xScale <= 0 || yScale <= 0)
            {
                throw new ArgumentException();
            }

            Fitting fitting = comp[ModelType] as Fitting;

            if (null == fitting)
            {
                // Fitting not found, throw exception
                throw new ArgumentException();
            }

            // Matching within tolerance: a fitting with no length and no height, or a unit scale
            // on both factors, returns ok without queuing anything.
            if ((Util.FuzzyZero(fitting.Length) && Util.FuzzyZero(fitting.Height))||
                (Util.FuzzyEqual(xScale, 1.0) && Util.FuzzyEqual(yScale, 1.0)))
            {
                // Fitting has no dimensions, or requested scale is unity, no work is necessary
                return GeomStatus.Success;
            }

            // Uses the fitting as it stands after queued transforms, so the scale axes follow
            // earlier edits that have not been committed yet.
            Component fittingT = GetTransformedComponent(comp);

            bool bLastImmediateEval = m_bImmediateEval;
            m_bImmediateEval = false;
            {
                ThreePortFitting wye = fittingT as ThreePortFitting;

                // A true wye gets three steps, in this order: scale along X, then a uniform XY
                // scale by xScale whose direction points from the center to End, then a uniform XY
                // scale by yScale along the fitting's Y axis.
                if (null != wye && wye.IsTrueWye)
                {
                    //This is a true WYE fitting, we should scale it non-uniformly

                    /// X Scale
                    Matrix3d xMatrix = Util.makeWCSMatrix(Util.makeScaleMatrix(Point3d.Origin, xScale, 1, 1), fittingT);

                    //X Scale uniformly
                    Matrix3d xUniformMatrix = Util.makeWCSMatrix(Util.makeScaleMatrix(Point3d.Origin, xScale, xScale, 1), fittingT);
                    /// Y Scale
                    Matrix3d yMatrix = Util.makeWCSMatrix(Util.makeScaleMatrix(Point3d.Origin, yScale, yScale, 1), fittingT);

                    /// Scale X first
                    Vector3d transDir = fittingT.XAxis;

                    QueueTransform(new QueuedTransform( comp, xMatrix, transDir ));

                    // Computed after the first transform has been queued. Whether it sees that
                    // transform depends on GetTransformedComponent having been called again, which
                    // it is not, so it uses the earlier fittingT.
                    Vector3d tDir = fittingT.CenterPoint.GetVectorTo((Point3d)fittingT.End);

                    /// Scale back X to keep the same X as original
                    QueueTransform(new QueuedTransform(
                        comp,
                        xUniformMatrix,  // X scaled back to original
                        tDir
                        ));

                    /// Scale Y
                    transDir = fittingT.YAxis;

                    QueueTransform(new QueuedTransform(
                        comp,
                        yMatrix,
                        transDir
                        ));
                }
                else
                {
                    // Two independent scales along X and then Y are used only when both axes exist
                    // and are not perpendicular. Otherwise a single combined X/Y scale with no
                    // segment direction is queued.
                    if (!fittingT.YAxis.IsZeroLength() && !fittingT.XAxis.IsZeroLength() && !Util.IsApproxPerpendicularTo(fittingT.XAxis, fittingT.YAxis))
                    {
                        Matrix3d xMatrix = Util.makeWCSMatrix(Util.makeScaleMatrix(Point3d.Origin, xScale, 1, 1), fittingT);

                        Matrix3d yMatrix = Util.makeWCSMatrix(Util.makeScaleMatrix(Point3d.Origin, yScale, yScale, 1), fittingT);

                        Vector3d transDir;

                        transDir = fittingT.XAxis;

                        QueueTransform(new QueuedTransform(
                            comp,
                            xMatrix,
                            transDir
                            ));

                        transDir = fittingT.YAxis;

                        QueueTransform(new QueuedTransform(
                            comp,
                            yMatrix,
                            transDir
                            ));
                    }
                    else
                    {
                        /// A Fitting that is not a true WYE or CROSS or ELBOW fitting has been found
                        /// We treat it in the naive way
                        Matrix3d matrix = Util.makeWCSMatrix(Util.makeScaleMatrix(Point3d.Origin, xScale, yScale, 1), fittingT);

                        QueueTransform(new QueuedTransform(
                                    comp,
                                    matrix,
                                    null
                        ));
                    }
                }

                // Restored inside the block so that an evaluation after the whole set of queued
                // transforms happens once.
                m_bImmediateEval = bLastImmediateEval;

                if (bLastImmediateEval)
                {
                    return Evaluate();
                }
            }

            return GeomStatus.Success;
        }

        // Shrink pipe
        public virtual GeomResult ShrinkPipe(
            IsoComponent comp,
            double diff,
            EndPointType vType)
        {
            /// Sanity checks
            if (null == comp || (EndPointType.Start != vType && EndPointType.End != vType))
            {
                throw new ArgumentException();
            }

            // A diff that is negative beyond tolerance is rejected, and a tiny negative diff is
            // treated as zero. The stretch and shrink direction is chosen by which method is
            // called, not by the sign.
            if (!Util.FuzzyZero(diff) && diff< 0.0)
            {
                throw new ArgumentException();
            }

            Pipe thePipe = comp[ModelType] as Pipe;

            if (null == thePipe)
            {
                // Pipe not found, throw exception
                throw new ArgumentException();
            }

            if (Util.FuzzyZero(diff))
            {
                // No work is necessary
                return new GeomResult(GeomStatus.Success, 0.0);
            }
            Component pipeT = GetTransformedComponent(comp); 

            // Shrinking by the full length or more would give a scale of zero or less, so it
            // returns invalidInput.
            if (Util.FuzzyEqual(diff, pipeT.Length) || diff >= pipeT.Length)
            {
                // The pipe cannot be shrunk by its whole length or more
                return new GeomResult(GeomStatus.Error, 0.0);
            }

            // Scale is applied about the opposite end so that the vType end moves. For example,
            // length 10 with diff 2 gives scale 0.8. With vType start, the pivot is at local x =
            // +5, which keeps the end fixed.
            double scale = 1.0 - (diff/pipeT.Length);
            double dDir;
            if (EndPointType.Start == vType)
            {
                dDir = pipeT.Length * 0.5;
            }
            else
            {
                dDir = pipeT.Length * -0.5;
            }

            Vector3d vDir = Vector3d.XAxis.MultiplyBy(dDir);

            Point3d pScale = Point3d.Origin + vDir;

            bool bLastImmediateEval = m_bImmediateEval;
            m_bImmediateEval = false;
            {
                Matrix3d matrix = Util.makeWCSMatrix(Util.makeScaleMatrix(pScale, scale, scale, scale), pipeT); ;

                QueueTransform(new QueuedTransform(
                    comp,
                    matrix,
                    null));
            
                Vector3d transDir;

                if (EndPointType.Start == vType)
                {
                    transDir = pipeT.XAxis;
                }
                else
                {
                    // Connected parts at the moved end follow it inward: along +X for start and
                    // along −X for end.
                    transDir = pipeT.XAxis.Negate();
                }
                /// Move other connected components
                MoveConnectedComponents(comp, vType, transDir, diff);

                m_bImmediateEval = bLastImmediateEval;

                if (bLastImmediateEval)
                {
                    return new GeomResult(Evaluate(), diff);
                }
            }

            return new GeomResult(GeomStatus.Success, diff);
        }

        // Stretch pipe
        public virtual GeomResult StretchPipe(
            IsoComponent comp,
            double diff,
            EndPointType vType)
        {

            /// Sanity checks
            if (null == comp || (EndPointType.Start != vType && EndPointType.End != vType))
            {
                throw new ArgumentException();
            }

            if ( !Util.FuzzyZero(diff) && diff < 0.0 )
            {
                throw new ArgumentException();
            }

            Pipe thePipe = comp[ModelType] as Pipe;

            if (null == thePipe)
            {
                // Pipe not found, throw exception
                throw new ArgumentException();
            }

            if (Util.FuzzyZero(diff))
            {
                // No work is necessary
                return new GeomResult(GeomStatus.Success, 0.0);
            }

            //After here we are safe to compute
            Component pipeT = GetTransformedComponent(comp);

            /// Scale
            double scale = (diff/pipeT.Length) + 1.0;
            double dDir;

            if (EndPointType.Start == vType)
            {
                dDir = pipeT.Length * 0.5;
            }
            else
            {
                dDir = pipeT.Length * -0.5;
            }
            Vector3d vDir = Vector3d.XAxis.MultiplyBy(dDir);
            Point3d pScale = Point3d.Origin + vDir;

            bool bLastImmediateEval = m_bImmediateEval;
            m_bImmediateEval = false;
            {
                Matrix3d matrix = Util.makeWCSMatrix(Util.makeScaleMatrix(pScale, scale, scale, scale), pipeT);

                QueueTransform(new QueuedTransform(
                    comp,
                    matrix,
                    null));

                Vector3d transDir;

                if (EndPointType.Start == vType)
                {
                    // Outward direction: −X at the start end and +X at the end end, which is the
                    // reverse of ShrinkPipe.
                    transDir = pipeT.XAxis.Negate();
                }
                else
                {
                    transDir = pipeT.XAxis;
                }
                /// Move other connected components

                MoveConnectedComponents(comp, vType, transDir, diff);
                m_bImmediateEval = bLastImmediateEval;
                if (bLastImmediateEval)
                {
                    return new GeomResult(Evaluate(), diff);
                }
            }

            return new GeomResult(GeomStatus.Success, diff);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #region nonpublic methods

        // Dispose helper
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool d)
        {
            // Both branches release the native state, so disposing and finalizing behave the same
            // way.
            if (d)
            {
                DestroyNative();
            }
            else
            {
                DestroyNative();
            }
        }

        // Rotates a branch. The function applies a transform to the
        // model that will cause the branch to rotate about the specified axis.
        void RotateBranch(
            IsoComponent branch, 
            Vector3d branchDir, 
            double angle, 
            Vector3d axis, 
            Point3d basePt, List<ReturnElbow> returnElbows)
        {
            // One matrix about basePt is shared by every component on the branch, so they rotate
            // rigidly together.
            Matrix3d rot = Matrix3d.Rotation(angle, axis, basePt);

            /// Queue the transforms to we rotate all components 
            /// attached to this branch (inclusive)
            foreach (PipeRunComponent p in ((Branch)branch[ModelType]).OrderedComponents.Distinct())
            {
                ReturnElbow elbow = p as ReturnElbow;

                if (null != elbow)
                {
                    // A return elbow shared with an earlier rotated branch in the same pass is
                    // skipped, so it is not rotated twice by the caller's list.
                    if (returnElbows.Contains(elbow))
                        continue;

                    returnElbows.Add(elbow);
                }
                // Get the IsoComponent for this component representation p
                IsoComponent comp = Util.GetIsoComponent(Model, p, ModelType);

                QueuedTransform qTrans = new QueuedTransform(comp, rot, branchDir);

                QueueTransform(qTrans);
            }
            // The branch itself is queued last with no segment direction, so GetTransformedBranch
            // picks up this rotation for the branch.
            Vector3d? transVec1 = null;
            Matrix3d matrix = rot;
            QueuedTransform qTrans1;

            /// Wasn't queued earlier
            qTrans1.Component = branch;
            qTrans1.Matrix = matrix;
            qTrans1.SegDirection = transVec1;
            m_transforms.Add(qTrans1);

            if (m_bImmediateEval)
            {
                Evaluate();
            }
        }

        /// <summary>
        /// Rotates the branch components so that they are parallel to the 
        /// branch geometry.
        /// </summary>
        /// <param name="branch"></param>
        /// <param name="branchDir"></param>

        void RotateBranchComponents(IsoComponent branch, Vector3d branchDir)
        {
            foreach (PipeRunComponent pcR in ((Branch)branch[ModelType]).Components)
            {
                /// Get the IsoComponent for this component representation pcR
                /// and its transformed component
                IsoComponent comp = Util.GetIsoComponent(Model, pcR, ModelType);

                Component compT = GetTransformedComponent(comp);

                Vector3d compDir = compT.XAxis;
                // Eccentric reducers keep their X axis. Other components take the first segment
                // that is approximately parallel to the branch, because their X axis may not run
                // along the flow.
                if (!Util.IsEccentricReducer(compT))
                {
                    foreach (LinearEntity3d le in Util.GetComponentSegments(compT))
                    {
                        if (Util.IsApproxParallelTo(le.Direction, branchDir))
                        {
                            compDir = le.Direction;
                            break;
                        }
                    }
                }

                // Only need to rotate if the component axis is not parallel
                // to the branch direction. The tolerance checks are made 
                // because sometimes the projection is not exact.
                Tolerance curTolerance = Tolerance.Global;
                Tolerance localTolerance = new Tolerance(1e-12, 1e-12);
                Tolerance.Global = localTolerance;
                {
                    if (!compDir.IsZeroLength() && !compDir.IsParallelTo(branchDir))
                    {
                        // Flips to the same half-space as the branch, so the rotation is at most
                        // 90 degrees and the component never turns end over end.
                        if (compDir.DotProduct(branchDir) < 0)
                        {
                            // Flip the component in order to
                            // get the minimum rotation angle possible
                            compDir = compDir.Negate();
                        }

                        Vector3d axis = compDir.CrossProduct(branchDir);
                        double angle = compDir.GetAngleTo(branchDir, axis);
                        // Restored before any evaluation. The else branch restores it too, so
                        // every path resets the global tolerance.
                        Tolerance.Global = curTolerance;
                        Point3d basePt = compT.CenterPoint;

                        Matrix3d matrix = Matrix3d.Rotation(angle, axis, basePt);

                        Vector3d? segDir = compDir;

                        QueuedTransform qTrans;
                        qTrans.Component = comp;
                        qTrans.Matrix = matrix;
                        qTrans.SegDirection = segDir;

                        m_transforms.Add(qTrans);

                        if (m_bImmediateEval)
                        {
                            Evaluate();
                        }
                    }
                    else
                    {
                        // Component does not need to be aligned, leave as is.
                        // Restore the original setting for the global tolerance object.
                        Tolerance.Global = curTolerance;
                    }
                }
            }
        }

        /// <summary>
        /// This function moves the given component together with all
        /// components connected to it.
        /// </summary>
        /// <param name="comp"></param>
        /// <param name="translationVec"></param>
        /// <param name="visitedComps"></param>

        void MoveComponent(
            IsoComponent comp,
            Vector3d translationVec,
            List<IsoComponent> visitedComps)
        {
            /// Find all components that are connected to comp and
            /// apply the same transformation
            if (!visitedComps.Contains(comp))
            {
                visitedComps.Add(comp);

                MoveComponent(comp, translationVec);

                foreach (IsoComponent connectedComp in Model.FindRelated(RelationType.ConnectsTo, comp))
                {
                    MoveComponent(connectedComp, translationVec, visitedComps);
                }
            }
        }

        /// <summary>
        /// Given comp, whose end or start point has been moved
        /// this function moves all connected components such that the connectivity is maintained
        /// </summary>
        /// <param name="comp"></param>
        /// <param name="vType"></param>
        /// <param name="transDir"></param>
        /// <param name="dTransAmt"></param>
        void MoveConnectedComponents(
            IsoComponent comp,
            EndPointType vType,
            Vector3d transDir,
            double dTransAmt)
        {
            IsoPoint3d vPoint;
            if (EndPointType.Start == vType)
            {
                vPoint = comp.Model.Start;
            }
            else
            {
                vPoint = comp.Model.End;
            }

            // Endpoints come from the untransformed Model. Comparing them with connection points
            // also taken from ModelType.Geometric keeps the two in the same coordinate frame.
            Point3d vP = (Point3d)vPoint;           

            /// Unit vector in transDir direction
            Vector3d norm = transDir.GetNormal();
            Vector3d vTransDir = norm.MultiplyBy(dTransAmt);

            /// Find all components that are connected to comp and 
            /// apply the same transformation
            foreach (IsoComponent connectedComp in Model.FindRelated(RelationType.ConnectsTo, comp))
            {
                Point3d? p3d = Util.FindConnectionPoint(Model, comp, connectedComp, ModelType.Geometric);
                if (null != p3d )
                {
                    Point3d vCurP = p3d.Value;
                    if (vP.IsEqualTo(vCurP))
                    {
                        List<IsoComponent> visitedComps = new List<IsoComponent>();

                        // The resized component is pre-marked as visited so the flood fill does
                        // not translate the pipe itself.
                        visitedComps.Add(comp);

                        /// Move the connection point by keeping all other
                        /// components connected
                        MoveComponent(connectedComp, vTransDir, visitedComps);
                        // Only the first neighbour at that end is moved directly, and the rest
                        // connected through it are reached by the recursion.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// This function queues the transform to the queue if the immediate evaluation
        /// is off. 
        /// Otherwise, it queues the transform and evaluates the queue.
        /// </summary>
        /// <param name="newTransform"></param>

        GeomStatus QueueTransform(QueuedTransform newTransform)
        {
            m_transforms.Add(newTransform);

            // Check if immediate eval is on
            if (m_bImmediateEval)
            {
                return Evaluate();
            }

            return GeomStatus.Success;
        }

        /// <summary>
        /// Returns the transformed version of the branch as
        /// its direction and a position reference point.
        /// </summary>
        /// <param name="branch"></param>
        /// <param name="branchDir"></param>
        /// <param name="branchStart"></param>
        void GetTransformedBranch(IsoComponent branch, ref Vector3d branchDir, ref Point3d branchStart)
        {
            // Get the branch direction and a reference position
            branchDir = branch[ModelType].XAxis;
            branchStart = (Point3d)((Branch)branch[ModelType]).Start;

            /// Check if this component has any applied transformations
            /// get updated direction and position if so
            /// since comps could be moved by more than one comp
            /// we should iterate through all transformations of
            /// this branch
            foreach (QueuedTransform trans in m_transforms)
            {
                /// Transforms the branch by applying
                /// the transmap that is associated with it
                if (trans.Component == branch)
                {
                    branchDir = branchDir.TransformBy(trans.Matrix);
                    branchStart = branchStart.TransformBy(trans.Matrix);
                }
            }
        }

        /// <summary>
        /// Finds the first adjacent component that is not a point component.
        /// </summary>
        /// <param name="comp"></param>
        /// <param name="prevComp"></param>

        unsafe IsoComponent GetAdjacentNonPointComponent(
            IsoComponent comp,
            IsoComponent prevComp)
        {
            foreach (IsoComponent connComp in Model.FindRelated(RelationType.ConnectsTo, comp))
            {
                // Don't travel back to any component previously visited
                if (connComp != prevComp)
                {
                    if (!(GetGeometry(connComp, true) is Point3d))
                    {
                        return connComp;
                    }
                }
            }

            foreach (IsoComponent connComp in Model.FindRelated(RelationType.ConnectsTo, comp))
            {
                IsoComponent vNextComp = null;

                if (connComp != prevComp)
                {
                    vNextComp = GetAdjacentNonPointComponent(connComp, comp);

                    if (null != vNextComp)
                    {
                        return vNextComp;
                    }
                }
            }

            return null;
        }

        void RemoveTempConstraints()
        {
            // Called twice on purpose, with the same argument both times.
            CreateUndoMarker(false);
            CreateUndoMarker(false);
        }

        // Detect any loops in the model
        void DetectLoops()
        {
            ModelHasLoops = false;

            List<IsoComponent> visitedComps = new List<IsoComponent>();

            // DFS from each unvisited vertex, stopping at the first cycle found.
            foreach (IsoComponent vComp in Model.GetGraph(RelationType.ConnectsTo).Vertices)
            {
                if (!visitedComps.Contains(vComp))
                {
                    if (VisitNode(vComp, null, visitedComps))
                    {
                        ModelHasLoops = true;
                        break;
                    }
                }
            }
        }

        // Visit a node in the DFS search
        [return: MarshalAs(UnmanagedType.U1)]
        bool VisitNode(
            IsoComponent comp,
            IsoComponent prevComp,
            List<IsoComponent> visitedComps)
        {
            if (null == comp)
                return false;

            /// Loop detection algorithm
            /// Return true once a component is found more than once
            if (visitedComps.Contains(comp))
            {
                return true;
            }

            visitedComps.Add(comp);

            foreach (IsoComponent connComp in Model.FindRelated(RelationType.ConnectsTo, comp))
            {
                if (connComp != prevComp)
                {
                    if (VisitNode(connComp, comp, visitedComps))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the current quandrant this branch skew vector lies in
        /// </summary>
        /// <param name="projBranchOnXY"></param>
        /// <param name="quad1Axis"></param>
        /// <returns></returns>
        int GetSkewQuadrant(Vector3d projBranchOnXY, Vector3d quad1Axis)
        {
            // Angle from quad1Axis counter-clockwise about Z, in [0, 2π). Angles below π/2 fall
            // through to quadrant 0. Quadrant 5 is the last sector, from 7π/4 up to 2π. The result
            // indexes six-entry tables, so it is always within 0 to 5.
            double dAngle = quad1Axis.GetAngleTo(projBranchOnXY, Vector3d.ZAxis);

            int skewQuadrant = 0;

            if (dAngle >= Math.PI / 2.0 && dAngle < 3.0 / 4.0 * Math.PI)
            {
                skewQuadrant = 1;
            }
            else if (dAngle >= 3.0 / 4.0 * Math.PI && dAngle < Math.PI)
            {
                skewQuadrant = 2;
            }
            else if (dAngle >= Math.PI && dAngle < 3.0 / 2.0 * Math.PI)
            {
                skewQuadrant = 3;
            }
            else if (dAngle >= 3.0 / 2.0 * Math.PI && dAngle < 7.0 / 4.0 * Math.PI)
            {
                skewQuadrant = 4;
            }
            else if (dAngle >= 7.0 / 4.0 * Math.PI)
            {
                skewQuadrant = 5;
            }

            return skewQuadrant;
        }

        /// <summary>
        /// Gets the 3D skew vector for the given branchDir
        /// </summary>
        /// <param name="branch"></param>
        /// <param name="branchDir"></param>
        /// <param name="quad1Axis"></param>
        /// <returns></returns>
        Vector3d Get3dSkewVector(
            IsoComponent branch,
            Vector3d branchDir,
            Vector3d quad1Axis)
        {

            Vector3d[,] m_skewDirections3d = new Vector3d[6, 2];
            // X and Y components are the same as the 2D ones 
            // The Z component is always the same for a given skew quadrant.
            m_skewDirections3d[0, 0] = new Vector3d(5.0, 10.0, 20.0);
            m_skewDirections3d[0, 1] = new Vector3d(10.0, 5.0, -20.0);

            m_skewDirections3d[1, 0] = new Vector3d(-2.5, 10.0, 5.0);
            m_skewDirections3d[1, 1] = new Vector3d(-10.0, 15.0, -20.0);

            m_skewDirections3d[2, 0] = new Vector3d(-10.0, 2.5, 5.0);
            m_skewDirections3d[2, 1] = new Vector3d(-15.0, 10.0, -20.0);

            m_skewDirections3d[3, 0] = new Vector3d(-10.0, -5.0, 20.0);
            m_skewDirections3d[3, 1] = new Vector3d(-5.0, -10.0, -20.0);

            m_skewDirections3d[4, 0] = new Vector3d(10.0, -15.0, 20.0);
            m_skewDirections3d[4, 1] = new Vector3d(2.5, -10.0, -5.0);

            m_skewDirections3d[5, 0] = new Vector3d(15.0, -10.0, 20.0);
            m_skewDirections3d[5, 1] = new Vector3d(10.0, -2.5, -5.0);

            // Based on the original quad axis parameter passed in, we need to 
            // rotate each of the 3D 'zero' vectors to match the orientation in space

            double elev = Vector3d.XAxis.GetAngleTo(quad1Axis, Vector3d.ZAxis);

            for (int i = 0; i < 6; ++i)
            {
                for (int j = 0; j < 2; ++j)
                {
                    m_skewDirections3d[i, j] = m_skewDirections3d[i, j].RotateBy(elev, Vector3d.ZAxis);
                }
            }

            // Call this function to get the quadrant the given branch direction is in.

            // Remember that we need to project it on the XY plane first.
            Vector3d branchDirXY = branchDir.OrthoProjectTo(Vector3d.ZAxis);

            int skewQuadrant = GetSkewQuadrant(branchDirXY, quad1Axis);

            // Upward branches use the 0 index, the others the 1 index.
            int iSkewZeroIndex = 0; 
            // Z exactly 0 counts as downward and uses index 1.
            if ( branchDir.Z > 0.0 )
            {
                iSkewZeroIndex = 0;
            }
            else
            {
                iSkewZeroIndex = 1;
            }

            // Now iterate thru all the connected branches, and get one that can 
            // be approximately 3D skewable.
            Branch pBranch = (Branch)branch.Model;

            foreach (IsoComponent connectedBranch in Model.FindRelated(RelationType.BranchConnectsTo,
                branch).Union(Model.FindRelated(RelationType.BranchIntersects, branch)))
            {
                Vector3d branchXY = new Vector3d(0,0,0);
                Point3d tempStartPt = new Point3d(0,0,0);

                GetTransformedBranch(
                    connectedBranch,
                    ref branchXY,
                    ref tempStartPt
                    );

                // Project it on the view plane first.
                branchXY = branchXY.OrthoProjectTo(m_viewDirection);

                Branch connBranch = (Branch)connectedBranch.Model;

                Vector3d skewXY = m_skewDirections3d[skewQuadrant, iSkewZeroIndex].OrthoProjectTo(m_viewDirection);
                bool connBranchSameDirection = false;

                Point3d connBranchStart = (Point3d)connBranch.Start;
                Point3d connBranchEnd = (Point3d)connBranch.End;

                // Exact endpoint equality from the model decides whether the neighbour touches
                // this branch at its start or its end.
                bool bStartConnected = pBranch.Start.Point.IsEqualTo(connBranchStart) ||
                    pBranch.Start.Point.IsEqualTo(connBranchEnd);
                bool bEndConnected = pBranch.End.Point.IsEqualTo(connBranchStart) ||
                    pBranch.End.Point.IsEqualTo(connBranchEnd);

                if (bStartConnected || bEndConnected)
                {
                    connBranchSameDirection = true;

                    // Flip the skew when the branches only meet at the end of this branch
                    if (!bStartConnected)
                    {
                        skewXY = skewXY.Negate();
                    }

                    // Flip the connected branch when its start does not touch this branch
                    if (!connBranch.Start.Point.IsEqualTo((Point3d)pBranch.Start) &&
                        !connBranch.Start.Point.IsEqualTo((Point3d)pBranch.End))
                    {
                        branchXY = branchXY.Negate();
                    }
                }

                /// The angle between the skewed line and the branch in question
                /// must be below 49.5 deg for a valid skew.
                double dAngle = skewXY.GetAngleTo(branchXY);

                if (connBranchSameDirection == false)
                {
                    if (dAngle > Math.PI / 2.0)
                    {
                        dAngle = Math.PI - dAngle;
                    }
                }
                else if (Util.FuzzyEqual(dAngle, Math.PI))
                {
                    dAngle = Math.PI - dAngle;
                }

                if (dAngle < 49.5 * Math.PI / 180.0)
                {
                    int iActualSkewQuadrant = skewQuadrant;

                    /// Find an alternative 3D skew orientation based on 
                    /// the orientation of the branch
                    if (0 == skewQuadrant)
                    {
                        iActualSkewQuadrant = 3;
                    }
                    else if (1 == skewQuadrant)
                    {
                        iActualSkewQuadrant = 2;
                    }
                    else if (2 == skewQuadrant)
                    {
                        iActualSkewQuadrant = 1;
                    }
                    else if (3 == skewQuadrant)
                    {
                        iActualSkewQuadrant = 0;
                    }
                    else if (4 == skewQuadrant)
                    {
                        iActualSkewQuadrant = 5;
                    }
                    else if (5 == skewQuadrant)
                    {
                        iActualSkewQuadrant = 4;
                    }

                    // Get projection onto the current View.
                    Vector3d skewAlt = m_skewDirections3d[iActualSkewQuadrant, iSkewZeroIndex].OrthoProjectTo(m_viewDirection);
                    Vector3d skewAltXY = skewAlt;
                    
                    // The alternative is flipped into the same half-plane as the original before
                    // the angles are compared.
                    if ( skewXY.GetAngleTo(skewAlt) > Math.PI / 2.0 )
                    {
                        skewAltXY = skewAltXY.Negate();
                    }

                    double dAlt = skewAltXY.GetAngleTo(branchXY);

                    if (connBranchSameDirection == false)
                    {
                        if (dAlt > Math.PI / 2.0)
                        {
                            dAlt = Math.PI - dAlt;
                        }
                    }
                    else if (Util.FuzzyEqual(dAlt, Math.PI))
                    {
                        dAlt = Math.PI - dAlt;
                    }

                    // The alternative is adopted when it is farther from the connected branch than
                    // the original. A fuzzy tie keeps the original. The choice carries into later
                    // neighbours.
                    if ( dAlt > dAngle )
                    {
                        if (Util.FuzzyEqual(dAngle, dAlt))
                        {
                            iActualSkewQuadrant = skewQuadrant;
                        }

                        skewQuadrant = iActualSkewQuadrant;
                    }
                }
            }

            return m_skewDirections3d[skewQuadrant, iSkewZeroIndex];
        }

        /// <summary>
        /// Gets a 2D skew vector for the given branchDir
        /// </summary>
        /// <param name="branchDir"></param>
        /// <param name="quad1Axis"></param>
        /// <returns></returns>
        Vector3d Get2dSkewVector(
            Vector3d branchDir,
            Vector3d quad1Axis)
        {
            /// Project this component direction on to the XY axis
            Vector3d branchDirXY = branchDir.OrthoProjectTo(Vector3d.ZAxis);
            Vector3d skewRefVector = new Vector3d(0, 0, 0);

            int branchDirSkewMode = 0;

            /// Check if the branch is on the X or Y axis
            if (!Util.IsApproxParallelTo(branchDirXY, Vector3d.XAxis)
                && !Util.IsApproxParallelTo(branchDirXY, Vector3d.YAxis))
            {
                branchDirSkewMode = 1;
            }

            if (0 == branchDirSkewMode)
            {
                double dAngle;

                // For branches on the X or Y axis in plan, the tilt is 45 degrees or 67.5 degrees
                // in the vertical plane. The larger tilt is used when the plan direction matches
                // quad1Axis or its 270 degree neighbour. Downward branches use the mirrored
                // negative angles.
                if (branchDir.Z > 0.0)
                {
                    if (!Util.IsApproxCodirectionalTo(branchDirXY, quad1Axis) &&
                        !Util.IsApproxCodirectionalTo(branchDirXY, quad1Axis.RotateBy(
                                    3.0 / 4.0 * 2.0 * Math.PI,
                                    Vector3d.ZAxis)))
                    {
                        /// Not codirectional to the first quad axis
                        /// nor to its clockwise neighbour: 45 deg
                        dAngle = Math.PI / 4.0;
                    }
                    else
                    {
                        /// Otherwise 67.5 deg
                        dAngle = 3.0 / 8.0 * Math.PI;
                    }
                }
                else
                {
                    if (!Util.IsApproxCodirectionalTo(branchDirXY, quad1Axis) &&
                        !Util.IsApproxCodirectionalTo(branchDirXY, quad1Axis.RotateBy(
                                    3.0 / 4.0 * 2.0 * Math.PI, Vector3d.ZAxis)))
                    {
                        dAngle = -3.0 / 8.0 * Math.PI;
                    }
                    else
                    {
                        dAngle = -Math.PI / 4.0;
                    }
                }

                /// Last Resort Direction
                Vector3d axis = branchDirXY.CrossProduct(Vector3d.ZAxis);
                skewRefVector = branchDirXY.RotateBy(dAngle, axis);
            }
            else
            {
                // Horizontal skews map each quadrant to a fixed direction relative to quad1Axis:
                // 45 degrees, then 112.5, 157.5, 225, 292.5 and 337.5 degrees.
                Vector3d[] skewDirections2d = new Vector3d[6];
                skewDirections2d[0] = quad1Axis.RotateBy(Math.PI / 4.0, Vector3d.ZAxis);
                skewDirections2d[1] = quad1Axis.RotateBy(5.0 / 8.0 * Math.PI, Vector3d.ZAxis);
                skewDirections2d[2] = quad1Axis.RotateBy(7.0 / 8.0 * Math.PI, Vector3d.ZAxis);
                skewDirections2d[3] = quad1Axis.RotateBy(5.0 / 4.0 * Math.PI, Vector3d.ZAxis);
                skewDirections2d[4] = quad1Axis.RotateBy(13.0 / 8.0 * Math.PI, Vector3d.ZAxis);
                skewDirections2d[5] = quad1Axis.RotateBy(15.0 / 8.0 * Math.PI, Vector3d.ZAxis);

                skewRefVector = skewDirections2d[GetSkewQuadrant(branchDirXY, quad1Axis)];
            }

            return skewRefVector;
        }
        void FinalizeNative()
        {
            DestroyNative();
        }
        #endregion

        #region flags
        bool m_bIsEnabled;
        bool m_bModelHasLoops;
        bool m_bEnableTransforms;
        #endregion

        unsafe NativeHandle* m_NativePtr;
        unsafe dimension_system* m_dsp;
        unsafe ComponentCollection* m_components;
        unsafe FrustumComponent* m_fixedComp;
        bool m_bImmediateEval;
        bool m_bFixedPipeLength;
        static unsafe DCM_version_info* s_dcmVersion;

        /// <summary>
        /// Pending transforms in the order they were queued. GetTransformedBranch reapplies them in
        /// this order, so reordering them changes the results.
        /// </summary>
        List<QueuedTransform> m_transforms;

        // Dictionary that stores the undo markers of every branch that has been moved
        Dictionary<Component, Stack<Matrix3d>> m_branchMarkers;

        Vector3d m_viewDirection;

        ILogger m_log;

        IsoModel m_model;

        ModelType m_modelType;

    };
}
