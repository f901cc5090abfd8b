/*
 * Declares auto-lockout settings (error count, lockout length, time period) with UpdateAsync.
 */
namespace qualetro.data
{
	public interface IAutoLockoutSettings
	{
		bool Enable { get; set; }
		int ErrorCount { get; set; }
		int LockOutFor { get; set; }
		int TimePeriod { get; set; }

		Task UpdateAsync();
	}
}
