/*
 * Placement result for one annotation in 2D drawing coordinates, bundling positions, leader flags,
 * search radius and severity with the white-space record and point lists behind them. Initialize
 * should run before use, since a default instance has null collections and radius 0. DeepClone
 * builds on Initialize, and Dispose releases the white-space points.
 */
using System;
using ACG = Autodesk.AutoCAD.Geometry;

namespace Autodesk.ZenlaTro.Iso.Core
{
    public struct WSAnnotationData2D
    {
        public ACG.Point2d annotationPosition;
        public ACG.Point2d leaderPosition;
        public ACG.Point2d basePoint;
        public Boolean bShowLeader;
        public Boolean bAnnotationPositionSet;
        public Boolean bAlternatedBasePointUsed;
        public Int32 radius;
        public Int32 nSeverity;
        public WSAnnotationDataCache failureInfo;

        internal WSAnnotationData wsAnnoData;
        internal ACG.Point3dCollection PointsinWS;
        internal ACG.Point2dCollection LeaderVertices;

        /// <summary>
        /// Sets every field to a known start, including radius 1, an empty leader-vertex collection
        /// and a fresh white-space record with null intersections.
        /// </summary>
        public void Initialize()
        {
            this.annotationPosition = new ACG.Point2d(0,0);
            this.leaderPosition = new ACG.Point2d(0, 0);
            this.basePoint = new ACG.Point2d(0,0);
            this.bAnnotationPositionSet = false;
            this.bShowLeader = false;
            this.bAlternatedBasePointUsed = false;
            this.nSeverity = 0;
            this.PointsinWS = null;
            this.wsAnnoData = new WSAnnotationData();
            this.failureInfo = null;
            this.radius = 1;
            this.LeaderVertices = new ACG.Point2dCollection();
        }

        /// <summary>
        /// Only PointsinWS is released. Because this is a struct, copies taken earlier still refer
        /// to the same collection after it is disposed.
        /// </summary>
        public void Dispose()
        {
            if (PointsinWS != null)
            {
                PointsinWS.Dispose();
                PointsinWS = null;
            }
        }

        /// <summary>
        /// Starting from Initialize means a null LeaderVertices here gives the clone an empty
        /// collection, not null. Both point lists are copied element by element into new
        /// collections, and the white-space record is deep-cloned.
        /// </summary>
        public WSAnnotationData2D DeepClone()
        {
            WSAnnotationData2D newData = new WSAnnotationData2D();
            newData.Initialize();

            newData.annotationPosition = new ACG.Point2d(this.annotationPosition.X, this.annotationPosition.Y);
            newData.bAlternatedBasePointUsed = this.bAlternatedBasePointUsed;
            newData.bAnnotationPositionSet = this.bAnnotationPositionSet;
            newData.basePoint = new ACG.Point2d(this.basePoint.X, this.basePoint.Y);
            newData.bShowLeader = this.bShowLeader;
            newData.failureInfo = this.failureInfo; // one reference to object
            newData.leaderPosition = new ACG.Point2d(this.leaderPosition.X, this.leaderPosition.Y);
            newData.nSeverity = this.nSeverity;
            newData.radius = this.radius;

            if (this.PointsinWS != null)
            {
                ACG.Point3dCollection newDataPts = new ACG.Point3dCollection();
                foreach (ACG.Point3d point in this.PointsinWS)
                {
                    newDataPts.Add(point);
                }
                newData.PointsinWS = newDataPts;
            }

            if (this.LeaderVertices != null)
            {
                newData.LeaderVertices = new ACG.Point2dCollection();
                foreach (ACG.Point2d point in this.LeaderVertices)
                {
                    newData.LeaderVertices.Add(new ACG.Point2d(point.X, point.Y));
                }
            }

            newData.wsAnnoData = this.wsAnnoData.DeepClone();

            return newData;
        }
    }
}
