/*
 * Defines two WPF attached properties: one carries a DateTime from a WindowsFormsHost into the
 * Windows Forms DateTimePicker it hosts, and the other stores a filter string on any element
 * through accessors that accept null.
 */
using System.Windows;
using System.Windows.Forms.Integration;

namespace UI.AttachedProperties
{
    public static class Attached
    {
        public static readonly DependencyProperty DateTimeProperty =
            DependencyProperty.RegisterAttached("DateTimeProperty", typeof(DateTime), typeof(Attached), new PropertyMetadata(DateTimeChanged));
        
        public static DateTime GetDateTimeProperty(WindowsFormsHost o)
        {
            return (DateTime)o.GetValue(DateTimeProperty);
        }
        public static void SetDateTimeProperty(WindowsFormsHost o, DateTime value)
        {
            o.SetValue(DateTimeProperty, value);
        }

        /// <summary>
        /// This acts only when the host's child is a DateTimePicker and the new value differs from
        /// the picker's. Values below DateTimePicker.MinimumDateTime, such as default(DateTime),
        /// are raised to that minimum because the picker refuses smaller values.
        /// </summary>
        private static void DateTimeChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var picker = (sender as WindowsFormsHost)?.Child as System.Windows.Forms.DateTimePicker;
            var value = e.NewValue as DateTime?;
            if (picker != null && value.HasValue && picker.Value != value.Value)
            {
                if (value.Value < System.Windows.Forms.DateTimePicker.MinimumDateTime)
                {
                    picker.Value = System.Windows.Forms.DateTimePicker.MinimumDateTime;
                }
                else
                {
                    picker.Value = value.Value;
                }
            }
        }

        public static readonly DependencyProperty FilterProperty =
            DependencyProperty.RegisterAttached("FilterProperty", typeof(string), typeof(Attached), new UIPropertyMetadata(null));


        /// <summary>
        /// A null object yields an empty string. Otherwise the stored value is returned, which is
        /// null by default.
        /// </summary>
        public static string GetFilter(DependencyObject obj)
        {
            if (obj is null)
            {
                return string.Empty;
            }
            return (string)obj.GetValue(FilterProperty);
        }

        public static void SetFilter(DependencyObject obj, string value)
        {
            obj?.SetValue(FilterProperty, value);
        }
    }
}
