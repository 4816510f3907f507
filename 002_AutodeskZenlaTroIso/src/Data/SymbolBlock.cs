/*
 * A component that names a block to load, with a scale factor and an offset. SymbolName and Scale
 * are written as XML attributes, while Offset is skipped during XML serialization.
 */
using Autodesk.ZenlaTro.Iso.Core;
using System.Xml.Serialization;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.ZenlaTro.Iso.Data
{
	public class SymbolBlock : Component, ISymbolComponent
	{
        // Name of the Block to load
        [XmlAttribute]
		public string SymbolName { get; set; }

        // Scale Factor for the Block to load
        [XmlAttribute]
		public double Scale { get; set; }

        [XmlIgnore]
        public Vector3d Offset { get; set; }

		public SymbolBlock()
		{
			// Defaults to 1 so the block loads at its own size unless a scale is set.
			Scale = 1.0;
		}

		public SymbolBlock(SymbolBlock obj)
			: base(obj)
		{
			Scale = obj.Scale;
			SymbolName = obj.SymbolName;
			Offset = obj.Offset;
		}

        public override Component Clone()
        {
            return new SymbolBlock(this);
        }
    }
}
