/*
 * One report row: an array of content cells, positioned by the key list of the AbstractReportData
 * it is linked to, plus the trade's text as its leaf string. Get and Set resolve a key to its cell
 * through that report data, so SetReportData must be called first. Unknown keys read as null, and
 * writes to them are ignored.
 */
using PRIVARA.Core;

namespace PRIVARA.Reporting
{
    using Database = PRIVARA.Databases.Database;

    class DataLineItem : IExpressionValueProvider
    {
        internal int Capacity => content.Length;
        internal IContent this[int index]
        {
            get { return content![index]; }
            set { content![index] = value; }
        }
        internal string LeafString => leafString;
        private IContent[] content;
        private AbstractReportData? reportData;
        private readonly string leafString;

        internal DataLineItem(DataLineItem item)
        {
            reportData = null;
            leafString = item.leafString;
            // Cloning the array copies the cell references, not the cells, and the copy is not
            // linked to any report data until SetReportData is called.
            content = (IContent[])item.content.Clone();
        }

        internal DataLineItem(int capacity, Trade trade)
        {
            reportData = null;
            leafString = trade.ToString();
            content = new IContent[capacity];
        }

        internal void SetReportData(AbstractReportData reportData)
        {
            this.reportData = reportData;
        }

        internal void EnsureCapacity(int minCapacity)
        {
            if (content.Length < minCapacity)
            {
                var oldContent = content;
                // Grows to exactly minCapacity, keeping the existing cells; the new cells start as
                // null.
                content = new IContent[minCapacity];
                Array.Copy(oldContent, content, oldContent.Length);
            }
        }


        public object GetExpressionValue(Key key)
        {
            return Get(key)?.ExpressionValue!;
        }
        internal IContent? Get(Key key)
        {
            int index = reportData!.GetDataIndex(key);
            return index < 0 ? null : content![index];
        }
        internal void Set(Key key, IContent? newContent)
        {
            int index = reportData!.GetDataIndex(key);
            if (index < 0)
            {
                return;
            }
            content[index] = newContent!;
        }
    }
}
