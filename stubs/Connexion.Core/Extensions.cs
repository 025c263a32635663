// Stand-in for the host engine: the extension methods that the parts call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Connexion.Core
{
    public static class Extensions
    {
        /// <summary>
        /// Joins the items' text with the separator; an empty sequence gives an empty string.
        /// </summary>
        public static string Stringify<T>(this IEnumerable<T> items, string separator)
        {
            return string.Join(separator, items);
        }

        /// <summary>The messages of the exception and its inner exceptions, outermost first.</summary>
        public static string GetExceptionChain(this Exception exception, bool includeStack = false)
        {
            var parts = new List<string>();
            for (var ex = exception; ex != null; ex = ex.InnerException)
                parts.Add(ex.GetType().Name + ": " + ex.Message + (includeStack ? Environment.NewLine + ex.StackTrace : ""));
            return string.Join(" --> ", parts);
        }

        public static T AddWithReturn<T>(this ICollection<T> items, T item)
        {
            items.Add(item);
            return item;
        }

        public static bool ContainsAll<T>(this IEnumerable<T> items, IEnumerable<T> required)
        {
            return required.All(items.Contains);
        }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }
}
