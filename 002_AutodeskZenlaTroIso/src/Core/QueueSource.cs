using System.Collections.Generic;

using log4net;

using Autodesk.ZenlaTro.Iso.Core.Service;
using LogLevel = Autodesk.ZenlaTro.Iso.Data.LogLevel;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// An queue implementation of an <see cref="ISource{T}"/>.
    /// </summary>
    public abstract class QueueSource<T> : ControlledService, ISource<T>
    {
        #region -------------------- Members ---------------------------------------------------

        /// <summary>
        /// Queue of stored models.
        /// </summary>
        protected Queue<T> _models;

        #endregion

        #region -------------------- Properties ------------------------------------------------

        #region ISource Properties

        /// <summary>
        /// End of stream reached?
        /// </summary>
        public virtual bool EndOfStream
        {
            // Empty when the queue holds no items; Read throws once this is true, so check it
            // before each Read.
            get { return _models.Count == 0; }
        }

        #endregion

        #endregion

        #region -------------------- Constructors ----------------------------------------------

        /// <summary>
        /// Base constructor that takes in a <see cref="Controller"/> and initializes the underlying queue.
        /// </summary>
        public QueueSource(Controller controller) :
            base(controller)
        {
            _models = new Queue<T>();
        }

        #endregion

        #region -------------------- Methods ---------------------------------------------------

        /// <summary>
        /// A null model is logged at debug level but still queued, so Read can hand back null.
        /// </summary>
        protected virtual void Enqueue(T model)
        {
            if (model == null)
                _log.Message(LogLevel.Debug, "Tried to enqueue a 'null' IsoModel (reference).");

            _models.Enqueue(model);
        }

        #region IsoModelSource Members

        /// <summary>
        /// Returns the next item in the stream.
        /// </summary>
        public virtual T Read()
        {
            // Checked before the empty test, so an uninitialized source fails on that even when
            // items are queued.
            VerifyInitialized();

            if (EndOfStream)
                throw new System.IO.EndOfStreamException();

            return _models.Dequeue();
        }

        #endregion

        #region IService Members

        /// <summary>
        /// Should close any open streams/clear any buffers.
        /// </summary>
        public override void Terminate()
        {
            // Drops any items not yet read before the base service shuts down.
            _models.Clear();
            base.Terminate();
        }

        #endregion

        #endregion
    }
}
