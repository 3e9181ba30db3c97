/*
 * Describes a database index as a set of column keys, a uniqueness flag and a name stored
 * upper-cased and trimmed, and lets callers enumerate the columns directly. Equality and hashing
 * use only the Unique flag and the column container, so two indexes that differ only by name
 * compare equal and hash alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PRIVARA.Core;

namespace PRIVARA.Config
{
    internal class IndexDefinition : IEnumerable<Key>
    {
        private readonly KeyContainer columns;

        public string Name
        {
            get => name;
            // The setter calls ToUpperInvariant on the value, so null must not be assigned; for
            // example " ix_a " is stored as "IX_A".
            set => name = value.ToUpperInvariant().Trim();
        }
        private string name;

        public bool Unique { get; set; }

        public IEnumerable<Key> Columns => columns;

        public int ColumnCount => columns.Count;

        /// <summary>
        /// Initializes an empty index
        /// </summary>
        public IndexDefinition()
        {
            columns = new KeyContainer();
            Unique = true;
            Name = string.Empty;
        }

        public override bool Equals(object obj)
        {
            if (obj is IndexDefinition index)
            {
                // Name takes no part in the comparison, matching GetHashCode below.
                return Unique == index.Unique && columns.Equals(index.columns);
            }
            return false;
        }

        public override int GetHashCode()
        {
            return Unique.GetHashCode() ^ columns.GetHashCode();
        }

        /// <summary>
        /// Constructor cares for a deep clone of the columns
        /// </summary>
        public IndexDefinition(string name, bool unique, KeyContainer validatedColumns)
        {
            columns = new KeyContainer(validatedColumns);
            Name = name;
            Unique = unique;
        }

        /// <summary>
        /// Clears the index definition
        /// </summary>
        public void Clear()
        {
            columns.Clear();
            // Restores the same state as the parameterless constructor: no columns, unique, empty
            // name.
            Unique = true;
            Name = string.Empty;
        }

        public void AddColumn(Key key)
        {
            columns.Add(key);
        }

        public IEnumerator<Key> GetEnumerator()
        {
            return columns.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return ((System.Collections.IEnumerable)columns).GetEnumerator();
        }

        public bool IsSingleColumnIndex(Key key)
        {
            // True only for exactly one column equal to the given key; a composite index that
            // contains the key returns false.
            return columns.Count == 1 && columns.Contains(key);
        }
    }
}
