using System.Collections.Generic;
using System.Linq;
using Autodesk.ZenlaTro.Iso.Data;
using Autodesk.ZenlaTro.Iso.Properties;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// Filter made from an ISourceFilter for isometric models.
    /// Instantly process 1 predecessor model and keeps return the processed model untill all processed models are exhausted.
    /// When exhausted, 1 new predecessor model is processed and the cycle repeats itself
    /// When endofstream of predecessor is reached this filter will also be EOS.
    /// 
    /// Use this filter when adding new items to the main model, and the pipe (the other models) should be attached to the new symbols
    /// 
    /// </summary>
    public abstract class IsoModelCacheFilter : QueueSource<IsoModel>, IFilter<IsoModel>, ISource<IsoModel>
    {
        #region - ISource<IsoModel> -
        public ISource<IsoModel> Source { get; set; }
        #endregion

        public IsoModelCacheFilter( Controller controller ) : base( controller ) { }

        /// <summary>
        /// Reads one source model only when the queue is empty, so each source model is fully
        /// expanded and consumed before the next is pulled.
        /// </summary>
        public override IsoModel Read()
        {
            this.VerifyInitialized();

            if( Source == null ) throw new SourceNullException();

            // Check if we need to process a new IsoModel
            if( _models.Count == 0 )
            {
                var m = Source.Read();

                // A null model is logged, then either queued as is or passed to ProcessIsoModel,
                // which must handle null.
                if( m == null )
                {
                    _log.MessageFormat( LogLevel.Debug, "Source '{0}' returned a 'null' IsoModel (reference)", new object[] { Source.GetType().Name } );
                }

                // Interruption bypasses processing but still forwards the model so downstream
                // readers keep the stream flowing.
                if (this.Controller.IsInterrupted)
                {
                    Enqueue(m);
                }
                else
                {
                    // One input may yield zero or several outputs; if it yields none, base.Read
                    // runs with an empty queue.
                    foreach (var new_m in ProcessIsoModel(m))
                    {
                        Enqueue(new_m);
                    }
                }
            }

            return base.Read();
        }

        public abstract IEnumerable<IsoModel> ProcessIsoModel( IsoModel isomodel );

        public override bool EndOfStream
        {
            get
            {
                // Not done if queue is not empty
                if( Source == null ) return true;
                // The filter ends only after the cached outputs are drained and the source reports
                // end of stream.
                if( !base.EndOfStream ) return false;
                return Source.EndOfStream;

            }
        }

        // Debugging information
        public override void Init()
        {
            base.Init();

            if( Source == null ) _log.Message( LogLevel.Debug, Resources.NoSource );
        }
    }
}
