/*
 * Declares an attached property that lets any element carry a nullable ListSortDirection, with
 * null as the default. Views read and write it through the static GetSortDirection and
 * SetSortDirection pair.
 */
using System.Windows;
using System.ComponentModel;
using System.Windows.Controls;
namespace QuavaVia.Model
{
    
    public static class SortIndicator
    {
        public static readonly DependencyProperty SortDirectionProperty =
            DependencyProperty.RegisterAttached("SortDirection", typeof(ListSortDirection?), typeof(SortIndicator), new PropertyMetadata(null));

        public static ListSortDirection? GetSortDirection(DependencyObject obj)
        {
            return (ListSortDirection?)obj.GetValue(SortDirectionProperty);
        }

        public static void SetSortDirection(DependencyObject obj, ListSortDirection? value)
        {
            obj.SetValue(SortDirectionProperty, value);
        }
    }
}
