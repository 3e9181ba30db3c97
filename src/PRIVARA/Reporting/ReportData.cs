/*
 * Final report data built from a ReportDataBuilder. The line items of all trades are flattened
 * into one list in trade order, and the builder's breakdown values per key are kept, after
 * duplicates are removed. Each item is then linked back to this object. Simple keys whose values
 * are null in every item are hidden, so KeyList and SimpleKeyList skip them.
 */
using System.Collections;
using System.Collections.Generic;
using PRIVARA.Core;
using PRIVARA.Databases;

namespace PRIVARA.Reporting
{
    internal class ReportData : AbstractReportData
    {
        private readonly List<DataLineItem> itemList;
        private readonly Dictionary<Key, List<IContent>> breakdownsForKey;

        internal IEnumerable<Key> KeyList => keyList.GetKeys(ki => !ki.IsHidden);

        internal IEnumerable<Key> SimpleKeyList => keyList.GetKeys(ki => ki.IsSimple && !ki.IsHidden);

        internal List<DataLineItem> ItemList => itemList;

        internal ReportData()
        {
            itemList = [];
            breakdownsForKey = [];
        }

        internal ReportData(ReportDataBuilder builder) : base(builder)
        {
            breakdownsForKey = builder.GetBreakdownsForKey();
            itemList = [];
            // Trade groups are appended in builder order, so the items of one trade stay
            // contiguous in the list.
            for (int t = 0; t < builder.TradeCount; ++t)
                itemList.AddRange(builder.LineItems(t));

            foreach (var item in itemList)
                item.SetReportData(this);

            HideIrrelevantFields();
        }

        internal List<IContent> GetBreakdownsForKey(Key key)
        {
            // Returns null, not an empty list, for a key that has no breakdowns.
            if (breakdownsForKey.TryGetValue(key, out List<IContent> value))
                return value;

            return null;
        }

        internal SimpleReportingColumn CloneColumnForReporting(Key key)
        {
            SimpleReportingColumn rc = null;
            // Returns null for an unknown key. Otherwise the new column reads its values from the
            // key's position in each line item.
            if (keyList.TryGetValue(key, out KeyInfo ki, out int dataIndex))
                rc = new SimpleReportingColumn(ki.ContentType, key) { DataIndex = dataIndex };

            return rc;
        }

        public override IEnumerator<DataLineItem> GetEnumerator()
        {
            return itemList.GetEnumerator();
        }

        private void HideIrrelevantFields()
        {
            // Position d is the same in keyList and in every item, so item[d] is that key's value.
            // A simple key is hidden only if no item holds a non-null value for it. An empty item
            // list therefore hides every simple key.
            for (int d = 0; d < keyList.Count; d++)
            {
                if (keyList[d].IsSimple)
                {
                    bool remove = true;
                    foreach (var item in itemList)
                    {
                        if (item[d] != null && !item[d].IsNull)
                        {
                            remove = false;
                            break;
                        }
                    }
                    if (remove)
                        keyList[d].Hide();
                }
            }
        }
    }
}
