/*
 * Loads a drawing template and a symbol library into memory and serves lookups and clones of block
 * definitions and dimension, text, table and multileader styles from them into target drawings. It
 * also measures block references from their tap point parameters, caching results per block
 * definition and fitting type, and finds the tap point of a dynamic symbol closest to a fitting's
 * named connection point. Init must run before the lookups, which call VerifyInitialized first,
 * and Terminate disposes both databases and clears the cache. Library, Template, the placeholder
 * symbol name and the extents cache are the state these methods share.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.ZenlaTro.Iso.Config;
using Autodesk.ZenlaTro.Iso.Data;
using Autodesk.ZenlaTro.Iso.Properties;

namespace Autodesk.ZenlaTro.Iso.Core.Service
{
    public class SymbolService : ControlledService
    {
        private const string TableStyleEntry = "ACAD_TABLESTYLE";
        private const string MLeaderStyleEntry = "ACAD_MLEADERSTYLE";

        /// <summary>
        /// Maps a block definition and fitting type pair to its computed extents; the key struct
        /// relies on default value equality, so two keys with the same id and type find the same
        /// entry.
        /// </summary>
        private Dictionary<BlockExtentsKey, Extents3d> _blockExtentsCache;

        /// <summary>
        /// Library supplies block definitions and Template supplies styles; both stay null until
        /// Init reads them, which only happens when a host application is present.
        /// </summary>
        public Database Library { get; private set; }
        public Database Template { get; private set; }
        public string PlaceholderSymbolName { get; private set; }
        public SymbolService(Controller controller) : base(controller)
        {
            _blockExtentsCache = new Dictionary<BlockExtentsKey, Extents3d>();
        }
        public ObjectId FindDimStyle(string styleName)
        {
            VerifyInitialized();
            // A missing name or an unloaded template gives ObjectId.Null rather than an exception,
            // so callers must test the result.
            if (string.IsNullOrEmpty(styleName) || (null == Template)) { return ObjectId.Null; }
            return Template.DimStyleTableId.FindRecord(styleName);
        }
        public ObjectId FindTextStyle(string styleName)
        {
            VerifyInitialized();
            if (string.IsNullOrEmpty(styleName) || (null == Template)) { return ObjectId.Null; }
            return Template.TextStyleTableId.FindRecord(styleName);
        }
        public ObjectId FindTableStyle(string styleName)
        {
            VerifyInitialized();
            if (string.IsNullOrEmpty(styleName) || (null == Template)) { return ObjectId.Null; }
            // Table styles live in a named dictionary, not a symbol table, so they are found by
            // dictionary entry name.
            return Template.FindDictEntry(TableStyleEntry, styleName);
        }
        public ObjectId FindMLeaderStyle(string styleName)
        {
            VerifyInitialized();
            if (string.IsNullOrEmpty(styleName) || (null == Template)) { return ObjectId.Null; }
            return Template.FindDictEntry(MLeaderStyleEntry, styleName);
        }
        public double GetLeaderArrowSize(string leaderStyleName)
        {
            double arrowSize = 0.0;
            // Zero is the fallback for every failure path: no template, empty name, or a style id
            // that is not valid.
            if ((Template == null) || String.IsNullOrEmpty(leaderStyleName))
            {
                return arrowSize;
            }
            ObjectId styleId = FindMLeaderStyle(leaderStyleName);
            if (!styleId.IsValid)
            {
                return arrowSize;
            }
            using (Transaction tx = Template.TransactionManager.StartTransaction())
            {
                MLeaderStyle style = tx.GetObject(styleId, OpenMode.ForRead) as MLeaderStyle;
                if (style != null)
                {
                    // The effective size is the style's arrow size times its overall scale, e.g.
                    // 0.18 with scale 2 gives 0.36.
                    arrowSize = style.ArrowSize * style.Scale;
                }
                tx.Commit();
            }
            return arrowSize;
        }
        public ObjectId FindBlock(string blockdef)
        {
            return FindBlock(blockdef, false);
        }
        public ObjectId FindBlock(string blockdef, bool placeholder)
        {
            VerifyInitialized();
            if (string.IsNullOrEmpty(blockdef) || (null == Library)) { return ObjectId.Null; }
            ObjectId symbolId = Library.BlockTableId.FindRecord(blockdef);
            // The found id is returned when it exists or when no placeholder was asked for; only a
            // missing block with placeholder set falls through.
            if (!placeholder || !symbolId.IsNull) { return symbolId; }
            // The placeholder lookup can itself give ObjectId.Null when the library lacks that
            // block, which Init only warns about.
            return Library.BlockTableId.FindRecord(PlaceholderSymbolName);
        }
        public ObjectId CloneBlock(string blockdef, Database target)
        {
            return CloneBlock(blockdef, target, false);
        }
        public ObjectId CloneBlock(string blockdef, Database target, bool placeholder)
        {
            VerifyInitialized();
            if (string.IsNullOrEmpty(blockdef) || (null == Library) || (null == target)) { return ObjectId.Null; }
            // The existence check ignores the placeholder flag, so a missing block is swapped for
            // the placeholder name only when placeholder is true; otherwise the original name is
            // passed on to the clone.
            string symbolName = ((FindBlock(blockdef).IsNull && placeholder) ? PlaceholderSymbolName : blockdef);
            return Library.BlockTableId.CloneRecord(target.BlockTableId, symbolName);
        }
        public ObjectId CloneDimStyle(string styleName, Database target)
        {
            VerifyInitialized();
            if (string.IsNullOrEmpty(styleName) || (null == Template) || (null == target)) { return ObjectId.Null; }
            return Template.DimStyleTableId.CloneRecord(target.DimStyleTableId, styleName);
        }
        public ObjectId CloneTextStyle(string styleName, Database target)
        {
            VerifyInitialized();
            if (string.IsNullOrEmpty(styleName) || (null == Template) || (null == target)) { return ObjectId.Null; }
            return Template.TextStyleTableId.CloneRecord(target.TextStyleTableId, styleName);
        }
        public ObjectId CloneTableStyle(string styleName, Database target)
        {
            VerifyInitialized();
            if (string.IsNullOrEmpty(styleName) || (null == Library) || (null == target)) { return ObjectId.Null; }
            // The target's dictionary is located by the same entry name, and the source record
            // comes from the template through FindTableStyle.
            ObjectId targetDictionaryId = target.FindDict(TableStyleEntry);
            ObjectId sourceRecordId = FindTableStyle(styleName);
            return sourceRecordId.CloneDictEntry(targetDictionaryId, TableStyleEntry, styleName);
        }
        public ObjectId CloneMLeaderStyle(string styleName, Database target)
        {
            VerifyInitialized();
            if (string.IsNullOrEmpty(styleName) || (null == Library) || (null == target)) { return ObjectId.Null; }
            ObjectId targetDictionaryId = target.FindDict(MLeaderStyleEntry);
            ObjectId sourceRecordId = FindMLeaderStyle(styleName);
            return sourceRecordId.CloneDictEntry(targetDictionaryId, MLeaderStyleEntry, styleName);
        }
        public Point3d? GetClosestPointParameter(Fitting fitting, string dynPtName)
        {
            if (fitting == null) { throw new ArgumentNullException(); }
            // Returns null unless the fitting has a connection point with this name, compared
            // ignoring case.
            if (string.IsNullOrEmpty(dynPtName) || !fitting.DynamicConnectionPoints.Any(p => string.Compare(p.Name, dynPtName, ignoreCase: true) == 0)) { return null; }
            ObjectId symbolId = FindBlock(fitting.SymbolName);
            if (symbolId.IsNull || !symbolId.IsValid) { return null; }
            Point3d? result = null;
            // Pull any operational parameters for this tap point from the dynamic block.
            Dictionary<string, double[]> localTapPoints = new Dictionary<string, double[]>();
            // The temporary reference at the origin exposes the definition's dynamic properties;
            // it is disposed on every exit, including the early return.
            using (BlockReference bref = new BlockReference(Point3d.Origin, symbolId))
            {
                // Only dynamic blocks carry tap point parameters, so any other symbol has no
                // answer.
                if (!bref.IsDynamicBlock) { return null; }               
                using (DynamicBlockReferencePropertyCollection props = bref.DynamicBlockReferencePropertyCollection)
                {
                    for (int pp = 0; pp < props.Count; pp++)
                    {
                        DynamicBlockReferenceProperty prop = props[pp];
                        // Only distance parameters can hold a tap point coordinate.
                        if (prop.UnitsType != DynamicBlockReferencePropertyUnitsType.Distance) { continue; }
                        // Old style parameter names only have one space, new ones may have more (i.e. TapPoint (left) X).
                        string[] paramParts = SplitTapPointParameterName(prop.PropertyName);
                        // Lowercasing lets "X" and "x" match the axis comparisons below and gives
                        // one dictionary key per point regardless of case.
                        paramParts = paramParts.Select(p => p.ToLower()).ToArray();
                        // A name without a space yields no parts and is skipped.
                        if (paramParts.Length != 2) { continue; }
                        string ptName = paramParts.First();
                        string dimName = paramParts.Last();
                        // Unlike GetBlockExtents, the filter here is the name prefix, not the
                        // fitting's connection point names.
                        if (!ptName.StartsWith("tappoint", StringComparison.OrdinalIgnoreCase)) { continue; }
                        // Each point gets a three-element array, so Z is always 0 and an axis
                        // never seen stays 0.
                        if (!localTapPoints.ContainsKey(ptName)) { localTapPoints.Add(ptName, new double[3]); }
                        if (string.Compare(dimName, "x") == 0) { localTapPoints[ptName][0] = (double)prop.Value; }
                        else if (string.Compare(dimName, "y") == 0) { localTapPoints[ptName][1] = (double)prop.Value; }
                        else { _log.MessageFormat(LogLevel.Debug, "Symbol '{0}' has an invalid point parameter '{1}={2}'.", bref.Name, prop.PropertyName, prop.Value); }
                    }
                }
            }           
            // The world Y axis is mapped through the plane whose normal is the configured view
            // direction, and the result is handed on as the reference direction for the fitting's
            // coordinate system.
            var norm = Vector3d.YAxis.TransformBy(Matrix3d.PlaneToWorld(Controller.Config.Settings.View.Direction));           
            var coord = Util.GetCoordinateSystem(fitting, norm, _log);            
            // The product applies the scaling first and then the alignment: a local tap point
            // (2,0,0) with fitting scale 0.5 becomes (1,0,0) and then lands at coord.Origin plus
            // one unit along coord.Xaxis.
            Matrix3d mat = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, coord.Origin, coord.Xaxis, coord.Yaxis, coord.Zaxis) * Matrix3d.Scaling(fitting.Scale, Point3d.Origin);
            // A negative distance marks that no candidate has been taken yet, so the first tap
            // point always becomes the current result.
            var closestDist = -1d;
            // The earlier Any check guarantees a match exists for this name.
            var sourcePt = fitting.DynamicConnectionPoints.FirstOrDefault(p => string.Compare(p.Name, dynPtName, ignoreCase: true) == 0).Point;
            foreach (var ltp in localTapPoints)
            {
                Point3d global = new Point3d(ltp.Value).TransformBy(mat);
                // The nearest tap point wins; ties keep the earlier one, and with no tap points
                // the result stays null.
                if (closestDist < 0.0 || (global.DistanceTo(sourcePt) < closestDist))
                {
                    closestDist = global.DistanceTo(sourcePt);
                    result = global;
                }
            }
            return result;
        }

        // Splits a tap point parameter name at its last space into the point name and the axis,
        // for example "TapPoint (left) X" into "TapPoint (left)" and "X"; a name without a space
        // gives no parts.
        private static string[] SplitTapPointParameterName(string propertyName)
        {
            // Trimming first keeps a trailing space from being taken as the split point.
            string propName = propertyName.Trim();
            int lastSpace = propName.LastIndexOf(' ');
            return (lastSpace < 0) ? new string[0] : new string[] { propName.Substring(0, lastSpace).Trim(), propName.Substring(lastSpace + 1) };
        }

        public Extents3d GetBlockExtents(BlockReference bref, Fitting fitting)
        {
            /* This method attempts to replicate how AutoCAD handles dynamic block extents
             * in terms of isometric processing. The first option was to let AutoCAD
             * do it the normal way, but occassionally this yields different results
             * depending on the active plot style and the when the correct components
             * will not be drawn. The second option is to mimic the basic behavior by
             * getting the extents of all defined dynamic linear elements. This produces
             * the same results as the first option for the general case and excludes
             * any geometry that might be drawn.
             */
            if ((null == bref) || (null == fitting)) { throw new ArgumentNullException(); }
            ObjectId symbolId = bref.BlockTableRecord;
            // Extents are cached per definition and fitting type, so the same symbol used by two
            // fitting types is measured separately.
            BlockExtentsKey extentsKey = new BlockExtentsKey(symbolId, fitting.GetType());
            // A null block record is never cached, since every such reference would share one key.
            if (!symbolId.IsNull && _blockExtentsCache.ContainsKey(extentsKey))
            {
                return _blockExtentsCache[extentsKey];
            }
            // A null name list accepts every distance parameter below; otherwise only listed
            // connection points count.
            var paramList = fitting.ConnectionPointNames;
            // Non-dynamic blocks fall back to the geometric best-fit extents.
            if (!bref.IsDynamicBlock)
            {
                Extents3d lextents = bref.GeometryExtentsBestFit();
                if (!symbolId.IsNull) { _blockExtentsCache[extentsKey] = lextents; }
                return lextents;
            }
            Dictionary<string, double[]> localTapPoints = new Dictionary<string, double[]>();
            using (DynamicBlockReferencePropertyCollection props = bref.DynamicBlockReferencePropertyCollection)
            {
                for (int pp = 0; pp < props.Count; pp++)
                {
                    DynamicBlockReferenceProperty prop = props[pp];
                    if (prop.UnitsType != DynamicBlockReferencePropertyUnitsType.Distance) { continue; }
                    // Old style parameter names only have one space, new ones may have more (i.e. TapPoint (left) X).
                    string[] paramParts = SplitTapPointParameterName(prop.PropertyName);
                    paramParts = paramParts.Select(p => p.ToLower()).ToArray();
                    if (paramParts.Length != 2) { continue; }
                    string ptName = paramParts.First();
                    string dimName = paramParts.Last();
                    // ptName is lowercase at this point, so the comparison must ignore case to
                    // match the fitting's names.
                    if ((paramList != null) && !paramList.Contains(ptName, StringComparer.OrdinalIgnoreCase)) { continue; }
                    if (!localTapPoints.ContainsKey(ptName)) { localTapPoints.Add(ptName, new double[3]); }
                    if (string.Compare(dimName, "x") == 0) { localTapPoints[ptName][0] = (double)prop.Value; }
                    else if (string.Compare(dimName, "y") == 0) { localTapPoints[ptName][1] = (double)prop.Value; }
                    else { _log.MessageFormat(LogLevel.Debug, "Symbol '{0}' has an invalid point parameter '{1}={2}'.", bref.Name, prop.PropertyName, prop.Value); }
                }
            }
            Extents3d extents;
            // When no usable tap point parameter exists, the geometric extents are used instead.
            if (localTapPoints.Count < 1) { extents = bref.GeometryExtentsBestFit(); }
            else
            {
                // The box covers only the tap points in the block's own coordinates with Z at 0,
                // e.g. points (0,0), (4,1) and (2,-1) give (0,-1,0) to (4,1,0).
                extents = new Extents3d();
                foreach (var lpt in localTapPoints) { extents.AddPoint(new Point3d(lpt.Value)); }
            }              
            if (!symbolId.IsNull) { _blockExtentsCache[extentsKey] = extents; }
            return extents;
        }
        public Extents3d GetBlockExtents(ObjectId blockId, Fitting fitting)
        {
            // A null or invalid id yields a zero-size box at the origin instead of an exception.
            if (blockId.IsNull || !blockId.IsValid) { return new Extents3d(Point3d.Origin, Point3d.Origin); }
            BlockExtentsKey extentsKey = new BlockExtentsKey(blockId, fitting.GetType());
            if (_blockExtentsCache.ContainsKey(extentsKey)) { return _blockExtentsCache[extentsKey]; }
            Extents3d extents;//AutoCAD does not like idle block references
            // A temporary reference at the origin is measured and disposed; the inner overload
            // stores the result in the cache.
            using (BlockReference bref = new BlockReference(Point3d.Origin, blockId))
            {
                extents = GetBlockExtents(bref, fitting);
            }
            return extents;
        }
        public bool HasAttributeDefinitions(string blockName, List<string> tags)
        {
            VerifyInitialized();
            int count = 0;
            using (Transaction tx = Library.TransactionManager.StartTransaction())
            {
                BlockTable table = (BlockTable)tx.GetObject(Library.BlockTableId, OpenMode.ForRead);
                // Returning here leaves the using block, which disposes the transaction without
                // committing.
                if (!table.Has(blockName)) { return false; }
                BlockTableRecord rec = (BlockTableRecord)tx.GetObject(table[blockName], OpenMode.ForRead);
                foreach (ObjectId recordId in rec)
                {
                    // Only attribute definitions are opened; other entities in the definition are
                    // skipped by class.
                    if (recordId.ObjectClass != RXClass.GetClass(typeof(AttributeDefinition))) { continue; }
                    using (AttributeDefinition attdef = tx.GetObject(recordId, OpenMode.ForRead) as AttributeDefinition)
                    {
                        if (attdef == null || !tags.Contains(attdef.Tag, StringComparer.OrdinalIgnoreCase)) { continue; }
                        if (tags.Contains(attdef.Tag, StringComparer.OrdinalIgnoreCase)) { count++; }
                    }
                }
                tx.Abort();
            }
            // True only when the number of matching definitions equals the number of tags, e.g.
            // tags TAG1 and TAG2 with both defined gives 2 and true.
            if (count != tags.Count) { return false; }
            return true;
        }
        public override void Init()
        {
            base.Init();
            // The placeholder name is read even without a host, so FindBlock and CloneBlock can
            // refer to it later.
            PlaceholderSymbolName = Controller.Config.Settings.DefaultTheme.Symbols.Placeholder;
            if (HostApplicationServices.Current != null)
            {
                try
                {
                    IsoFileConfig ipfc = Controller.Config.Settings.Files;
                    // Each database is created without a default drawing, so its contents come
                    // only from the file read into it.
                    Template = new Database(false, true);
                    string templatePath = ipfc.DrawingTemplate;
                    _log.MessageFormat(LogLevel.Debug, Resources.LoadDwgBegin, templatePath);
                    // A failed read flags the controller, logs the missing file at fatal level and
                    // rethrows, so Init never continues with a partial template.
                    try { Template.ReadDwgFile(templatePath, FileOpenMode.OpenForReadAndAllShare, true, null); }
                    catch
                    {
                        Controller.ErrorsEncountered = true;
                        _log.MessageFormat(LogLevel.Fatal, Resources.MissingIsoStyleFile, templatePath);
                        throw;
                    }
                    Library = new Database(false, true);
                    string symbolPath = ipfc.SymbolLibrary;
                    _log.MessageFormat(LogLevel.Debug, Resources.LoadDwgBegin, symbolPath);
                    try { Library.ReadDwgFile(symbolPath, FileOpenMode.OpenForReadAndAllShare, true, null); }
                    catch
                    {
                        Controller.ErrorsEncountered = true;
                        _log.MessageFormat(LogLevel.Fatal, Resources.MissingIsoStyleFile, symbolPath);
                        throw;
                    }
                    // Evaluates the associative networks of both databases after both files are
                    // read.
                    AssocManager.EvaluateTopLevelNetwork(Library, null, 0);
                    AssocManager.EvaluateTopLevelNetwork(Template, null, 0);
                }
                catch
                {
                    // Whichever database was created is disposed before the error propagates,
                    // covering a failure in either file or in the evaluation.
                    if (null != Library) { Library.Dispose(); }
                    if (null != Template) { Template.Dispose(); }
                    throw;
                }
            }
            // A missing placeholder is only a warning; placeholder lookups then return
            // ObjectId.Null.
            if (FindBlock(PlaceholderSymbolName).IsNull)
            {
                _log.MessageFormat(LogLevel.Warn, Resources.PlaceholderSymbolNotFound, PlaceholderSymbolName);
            }
            // Clearing the cache keeps extents keyed by block ids from earlier databases from
            // being returned after a reload.
            _blockExtentsCache.Clear();
        }
        public override void Terminate()
        {
            // Both databases are disposed and nulled, so later lookups see null and return
            // ObjectId.Null or zero.
            if (null != Library) { Library.Dispose(); }
            Library = null;
            if (null != Template) { Template.Dispose(); }
            Template = null;
            _blockExtentsCache.Clear();
            // The base class is terminated last, after this service has released its own
            // databases.
            base.Terminate();
        }
        /// <summary>
        /// Pairs a block definition id with a fitting type to key the extents cache.
        /// </summary>
        private struct BlockExtentsKey
        {
            ObjectId Id;
            Type Type;

            public BlockExtentsKey(ObjectId id, Type type)
            {
                Id = id;
                Type = type;
            }
        }
    }
}
