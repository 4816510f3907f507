// Stand-in for the plant host's ACP utility library (Autodesk.ZenlaTro.ACPUtils): named infos,
// properties, parameters and their lists; written from the callers in this repo.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.ACPUtils
{
    /// <summary>A named item with display name and tooltip; the properties read and write the fields.</summary>
    [Serializable]
    public abstract class BaseInfo : ICloneable
    {
        protected string m_Name;
        protected string m_DisplayName;
        protected string m_Tooltip;

        protected BaseInfo() { }
        protected BaseInfo(BaseInfo other) : this(other.m_Name, other.m_DisplayName, other.m_Tooltip) { }
        protected BaseInfo(string name, string displayName, string tooltip)
        {
            m_Name = name; m_DisplayName = displayName; m_Tooltip = tooltip;
        }

        [XmlAttribute] public string Name { get { return m_Name; } set { m_Name = value; } }
        [XmlAttribute] public string DisplayName { get { return m_DisplayName; } set { m_DisplayName = value; } }
        [XmlAttribute] public string Tooltip { get { return m_Tooltip; } set { m_Tooltip = value; } }

        public abstract object Clone();

        /// <summary>Infos of one type are the same item when their names match (templates find their items so).</summary>
        public override bool Equals(object o)
        {
            return o != null && o.GetType() == GetType() && ((BaseInfo)o).m_Name == m_Name;
        }
        public override int GetHashCode() { return m_Name == null ? 0 : m_Name.GetHashCode(); }
    }

    /// <summary>A named string property with its default.</summary>
    [Serializable]
    public class PropertyInfo
    {
        public PropertyInfo() { }
        public PropertyInfo(string name, string value, string defaultValue, string displayName)
        {
            Name = name; Value = value; DefaultValue = defaultValue; DisplayName = displayName;
        }

        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public string Value { get; set; }
        [XmlAttribute] public string DefaultValue { get; set; }
        [XmlAttribute] public string DisplayName { get; set; }
        [XmlAttribute] public string Tooltip { get; set; }
        [XmlAttribute] public bool Hidden { get; set; }

        public bool IsHidden() { return Hidden; }

        internal PropertyInfo Copy() { return (PropertyInfo)MemberwiseClone(); }
        /// <summary>A template keeps what a saved definition needs: the name and the value.</summary>
        internal virtual PropertyInfo Template() { return new PropertyInfo { Name = Name, Value = Value }; }
    }

    /// <summary>A geometry parameter; Type is "d" (length), "d0" (length, may be 0) or "a" (angle).</summary>
    [Serializable]
    public class ParameterInfo : PropertyInfo
    {
        [XmlAttribute] public string Type { get; set; }
        [XmlIgnore] public string Data { get { return Value; } set { Value = value; } }

        internal override PropertyInfo Template() { return new ParameterInfo { Name = Name, Value = Value, Type = Type }; }
        internal bool IsLength { get { return Type == "d" || Type == "d0"; } }
    }

    /// <summary>An ordered list of infos, looked up by name (null when absent).</summary>
    [Serializable]
    public abstract class InfoList<T, L> : List<T> where T : PropertyInfo where L : InfoList<T, L>, new()
    {
        public T this[string name]
        {
            get
            {
                foreach (T i in this)
                    if (i.Name == name) return i;
                return null;
            }
        }

        public object Clone()
        {
            L l = new L();
            foreach (T i in this) l.Add((T)i.Copy());
            return l;
        }

        public L MakeTemplate()
        {
            L l = new L();
            foreach (T i in this) l.Add((T)i.Template());
            return l;
        }

        /// <summary>Template values replace the values of items of the same name; items only the template has are added.</summary>
        public void MergeTemplate(L tmplt)
        {
            foreach (T t in tmplt)
            {
                T i = this[t.Name];
                if (i == null) Add((T)t.Copy());
                else i.Value = t.Value;
            }
        }
    }

    [Serializable]
    public class PropertyList : InfoList<PropertyInfo, PropertyList> { }

    [Serializable]
    public class ParameterList : InfoList<ParameterInfo, ParameterList>
    {
        /// <summary>Multiplies the value and default of every length parameter; angles and other values stay.</summary>
        public void Scale(double scale)
        {
            foreach (ParameterInfo p in this)
            {
                if (!p.IsLength) continue;
                p.Value = ScaleValue(p.Value, scale);
                p.DefaultValue = ScaleValue(p.DefaultValue, scale);
            }
        }

        static string ScaleValue(string s, double scale)
        {
            double d;
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return s;
            return (d * scale).ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>"name=value,name=value" in list order.</summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (ParameterInfo p in this)
            {
                if (sb.Length > 0) sb.Append(',');
                sb.Append(p.Name).Append('=').Append(p.Value);
            }
            return sb.ToString();
        }
    }
}
