namespace Eldetor.Queue.Mongo
{
	/// <summary>
	/// Enum MessageExpanderImage
	/// </summary>
	public enum MessageExpanderImage
	{
		/// <summary>
		/// none
		/// </summary>
		None,

		/// <summary>
		/// Collapsed image
		/// </summary>
		Collapsed,

		/// <summary>
		/// Expanded image
		/// </summary>
		Expanded
	}
}
