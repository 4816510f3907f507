/*
 * Checks how FrustumConstraintManager moves a straight run along +X in the Representation model
 * when a pipe is shrunk or stretched and when a fitting is scaled. The constructor builds A (-1 to
 * 0), the pipe (0 to 10), B (10 to 11) and C (11 to 12), each joined S2 to S1. xUnit makes a new
 * instance for each test, so every test starts from these points. AssertRun compares both end
 * points of a component's Representation.
 */
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Core;
using Autodesk.ZenlaTro.Iso.Data;
using Xunit;

namespace AutodeskZenlaTro.Tests
{
    /// <summary>
    /// FrustumConstraintManager (003) on a small run: flange A - pipe - flange B - flange C along +X.
    /// </summary>
    public class Part003Tests
    {
        readonly IsoModel _model = new IsoModel();
        readonly IsoComponent _a, _pipe, _b, _c;

        public Part003Tests()
        {
            _a = Add(new Fitting(), -1, 0);
            _pipe = Add(new Pipe(), 0, 10);
            _b = Add(new Fitting(), 10, 11);
            _c = Add(new Fitting(), 11, 12);
            _model.Relate(RelationType.ConnectsTo, _a, _pipe, "S2", "S1");
            _model.Relate(RelationType.ConnectsTo, _pipe, _b, "S2", "S1");
            _model.Relate(RelationType.ConnectsTo, _b, _c, "S2", "S1");
        }

        IsoComponent Add(Component comp, double x0, double x1)
        {
            // Port S1 sits at x0 and S2 at x1, which are the ports the relations in the
            // constructor name.
            comp.Start = new IsoPoint3d("S1", new Point3d(x0, 0, 0), 0, null, new Vector3d());
            comp.End = new IsoPoint3d("S2", new Point3d(x1, 0, 0), 0, null, new Vector3d());
            IsoComponent isoc = new IsoComponent(comp);
            _model.Add(isoc);
            return isoc;
        }

        FrustumConstraintManager Manager()
        {
            return new FrustumConstraintManager(_model, ModelType.Representation, new Vector3d(1, 1, 1));
        }

        static void AssertRun(IsoComponent comp, double x0, double x1)
        {
            // The message shows the actual point when the comparison fails.
            Assert.True(comp.Representation.Start.Point.IsEqualTo(new Point3d(x0, 0, 0)), "start " + comp.Representation.Start.Point);
            Assert.True(comp.Representation.End.Point.IsEqualTo(new Point3d(x1, 0, 0)), "end " + comp.Representation.End.Point);
        }

        [Fact]
        public void ShrinkPipeMovesStartAndConnectedComponents()
        {
            // Shrinking the start by 2 moves the pipe's start from 0 to 2 and shifts A by +2 to
            // 1..2. B, on the far end, stays where it was.
            GeomResult result = Manager().ShrinkPipe(_pipe, 2.0, EndPointType.Start);

            Assert.Equal(GeomStatus.Success, result.Status);
            Assert.Equal(2.0, result.Offset, 9);
            AssertRun(_pipe, 2, 10);
            AssertRun(_a, 1, 2);
            AssertRun(_b, 10, 11);
        }

        [Fact]
        public void StretchPipeMovesEndAndConnectedComponents()
        {
            // Stretching the end by 3 moves it from 10 to 13 and shifts B and C by +3; A, at the
            // start, does not move.
            GeomResult result = Manager().StretchPipe(_pipe, 3.0, EndPointType.End);

            Assert.Equal(GeomStatus.Success, result.Status);
            AssertRun(_pipe, 0, 13);
            AssertRun(_b, 13, 14);
            AssertRun(_c, 14, 15);
            AssertRun(_a, -1, 0);
        }

        [Fact]
        public void ShrinkPipeByWholeLengthIsInvalid()
        {
            // Shrinking by the pipe's whole length of 10 gives Error with an offset of 0 and
            // leaves the pipe unchanged.
            GeomResult result = Manager().ShrinkPipe(_pipe, 10.0, EndPointType.End);

            Assert.Equal(GeomStatus.Error, result.Status);
            Assert.Equal(0.0, result.Offset);
            AssertRun(_pipe, 0, 10);
        }

        [Fact]
        public void PendingChangesAreAppliedInQueueOrder()
        {
            FrustumConstraintManager fcm = Manager();
            // With immediate evaluation off, changes are queued and the points stay put until
            // evaluation is turned back on.
            fcm.ImmediateEvaluationOff();

            fcm.ShrinkPipe(_pipe, 2.0, EndPointType.Start);
            // Stretching reads the pipe as the pending shrink leaves it (2..10, length 8).
            fcm.StretchPipe(_pipe, 4.0, EndPointType.End);
            AssertRun(_pipe, 0, 10);

            // Applying the queue: the shrink moves the start to 2 and A to 1..2, then the stretch
            // by 4 moves the end to 14 and C from 11..12 to 15..16.
            fcm.ImmediateEvaluationOn(true);
            AssertRun(_pipe, 2, 14);
            AssertRun(_a, 1, 2);
            AssertRun(_c, 15, 16);
        }

        [Fact]
        public void ScaleFittingScalesLengthAndHeight()
        {
            Fitting elbow = new Fitting();
            // The elbow enters at the origin along X and leaves at (1,1,0) along Y.
            elbow.Start = new IsoPoint3d("S1", new Point3d(0, 0, 0), 0, null, Vector3d.XAxis);
            elbow.End = new IsoPoint3d("S2", new Point3d(1, 1, 0), 0, null, Vector3d.YAxis);
            IsoComponent comp = new IsoComponent(elbow);
            _model.Add(comp);

            // After scaling, the Representation's length is 1.5 and its height 0.5.
            GeomStatus status = Manager().ScaleFitting(comp, 1.5, 0.5);

            Assert.Equal(GeomStatus.Success, status);
            Assert.Equal(1.5, comp.Representation.Length, 9);
            Assert.Equal(0.5, comp.Representation.Height, 9);
        }
    }
}
