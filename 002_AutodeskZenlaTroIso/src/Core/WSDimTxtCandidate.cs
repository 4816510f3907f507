using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.ZenlaTro.Iso.Core
{
  /// <summary>
  /// This class stores the data about best position of the text (candidate position of the dimension text)
  /// </summary>
  public  class WSDimTxtCandidate
  {
    /// <summary>
    /// Severity inherited by this candidate; the default constructor sets the sentinel 7777777.0.
    /// </summary>
    private double _inheritSeverity;
    private List<WSIntersections> _intersections;//This list caches the intersections of this dimension text (at candidate position)

    #region [Constructor] WSDimTxtCandidate(intheritSeverity,pt)
    /// <summary>
    /// Performs initialization
    /// </summary>
    public WSDimTxtCandidate()
    {
        // This matches the starting minimum in WSDimTxtData, so a candidate made with this
        // constructor never lowers that minimum.
        InheritSeverity = 7777777.0;
        TextPosition = new Point3d(0, 0, 0);
        Severity = 0;
    }
    /// <summary>
    /// Delegating to this() fills in the defaults first; the two assignments below then overwrite
    /// them.
    /// </summary>
    public WSDimTxtCandidate(double inheritSeverity, Point3d pt):this()//Constructor using this() ,Constructor called from other constructors must be always at beginning (this means that the current constructor is calling the existing constructor)
    {
      InheritSeverity = inheritSeverity;
      TextPosition = pt;
    }
    #endregion [Constructor] WSDimTxtCandidate(intheritSeverity,pt)

    #region Properties
    /// <summary>
    /// Severity inherited by this candidate position
    /// </summary>
    public double InheritSeverity
    {
      get { return _inheritSeverity; }
      set { _inheritSeverity = value; }
    }

    /// <summary>
    /// Intersections caches the intersections for potential placement position of the dimension text
    /// </summary>
    public List<WSIntersections> Intersections
    {
        get 
        {
            // The list is created on first access, so callers never see null.
            if (_intersections == null)
            {
                _intersections = new List<WSIntersections>();
            }
            return _intersections;
        }
    }

      /// <summary>
      /// Potential placement position of the dimension text
      /// </summary>
    public Point3d TextPosition
    {
        get;
        set;

    }

    /// <summary>
    /// Severity defines a cost/penalty of candidate text positions of a specific dimension text.
    /// </summary>
    public double Severity
    {
        get;
        set;
    }
    #endregion
  }
}
