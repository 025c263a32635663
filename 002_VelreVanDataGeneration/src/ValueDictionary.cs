/*
 * Stores rows of string fields with a case-insensitive column-name-to-index map, and picks random
 * rows or values from them. Both constructors treat the first item as the header. Text lines are
 * first split on '^'. Picked rows are wrapped in RowData along with this dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace VelreVan.DataGeneration
{
    public class ValueDictionary : IEnumerable<IList<string>>
    {
        /// <summary>
        /// Default starts with no column names and no rows until SetColumnNames or Add fills it.
        /// </summary>
        public static readonly ValueDictionary Default = new ValueDictionary();
        private static readonly char[] _separators = {'^'};
        private static readonly string[] _empty = new string[0];

        private readonly Random _random = new Random();
        private readonly List<IList<string>> _values = new List<IList<string>>();
        private readonly Dictionary<string, int> _columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        internal ValueDictionary()
        {
        }

        internal ValueDictionary(IEnumerable<string> data)
        {
            bool isFirst = true;
            foreach (var line in data)
            {
                var parts = line.Split(_separators);
                // The first item only sets column names, so single-line input yields an empty
                // dictionary.
                if (isFirst)
                {
                    isFirst = false;
                    SetColumnNames(parts);
                    continue;
                }
                _values.Add(parts);
            }
        }

        internal ValueDictionary(IEnumerable<IList<string>> data)
        {
            bool isFirst = true;
            foreach (var line in data)
            {
                if (isFirst)
                {
                    isFirst = false;
                    SetColumnNames(line);
                    continue;
                }
                _values.Add(line);
            }
        }

        public void SetColumnNames(IEnumerable<string> columnNames)
        {
            int index = -1;
            foreach (var columnName in columnNames)
            {
                index++;
                // Duplicate names keep the last index: for headers "a^b^a", "a" maps to 2.
                if (_columns.ContainsKey(columnName))
                    _columns[columnName] = index;
                else
                    _columns.Add(columnName, index);
            }
        }

        internal int GetIndexByName(string name)
        {
            int index;
            return _columns.TryGetValue(name, out index) ? index : -1;
        }

        internal Random Random { get { return _random; } }

        /// <summary>
        /// Returns the first field of a random row; an empty row and an empty dictionary both give
        /// an empty string.
        /// </summary>
        public string GetRandomValue()
        {
            if (_values.Count == 0)
                return string.Empty;
            var v = _values[_random.Next(0, Count)];
            return v.Count > 0 ? v[0] : string.Empty;
        }

        public RowData GetRandomRow()
        {
            // With no rows, RowData receives a shared zero-length array instead of a stored row.
            return _values.Count == 0
                ? new RowData(this, _empty)
                : new RowData(this, _values[_random.Next(0, Count)]);
        }

        /// <summary>
        /// Each call picks a fresh random row, so two calls may read different rows.
        /// </summary>
        public string GetRandomValue(int columnIndex)
        {
            return GetRandomRow()[columnIndex];
        }

        /// <summary>
        /// Rows are stored as given, with no check against the number of columns.
        /// </summary>
        public void Add(IList<string> items)
        {
            _values.Add(items);
        }

        public int Count { get { return _values.Count; } }

        public IEnumerator<IList<string>> GetEnumerator()
        {
            return _values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
