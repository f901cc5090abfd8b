/*
 * Declares AbuseIPDB check settings, with an asynchronous UpdateAsync call.
 */
namespace qualetro.data
{
	public interface IAbuseIPDbSettings
	{
		bool Enable { get; set; }
		string Key { get; set; }
		int MinConfidenceScore { get; set; }
		int UpdateFrequency { get; set; }

		Task UpdateAsync();
	}
}
