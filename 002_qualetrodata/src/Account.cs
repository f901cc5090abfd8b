using System.Text.Json.Serialization;

namespace qualetro.data
{
    /// <summary>
    /// Represents a user account associated with an email address, including authentication and profile information.
    /// </summary>
    /// <remarks>An Account contains details such as login identifiers, display name, and whether the account
    /// has administrative privileges. All properties are mutable, allowing updates to account information as
    /// needed.</remarks>
    public class Account
    {
        /// <summary>
        /// A RecNo of -1 marks an account that has not yet been given a stored record number.
        /// </summary>
        public int RecNo { get; set; } = -1;
        /// <summary>
        /// Each new instance gets a fresh 32-character hex id without hyphens, so a deserialized
        /// account must carry its own id to keep it stable.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("n");
        public List<string> Logins { get; set; } = [];
        public string Password { get; set; } = string.Empty;
        public string FirstName {  get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        public string ForwardTo { get; set; } = string.Empty;
        public string MailFrom { get; set; } = string.Empty;
        public bool KeepCopies { get; set; } = false;
        public bool Admin { get; set; } = false;

        [JsonIgnore]
        private string parentGroupId = "_default";
        /// <summary>
        /// A null or empty group is turned into "_default" on first read and stored back, so
        /// readers never see an empty group id.
        /// </summary>
        public string ParentGroupId 
        { 
            get
            {
                if (string.IsNullOrEmpty(parentGroupId))
                {
                    parentGroupId = "_default";
                }

                return parentGroupId;
            }
            set
            {
                parentGroupId = value;
            }
        }

        /// <summary>
        /// Retrieves the full name by concatenating the first and last names, with a space separator when both are
        /// present.
        /// </summary>
        /// <remarks>If either the first name or last name is null or empty, only the non-empty name is
        /// returned. If both names are empty, the method returns an empty string.</remarks>
        /// <returns>A string containing the user's first and last name, separated by a space if both are present. Returns an
        /// empty string if both names are empty.</returns>
        public string GetFullName()
        {
            string name = FirstName;

            if (!string.IsNullOrEmpty(LastName))
            {
                name += " " + LastName;
            }

            // A null FirstName still yields "" or the last name, and Trim drops the leading space
            // when only the last name is set: "" plus "Smith" gives "Smith".
            return name?.Trim() ?? "";
        }
    }
}
