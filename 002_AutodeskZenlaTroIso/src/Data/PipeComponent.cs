using System;

namespace Autodesk.ZenlaTro.Iso.Data
{
    /// <summary>
    /// Pipe.
    /// </summary>
    [Serializable]
    public class PipeComponent : Pipe
    {
        #region Constructors

        public PipeComponent()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="obj">The Pipe object.</param>
        public PipeComponent(Pipe obj)
            : base(obj)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="obj">The PipeComponent object. </param>
        public PipeComponent(PipeComponent obj)
            : base(obj)
        {
            // PulledPipeId is copied here because the Pipe copy constructor does not cover it.
            PulledPipeId = obj.PulledPipeId ;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Implement the Clone method.
        /// </summary>
        /// <returns>The Cloned object.</returns>
        public override Component Clone()
        {
            return new PipeComponent(this);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets PulledPipeId property value.
        /// </summary>
        public string PulledPipeId { get; set; }

        #endregion
    }
}
