namespace qualetro.data
{
    /// <summary>
    /// The trusted and banned address lists that AddressFilters keeps in addressfilters.json.
    /// </summary>
    public class AddressLists
    {
        public List<string> Trusted { get; set; } = new List<string>();
        public List<string> Banned { get; set; } = new List<string>();
    }
}
