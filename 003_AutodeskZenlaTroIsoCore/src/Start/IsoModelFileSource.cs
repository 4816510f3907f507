using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Data;
using Autodesk.ZenlaTro.Iso.Properties;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// Reads the model files (an <see cref="IsoModel"/> in its XML form) one by one as the pipeline
    /// asks, that is once the controller is initialized, and attaches the controller and the given
    /// break points to each model.
    /// A file that cannot be read is logged as an error and skipped.
    /// </summary>
    public class IsoModelFileSource : QueueSource<IsoModel>
    {
        private readonly List<string> _files;
        private readonly List<Point3d> _breakPoints;
        private int _next;

        public IsoModelFileSource(Controller controller, IEnumerable<string> files, IEnumerable<Point3d> breakPoints)
            : base(controller)
        {
            _files = files.ToList();
            _breakPoints = breakPoints == null ? new List<Point3d>() : breakPoints.ToList();
        }

        /// <summary>
        /// Loads files until a model is queued or none is left; Read dequeues through this.
        /// </summary>
        public override bool EndOfStream
        {
            get
            {
                while (_models.Count == 0 && _next < _files.Count && Controller.IsInitialized)
                {
                    string file = _files[_next++];
                    try
                    {
                        IsoModel model = Util.Deserialize<IsoModel>(file);
                        model.Controller = Controller;
                        model.BreakPoints.AddRange(_breakPoints);
                        Enqueue(model);
                    }
                    catch (Exception e)
                    {
                        Controller.ErrorsEncountered = true;
                        _log.Message(LogLevel.Error, String.Format("{0}: {1}", Resources.MissingOrCorruptFile, file), e);
                    }
                }
                return base.EndOfStream;
            }
        }

        /// <summary>
        /// Starts again from the first file (the Controller re-inits the input after an interrupt).
        /// </summary>
        public override void Init()
        {
            base.Init();
            _next = 0;
        }
    }
}
