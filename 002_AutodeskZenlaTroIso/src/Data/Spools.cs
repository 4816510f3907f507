/*
 * Holds the spools produced by a split, together with excluded components and points, and answers
 * membership and component-count queries across all spools.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

using Autodesk.AutoCAD.Geometry;

namespace Autodesk.ZenlaTro.Iso.Data
{
    public class Spools
    {
        public Spools()
        {
            Items = new List<Spool>();
            ExcludedPoints = new List<Point3d>();
            ExcludedComps = new List<IsoComponent>();
            IdentifyMaxPipeLengthAsSpools = false;
        }

        /// <summary>
        /// Each spool is copied through Spool.Clone, which shares its components, while excluded
        /// components are cloned one by one and points are copied by value.
        /// IdentifyMaxPipeLengthAsSpools is not carried over, so the copy holds false.
        /// </summary>
        public Spools(Spools spools)
        {
            List<Spool> items = new List<Spool>();
            if (spools.Items != null)
            {
                foreach (var item in spools.Items)
                {
                    items.Add(item.Clone());
                }
            }

            Items = items;
            List<IsoComponent> comps = new List<IsoComponent>();
            if (spools.ExcludedComps != null)
            {
                foreach (var item in spools.ExcludedComps)
                {
                    comps.Add(item.Clone());
                }
            }

            ExcludedComps = comps;
            List<Point3d> points = new List<Point3d>();
            if (spools.ExcludedPoints != null)
            {
                foreach (var item in spools.ExcludedPoints)
                {
                    points.Add(item);
                }
            }

            ExcludedPoints = points;
        }

        /// <summary>
        /// XmlIgnore keeps these properties out of XmlSerializer output.
        /// </summary>
        [XmlIgnore]
        public List<Spool> Items
        { get; private set; }

        [XmlIgnore]
        public List<Point3d> ExcludedPoints
        { get; private set; }

        [XmlIgnore]
        public List<IsoComponent> ExcludedComps
        { get; private set; }

        [XmlIgnore]
        public bool IdentifyMaxPipeLengthAsSpools
        { get; set; }

        /// <summary>
        /// Sums component counts over non-empty spools and gives 0 when Items is null or empty.
        /// </summary>
        public int CompCount
        {
            get
            {
                int count = 0;
                if (Items != null && Items.Count != 0)
                {
                    foreach (Spool spool in Items)
                    {
                        if (!spool.Empty)
                            count += spool.Components.Count;
                    }
                }
                return count;
            }
        }
        /// <summary>
        /// True when any spool holds the component, as decided by Spool.Contains on each spool's
        /// component list.
        /// </summary>
        public bool Contains(IsoComponent isocomp)
        {
            return Items.Any(spool => spool.Contains(isocomp));
        }
    }
}
