/*
 * Writes and reads the XML map files that record split points and a start point for a pipeline.
 * Callers set the static Model and StartPointOnPipeLineRef and queue split entries with
 * AddSplitPointInfo or AddSplitPointInfos. SerializeSplitPointMap then turns each queued pair of
 * component ids into the connection point the two share and merges it into a per-line file, while
 * SerializeStartPointMap writes the first entry of Util.StartPoints. CurrentID, created once per
 * process, makes a split map file stamped with another ID be rebuilt instead of merged. Both
 * Deserialize methods set the shared xmlserializer to their map type before reading through
 * FromXmlFile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.ZenlaTro.Iso.Data;
using Autodesk.AutoCAD.Geometry;
using System.Xml.Serialization;
using System.IO;
using System.Text.RegularExpressions;

namespace Autodesk.ZenlaTro.Iso.IO
{
    /// <summary>
    /// Utility class which is used to serialize and deserialize the map file.
    /// </summary>
    public sealed class XMLFileMapUtil
    {
        #region Constructors

        /// <summary>
        /// No instances are created; all state is static and shared by every caller in the process.
        /// </summary>
        private XMLFileMapUtil()
        { }

        static XMLFileMapUtil()
        {
            // Each process gets a new GUID, so split map files stamped by another process are
            // rebuilt from scratch.
            CurrentID = Guid.NewGuid().ToString();
        }

        #endregion

        #region Public methods
        /// <summary>
        /// Adds several split point infos.
        /// </summary>
        /// <param name="infos"></param>
        public static void AddSplitPointInfos(string[] infos)
        {
            // Each entry goes through the duplicate check in AddSplitPointInfo.
            foreach (string t in infos)
            {
                AddSplitPointInfo(t);
            }
        }

        /// <summary>
        /// Adds the connection information of two components between which the pipeline is split.
        /// Format is "source;target", source and target being the ids of the components.
        /// </summary>
        /// <param name="info"></param>
        public static void AddSplitPointInfo(string info)
        {
            // Duplicates are found by exact string match only, so "1;2" and "2;1" are both kept.
            if (!splitPointInfos.Contains(info))
            {
                splitPointInfos.Add(info);
            }
        }

        /// <summary>
        /// clean split points
        /// </summary>
        public static void CleanSplitPointInfos()
        {
            // Queued entries stay across SerializeSplitPointMap calls until cleared here.
            splitPointInfos.Clear();
        }

        /// <summary>
        /// Serialize split points to xml file (linenumber-SplitPoints.xml) in the output path
        /// </summary>
        /// <param name="outputPath"></param>
        public static void SerializeSplitPointMap(string outputPath)
        {
            // Model is needed for both the file name and the component lookups.
            if (Model == null || string.IsNullOrEmpty(outputPath))
            {
                return;
            }

            SplitPointMap modelmap = null;
            XmlSerializer serializer = new XmlSerializer(typeof(SplitPointMap));

            // Format the name of the output file.
            string formatedmapFile = FormatOutPutFileName(Model.LineNumber);
            // Get the map file name from output file plus suffix '-SplitPoints'
            string mapoutputfile = Path.Combine(outputPath, string.Format(SplitPointXmlFileName, formatedmapFile));
            if (!Directory.Exists(outputPath))
            {
                Directory.CreateDirectory(outputPath);
            }

            // if map file is existance then load it then modify
            if (File.Exists(mapoutputfile))
            {
                // An existing file for this line number is loaded so its points are kept and new
                // ones are added.
                using (var sr = new System.IO.StreamReader(mapoutputfile))
                {
                    modelmap = serializer.Deserialize(sr) as SplitPointMap;
                    // If deserialization yields no map, the method stops and the file is left as
                    // it is.
                    if (modelmap == null)
                    {
                        return;
                    }
                    // if old ID is different from current ID then override all map file
                    if (modelmap.ID != CurrentID)
                    {
                        // A map from another process is discarded; within one process, points
                        // accumulate across calls.
                        modelmap = CreateMap();
                    }
                }
            }
            else
            {
                modelmap = CreateMap();
            }

            // Only the first line number entry of the map receives split points.
            LineNumber linenumber = modelmap.lineNumbers.FirstOrDefault();
            if (linenumber == null)
            {
                return;
            }

            foreach (string info in splitPointInfos)
            {
                // Each entry is "source;target", so "12;34" gives ids 12 and 34; an entry without
                // ';' ends the whole method, so nothing is written for any entry.
                var ids = info.Split(';');
                if (ids.Count() < 2)
                {
                    return;
                }

                // long.Parse uses the current culture and throws on an id that is not a number.
                long sourceid = long.Parse(ids[0]);
                long targetid = long.Parse(ids[1]);

                IsoComponent sourcecomponent = Model.FindComponentById(sourceid);
                IsoComponent targetcomponent = Model.FindComponentById(targetid);
                // Pairs whose ids are not found in Model are skipped.
                if (sourcecomponent != null && targetcomponent != null)
                {
                    var sconnectpoints = sourcecomponent.Model.GetConnectionPoints(); 
                    var tconnectpoints = targetcomponent.Model.GetConnectionPoints();
                    // The split point is the first connection point that the two components share.
                    Point3d? splitpoint = sconnectpoints.Intersect(tconnectpoints).FirstOrDefault();
                    Point coordinate = new Point();
                    coordinate.X = splitpoint.Value.X;
                    coordinate.Y = splitpoint.Value.Y;
                    coordinate.Z = splitpoint.Value.Z;
                    //save the current split point on map file
                    if (!HasPoint(linenumber.splitPoints, coordinate))
                    {
                        // A point within Util.FuzzyZero tolerance of one already stored is not
                        // added again, so repeated calls keep one entry per point.
                        linenumber.splitPoints.Add(coordinate);
                    }
                }
            }

            // only that there are split points serialize it
            if (linenumber.splitPoints.Count() > 0)
            {
                // The whole map is written over the file, earlier points included.
                using (StreamWriter writer = new StreamWriter(mapoutputfile))
                {
                    serializer.Serialize(writer, modelmap);
                }
            }
            else 
            {
                // remove invalid file.
                if (File.Exists(mapoutputfile))
                {
                    // With no split points, a leftover file for this line number is removed.
                    File.Delete(mapoutputfile);
                }
            }

        }

        private static bool HasPoint(List<Point> pts, Point checkPt)
        {
            // A null or empty list has no match.
            if (pts == null || pts.Count <= 0)
            {
                return false;
            }

            foreach (Point pt in pts)
            {
                if (IsSamePoint(pt, checkPt))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsSamePoint(Point firstPt, Point secondPt)
        {
            // Two points count as the same when Util.FuzzyZero accepts the difference of each of
            // X, Y and Z.
            if (Util.FuzzyZero(firstPt.X - secondPt.X) && Util.FuzzyZero(firstPt.Y - secondPt.Y) && Util.FuzzyZero(firstPt.Z - secondPt.Z))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// create a split point map
        /// </summary>
        /// <returns></returns>
        private static SplitPointMap CreateMap()
        {
            // Builds a fresh map with one line number entry for Model.LineNumber, an empty point
            // list and the current process ID; Model must be set.
            SplitPointMap modelmap = new SplitPointMap();
            modelmap.lineNumbers = new List<LineNumber>();
            modelmap.ID = CurrentID;
            LineNumber linenumber = new LineNumber();
            linenumber.PipeLineReference = Model.LineNumber;
            linenumber.splitPoints = new List<Point>();
            modelmap.lineNumbers.Add(linenumber);
            return modelmap;
        }

        /// <summary>
        /// Serialize start point map to xml file (linenumber-StartPoint.xml) in the output path
        /// </summary>
        /// <param name="outputPath"></param>
        public static void SerializeStartPointMap(string outputPath)
        {
            // Model is only checked here; the file name and the reference come from
            // StartPointOnPipeLineRef, which must be non-null for the name formatting.
            if (  Model == null
                    ||string.IsNullOrEmpty(outputPath)
                 )
            {
                return;
            }
 
            XmlSerializer serializer = new XmlSerializer(typeof(StartPointMap));

            // Format the name of the output file.
            string formatedmapFile = FormatOutPutFileName(StartPointOnPipeLineRef);
            // Get the map file name from output file plus suffix '-StartPoint'
            string mapoutputfile = Path.Combine(outputPath, string.Format(StartPointXmlFileName, formatedmapFile));
            if (!Directory.Exists(outputPath))
            {
                Directory.CreateDirectory(outputPath);
            }

            // The map is always built anew, so the file holds exactly one start point and replaces
            // any earlier one.
            StartPointMap modelmap = new StartPointMap();
            modelmap.lineNumbers= new List<LineNumberForStartPoint>();
            LineNumberForStartPoint linenumber = new LineNumberForStartPoint();
            linenumber.PipeLineReference = StartPointOnPipeLineRef;
            linenumber.startPoints = new List<Point>();
            modelmap.lineNumbers.Add(linenumber);

            // Only the first entry of Util.StartPoints is written; if the sequence is empty, the
            // default Point3d is written.
            Point3d firstStartpoint = Util.StartPoints.FirstOrDefault();
            Point startPoint = new Point();
            startPoint.X = firstStartpoint.X;
            startPoint.Y = firstStartpoint.Y;
            startPoint.Z = firstStartpoint.Z;
            linenumber.startPoints.Add(startPoint);

            using (StreamWriter writer = new StreamWriter(mapoutputfile))
            {
                serializer.Serialize(writer, modelmap);
            }
        }

         public static object FromXmlFile(string fileName)
        {
            // Closing in finally releases the file even when deserialization throws.
            StreamReader sr = new StreamReader(fileName);
            object res = null;
            try
            {
                res = FromXmlStreamReader(sr);
            }
            finally
            {
                sr.Close();
            }
            return res;
        }

        public static object FromXmlStream(System.IO.Stream stream)
        {
            // Closing the StreamReader also disposes the stream passed in, so the caller cannot
            // reuse it.
            StreamReader sr = new StreamReader(stream);
            object res = null;
            try
            {
                res = FromXmlStreamReader(sr);
            }
            finally
            {
                sr.Close();
            }
            return res;
        }

        public  static object FromXmlStreamReader(StreamReader reader)
        {
            // Reads with whichever serializer was last set, which DeserializeSplitPointMap and
            // DeserializeStartPointMap assign before calling in.
            return xmlserializer.Deserialize(reader);
        }

        /// <summary>
        /// Deserialize the split point map from an xml file
        /// </summary>
        /// <param name="strFileName"></param>
        public static SplitPointMap DeserializeSplitPointMap(string strFileName)
        {
            // A missing or empty path returns null instead of throwing.
            if (string.IsNullOrEmpty(strFileName) || !File.Exists(strFileName))
            {
                return null;
            }
            // Sets the shared serializer that FromXmlFile reads with.
            xmlserializer = new XmlSerializer(typeof(SplitPointMap));

            object obj = FromXmlFile(strFileName);
            if ( obj == null)
            {
                return null;
            }

            // The as cast gives null if the content deserializes to another type.
            return obj as SplitPointMap;

        }

        /// <summary>
        /// Deserialize the start point map from an xml file
        /// </summary>
        /// <param name="strFileName"></param>
        public static StartPointMap DeserializeStartPointMap(string strFileName)
        {
            if (string.IsNullOrEmpty(strFileName) || !File.Exists(strFileName))
            {
                return null;
            }
            xmlserializer = new XmlSerializer(typeof(StartPointMap));

            object obj = FromXmlFile(strFileName);
            if (obj == null)
            {
                return null;
            }

            return obj as StartPointMap;

        }



        #endregion 
        #region Private methods

        private static string FormatOutPutFileName(string strFileName)
        {
            // Builds a regex character class of every invalid file name character, escaped, and
            // strips those characters, so "L-100/2" becomes "L-1002".
            string regstring = string.Format(REGEX_FORMAT, Regex.Escape(new string(Path.GetInvalidFileNameChars())));
            Regex removeInvalidChars = new Regex(regstring);
            return removeInvalidChars.Replace(strFileName, string.Empty);
        }

        #endregion

        #region Public Properties
        /// <summary>
        /// Pipeline model whose line number names the split map file and whose components are
        /// looked up by id.
        /// </summary>
        public static ZenlaTro.Iso.Data.IsoModel Model
        {
            get;
            set;
        }
        /// <summary>
        /// Stamped into split map files; the static constructor sets it once per process, but it
        /// stays writable.
        /// </summary>
        public static string CurrentID
        {
            get;
            set;
        }
        /// <summary>
        /// Line reference used for both the start point file name and its content.
        /// </summary>
        public static string StartPointOnPipeLineRef { get; set; }

        #endregion

        #region Private Fields
        /// <summary>
        /// {0} receives the sanitized line reference.
        /// </summary>
        private const string SplitPointXmlFileName = "{0}-SplitPoints.xml";
        private const string StartPointXmlFileName = "{0}-StartPoint.xml";
        private const string REGEX_FORMAT = @"[{0}]";

        /// <summary>
        /// Queued "source;target" entries, shared by the whole process.
        /// </summary>
        private static List<string> splitPointInfos = new List<string>();
        /// <summary>
        /// Set by the Deserialize methods before FromXmlStreamReader uses it.
        /// </summary>
        private static XmlSerializer xmlserializer = null;
        #endregion

    }
}
