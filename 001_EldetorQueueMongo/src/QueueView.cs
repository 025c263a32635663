namespace Eldetor.Queue.Mongo
{
	/// <summary>
	///     Enum QueueView
	/// </summary>
	public enum QueueView
	{
		/// <summary>
		/// Queue shoing the messages
		/// </summary>
		Messages,

		/// <summary>
		/// Queue showing the settings
		/// </summary>
		Settings
	}
}
