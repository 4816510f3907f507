/*
 * Holds the XML-serialized view settings and resolves the active isometric scheme from the Scheme
 * name. IsoScheme looks the name up in Schemes, ignoring case, and falls back first to the first
 * listed scheme and then to a built-in "SEIsometric" scheme. Direction turns the resolved scheme's
 * direction into a vector. Both results are cached until Scheme is assigned again.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Core;
using Autodesk.ZenlaTro.Iso.Data;
using System.Collections.ObjectModel;

namespace Autodesk.ZenlaTro.Iso.Config
{
    [Serializable]
    public class IsoViewConfig
    {
        [XmlIgnore]
        public IsoScheme IsoScheme
        {
            get
            {
                // A name that matches no entry leaves the cache empty, so the fallback below picks
                // the scheme instead.
                if (_isoScheme == null && !string.IsNullOrEmpty(Scheme) && Schemes != null)
                {
                    var scheme = Schemes.FirstOrDefault(s => string.Equals(s.Name,
                        Scheme, StringComparison.OrdinalIgnoreCase));

                    if (scheme != null)
                    {
                        _isoScheme = scheme;
                    }
                }

                if (_isoScheme == null)
                {
                    // For example, Scheme "Plan" with no such entry resolves to the first listed
                    // scheme, not to the built-in default.
                    _isoScheme = Schemes.FirstOrDefault();
                    if (_isoScheme == null)
                    {
                        _isoScheme = new IsoScheme();
                        _isoScheme.Direction = new double[] { 1, -1, 1 };
                        _isoScheme.Name = "SEIsometric";
                    }
                }

                return _isoScheme;
            }
        }

        private IsoScheme _isoScheme;

        [XmlIgnore]
        public Vector3d Direction
        {
            get
            {
                if (!_direction.HasValue)
                {
                    // Built from the resolved scheme's direction array on first read, then reused.
                    _direction = new Vector3d(IsoScheme.Direction);
                }

                return _direction.Value;
            }
        }

        private Vector3d? _direction;

        [XmlAttribute]
        public string Scheme
        {
            get
            {
                return _schemeName;
            }

            set
            {
                _schemeName = value;
                // Clearing both caches makes the next read resolve again; otherwise the old scheme
                // and direction would persist after a rename.
                _isoScheme = null;
                _direction = null;
            }
        }

        private string _schemeName;

        [XmlElement()]
        public IsoNorthArrowConfig NorthArrow { get; set; }

        /// <summary>
        /// Getter only, so deserialized Scheme entries are added to the collection created in the
        /// constructor.
        /// </summary>
        [XmlArray("Schemes")]
        [XmlArrayItem("Scheme", typeof(IsoScheme))]
        public Collection<IsoScheme> Schemes
        {
            get
            {
                return _schemes;
            }
        }

        private Collection<IsoScheme> _schemes;

        [XmlElement()]
        public IsoTitleBlockAreas TitleBlockArea { get; set; }

        public IsoViewConfig()
        {
            Scheme = string.Empty;
            _schemes = new Collection<IsoScheme>();
            NorthArrow = new IsoNorthArrowConfig();
            TitleBlockArea = new IsoTitleBlockAreas();
        }
    }
}
