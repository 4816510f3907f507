using System;

namespace Autodesk.ZenlaTro.Iso.Config
{
    /// <summary>
    /// Configuration for split/optimization
    /// </summary>
    [Serializable]
    public class IsoSplitOptimizationConfig
    {
        #region constructor

        /// <summary>
        /// Initializes a new instance of the IsoSplitOptimizationConfig class
        /// </summary>
        public IsoSplitOptimizationConfig()
        {
            // These defaults give sheets of 25 to 100 components and a 300-second limit.
            SheetTargetFitness = 50;// Clean Sheet Everytime
            MaxComponents = 100; // Maximum 100 component allowed in any sheet
            MinComponents = 25; 
            // Depth 1 is the standard value. Higher values are kept for analysis of the best split
            // for annotation placement.
            Depth = 1; // This is recommended setting. Do not change until coding. Only available as a backdoor, so that we can always see what the optimal split is for most optimal annotation placement kind of analysis
            TimeLimit = 300; // 300 seconds. 
            UseSearchFramework = true; // new search framework used when using Quality slider. If that is not set, default search framework will be used.
            // The Specified flag is false even though the value is true, so UseSearchFramework is
            // left out of the saved XML unless a caller sets the flag.
            UseSearchFrameworkSpecified = false;
            // A branch limit of 1 keeps only the better solution. Higher values also keep earlier
            // splitting sequences.
            BranchLimit = 1; // branch limit set to 1. This means ignore splitting sequence before more optimal solution is fould at depth 2. Branch limit can be set to a higher value to keep previous solution too

            PreserveLoops = true;
        }


        #endregion constructor

        #region Attributes
        [System.Xml.Serialization.XmlAttribute]
        public double SheetTargetFitness { get; set; }

        [System.Xml.Serialization.XmlAttribute]
        public int MaxComponents { get; set; }

        [System.Xml.Serialization.XmlAttribute]
        public int MinComponents { get; set; }

        [System.Xml.Serialization.XmlAttribute]
        public int Depth { get; set; }

        [System.Xml.Serialization.XmlAttribute]
        public int TimeLimit { get; set; }

        [System.Xml.Serialization.XmlAttribute]
        public bool PreserveLoops { get; set; }

        [System.Xml.Serialization.XmlAttribute]
        public bool UseSearchFramework { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public bool UseSearchFrameworkSpecified { get; set; }

        [System.Xml.Serialization.XmlAttribute]
        public int BranchLimit { get; set; }

        #endregion
    }
}
