/*
 * Placement record for one annotation in integer white-space coordinates: the annotation, leader
 * and base points, flags, the base point index and the crossing counts found for it.
 */
using System;

using ACD = Autodesk.AutoCAD.DatabaseServices;
using ACG = Autodesk.AutoCAD.Geometry;
using ACRx = Autodesk.AutoCAD.Runtime;

namespace Autodesk.ZenlaTro.Iso.Core
{
    public struct WSAnnotationData
    {
        public System.Drawing.Point annotationPosition;
        public System.Drawing.Point leaderPosition;
        public System.Drawing.Point basePoint;
        public Boolean bShowLeader;
        public Boolean bAnnotationPositionSet;
        public Int32 indexOfUsedBasePoint;
        public WSIntersections intersections;

        /// <summary>
        /// The points are value types and would copy anyway. The real work is cloning
        /// intersections, so the clone does not share counts with this record. A null intersections
        /// stays null in the clone.
        /// </summary>
        public WSAnnotationData DeepClone()
        {
            WSAnnotationData newData = new WSAnnotationData();
            newData.annotationPosition = new System.Drawing.Point(this.annotationPosition.X, this.annotationPosition.Y);
            newData.bAnnotationPositionSet = this.bAnnotationPositionSet;
            newData.basePoint = new System.Drawing.Point(this.basePoint.X, this.basePoint.Y);
            newData.bShowLeader = this.bShowLeader;
            newData.indexOfUsedBasePoint = this.indexOfUsedBasePoint;
            if (intersections != null)
                newData.intersections = this.intersections.DeepClone();
            
            newData.leaderPosition = new System.Drawing.Point(this.leaderPosition.X, this.leaderPosition.Y);
            
            return newData;
        }
    }
}
