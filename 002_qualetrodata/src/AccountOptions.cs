namespace qualetro.data
{
    /// <summary>
    /// Represents configuration options for an account, including message display and two-factor authentication
    /// settings.
    /// </summary>
    /// <remarks>AccountOptions encapsulates user-specific preferences such as the number of messages per
    /// page and the state of two-factor authentication. All properties are mutable, allowing for easy customization of
    /// account behavior.</remarks>
    public class AccountOptions
    {
        /// <summary>
        /// AccountId has no initializer and is null until it is set; the handler methods reject a
        /// null or empty id.
        /// </summary>
        public string AccountId { get; set; }
        /// <summary>
        /// MessagesPerPage defaults to 0 here, unlike the handler defaults of 25, so a newly built
        /// instance should have it set before saving.
        /// </summary>
        public int MessagesPerPage { get; set; }
        public bool TFAEnabled { get; set; } = false;
        public string TFASecretKey { get; set; } = string.Empty;
        public List<string> TFACodes { get; set; } = [];
        public int LoginExpiryDays { get; set; } = 30; // 30 days is the default expiry
        public string RecoveryEmail { get; set; } = string.Empty; // Email address for account recovery
        public string SentItemsFolder { get; set; } = "Sent Items"; // Default folder name for sent items
        public string SpamFolder { get; set; } = "Spam"; // Default folder name for spam
        public string DeletedFolder { get; set; } = "Deleted"; // Default folder name for deleted items
        public int CleanupDays { get; set; } = 30; // Number of days to keep deleted items before automatic cleanup
    }
}
