using System;

namespace Eldetor.Queue.Mongo
{
    /// <summary>
    /// Contains information about a queue messages query
    /// </summary>
    public class QueryInfoHolder2
    {
        /// <summary>
        /// Gets or sets the query request.
        /// </summary>
        /// <value>
        /// The query request.
        /// </value>
        public MongoMessageQueryRequest queryRequest { get; set; }
        /// <summary>
        /// Gets or sets the query response.
        /// </summary>
        /// <value>
        /// The query response.
        /// </value>
        public MongoMessageQueryResponse queryResponse { get; set; }
        /// <summary>
        /// Gets or sets the query page.
        /// </summary>
        /// <value>
        /// The query page.
        /// </value>
        public int queryPage { get; set; }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // Rows are numbered from zero internally, so a page of 50 with queryPage 2 starts at
            // 100 and is shown as 101.
            var lower = queryPage * queryRequest.Count;
            var upper = lower + Math.Min(queryResponse.Messages.Count, queryRequest.Count);

            // Only an empty first page reports no messages; an empty later page still prints a
            // range such as "101 to 100".
            if (queryPage == 0 && queryResponse.Messages.Count == 0) return "No Messages";

            // A TotalMatches of zero is taken to mean the total is unknown, so the "of N" suffix
            // is left off.
            return queryResponse.TotalMatches == 0
                       ? string.Format("{0} to {1}", lower + 1, upper)
                       : string.Format("{0} to {1} of {2}", lower + 1, upper, queryResponse.TotalMatches);
        }
    }
}
