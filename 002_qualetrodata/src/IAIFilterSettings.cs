namespace qualetro.data
{
	/// <summary>
	/// Settings used for AI based spam filtering.
	/// </summary>
	public interface IAIFilterSettings
	{
		string ApiKey { get; set; }
		bool Enable { get; set; }
		string EndPoint { get; set; }
		int MaxSize { get; set; }
		string Model { get; set; }
		/// <summary>
		/// Chooses reject, quarantine or nothing when this filter flags a message.
		/// </summary>
		SpamAction SpamAction { get; set; }
		/// <summary>
		/// Persists the current property values.
		/// </summary>
		Task UpdateAsync();
	}
}
