using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Config;
using Autodesk.ZenlaTro.Iso.Core.Service;
using Autodesk.ZenlaTro.Iso.Data;
using Autodesk.ZenlaTro.Iso.IO;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// The start a host command calls: builds a Controller with the model file source, the split,
    /// layout and link filters and the drawing writer, runs it once and returns the files written
    /// (drawings, split and start point maps of each model, log).
    /// </summary>
    public static class IsoEngine
    {
        /// <param name="configFile">Configuration file.</param>
        /// <param name="overrides">Overrides laid over the configuration; may be null.</param>
        /// <param name="breakPoints">The break points the user picked in the host (the model XML form
        /// does not hold them); every model gets them all, and the split drops those not on it. May be null.</param>
        /// <param name="startPoints">The start point(s) the user picked in the host: the drawing holding
        /// the first is linked first, and it goes into the start point map. May be null.</param>
        public static IList<string> Run(string configFile, IsoConfigOverrides overrides, IEnumerable<string> modelFiles, string outputFolder,
            IEnumerable<Point3d> breakPoints = null, IEnumerable<Point3d> startPoints = null)
        {
            if (String.IsNullOrEmpty(configFile)) throw new ArgumentNullException("configFile");
            if (modelFiles == null) throw new ArgumentNullException("modelFiles");
            if (String.IsNullOrEmpty(outputFolder)) throw new ArgumentNullException("outputFolder");

            // Init makes the output folder the current directory, so every path is made absolute first.
            outputFolder = Path.GetFullPath(outputFolder);
            Directory.CreateDirectory(outputFolder);
            // The split filter writes the map files of each model, named by its line number; the files
            // they add or rewrite count as written.
            var before = Directory.GetFiles(outputFolder).ToDictionary(f => f, File.GetLastWriteTimeUtc);
            Util.StartPoints.Clear();
            if (startPoints != null) Util.StartPoints.AddRange(startPoints);

            Controller controller = new Controller { WorkingDirectory = outputFolder };
            controller.Config.ConfigFile = Path.GetFullPath(configFile);
            controller.Config.Overrides = overrides;
            controller.Log.AppendToFile = overrides != null && overrides.AppendToLogFile;
            controller.EntityFactory = new EntityFactoryService(controller, false);
            // Continuous indexing numbers each list on from the drawings issued before it in this run.
            controller.Data.UpdateLastIndex = true;
            controller.Input = new IsoModelFileSource(controller, modelFiles.Select(Path.GetFullPath), breakPoints);
            controller.Filters.Add(new IsoModelSplitFilter(controller));
            controller.Filters.Add(new IsoModelLayoutFilter(controller));
            controller.Filters.Add(new IsoModelLinkFilter(controller));
            CompositeFileWriter<IsoModel> output = new CompositeFileWriter<IsoModel>(controller);
            output.Writers.Add(new IsoModelFileWriter(controller));
            output.OutputPath = outputFolder;
            controller.Output = output;

            List<string> files;
            try
            {
                controller.Init();
                controller.ProcessInput();
            }
            finally
            {
                files = output.GeneratedFiles.ToList();
                controller.Terminate();
            }
            string log = controller.Log.LogFilePath;
            files.AddRange(Directory.GetFiles(outputFolder).Where(f => !files.Contains(f) && f != log &&
                (!before.ContainsKey(f) || before[f] != File.GetLastWriteTimeUtc(f))));
            if (!String.IsNullOrEmpty(log) && File.Exists(log)) files.Add(log);
            return files;
        }
    }
}
