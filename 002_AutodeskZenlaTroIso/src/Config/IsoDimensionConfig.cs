/*
 * Holds the isometric dimensioning settings that are read from and written to XML, including a
 * named list of dimension types and a valve operator sub-setting. Callers look up, add and remove
 * types by case-insensitive name, and TypesToApply yields the enabled ones in stack order. Clone
 * builds a copy through the copy constructor. Merge lays an overlay over this instance, keeping
 * local constraints, global exclusions and global anchor points for types whose names match.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;
using Autodesk.ZenlaTro.Iso.Core;

namespace Autodesk.ZenlaTro.Iso.Config
{
    [Serializable]
    public class IsoDimensionConfig : IComposable<IsoDimensionConfig>
    {
        [XmlAttribute]
        public bool Enabled { get; set; }
        
        [XmlAttribute]
        public double OffsetDistance { get; set; }
        /// <summary>
        /// Follows the XmlSerializer convention: the value attribute is written only while this
        /// flag is true, and reading the attribute sets it to true. The copy constructor carries
        /// these flags over, and Merge checks the ones for DimensionTypes and
        /// ValveOperatorDimension.
        /// </summary>
        [XmlIgnore]
        public bool OffsetDistanceSpecified { get; set; }

        [XmlAttribute]
        public double StackingDistance { get; set; }
        [XmlIgnore]
        public bool StackingDistanceSpecified { get; set; }

        [XmlAttribute]
        public bool ShowHacheMarks { get; set; }
        [XmlIgnore]
        public bool ShowHacheMarksSpecified { get; set; }

        [XmlAttribute]
        public bool ShowReferenceDimensions { get; set; }
        [XmlAttribute]
        public string HacheMarkSymbol { get; set; }
        [XmlIgnore]
        public bool HacheMarkSymbolSpecified { get; set; }

        [XmlAttribute]
        public double HacheMarkOffset { get; set; }

        [XmlAttribute]
        public double RefDimExo { get; set; }
        [XmlAttribute]
        public double RefDimExe { get; set; }
        /// <summary>
        /// Pairs with HacheMarkOffset by name, not by position, so the serializer applies it to
        /// that attribute and not to RefDimExe.
        /// </summary>
        [XmlIgnore]
        public bool HacheMarkOffsetSpecified { get; set; }

        [XmlAttribute]
        public bool DimensionToContinuation { get; set; }

        [XmlAttribute]
        public bool AddMakeupLengthForSpool { get; set; }

        [XmlArrayItem("DimensionType")]
        public Collection<IsoDimensionType> DimensionTypes { get; set; }
        [XmlIgnore]
        public bool DimensionTypesSpecified { get; set; }

        [XmlElement]
        public IsoValveOperatorDimensionConfig ValveOperatorDimension { get; set; }
        [XmlIgnore]
        public bool ValveOperatorDimensionSpecified { get; set; }
        [XmlAttribute]
        public int ImperialDimensionInchCutoff { get; set; }
        [XmlIgnore]
        public bool ImperialDimensionInchCutoffSpecified { get; set; }


        /// <summary>
        /// Returns the first type whose name matches, ignoring case. A null or empty name throws
        /// ArgumentNullException and an unknown name throws ArgumentOutOfRangeException, so a
        /// caller that expects a miss has to search DimensionTypes itself.
        /// </summary>
        public IsoDimensionType this[string name]
        {
            get
            {
                if(string.IsNullOrEmpty(name))
                    throw new ArgumentNullException();

                IsoDimensionType found = DimensionTypes.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
                if (found == null)
                    throw new ArgumentOutOfRangeException();

                return found;
            }
        }

        /// <summary>
        /// With bReplace, every type of the same name is removed and the new one is appended at the
        /// end, so a replaced type moves to the last position. Without it, a name already present
        /// returns false and leaves the list unchanged. Example: with "Pipe" present, AddType of a
        /// type named "PIPE" with false returns false.
        /// </summary>
        public bool AddType(IsoDimensionType type, bool bReplace)
        {
            if(type == null)
                throw new ArgumentNullException();

            if (bReplace)
            {
                // ToArray snapshots the matches so that removing from DimensionTypes does not
                // disturb the query still running over it.
                var typesToRemove = DimensionTypes.Where(s => string.Equals(s.Name, type.Name, StringComparison.OrdinalIgnoreCase)).ToArray();
                foreach(var dt in typesToRemove)
                {
                    DimensionTypes.Remove(dt);
                }
            }

            if (DimensionTypes.Any(s => string.Equals(s.Name, type.Name, StringComparison.OrdinalIgnoreCase)))
                return false;

            DimensionTypes.Add(type);
            return true;
        }

        /// <summary>
        /// Removes every case-insensitive match and returns false only when nothing matched.
        /// </summary>
        public bool RemoveType(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException();

            var typesToRemove = DimensionTypes.Where(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (typesToRemove.Count() == 0)
                return false;

            foreach (var dt in typesToRemove)
            {
                DimensionTypes.Remove(dt);
            }

            return true;
        }

        /// <summary>
        /// Builds a new list on each read that holds only enabled types, sorted ascending by
        /// StackOrder; stack orders 3, 1, 2 come out as 1, 2, 3. List.Sort is not stable, so types
        /// sharing a StackOrder may come out in either order.
        /// </summary>
        [XmlIgnore]
        public IEnumerable<IsoDimensionType> TypesToApply
        {
            get
            {
                List<IsoDimensionType> types = new List<IsoDimensionType>(DimensionTypes.Where(a => a.Enabled));
                Comparison<IsoDimensionType> compareOrder = (a, b) => { return a.StackOrder.CompareTo(b.StackOrder); };

                types.Sort(compareOrder);
                return types;
            }
        }

        /// <summary>
        /// Turns on dimensioning, reference dimensions, continuation dimensioning and spool makeup
        /// length, and gives the type list and sub-config non-null starting values for the lookups
        /// to use.
        /// </summary>
        public IsoDimensionConfig()
        {
            this.Enabled = true;
            this.HacheMarkSymbol = string.Empty;
            this.DimensionTypes = new Collection<IsoDimensionType>();
            this.ValveOperatorDimension = new IsoValveOperatorDimensionConfig();
            this.DimensionToContinuation = true;
            this.ShowReferenceDimensions = true;
            this.AddMakeupLengthForSpool = true;
        }
        /// <summary>
        /// The type list is refilled through Clone on each source type, and the valve operator
        /// config is built through its own copy constructor, so the new list is a separate
        /// collection from the source list.
        /// </summary>
        public IsoDimensionConfig(IsoDimensionConfig obj)
        {
            Enabled = obj.Enabled;
            OffsetDistance = obj.OffsetDistance;
            StackingDistance = obj.StackingDistance;
            ShowHacheMarks = obj.ShowHacheMarks;
            ShowReferenceDimensions = obj.ShowReferenceDimensions;
            HacheMarkSymbol = obj.HacheMarkSymbol;
            HacheMarkOffset = obj.HacheMarkOffset;
            RefDimExo = obj.RefDimExo;
            RefDimExe = obj.RefDimExe;
            DimensionTypes = new Collection<IsoDimensionType>();
            ValveOperatorDimension = new IsoValveOperatorDimensionConfig(obj.ValveOperatorDimension);
            ImperialDimensionInchCutoff = obj.ImperialDimensionInchCutoff;


            OffsetDistanceSpecified = obj.OffsetDistanceSpecified;
            StackingDistanceSpecified = obj.StackingDistanceSpecified;
            ShowHacheMarksSpecified = obj.ShowHacheMarksSpecified;
            HacheMarkSymbolSpecified = obj.HacheMarkSymbolSpecified;
            HacheMarkOffsetSpecified = obj.HacheMarkOffsetSpecified;
            DimensionTypesSpecified = obj.DimensionTypesSpecified;
            ValveOperatorDimensionSpecified = obj.ValveOperatorDimensionSpecified;
            ImperialDimensionInchCutoffSpecified = obj.ImperialDimensionInchCutoffSpecified;
            DimensionToContinuation = obj.DimensionToContinuation;

            AddMakeupLengthForSpool = obj.AddMakeupLengthForSpool;

            foreach(IsoDimensionType dim in obj.DimensionTypes)
            {
                this.DimensionTypes.Add(dim.Clone());
            }
        }
        public IsoDimensionConfig Clone()
        {
            return new IsoDimensionConfig(this);
        }

        /// <summary>
        /// Enabled always comes from the overlay. The type list and valve operator config are taken
        /// only when the overlay marks them specified and non-null, and the other settings, such as
        /// offsets and hache mark options, are left unchanged.
        /// </summary>
        public void Merge(IsoDimensionConfig overlay)
        {
            if (overlay == null)
                throw new ArgumentNullException();

            Enabled = overlay.Enabled;

            if (overlay.DimensionTypesSpecified && overlay.DimensionTypes != null)
            {
                // The current types are snapshotted before Clear so they can still be matched by
                // name while the list is rebuilt in overlay order. Types the overlay does not name
                // are dropped.
                Collection<IsoDimensionType> origDimensionTypes = new Collection<IsoDimensionType>();
                foreach (var dt in this.DimensionTypes)
                {
                    origDimensionTypes.Add(dt);
                }
                this.DimensionTypes.Clear();

                foreach (var newDim in overlay.DimensionTypes)
                {
                    var matchingDim = origDimensionTypes.FirstOrDefault( dt => string.Compare(dt.Name, newDim.Name, true) == 0);


                    var newDimCopy = newDim.Clone();
                    this.DimensionTypes.Add(newDimCopy);

                    if (matchingDim != null)
                    {
                        newDimCopy.Constrained = matchingDim.Constrained;
                        IEnumerable<DimensionComponent> globalExclusions = matchingDim.Exclusions.Where(e => e.Global);

                        // Overlay exclusions whose filter equals a local global one, ignoring
                        // case, are removed, and the global ones are then appended as clones.
                        // Example: local global exclusion "Valve" with overlay exclusions "valve"
                        // and "Flange" gives "Flange", "Valve".
                        newDimCopy.Exclusions.RemoveAll( e => globalExclusions.Any( ge => string.Compare(ge.Filter, e.Filter, true) == 0 ));
                        newDimCopy.Exclusions.AddRange( globalExclusions.Select( ge => ge.Clone() ));



                        var globalAnchors = matchingDim.AnchorPoints.Where(a => a.Global);
                        foreach (var globalAnchor in globalAnchors)
                        {
                            // A global anchor missing from the overlay type is appended as a
                            // clone. One whose filter already exists there keeps the overlay
                            // entry, but its end points are replaced by the global anchor's end
                            // points.
                            var match = newDimCopy.AnchorPoints.Find(a => string.Compare(a.Filter, globalAnchor.Filter, true) == 0);

                            if (match == null)
                                newDimCopy.AnchorPoints.Add(globalAnchor.Clone());
                            else
                            {
                                match.EndPoints.Clear();
                                match.EndPoints.AddRange(globalAnchor.EndPoints);
                            }
                        }

                            


                    }
                }
            }

            // The overlay's valve operator config replaces the current one whole, through the copy
            // constructor, rather than being merged field by field.
            if (overlay.ValveOperatorDimensionSpecified && overlay.ValveOperatorDimension != null)
                this.ValveOperatorDimension = new IsoValveOperatorDimensionConfig(overlay.ValveOperatorDimension);
        }

    }
}
