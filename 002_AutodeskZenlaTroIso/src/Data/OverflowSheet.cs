/*
 * Builds labels for continuation sheets from a main label: prefix, main label, separator, a
 * sequence part and suffix. The sequence part is either letters counted from StartFrom or a
 * zero-padded number offset by StartFrom, with CurrentNumber as the position, which this class
 * reads but never advances. Settings are stored as XML attributes, while CurrentNumber is not
 * serialized, so a loaded instance starts at 0. Equality, hashing and cloning cover all seven
 * properties.
 */
using System.Globalization;
using System.Text;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Data
{
    public class OverflowSheet
    {
        [XmlAttribute()]
        public string Prefix { get; set; }

        [XmlAttribute()]
        public string Suffix { get; set; }

        [XmlAttribute()]
        public AutoLabelOption Option { get; set; }

        [XmlAttribute()]
        public string Seperator { get; set; }

        [XmlAttribute()]
        public uint NumberOfDigits { get; set; }

        [XmlAttribute()]
        public string StartFrom { get; set; }

        [XmlIgnore()]
        public int CurrentNumber { get; set; }

        #region Constructors
        public OverflowSheet()
        {
        }

        public OverflowSheet(string prefix, string suffix, AutoLabelOption option, string seperator, uint numberOfDigits,
                             string startFrom)
        {
            this.Prefix = prefix;
            this.Suffix = suffix;
            this.Option = option;
            this.Seperator = seperator;
            this.NumberOfDigits = numberOfDigits;
            this.StartFrom = startFrom;
            this.CurrentNumber = 0;
            // Only this constructor validates; the copy constructor and XML deserialization keep
            // whatever values they receive.
            VerifyData();
        }

        public OverflowSheet(OverflowSheet obj)
        {
            // A null source leaves every property at its default.
            if(obj == null) return;
            this.Prefix = obj.Prefix;
            this.Suffix = obj.Suffix;
            this.Option = obj.Option;
            this.Seperator = obj.Seperator;
            this.NumberOfDigits = obj.NumberOfDigits;
            this.StartFrom = obj.StartFrom;
            this.CurrentNumber = obj.CurrentNumber;
        }
        #endregion

        private void VerifyData()
        {
            // Zero digits is raised to 1 so the D format always gets a width.
            if (NumberOfDigits == 0)
            {
                NumberOfDigits = 1;
            }
            if (Option == AutoLabelOption.Alphabet)
            {
                char c;
                // char.TryParse needs exactly one character, so "AB" or an empty value falls back
                // to "A"; a lowercase letter is accepted but stored as given, since only the local
                // copy is uppercased.
                if (!char.TryParse(StartFrom, out c))
                    StartFrom = "A";
                else
                {
                    c = c.ToString().ToUpper()[0];
                    if (c < 'A' || c > 'Z') StartFrom = "A";
                }
            }
            else if (Option == AutoLabelOption.Number)
            {
                int i;
                // A value that does not parse, or one outside 0 to 9, resets StartFrom to "1".
                if (!Util.TryParseInvariant(StartFrom, out i))
                {
                    StartFrom = 1.ToString(CultureInfo.InvariantCulture);
                    return;
                }
                //we check if less than 9 as we do not support dot cross seperators at the moment
                else if (i < 0 || i > 9)
                    StartFrom = 1.ToString(CultureInfo.InvariantCulture);
            }
        }

        public string GenerateLabel(string mainLabel)
        {
            int number = CurrentNumber;
            string overflowLabel = string.Empty;
            if (Option == AutoLabelOption.Alphabet)
            {
                char[] alphabet = new char[26];
                alphabet[0] = 'A';
                for (int i = 1; i < 26; i++)
                {
                    alphabet[i] = (char)('A' + i);
                }

                // StartFrom must be a single character here, or char.Parse throws; uppercasing
                // lets "b" start from B. Example: StartFrom "C" gives offset 2, so CurrentNumber 1
                // encodes 3 with the A to Z table.
                char c = char.Parse(StartFrom.ToUpper());
                int temp = c - 65;
                number += temp;

                overflowLabel = Util.BaseEncode(number, alphabet);
            }
            else if (Option == AutoLabelOption.Number)
            {
                // Example: NumberOfDigits 2, StartFrom "1" and CurrentNumber 3 format 4 as "04".
                string format = "{0:D" + NumberOfDigits.ToString() + "}";
                int temp = int.Parse(StartFrom, CultureInfo.InvariantCulture);
                overflowLabel = string.Format(CultureInfo.InvariantCulture, format, number + temp);
            }
            // Any other Option leaves the sequence part empty. Example: Prefix "P-", main label
            // "ISO1", Seperator "." and sequence "04" with no suffix give "P-ISO1.04".
            StringBuilder label = new StringBuilder();
            label.Append(Prefix);
            label.Append(mainLabel);
            label.Append(Seperator);
            label.Append(overflowLabel);
            label.Append(Suffix);

            return label.ToString();
        }

        public OverflowSheet Clone()
        {
            return new OverflowSheet(this);
        }

        #region Overloaded operators
        public static bool operator ==(OverflowSheet ofs1, OverflowSheet ofs2)
        {
            // Casting to object avoids recursing into this operator; a null left side equals only
            // a null right side.
            if( (object)ofs1 == null)
                return (object)ofs2 == null;
            return ofs1.Equals(ofs2);
        }

        public static bool operator !=(OverflowSheet ofs1, OverflowSheet ofs2)
        {
            return !( ofs1 == ofs2);
        }

        public override bool Equals(object o)
        {
            OverflowSheet obj = o as OverflowSheet;
            if (o == null || obj == null)
                return false;
            return Prefix == obj.Prefix &&
            Suffix == obj.Suffix &&
            Option == obj.Option &&
            Seperator == obj.Seperator &&
            NumberOfDigits == obj.NumberOfDigits &&
            StartFrom == obj.StartFrom &&
            CurrentNumber == obj.CurrentNumber;
        }

        public override int GetHashCode()
        {
            // Equal instances build the same text and so the same hash, consistent with Equals
            // comparing these seven properties.
            StringBuilder bldr = new StringBuilder();
            bldr.Append(this.Prefix);
            bldr.Append(this.Suffix);
            bldr.Append(this.Option);
            bldr.Append(this.Seperator);
            bldr.Append(this.NumberOfDigits);
            bldr.Append(this.StartFrom);
            bldr.Append(this.CurrentNumber);
            return bldr.ToString().GetHashCode();
        }
        #endregion
    }
}
