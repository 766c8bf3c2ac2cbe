/*
 * Sorts items of T by one property's value, read through a PropertyDescriptor and compared with
 * the default comparer for that property's type, flipping the sign for descending order. The
 * constructor and SetPropertyAndDirection both set the descriptor and comparer first and the
 * direction second.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace Elrelia.Signer.View.Helper
{
    public class PropertyComparer<T> : IComparer<T>
    {
        private PropertyDescriptor propertyDescriptor;
        private int reverse;
        private IComparer comparer;
        public PropertyComparer(PropertyDescriptor property, ListSortDirection direction)
        {
            SetPropertyDescriptor(property);
            SetListSortDirection(direction);
        }
        public int Compare(T x, T y)
        {
            // Multiplying by reverse turns a comparer result of -1 into 1 for descending order, so
            // x then sorts after y.
            return reverse * comparer.Compare(propertyDescriptor.GetValue(x), propertyDescriptor.GetValue(y));
        }
        private void SetPropertyDescriptor(PropertyDescriptor descriptor)
        {
            propertyDescriptor = descriptor;
            var comparerForPropertyType = typeof(Comparer<>).MakeGenericType(descriptor.PropertyType);
            // The property type is known only at run time, so the static Default property of
            // Comparer<PropertyType> is read by reflection; an int property yields
            // Comparer<int>.Default.
            this.comparer = (IComparer)comparerForPropertyType.InvokeMember("Default", BindingFlags.Static | BindingFlags.GetProperty | BindingFlags.Public, null, null, null);
        }
        private void SetListSortDirection(ListSortDirection direction)
        {
            reverse = direction == ListSortDirection.Ascending ? 1 : -1;
        }
        public void SetPropertyAndDirection(PropertyDescriptor descriptor, ListSortDirection direction)
        {
            SetPropertyDescriptor(descriptor);
            SetListSortDirection(direction);
        }
    }
}
