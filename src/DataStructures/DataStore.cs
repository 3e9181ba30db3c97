using System;
using System.Collections;
using System.Data;

namespace PRIVARA
{
    /// <summary>
    /// Holds the saved queries in list order and the data set. Lookups by title scan the list and
    /// act on the first match only, except RenameQuery, which renames every match.
    /// </summary>
    [Serializable]
    /// <summary>
    /// Stores queries and database
    /// </summary>
    public class DataStore
    {
        /// <summary>
        /// Queries with title and notes are stored in this list
        /// </summary>
        public ArrayList querylist = null;

        /// <summary>
        /// Database object
        /// </summary>
        public DataSet dset = null;

        /// <summary>
        /// Initial constructor
        /// </summary>
        public DataStore()
        {
            querylist = new ArrayList();
            // The data set stays null until AssignDataSet is called.
            dset = null;
        }

        /// <summary>
        /// Assign data set
        /// </summary>
        /// <param name="dset"></param>
        public void AssignDataSet(DataSet dset)
        {
            // Stores the caller's reference; later changes to that DataSet are seen here.
            this.dset = dset;
        }

        /// <summary>
        /// Check whether title is unique
        /// </summary>
        /// <param name="title"></param>
        /// <returns></returns>
        public Boolean Unique(string title)
        {
            foreach (Query q in querylist)
            {
                // Titles match when string.CompareTo returns 0, which is a culture-sensitive
                // comparison.
                if (q.GetT().CompareTo(title) == 0) { return false; }
            }

            return true;
        }

        /// <summary>
        /// Add new query object or if exists change query and purge notes
        /// </summary>
        /// <param name="query"></param>
        /// <param name="title"></param>
        /// <param name="rtf"></param>
        /// <returns></returns>
        public Query AddQuery(string query, string title, string rtf)
        {
            foreach (Query q in querylist)
            {
                // For an existing title, the entry and its note are kept while the query and RTF
                // are replaced. Null is returned in that case, so null means the entry was
                // updated, not that the call failed.
                if (q.GetT().CompareTo(title) == 0) { q.SetQ(query); q.SetR(rtf); return null; }
            }

            Query q2 = new Query(query, title, rtf);
            querylist.Add(q2);

            return q2;
        }

        /// <summary>
        /// Set notes for query specifying title
        /// </summary>
        /// <param name="note"></param>
        /// <param name="title"></param>
        /// <returns></returns>
        public Boolean AddNote(string note, string title)
        {
            foreach (Query q in querylist)
            {
                // Returns false when no query has this title, and the note is then not stored
                // anywhere.
                if (q.GetT().CompareTo(title) == 0) { q.SetN(note); return true; }
            }
            return false;
        }

        /// <summary>
        /// Return query note specified by query title
        /// </summary>
        /// <param name="title"></param>
        /// <returns></returns>
        public string GetNote(string title)
        {
            foreach (Query q in querylist)
            {
                // A missing title returns "", while a query whose note was never set returns null.
                if (q.GetT().CompareTo(title) == 0) { return q.GetN(); }
            }
            return "";
        }

        /// <summary>
        /// Return plain query text as typed using query title
        /// </summary>
        /// <param name="title"></param>
        /// <returns></returns>
        public string GetQuery(string title)
        {
            foreach (Query q in querylist)
            {
                if (q.GetT().CompareTo(title) == 0) { return q.GetQ(); }
            }
            return "";
        }

        /// <summary>
        /// Return rich text (rtf) query
        /// </summary>
        /// <param name="title"></param>
        /// <returns></returns>
        public string GetQueryRtf(string title)
        {
            foreach (Query q in querylist)
            {
                if (q.GetT().CompareTo(title) == 0) { return q.GetR(); }
            }
            return "";
        }

        /// <summary>
        /// Rename query title for the query specified by original title
        /// </summary>
        /// <param name="title"></param>
        /// <param name="newtitle"></param>
        public void RenameQuery(string title, string newtitle)
        {
            foreach (Query q in querylist)
            {
                // Does not stop at the first match and does not check that newtitle is unused. If
                // the new title duplicates another, lookups reach only the earlier entry in list
                // order.
                if (q.GetT().CompareTo(title) == 0) { q.SetT(newtitle); }
            }
        }

        /// <summary>
        /// Delete query with the specified title
        /// </summary>
        /// <param name="title"></param>
        /// <returns></returns>
        public Boolean DeleteQuery(string title)
        {
            foreach (Query q in querylist)
            {
                // Returning right after Remove keeps the foreach from advancing an enumerator that
                // the removal has invalidated.
                if (q.GetT().CompareTo(title) == 0) { querylist.Remove(q); return true; }
            }

            return false;
        }        
        
    }
}
