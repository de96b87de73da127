/*
 * Stand-in for Extended.Wpf.Toolkit's DateTimePicker, which NuGet does not serve. A text box that
 * shows Value in FormatString and reads the typed text back, with the members OrderQurey uses.
 */
using System;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public enum DateTimeFormat
    {
        Custom
    }

    public class DateTimePicker : TextBox
    {
        public DateTimeFormat Format { get; set; }

        public string FormatString { get; set; }

        public DateTime? Value
        {
            get
            {
                DateTime typed;
                return DateTime.TryParse(Text, out typed) ? typed : (DateTime?)null;
            }
            set
            {
                Text = value?.ToString(FormatString);
            }
        }
    }
}
