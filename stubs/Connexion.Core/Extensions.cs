// Stand-in for the host engine: the extension methods that the parts call.
using System.Collections.Generic;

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
    }
}
