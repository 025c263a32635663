namespace Eldetor.Queue.Mongo
{
    /// <summary>
	///     Enum SortOrder
	/// </summary>
	public enum SortOrder
    {
        /// <summary>
        /// The ascending
        /// </summary>
        Ascending,

        /// <summary>
        /// The descending
        /// </summary>
        Descending
    }
}
