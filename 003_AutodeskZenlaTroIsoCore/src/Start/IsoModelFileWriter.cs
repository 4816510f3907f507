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
    /// the tables its schemes export (IsoTableExport); after the last one, the split point and start
    /// point maps.
    /// </summary>
    public class IsoModelFileWriter : ControlledService, IFileWriter<IsoModel>
    {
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

            uint number = 0;
            while (!Source.EndOfStream)
            {
                IsoModel model = Source.Read();
                if (model == null) continue;
                string file = Path.Combine(OutputPath, Util.GenerateFileName(model, ++number) + ".xml");
                Util.Serialize(file, model, false);
                _files.Add(file);
                _files.AddRange(IsoTableExport.Write(model, OutputPath, Path.GetFileNameWithoutExtension(file), _log));
                _log.MessageFormat(LogLevel.Info, "{0}: {1} components", file, model.Components.Count());
            }

            // The map files are named by the line number; the files they add or rewrite count as written.
            var before = Directory.GetFiles(OutputPath).ToDictionary(f => f, File.GetLastWriteTimeUtc);
            if (XMLFileMapUtil.Model != null)
            {
                XMLFileMapUtil.StartPointOnPipeLineRef = XMLFileMapUtil.Model.LineNumber;
                XMLFileMapUtil.SerializeSplitPointMap(OutputPath);
                XMLFileMapUtil.SerializeStartPointMap(OutputPath);
            }
            string log = Path.GetFullPath(Controller.Log.LogFilePath ?? OutputPath);
            _files.AddRange(Directory.GetFiles(OutputPath).Where(f => !_files.Contains(f) && f != log &&
                (!before.ContainsKey(f) || before[f] != File.GetLastWriteTimeUtc(f))));
        }
    }
}
