// Stand-in for the plant host's common drawing-object library (Autodesk.ZenlaTro.PnPCommonDbx): the
// fields of a tag format; written from the callers in this repo.
namespace Autodesk.ZenlaTro.PnPCommonDbx
{
    /// <summary>Where a tag field's value comes from: a property of the object, or fixed text.</summary>
    public enum FormatSource { fsProperty, fsText }

    /// <summary>One segment of a tag: its value followed by its delimiter.</summary>
    public class FormatField
    {
        public FormatField(FormatSource source, string propertyName, string value, string delimiter)
        {
            meSource = source; msPropertyName = propertyName; msValue = value; msDelimiter = delimiter;
        }

        public FormatSource meSource;
        public string msPropertyName;
        public string msValue;
        public string msDelimiter;
    }
}
