// Stand-in for Xceed's Extended WPF Toolkit DateTimePicker, which no registry here serves. It holds only
// what DataViewer uses: a text box that shows Value formatted with FormatString and takes typed text that
// parses with FormatString as the new Value.
using System;
using System.Globalization;
using System.Windows;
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
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(DateTime?), typeof(DateTimePicker), new PropertyMetadata(null, onValueChanged));

        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(
            nameof(ValueChanged), RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<object>), typeof(DateTimePicker));

        public DateTimeFormat Format { get; set; }

        public string FormatString { get; set; }

        public DateTime? Value
        {
            get { return (DateTime?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public event RoutedPropertyChangedEventHandler<object> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        private static void onValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var picker = (DateTimePicker)d;
            var value = (DateTime?)e.NewValue;
            // Format is ignored here, and the text always uses FormatString with the invariant
            // culture. Xceed's picker applies FormatString only when Format is Custom and formats
            // with its CultureInfo property.
            picker.Text = value.HasValue ? value.Value.ToString(picker.FormatString, CultureInfo.InvariantCulture) : "";
            picker.RaiseEvent(new RoutedPropertyChangedEventArgs<object>(e.OldValue, e.NewValue, ValueChangedEvent));
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (DateTime.TryParseExact(Text, FormatString, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime typed) && typed != Value)
            {
                Value = typed;
            }
        }
    }
}
