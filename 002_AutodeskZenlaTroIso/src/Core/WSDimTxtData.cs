using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// Stores the data related to each dimension
    /// </summary>
    public class WSDimTxtData
    {
        private DBObject _extensionLine;
        private Point3dCollection _textBounds;
        private bool _hasSkippedADirection;
        private DBobjInfo _dbobjInfo;
        private Point3d _defaultTextPosition;
        private Point3d _dimLineMidPoint;
        private double _dimLineLength;
        private List<WSDimTxtCandidate> _localCandidateList;// list of candidate positions for a dimension text
        private DBObjectCollection _coll;
        private DBObjectCollection _defaultColl;

        public long IsoCompId { get; set; }
        public DBObject ExtensionLine
        {
            get { return _extensionLine; }
            set { _extensionLine = value; }
        }
        public Point3dCollection TextBounds
        {
            get { return _textBounds; }
            set { _textBounds = value; }
        }
        public bool HasSkippedADirection
        {
            get { return _hasSkippedADirection; }
            set { _hasSkippedADirection = value; }
        }
        public DBobjInfo DbobjInfo
        {
            get { return _dbobjInfo; }
            set { _dbobjInfo = value; }
        }

        /// <summary>
        /// Represents the length of the formatted dimension text
        /// </summary>
        public double DimTextLength
        {
            get;
            set;
        }

        /// <summary>
        /// This stores the height of the text
        /// </summary>
        public double DimTextHeight
        {
            get;
            set;
        }

        /// <summary>
	    /// This property is used to store the minimum value of severity in the
	    /// localCandidateList
	    /// -This is used to compare the severity for each dimension text
	    /// </summary>
	    public double MinInheritSeverity { 
            get; 
            set;
        }

        public Point3d DefaultTextPosition
        {
            get
            {
                // Point3d is a struct, so this test is always true and the getter simply returns
                // the stored value; a point that was never set reads as the origin.
                if (_defaultTextPosition != null)
                {
                    return _defaultTextPosition;
                }
                return _defaultTextPosition;
            }
            set
            {
                _defaultTextPosition = value;
            }
        }

        /// <summary>
        /// Gets or Sets the midpoint of the dimension line for the given dimension text
        /// </summary>
        public Point3d DimLineMidPoint
        {
            get
            {
                // Point3d is a value type, so the null check cannot fail; an unset midpoint comes
                // back as the origin.
                if(_dimLineMidPoint != null)
                {
                    return _dimLineMidPoint;
                }
                return _dimLineMidPoint;
            }
            set
            {
                _dimLineMidPoint = value;
            }
        }

        /// <summary>
        /// Gets or Sets the length of the dimension line for a dimension text
        /// </summary>
        public double DimLineLength
        {
            get
            {
                return _dimLineLength;
            }
            set
            {
                _dimLineLength = value;
            }

        }

        /// <summary>
        /// List of candidate placement positions for a dimension text
        /// </summary>
        public List<WSDimTxtCandidate> LocalCandidateList
        {
            // The list is created on first access, so the candidate methods can add to it and
            // count it without checking for null.
            get
            {
                if(_localCandidateList == null)
                {
                    _localCandidateList = new List<WSDimTxtCandidate>();
                }
                return _localCandidateList;
            }
            set
            {
                _localCandidateList = value;
            }
        }

        /// <summary>
        /// This function identifies the postion of the dimension text with less severity
        /// </summary>
        /// <returns></returns>
        public Point3d GetBestCandidatePosition()
        {
            // Sorting replaces the stored list with a new ordered one, so references taken to the
            // old list are not updated. OrderBy keeps the original order among candidates with
            // equal severity.
            LocalCandidateList = LocalCandidateList.OrderBy(x=>x.Severity).ToList();
            // With no candidates this returns the origin, which callers cannot tell apart from a
            // real candidate placed at the origin.
            if (LocalCandidateList.Count < 1)
                return new Point3d(0, 0, 0);
            else
                return LocalCandidateList[0].TextPosition;
        }

        /// <summary>
        /// Adds a candidate at pt and lowers MinInheritSeverity when this one is lower. For
        /// example, with a minimum of 7777777.0 and a new inherited severity of 12.5, the minimum
        /// becomes 12.5.
        /// </summary>
        public WSDimTxtCandidate NewCandidate(double inheritSeverity, Point3d pt)
        {
            WSDimTxtCandidate result;
            LocalCandidateList.Add(result = new WSDimTxtCandidate(inheritSeverity, pt));
            // The minimum is tracked on inherited severity, while the best-candidate methods rank
            // by Severity, so the two can point to different candidates.
            if (inheritSeverity < this.MinInheritSeverity)
                this.MinInheritSeverity = inheritSeverity;//find the minimum severity for this dimension text out of all its candidates
            return result;
        }
        /// <summary>
        /// This function identifies the postion of the dimension text with less severity
        /// </summary>
        /// <returns></returns>
        public WSDimTxtCandidate GetBestCandidate()
        {
            // With an empty list a fresh default candidate is returned, carrying the sentinel
            // inherited severity and a position at the origin; it is not added to the list.
            this.LocalCandidateList = this.LocalCandidateList.OrderBy(x => x.Severity).ToList();//perform a sort ordering to the list via the linq to sort the severity from small to large (e.g., local[0] is with smallest severity)
            if (LocalCandidateList.Count < 1)
                return new WSDimTxtCandidate();
            else
                return LocalCandidateList[0];
        }

        public WSDimTxtData()
        {
            DimTextLength = 0.0;
            // The minimum starts at a sentinel above any expected inherited severity, so the first
            // candidate added replaces it.
            MinInheritSeverity = 7777777.0;
        }

        /// <summary>
        /// Collection of the objects that make up the dimension
        /// </summary>
        public DBObjectCollection Coll
        {
            get
            {
                if (_coll == null)
                {
                    _coll = new DBObjectCollection();
                }
                return _coll;
            }
            set
            {
                _coll = value;
            }
        }

        /// <summary>
        /// Default collection of the objects that make up the dimension
        /// </summary>
        public DBObjectCollection DefaultColl
        {
            get
            {
                if (_defaultColl == null)
                {
                    _defaultColl = new DBObjectCollection();
                }
                return _defaultColl;
            }
            set
            {
                _defaultColl = value;
            }
        }

        /// <summary>
        /// This function stores the given object info
        /// </summary>        
        public void UpdateData(DBobjInfo dbobjInfo)
        {
            _dbobjInfo = dbobjInfo;
        }

        /// <summary>
        /// This function replaces the object collection when one is given
        /// </summary>
        public void UpdateData(DBObjectCollection coll)
        {
            // A null collection is ignored, so the existing collection (created on first access)
            // is kept.
            if (coll != null)
            {
                Coll = coll;
            }
        }
    }
}
