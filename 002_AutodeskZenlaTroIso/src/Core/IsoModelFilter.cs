using System.Diagnostics;
using System.Linq;
using Autodesk.ZenlaTro.Iso.Data;

using Autodesk.ZenlaTro.Iso.Core.Service;
using System.Security.Policy;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// A base class for filters that read <see cref="IsoModel"/> objects from a source and process them.
    /// </summary>
    public abstract class IsoModelFilter : ControlledService, IFilter<IsoModel>
    {
        public IsoModelFilter(Controller controller)
            : base(controller)
        {
        }

        #region ISource<T> Members

        public ISource<IsoModel> Source { get; set; }

        public virtual bool EndOfStream
        {
            get
            {
                // Having no source counts as end of stream, so reading stops instead of throwing.
                return Source == null || Source.EndOfStream;
            }
        }

        /// <exception cref="SourceNullException">Source is <see langword="null"/>.</exception>
        public virtual IsoModel Read()
        {
            VerifyInitialized();
            
            if (Source == null)
            {
                throw new SourceNullException();
            }

            IsoModel isoModel = Source.Read();

            // While the run is interrupted the model is passed on unprocessed, so the rest of the
            // chain does no work before the restart.
            if (this.Controller.IsInterrupted)
            {
                return isoModel;
            }

            return ProcessIsoModel(isoModel);
        }

        #endregion

        public override void Init()
        {
            base.Init();

            // A missing source is only logged here; Read throws SourceNullException if it is still
            // missing.
            if (null == Source)
            {
                _log.Message(LogLevel.Debug, Properties.Resources.NoSource);
            }
        }

        public override void Terminate()
        {
            base.Terminate();
        }

        /// <summary>
        /// Eligible for overriding in deried classes.
        /// </summary>
        /// <param name="isomodel"></param>
        /// <returns></returns>
        public abstract IsoModel ProcessIsoModel(IsoModel isomodel);
    }
}
