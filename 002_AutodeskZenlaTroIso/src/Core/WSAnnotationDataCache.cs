/*
 * Records why a candidate annotation placement failed and turns that into an integer severity for
 * comparing placements. A checker sets one of the write-only failure properties, which stores the
 * white-space record, raises a flag and marks severity as defined. Severity adds three parts: a
 * fixed cost picked from the highest-priority raised flag, a cost for straying from the preferred
 * radius, and a weighted sum of crossing counts. Every weight comes from the search configuration,
 * which must be set before any severity or factor is read.
 */
using System;
using System.Linq;
using System.Text;
using Autodesk.ZenlaTro.Iso.Config;

namespace Autodesk.ZenlaTro.Iso.Core
{
    public class WSAnnotationDataCache
    {
        /// <summary>
        /// Held by value, so every copy of it shares the same WSIntersections object.
        /// </summary>
        private WSAnnotationData m_failedData;
        private Int32 m_Radius;

        /// <summary>
        /// Severity part returned by SeverityNoDistance when no failure flag is raised.
        /// </summary>
        public const Int32 NOSERVERITY = 0;
        private Boolean m_bSeverityDefined;

        private IsoAnnotationOptimizationConfig m_searchConfig;

        /// <summary>
        /// The failure flags start false and the stored record starts without intersections, so
        /// Crossings and CrossingsSeverity are 0 until failure data arrives. Radius is not set
        /// here, so it stays 0 and SeverityDefined stays false.
        /// </summary>
        public WSAnnotationDataCache(Int32 prefradius, IsoAnnotationOptimizationConfig searchConfig, double distanceScaleFactor)
        {
            AnnoCheckFailedDataFlag = false;
            LeaderCheckFailedDataFlag = false;
            AllCheckFailedDataFlag = false;
            DimMainLineCheckFailedDataFlag = false;
            BumpCheckFailed = false;

            this.m_failedData.intersections = null;

            this.PreferedRadius = prefradius;
            this.SearchConfig = searchConfig;
            this.DistanceScaleFactor = distanceScaleFactor;
        }

        /// <summary>
        /// Reading returns a copy of the struct, so changing its points does not change the cache,
        /// though its intersections object is shared.
        /// </summary>
        public WSAnnotationData FailedData
        {
            get { return m_failedData; }
            set { m_failedData = value; }
        }

        public double DistanceScaleFactor { get; set; }

        internal WSAnnotationData BumpCheckFailedData
        {
            // Each of these setters raises its own flag without clearing the others, so several
            // flags can be set at once. SeverityNoDistance and ToString then report only the
            // highest-priority one.
            set { this.BumpCheckFailed = true; m_failedData = value; SeverityDefined = true; }
        }

        internal WSAnnotationData AnnoCheckFailedData
        {
            set { AnnoCheckFailedDataFlag = true; m_failedData = value;SeverityDefined=true;}
        }
        
        internal WSAnnotationData LeaderCheckFailedData
        {
            set { LeaderCheckFailedDataFlag = true; m_failedData = value; SeverityDefined = true;}
        }
        
        internal WSAnnotationData DimMainLineCheckFailedData
        {
            set { DimMainLineCheckFailedDataFlag = true; m_failedData = value; SeverityDefined = true;}
        }

        internal WSAnnotationData DimExtLineCheckFailedData
        {
            set { DimExtLineCheckFailedDataFlag = true; m_failedData = value; SeverityDefined = true; }
        }

        internal WSAnnotationData AllCheckFailedData
        {
            set { AllCheckFailedDataFlag = true; m_failedData = value; SeverityDefined = true; }
        }
        
        /// <summary>
        /// Setting the radius on its own also marks severity as defined.
        /// </summary>
        public Int32 Radius { get { return m_Radius; } set { m_Radius = value; SeverityDefined = true;} }
        public Int32 PreferedRadius { get; set; }
        
        public Boolean AnnoCheckFailedDataFlag { get; set; }
        public Boolean LeaderCheckFailedDataFlag { get; set; }
        public Boolean AllCheckFailedDataFlag { get; set; }
        public Boolean DimMainLineCheckFailedDataFlag { get; set; }
        public Boolean DimExtLineCheckFailedDataFlag { get; set; }
        public Boolean BumpCheckFailed { get; set; }

        
        public Boolean FailureDataDefined
        {
            get
            {
                return (AnnoCheckFailedDataFlag || LeaderCheckFailedDataFlag || AllCheckFailedDataFlag || DimMainLineCheckFailedDataFlag || DimExtLineCheckFailedDataFlag || BumpCheckFailed);
            }
        }

        /// <summary>
        /// Resets only the flags; the stored record, the radius and SeverityDefined keep their
        /// values.
        /// </summary>
        public void ClearFailedFlags()
        {
            this.AnnoCheckFailedDataFlag = false;
            this.LeaderCheckFailedDataFlag = false;
            this.AllCheckFailedDataFlag = false;
            this.DimMainLineCheckFailedDataFlag = false;
            this.DimExtLineCheckFailedDataFlag = false;
            this.BumpCheckFailed = false;
        }

        /// <summary>
        /// Produces one fixed-width line: severity right-aligned in three columns, the failure name
        /// padded to twelve, preferred and actual radius, then total crossings with the per-kind
        /// counts, or a zero count when no intersections are stored. The failure name follows the
        /// same priority as SeverityNoDistance.
        /// </summary>
        public override string ToString()
        {
            StringBuilder strb = new StringBuilder(1024);
            strb.Append(String.Format("SVR:<{0,3}>;", this.Severity));
            strb.Append("<");

            string failureInfoName = String.Empty;
            if (DimExtLineCheckFailedDataFlag)
                failureInfoName = "DIMEXTLINE";
            else if (BumpCheckFailed)
                failureInfoName = "BUMPCHECK";
            else if (DimMainLineCheckFailedDataFlag)
                failureInfoName = "DIMMAINLINE";
            else if (AnnoCheckFailedDataFlag)
                failureInfoName = "ANNOTATION";
            else if (LeaderCheckFailedDataFlag)
                failureInfoName = "LEADER";
            else if (AllCheckFailedDataFlag)
                failureInfoName = "MAINCOMPONENT";
            else
            {
                failureInfoName = "NOTHING";
            }
            strb.Append(String.Format("{0,-12}", failureInfoName));
            strb.Append(">;");
            
            strb.Append(String.Format("PR :<{0,2}>; AR:<{1,2}>", this.PreferedRadius, this.Radius));

            if (this.m_failedData.intersections != null)
                strb.Append(String.Format("CRS:<{0,2}> (C{1},A{2},M{3},L{4},E{5},B{6})", 
                    this.Crossings,
                    this.m_failedData.intersections.Components, 
                    this.m_failedData.intersections.Annotations, 
                    this.m_failedData.intersections.Mainlines,
                    this.m_failedData.intersections.Leaders,
                    this.m_failedData.intersections.Extlines,
                    this.m_failedData.intersections.Bumper
                    ));
            else
                strb.Append("CRS:< 0>");

            return strb.ToString();
        }

        /// <summary>
        /// Copies the radius, preferred radius, failure record and all six flags, but not the
        /// search configuration or DistanceScaleFactor. SeverityDefined becomes true because Radius
        /// is set through its property. The record is a struct copy, so both caches share its
        /// intersections object.
        /// </summary>
        public void CopyFrom(WSAnnotationDataCache other)
        {
            this.Radius = other.Radius;
            this.PreferedRadius = other.PreferedRadius;
            this.m_failedData = other.m_failedData;
            this.AllCheckFailedDataFlag = other.AllCheckFailedDataFlag;
            this.AnnoCheckFailedDataFlag = other.AnnoCheckFailedDataFlag;
            this.LeaderCheckFailedDataFlag = other.LeaderCheckFailedDataFlag;
            this.BumpCheckFailed = other.BumpCheckFailed;
            this.DimExtLineCheckFailedDataFlag = other.DimExtLineCheckFailedDataFlag;
            this.DimMainLineCheckFailedDataFlag = other.DimMainLineCheckFailedDataFlag;
        }

        #region Severity members
        public Int32 DIMEXTLINESEVERIRY
        {
            get { return this.m_searchConfig.DimExtensionLineSeverity;}
        }

        public Int32 BUMPCHECKSEVERITY
        {
            get { return this.m_searchConfig.BumpCheckSeverity; }
        }
        

        public Int32 DIMMAINLINESEVERITY
        {
            get { return this.m_searchConfig.DimMainLineSeverity; }
        }

        public Int32 LEADERSEVERITY
        {
            get { return this.m_searchConfig.LeaderSeverity; }
        }

        public Int32 ANNOTATIONSEVERITY
        {
            get { return this.m_searchConfig.AnnotationSeverity; }
        }

        public Int32 MAINCOMPONENTSEVERITY
        {
            get { return this.m_searchConfig.ComponentSeverity; }
        }

        public Int32 NOTPLACEDSEVERITY
        {
            get { return this.m_searchConfig.BumpCheckSeverity; }
        }

        public Int32 DISTANCEFACTOR
        {
            get { return this.m_searchConfig.DistanceFactor; }
        }

        public Int32 COMPONENTFACTOR
        {
            get { return this.m_searchConfig.ComponentFactor; }
        }
        
        public Int32 ANNOTATIONFACTOR
        {
            get { return this.m_searchConfig.AnnotationFactor; }
        }
        
        public Int32 MAINLINEFACTOR
        {
            get { return this.m_searchConfig.DimMainLineFactor; }
        }

        public Int32 LEADERFACTOR
        {
            get { return this.m_searchConfig.LeaderLineFactor; }
        }

        public Int32 EXTLINEFACTOR
        {
            get { return this.m_searchConfig.DimExtensionLineFactor; }
        }

        public Int32 BUMPERSPACEFACTOR
        {
            get { return this.m_searchConfig.BumperSpaceFactor; }
        }

        /// <summary>
        /// Plain total of crossings over every kind except OutOfBounds, without weights.
        /// </summary>
        public Int32 Crossings
        {
            get
            {
                if (this.m_failedData.intersections != null)
                    return this.m_failedData.intersections.AggregateCount;
                else
                    return 0;
            }
        }

        /// <summary>
        /// Each crossing count is multiplied by the factor for its kind. For example, two component
        /// crossings with factor 5 and one leader crossing with factor 3 give 13.
        /// </summary>
        public Int32 CrossingsSeverity
        {
            get 
            {
                if (this.m_failedData.intersections == null)
                    return 0;

                return 
                    m_failedData.intersections.Components * this.COMPONENTFACTOR +
                    m_failedData.intersections.Annotations * this.ANNOTATIONFACTOR +
                    m_failedData.intersections.Mainlines * this.MAINLINEFACTOR +
                    m_failedData.intersections.Leaders * this.LEADERFACTOR +
                    m_failedData.intersections.Extlines * this.EXTLINEFACTOR +
                    m_failedData.intersections.Bumper * this.BUMPERSPACEFACTOR;
            }
        }

        /// <summary>
        /// Sum of the failure cost, the distance cost for the current Radius and the weighted
        /// crossings. It is computed on each read, not stored.
        /// </summary>
        public Int32 Severity
        {
            get
            {
                return 
                    this.SeverityNoDistance +
                    this.GetDistanceSeverity(this.Radius) + 
                    this.CrossingsSeverity;
            }
        }

        public Boolean SeverityDefined
        {
            get
            {
                return this.m_bSeverityDefined;
            }
            set 
            {
                this.m_bSeverityDefined = value;
            }
        }
        #endregion

        /// <summary>
        /// Checks the flags in a fixed priority order and returns the configured cost of the first
        /// one raised: extension line, bump check, main line, annotation, leader, main component.
        /// </summary>
        public Int32 SeverityNoDistance
        {
            get
            {
                Int32 retVal = 0;

                if (this.DimExtLineCheckFailedDataFlag)
                {
                    retVal =  this.DIMEXTLINESEVERIRY;
                }
                else if (this.BumpCheckFailed)
                {
                    retVal =  this.BUMPCHECKSEVERITY;
                }
                else if (this.DimMainLineCheckFailedDataFlag)
                {
                    retVal = this.DIMMAINLINESEVERITY;
                }
                else if (this.AnnoCheckFailedDataFlag)
                {
                    retVal = this.ANNOTATIONSEVERITY;
                }
                else if (this.LeaderCheckFailedDataFlag)
                {
                    retVal = this.LEADERSEVERITY;
                }
                else if (this.AllCheckFailedDataFlag)
                {
                    retVal= this.MAINCOMPONENTSEVERITY;
                }
                else
                {
                    retVal = NOSERVERITY;
                }

                return retVal;
            }
        }

        /// <summary>
        /// The distance from the preferred radius is taken as an absolute value, scaled and
        /// weighted, then rounded. Radius 7, preferred 4, scale factor 0.5 and factor 10 give |3 ×
        /// 0.5| × 10 = 15. Math.Round uses banker's rounding by default, so 2.5 becomes 2.
        /// </summary>
        public Int32 GetDistanceSeverity(Int32 radius)
        {
            return (Int32)Math.Round(
                 // scaled to account for the down-scaled coordinate space of the white-space map
                 Math.Abs((radius - this.PreferedRadius) * this.DistanceScaleFactor) *
                 this.DISTANCEFACTOR);
        }

        public IsoAnnotationOptimizationConfig SearchConfig
        {
            get
            {
                return m_searchConfig;
            }
            set
            {
                m_searchConfig = value;
            }
        }
    }
}
