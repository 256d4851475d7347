// Stand-in for the maker's MVVM library (Bots.TestBench.MVVM.Core.Extensions).
using System;
using System.Collections.Generic;

namespace Bots.TestBench.MVVM.Core.Extensions
{
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (T item in items)
            {
                action(item);
            }
        }
    }
}
