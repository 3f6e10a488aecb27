/*
 * Turns a bound object into a list of value-and-command pairs, one for each entry of
 * DisplayItemList, so a template can show chosen properties of any object together with the
 * command tied to each. The class derives from UIElement so that DisplayItemList can be a
 * dependency property and be set through a binding. Conversion is one-way, and ConvertBack throws.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Weltezo.UI.GUI
{
    /*
     * this Class interprets and transforms the given value into the source value.
     */
    public class DynamicBindingConverter : UIElement,IValueConverter
    {
        public List<DisplayMemberItem> DisplayItemList
        {
            get { return (List<DisplayMemberItem>)GetValue(DisplayItemListProperty); }
            set { SetValue(DisplayItemListProperty,value); }

        }

        /// <summary>
        /// No default value is registered, so the list stays null until it is set, and Convert then
        /// returns an empty string.
        /// </summary>
        public static readonly DependencyProperty DisplayItemListProperty = DependencyProperty.Register("DisplayItemList", typeof(List<DisplayMemberItem>), typeof(DynamicBindingConverter));

        public class ValueCommandPair
        {
            private object elementValue;
            public object ElementValue
            {
                get { return elementValue; }
                set { elementValue = value; }
            }
            private RoutedUICommand command;
            public RoutedUICommand Command
            {
                get { return command; }
                set { command = value; }
            }
        
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            List<ValueCommandPair> valueCommandPairList = new List<ValueCommandPair>();
            
            if (DisplayItemList != null)
            {
                var displayItemL = DisplayItemList;
                if (displayItemL != null)
                {
                    // Pairs come out in the same order as the entries of DisplayItemList, so a
                    // template can index them by position.
                    foreach (DisplayMemberItem item in displayItemL)
                    {
                        ValueCommandPair pair = new ValueCommandPair();

                        // Reflection reads the property named by item.Name from the runtime type
                        // of value; for example, Name "Caption" yields value.Caption. A null
                        // value, or a name the type lacks, throws here.
                        pair.ElementValue = value.GetType().GetProperty(item.Name).GetValue(value, null);
                        pair.Command = item.CommandCalledOnPropertyValueChanged;
                        
                        valueCommandPairList.Add(pair);
                    }
                }
                return valueCommandPairList;
            }
            else return "";
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException("not implemented and not supported");
        }
    }
}
