namespace ColonyAddonCreator
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Globalization;
    using System.Windows.Forms;

    // List editors show a summary of what's in the list (and "(none - click ... to add)"
    // when empty) instead of just the item count, so something blank reads as "nothing
    // set" rather than as a mystery. The expand arrow and the ... editor are untouched.
    public class ListSummaryConverter : CollectionConverter
    {
        /// <summary>
        /// Only a list's text form changes. Items are shown by their own ToString, joined by ";  ",
        /// e.g. "A;  B".
        /// </summary>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            IList list = value as IList;
            if (destinationType == typeof(string) && list != null)
            {
                if (list.Count == 0) return "(none - click ... to add)";
                System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
                foreach (object item in list) parts.Add(item.ToString());
                return string.Join(";  ", parts.ToArray());
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
