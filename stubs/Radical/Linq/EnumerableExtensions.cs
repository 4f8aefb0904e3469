// Stand-in for the Radical framework's LINQ extensions (Topics.Radical.Linq).
using System;
using System.Collections.Generic;

namespace Topics.Radical.Linq
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Runs the action on every element at once and gives back the same sequence.
        /// </summary>
        public static IEnumerable<T> ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }

            return source;
        }
    }
}
