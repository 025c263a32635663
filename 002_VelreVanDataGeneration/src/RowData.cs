/*
 * Holds one row of string values together with a ValueDictionary that maps column names to
 * indexes, so a value can be read by position or by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Connexion.Core;

namespace VelreVan.DataGeneration
{
    public class RowData
    {
        public static readonly RowData Default = new RowData(ValueDictionary.Default, new List<string>(0));

        private readonly ValueDictionary _dictionary;
        private readonly IList<string> _values;

        internal RowData(ValueDictionary dictionary, IList<string> values)
        {
            _dictionary = dictionary;
            _values = values;
        }

        public string this[string name] { get { return this[_dictionary.GetIndexByName(name)]; } }
        /// <summary>
        /// Any index outside 0..Count-1, including whatever GetIndexByName returns for an unknown
        /// name, reads as an empty string; Default has no values, so every read on it is empty.
        /// </summary>
        public string this[int index] { get { return (index >= 0 && index < _values.Count) ? _values[index] : string.Empty; } }
        public IList<string> Values { get { return _values; } }

        public int Count { get { return _values.Count; } }

        public override string ToString()
        {
            return _values.Stringify("^");
        }
    }
}
