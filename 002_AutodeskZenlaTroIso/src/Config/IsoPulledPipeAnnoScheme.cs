using System;
using System.Xml.Serialization;
using Autodesk.ZenlaTro.Iso.Core;

namespace Autodesk.ZenlaTro.Iso.Config
{
    /// <summary>
    /// Configuration for annotating pulled pipes
    /// </summary>
    [Serializable]
    [XmlRoot("PulledPipeScheme")]
    public class IsoPulledPipeAnnoScheme : IsoCompAnnoScheme
    {
        /// <summary>
        /// Initializes a new instance of the IsoPulledPipeAnnoScheme class
        /// </summary>
        public IsoPulledPipeAnnoScheme() : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the IsoPulledPipeAnnoScheme class based on specified one
        /// </summary>
        /// <param name="obj"></param>
        public IsoPulledPipeAnnoScheme(IsoPulledPipeAnnoScheme obj) : base(obj)
        {
            //verify all arguments passed
            if (obj == null)
                throw new ArgumentNullException();

            // The base copy runs first. Filter is set again here from the source.
            Filter = obj.Filter;
        }
        
        /// <summary>
        /// Does a deep copy of the object
        /// </summary>
        /// <returns></returns>
        public override IsoAnnoScheme Clone()
        {
            // Overridden so that cloning through the IsoAnnoScheme type keeps the pulled-pipe
            // subtype.
            return new IsoPulledPipeAnnoScheme(this);
        }
    }
}
