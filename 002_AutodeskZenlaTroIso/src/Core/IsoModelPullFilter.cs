using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.ZenlaTro.Iso.Data;
using Autodesk.ZenlaTro.Iso.Properties;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// Filter made from an ISourceFilter for isometric models.
    /// Queues while filtering predecessors. When the predecessors end is reached, this filter will still return the queue, after which this filter will EOS
    /// 
    /// Since this filter checks EOS of predecessor after filling the queue, this filter will not block.
    /// 
    /// </summary>
    public abstract class IsoModelPullFilter : QueueSource<IsoModel>, IFilter<IsoModel>, ISource<IsoModel>
    {
        #region - ISource<IsoModel> -
        public ISource<IsoModel> Source { get; set; }
        #endregion

        public IsoModelPullFilter( Controller controller ) : base( controller ) { }

        /// <summary>
        /// Drains the whole source on the first call with an empty queue, then processes all models
        /// together, so ProcessIsoModel sees the complete set at once.
        /// </summary>
        public override IsoModel Read()
        {
            this.VerifyInitialized();

            if( Source == null ) throw new SourceNullException();

            // Check if we need to predecessors to check for more models
            if( _models.Count <= 0 )
            {
                // Filter model
                while( !Source.EndOfStream )
                {
                    var m = Source.Read();


                    // Null models are only logged and still enqueued, so ProcessIsoModel and
                    // readers must tolerate null entries.
                    if( m == null )
                    {
                        _log.MessageFormat( LogLevel.Debug, "Source '{0}' returned a 'null' IsoModel (reference)", new object[] { Source.GetType().Name } );
                    }


                    Enqueue( m );

                }

                // When interrupted, models are returned unprocessed in source order rather than
                // dropped.
                if(!this.Controller.IsInterrupted)
                _models = new Queue<IsoModel>( ProcessIsoModel( _models ) );
            }

            return base.Read();
        }

        public abstract IEnumerable<IsoModel> ProcessIsoModel( IEnumerable<IsoModel> isomodels );

        public override bool EndOfStream
        {
            get
            {
                // Not done if queue is not empty
                if( Source == null ) return true;
                // Done only when both the local queue and the source are exhausted.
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
