/*
 * Holds a report's keyed data. An indexed key list gives every Key a position, and each
 * DataLineItem row stores its cells in an array addressed by that position. Keys are only appended
 * or renamed in place, so positions stay stable. Add grows every row's array whenever the key
 * count passes the shared line item capacity. Subclasses supply the rows through GetEnumerator.
 * CalculateAll first links every row back to this object, which row lookups need, and then lets
 * the configured columns fill their fields in dependency order.
 */
using PRIVARA.Config;
using PRIVARA.Core;
using PRIVARA.Databases;

namespace PRIVARA.Reporting
{
    abstract class AbstractReportData : IEnumerable<DataLineItem>
    {
        /// <summary>
        /// A key's position here is the index of its cell in every line item; KeyInfo carries its
        /// content type, date and flags.
        /// </summary>
        protected readonly IndexedList<Key, KeyInfo> keyList;

        /// <summary>
        /// Every line item's content array is kept at least this long; it starts at 128 and only
        /// grows.
        /// </summary>
        private int lineItemCapacity;

        public abstract IEnumerator<DataLineItem> GetEnumerator();

        internal int LineItemCapacity => lineItemCapacity;
        internal int ColumnCount => keyList.Count;

        protected AbstractReportData()
        {
            lineItemCapacity = 128;
            keyList = new();
        }


        protected AbstractReportData(AbstractReportData other)
        {
            lineItemCapacity = other.lineItemCapacity;
            keyList = new(other.keyList);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        protected void InitializeExpressionValueProvider()
        {
            // Must run before any row lookup, because DataLineItem.Get and Set resolve keys
            // through the report data set here.
            foreach (DataLineItem lineItem in this)
            {
                lineItem.SetReportData(this);
            }
        }

        internal void CalculateAll(ReportConfiguration reportConfiguration)
        {
            InitializeExpressionValueProvider();
            // Columns arrive so that those a column requires are calculated before it.
            foreach (ReportingColumn column in reportConfiguration.ColumnCollection.GetColumnsOrderedByDependency())
            {
                column.CalculateDataField(this);
            }
        }

        internal int Add(Key key, ContentType contentType)
        {
            return Add(key, new KeyInfo(contentType));
        }

        internal int Add(Key key, ContentType contentType, int flags)
        {
            return Add(key, new KeyInfo(contentType, flags));
        }

        internal int Add(Key key, ContentType contentType, Date date, int flags)
        {
            return Add(key, new KeyInfo(contentType, date, flags));
        }

        internal int Add(Key key, KeyInfo keyInfo)
        {
            // A duplicate key returns its existing position and the new KeyInfo is dropped. A new
            // key is appended, so with 3 keys present it gets index 3.
            int index = keyList.GetIndex(key);
            if (index < 0)
            {
                index = keyList.Count;
                keyList.Add(key, keyInfo);
                // Gives every row a cell for the new key before any caller writes to that index.
                EnsureLineItemCapacity(keyList.Count);
            }
            return index;
        }

        internal bool ContainsKey(Key key)
        {
            return keyList.Contains(key);
        }

        internal void EnsureLineItemCapacity(int minCapacity)
        {
            if (minCapacity > lineItemCapacity)
            {
                // Capacity becomes the value Tools.NextOrEqualPowerOfTwo returns, and each row is
                // grown to it; rows are never shrunk here.
                lineItemCapacity = Tools.NextOrEqualPowerOfTwo(minCapacity);
                foreach (DataLineItem lineItem in this)
                {
                    lineItem.EnsureCapacity(lineItemCapacity);
                }
            }
        }

        internal int GetDataIndex(Key key)
        {
            return keyList.GetIndex(key);
        }

        internal Date GetDate(Key key)
        {
            // An unknown key gets a default Date and an unknown key's content type is Blob, rather
            // than an error.
            return keyList.TryGetValue(key, out KeyInfo keyInfo) ? keyInfo.Date : new();
        }

        internal ContentType GetContentType(Key key)
        {
            return keyList.TryGetValue(key, out KeyInfo keyInfo) ? keyInfo.ContentType : ContentType.Blob;
        }

        internal List<Key> GetKeyListForDrilldown()
        {
            List<Key> result = new(keyList.Count);
            foreach (var pair in keyList)
            {
                if (pair.Value.ContentType.IsSuitableForDrilldown())
                {
                    result.Add(pair.Key);
                }
            }
            // Sorted by Key.CompareTo, so the result does not depend on the order in which keys
            // were added.
            result.Sort(static (a, b) => a.CompareTo(b));
            return result;
        }

        internal void AddKeyPrefixForNonDrilldownKeys(string prefix, Date refDate)
        {
            // With no prefix, only missing dates are filled with the reference date, and keys keep
            // their text.
            if (string.IsNullOrEmpty(prefix))
            {
                for (int i = 0; i < keyList.Count; i++)
                {
                    if (keyList[i].Date.IsNull)
                    {
                        keyList[i].Date = refDate;
                    }
                }
                return;
            }
            for (int i = 0; i < keyList.Count; i++)
            {
                if (keyList[i].Date.IsNull)
                {
                    keyList[i].Date = refDate;    
                }
                if (!keyList[i].IsSuitableForDrilldown)
                {
                    Key key = keyList.GetKey(i);
                    // Renames in place at position i with the same KeyInfo, so each row's cell
                    // index for this key stays valid; only the key text gains the prefix.
                    keyList.ReplaceAt(i, Key.New(prefix + key.ToKeyString()), keyList[i]);
                }
            }
        }
    }
}
