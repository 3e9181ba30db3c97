/*
 * Collects report line items grouped per trade, together with lists of breakdown values per key,
 * before they become a ReportData. Keys are registered through the inherited Add, whose returned
 * index is where that key's value sits in every line item. Items are added either as a new trade
 * group or into an existing group by its position. Builders can be merged with UnionWith, filtered
 * by a boolean expression, and extended with reference-date and reporting-structure level columns.
 * Breakdown lists are de-duplicated in place when GetBreakdownsForKey hands them out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PRIVARA.Core;
using PRIVARA.Databases;

namespace PRIVARA.Reporting
{
    internal class ReportDataBuilder : AbstractReportData
    {
        private readonly List<Tuple<Trade, List<DataLineItem>>> tradeItemList;
        private readonly Dictionary<Key, List<IContent>> breakdownsForKey;

        /// <summary>
        /// The index is the position of a trade group. It shifts when FilterTradesByCondition drops
        /// groups that have become empty.
        /// </summary>
        internal Trade this[int index] => tradeItemList[index].Item1;

        internal int TradeCount => tradeItemList.Count;

        internal ReportDataBuilder()
        {
            tradeItemList = [];
            breakdownsForKey = [];
        }

        public override IEnumerator<DataLineItem> GetEnumerator()
        {
            foreach (var tradeAndLines in tradeItemList)
                foreach (var item in tradeAndLines.Item2)
                    yield return item;
        }

        internal List<DataLineItem> LineItems(int index)
        {
            return tradeItemList[index].Item2;
        }

        internal void EnsureTradeCapacity(int minCapacity)
        {
            tradeItemList.EnsureCapacity(minCapacity);
        }

        /// <summary>
        /// Always starts a new group, even when the trade already has one.
        /// </summary>
        internal void Append(Trade trade, DataLineItem item)
        {
            List<DataLineItem> list = new List<DataLineItem>();
            list.Add(item);
            tradeItemList.Add(new Tuple<Trade, List<DataLineItem>>(trade, list));
        }

        internal void Append(int index, DataLineItem item)
        {
            tradeItemList[index].Item2.Add(item);
        }

        internal void AppendBreakdown(Key key, IContent value)
        {
            // The key is registered with the value's content type before the value is stored.
            Add(key, value.ContentType);
            if (breakdownsForKey.TryGetValue(key, out List<IContent> contents))
                contents.Add(value);
            else
            {
                contents = [];
                contents.Add(value);
                breakdownsForKey.Add(key, contents);
            }
        }

        internal void SetReferenceDate(Date date)
        {
            // The date is written into every item present now. Items appended later don't receive
            // it.
            int refIndex = Add(StaticDataEnum.ReferenceDate.ToKey(), ContentType.Date, 3);
            foreach (var tradeItem in tradeItemList)
                foreach (var item in tradeItem.Item2)
                    item[refIndex] = date;
        }

        internal void FilterTradesByCondition(Expression condition)
        {
            // Null, empty or non-boolean conditions leave every item in place. So does a condition
            // needing a key this builder lacks.
            if (condition is null || condition.IsEmpty)
                return;

            if (!condition.ReturnType.IsBool())
            {
                PRIVARAApplication.Message($"Condition in ReportingStructure is not boolean and hence ignored! Condition = {condition.ToString()}{Environment.NewLine}");
                return;
            }

            condition.GetRequiredKeys();
            foreach (var key in condition.GetRequiredKeys())
                if (!keyList.Contains(key))
                    return;

            InitializeExpressionValueProvider();
            // An item is removed only when the condition evaluates to false. A non-bool result
            // keeps the item.
            RemoveAll(a =>
            {
                object result = condition.Evaluate(a);
                if (result is bool)
                    return !((bool)result);

                return false;
            });
        }

        private void RemoveAll(Predicate<DataLineItem> predicate)
        {
            foreach (var item in tradeItemList)
                item.Item2.RemoveAll(v => predicate.Invoke(v));

            // Trades left with no items are dropped, which shifts the positions of later trade
            // groups.
            tradeItemList.RemoveAll(t => t.Item2.Count == 0);
        }

        internal void ApplyReportingStructure(ReportingStructure reportingStructure)
        {
            int maxLevel = reportingStructure.GetMaxLevel();
            // Each level below the maximum gets a text key: for example, maxLevel 3 adds Key(1)
            // and Key(2). With maxLevel 1 or less, no key is added and no item is computed.
            if (maxLevel > 1)
            {
                for (int level = 1; level < maxLevel; level++)
                {
                    Key key = new Key(level);
                    Add(key, ContentType.Text, PRIVARAGlobalSettings.ReferenceDate, 7);
                }
                foreach (var item in this)
                    reportingStructure.ComputeReportingStructureFor(item);
            }
        }

        internal Dictionary<Key, List<IContent>> GetBreakdownsForKey()
        {
            // The dictionary and its lists are returned as they are, so the caller shares them
            // with this builder.
            RemoveDuplicatesInBreakdownsForKey();
            return breakdownsForKey;
        }

        internal void UnionWith(ReportDataBuilder other, bool copyStaticValues)
        {
            List<int> staticIndexList = [];
            Dictionary<int, DataLineItem> firstLineOfTrade = [];
            // Static key positions and each trade's first line are taken before any of the other
            // builder's keys or lines are merged. This means only keys and lines already in this
            // builder are used. When a trade has several groups, the first group with items
            // supplies the line.
            if (copyStaticValues)
            {
                for (int i = 0; i < keyList.Count; i++)
                    if (keyList[i].IsStatic)
                        staticIndexList.Add(i);

                foreach (var tradeItem in tradeItemList)
                    if (tradeItem.Item2.Count > 0 && !firstLineOfTrade.ContainsKey(tradeItem.Item1.PRIVARA_ID))
                        firstLineOfTrade.Add(tradeItem.Item1.PRIVARA_ID, tradeItem.Item2[0]);
            }

            // indexMap[i] is this builder's position for the other builder's key i, and Add
            // registers any key missing here.
            int[] indexMap = new int[other.keyList.Count];
            for (int i = 0; i < indexMap.Length; i++)
                indexMap[i] = Add(other.keyList.GetKey(i), other.keyList[i]);

            foreach (var tradeItem in other.tradeItemList)
            {
                firstLineOfTrade.TryGetValue(tradeItem.Item1.PRIVARA_ID, out DataLineItem firstLine);
                List<DataLineItem> list = new(tradeItem.Item2.Count);
                foreach (DataLineItem otherItem in tradeItem.Item2)
                {
                    // LineItemCapacity is read after all of the other builder's keys have been
                    // added, so each new item has room for the merged key list.
                    DataLineItem item = new(LineItemCapacity, tradeItem.Item1);
                    for (int i = 0; i < indexMap.Length; i++)
                        item[indexMap[i]] = otherItem[i];

                    if (firstLine != null)
                        foreach (int i in staticIndexList)
                            item[i] = firstLine[i];

                    list.Add(item);
                }
                // Merged lines always form a new group for the trade, even when the trade already
                // has one here.
                tradeItemList.Add(new Tuple<Trade, List<DataLineItem>>(tradeItem.Item1, list));
            }

            UnionBreakdownsForKey(other.breakdownsForKey);
        }

        private void UnionBreakdownsForKey(Dictionary<Key, List<IContent>> otherBreakdownsForKey)
        {
            foreach (var kvp in otherBreakdownsForKey)
                foreach (var item in kvp.Value)
                    AppendBreakdown(kvp.Key, item);

            RemoveDuplicatesInBreakdownsForKey();
        }

        /// <summary>
        /// Each list is sorted, the earlier item of each equal neighbouring pair is set to null,
        /// and the nulls are then removed. For example, [b, a, b] sorts to [a, b, b], becomes [a,
        /// null, b] and ends as [a, b].
        /// </summary>
        private void RemoveDuplicatesInBreakdownsForKey()
        {
            foreach (Key key in new List<Key>(breakdownsForKey.Keys))
            {
                var list = breakdownsForKey[key];
                if (list.Count > 1)
                {
                    list.StableSort(ContentSorter.Compare);
                    bool hasDuplicate = false;
                    for (int p = 1; p < list.Count; ++p)
                    {
                        if (list[p - 1].CompareTo(list[p]) == 0)
                        {
                            list[p - 1] = null;
                            hasDuplicate = true;
                        }
                    }
                    if (hasDuplicate)
                    {
                        list.RemoveAll(a => a == null);
                        breakdownsForKey[key] = list;
                    }
                }
            }
        }
    }
}
