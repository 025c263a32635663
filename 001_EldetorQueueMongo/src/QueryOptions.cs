using System;

namespace Eldetor.Queue.Mongo
{
    /// <summary>
    /// Enum QueryOptions
    /// </summary>
	[Flags]
    public enum QueryOptions
    {
        /// <summary>
		/// No query options are set. This will return just the MongoMessage '_id' field.
		/// </summary>
        None                         = 0x0000,

        /// <summary>
		/// Sets the is-results-included flag true.  Causes the query to include the results data.
		/// </summary>
        IncludeResults               = 0x0001,

		/// <summary>
		/// Sets the total-count flag true. Causes the query to populate the 'TotalRecordCount' property.
		/// </summary>
        IncludeTotalCount            = 0x0002,

		/// <summary>
		/// Sets the include-message flag true. Causes the query to populate the 'MessageInfo' property.
		/// </summary>
        IncludeMessageData           = 0x0004,

		/// <summary>
		/// Sets the processing-history flag true. Causes the query to populate the 'MessageProcessingHistory' property.
		/// </summary>
        IncludeProcessingHistoryData = 0x0008
    }
}
