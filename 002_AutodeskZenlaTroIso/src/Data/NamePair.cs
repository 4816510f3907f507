/*
 * Holds a name and a display name together as one pair that each setter replaces, and writes both
 * out as XML attributes. Implicit conversions turn a plain string into a NamePair and a NamePair
 * back into its name.
 */
using System;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Data
{
    [Serializable]
    public class NamePair
    {
        #region Fields

        [XmlIgnore]
        private Pair<string> _names;

        #endregion Fields

        #region Constructors

        public NamePair()
        {
            _names = Pair.Create(string.Empty, string.Empty);
        }

        public NamePair(string name)
        {
            // A single name fills both halves, so the display name starts out equal to the name.
            _names = Pair.Create(name, name);
        }

        public NamePair(string name, string displayName)
        {
            _names = Pair.Create(name, displayName);
        }

        #endregion Constructors

        #region Public Properties

        [XmlAttribute]
        public string Name
        {
            get
            {
                return _names.First;
            }

            set
            {
                // Both halves are replaced, so any display name set earlier is lost; for example,
                // setting DisplayName to "Pump A" and then Name to "P1" leaves DisplayName as
                // "P1".
                _names = Pair.Create(value, value);
            }
        }

        [XmlAttribute]
        public string DisplayName
        {
            get
            {
                return _names.Second;
            }

            set
            {
                // The current name is kept and only the second half changes, so DisplayName must
                // be set after Name to survive.
                string name = _names.First;
                _names = Pair.Create(name, value);
            }
        }

        #endregion Public Properties

        #region Operators

        public static implicit operator NamePair(string name)
        {
            return new NamePair(name);
        }

        public static implicit operator string(NamePair namePair)
        {
            // Only the name comes through this conversion; the display name is dropped.
            return namePair.Name;
        }

        #endregion Operators
    }
}
