/*
 * Compares locations by an ordered list of key selectors, each ascending or descending, for use as
 * a sort comparer; the first selector that tells two locations apart decides. Ascending or
 * Descending starts a comparer with one key. ThenByAscending and ThenByDescending append further
 * keys to that same instance and return it.
 */
using System;
using System.Collections.Generic;
using VpnSDK.Public.Interfaces;
using DynamicData.Binding;

namespace RalraNex
{
    public class LocationsComparer : List<SortExpression<ILocation>>, IComparer<ILocation>
    {
        public static LocationsComparer Ascending(Func<ILocation, IComparable> expression)
        {
            return new LocationsComparer { new SortExpression<ILocation>(expression) };
        }

        public static LocationsComparer Descending(Func<ILocation, IComparable> expression)
        {
            return new LocationsComparer { new SortExpression<ILocation>(expression, SortDirection.Descending) };
        }

        public int Compare(ILocation x, ILocation y)
        {
            // With no expressions every pair is equal, even null against non-null, because the
            // null checks run inside the loop.
            foreach (var sortExpression in this)
            {
                if (x == null && y == null)
                {
                    continue;
                }

                if (x == null)
                {
                    return -1;
                }

                if (y == null)
                {
                    return 1;
                }

                var left = sortExpression.Expression(x);
                var right = sortExpression.Expression(y);

                if (left == null && right == null)
                {
                    continue;
                }

                // Null locations and null keys sort first whatever the direction, since only the
                // CompareTo result is negated.
                if (left == null)
                {
                    return -1;
                }

                if (right == null)
                {
                    return 1;
                }

                var result = left.CompareTo(right);

                if (result != 0)
                {
                    // Example: keys "A" and "B" give a negative result; descending negates it, so
                    // "B" comes first.
                    return sortExpression.Direction == SortDirection.Ascending ? result : -result;
                }
            }

            return 0;
        }

        public LocationsComparer ThenByAscending(Func<ILocation, IComparable> expression)
        {
            Add(new SortExpression<ILocation>(expression));
            return this;
        }

        public LocationsComparer ThenByDescending(Func<ILocation, IComparable> expression)
        {
            Add(new SortExpression<ILocation>(expression, SortDirection.Descending));
            return this;
        }

    }
}
