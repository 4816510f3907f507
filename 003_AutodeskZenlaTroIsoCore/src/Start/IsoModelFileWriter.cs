/*
 * Drains the Source once the service is initialized, writing each non-null model as XML into
 * OutputPath. Each model file and any table files exported beside it are recorded in
 * GeneratedFiles.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.ZenlaTro.Iso.Core;
using Autodesk.ZenlaTro.Iso.Core.Service;
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.IO
{
    /// <summary>
    /// Writes each drawing model in its XML form into OutputPath, named by Util.GenerateFileName, with
    /// the tables its schemes export (IsoTableExport).
    /// </summary>
    public class IsoModelFileWriter : ControlledService, IFileWriter<IsoModel>
    {
        /// <summary>
        /// Never cleared, so a second Write call keeps adding to the files listed by earlier calls.
        /// </summary>
        private readonly List<string> _files = new List<string>();

        public IsoModelFileWriter(Controller controller) : base(controller) { }

        public ISource<IsoModel> Source { get; set; }

        public string OutputPath { get; set; }

        public IEnumerable<string> GeneratedFiles { get { return _files; } }

        public void Write()
        {
            VerifyInitialized();
            if (Source == null) throw new SourceNullException();
            if (string.IsNullOrEmpty(OutputPath)) throw new OutputNotSpecifiedException();
            Directory.CreateDirectory(OutputPath);

            // Only non-null models take a number, starting at 1. For example, a null then two
            // models are numbered 1 and 2.
            uint number = 0;
            while (!Source.EndOfStream)
            {
                IsoModel model = Source.Read();
                if (model == null) continue;
                string file = Path.Combine(OutputPath, Util.GenerateFileName(model, ++number) + ".xml");
                Util.Serialize(file, model, false);
                _files.Add(file);
                // The exported tables take the model file's name without ".xml" as their base
                // name.
                _files.AddRange(IsoTableExport.Write(model, OutputPath, Path.GetFileNameWithoutExtension(file), _log));
                _log.MessageFormat(LogLevel.Info, "{0}: {1} components", file, model.Components.Count());
            }
        }
    }
}
