using System;

namespace PRIVARA
{
    /// <summary>
    /// The Get and Set pairs read and write the public fields directly, so both routes always see
    /// the same values.
    /// </summary>
    [Serializable]
    /// <summary>
    /// Query record including original query, title of query and notes
    /// </summary>
    public class Query
    {
        /// <summary>
        /// Notes (message) for query
        /// </summary>
        public String note;

        /// <summary>
        /// Query as specified by user
        /// </summary>
        public String query;

        /// <summary>
        /// Title of the query
        /// </summary>
        public String title;

        /// <summary>
        /// Rich text version of the query (using RTF)
        /// </summary>
        public String rtf;

        /// <summary>
        /// Return query in RTF
        /// </summary>
        /// <returns></returns>
        public String GetR() { return rtf; }

        /// <summary>
        /// Return plain query text
        /// </summary>
        /// <returns></returns>
        public String GetQ() { return query; }

        /// <summary>
        /// Return note associated to query
        /// </summary>
        /// <returns></returns>
        public String GetN() { return note; }

        /// <summary>
        /// Return title of query
        /// </summary>
        /// <returns></returns>
        public String GetT() { return title; }

        /// <summary>
        /// Set notes for query
        /// </summary>
        /// <param name="note"></param>
        public void SetN(String note) { this.note = note; }

        /// <summary>
        /// Set the query text
        /// </summary>
        /// <param name="query"></param>
        public void SetQ(String query) { this.query = query; }

        /// <summary>
        /// Set the title
        /// </summary>
        /// <param name="title"></param>
        public void SetT(String title) { this.title = title; }

        /// <summary>
        /// Set RTF query
        /// </summary>
        /// <param name="rtf"></param>
        public void SetR(String rtf) { this.rtf = rtf; }

        /// <summary>
        /// The note is not set here and stays null until SetN is called.
        /// </summary>
        public Query(String query, String title, String rtf)
        {
            this.SetQ(query);
            this.SetT(title);
            this.SetR(rtf);
        }
    }
}
