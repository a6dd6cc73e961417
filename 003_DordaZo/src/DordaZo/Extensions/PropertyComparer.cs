/*
 * Orders two items by the value of one property, for sorting in either direction. Null items come
 * before non-null ones in ascending order and after them in descending order. Property values that
 * implement IComparable are compared directly. Other values are compared by their ToString text,
 * and when x is not IComparable, a lone null value ranks first before the direction is applied.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DordaZo.Extensions
{
    public partial class PropertyComparer<T> : IComparer<T>
    {
        private readonly PropertyDescriptor _prop;
        private readonly ListSortDirection _direction;

        public PropertyComparer(PropertyDescriptor prop, ListSortDirection direction)
        {
            _prop = prop;
            _direction = direction;
        }

        public int Compare(T x, T y)
        {
            //return 0 if they are both null
            if (x is null && y is null)
                return 0;
            if (x is null)
            {
                if (_direction != ListSortDirection.Ascending)
                    return 1;
                else
                    return -1;
            }
            if (y is null)
            {
                if (_direction != ListSortDirection.Ascending)
                    return -1;
                else
                    return 1;
            }
            object? xValue = _prop.GetValue(x);
            object? yValue = _prop.GetValue(y);
            int results;

            if (xValue is IComparable)
                results = ((IComparable)xValue).CompareTo(yValue);
            else if (xValue is not null && yValue is not null)
                results = xValue.ToString().CompareTo(yValue.ToString());
            else if (xValue is null && yValue is null)
                results = 0;
            else if (xValue is null)
                results = -1;
            else
                results = 1;

            // Descending order negates the result; for example, int values 3 and 5 give -1, which
            // becomes 1.
            if (_direction != ListSortDirection.Ascending)
                results = -results;

            return results;
        }
    }
}
