/*
 * Carries AbuseIPDb settings as plain serializable properties, each starting with a default value.
 */
namespace qualetro.models
{
    /// <summary>
    /// Using DTO-approach for serialization
    /// </summary>
    public class AbuseIPDbSettingsDto
    {
        public bool Enable { get; set; }
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string Key { get; set; } = "";
        public int UpdateFrequency { get; set; } = 3;
        public int MinConfidenceScore { get; set; } = 80;
    }
}
