namespace qualetro.data
{
	/// <summary>
	/// Interface for adding and retreiving server stats.
	/// </summary>
	public interface IServerStats
	{
		/// <summary>
		/// A list of spam stats items.
		/// </summary>
		Dictionary<string, SpamStatsItem> SpamStats { get; set; }
	}
}
