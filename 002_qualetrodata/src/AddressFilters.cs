/*
 * Keeps two lists of address strings, stored in addressfilters.json under the Storage:Data folder.
 * The constructor loads the file if it exists and otherwise writes the current empty lists to
 * create it. Lookups compare a string against each entry, ignoring case. The IPAddress overloads
 * convert the address to text first.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.IO;
using System.Net;
using System.Text.Json;

namespace qualetro.data
{
    public class AddressFilters : IAddressFilters
    {
        private readonly string? fileName;
        public AddressLists AddressLists { get; set; } = new AddressLists();

        public AddressFilters(IConfiguration config)
        {
            // GetValue returns null when the key is absent, so the path falls back to
            // data/addressfilters.json.
            fileName = Path.Combine(config.GetValue<string?>("Storage:Data") ?? "data/", "addressfilters.json");

            if (File.Exists(fileName))
                Load();
            else
                Save();
        }

        public void Load()
        {
            if (File.Exists(fileName))
            {
                // Replaces the whole AddressLists object, so any unsaved in-memory changes are
                // lost.
                AddressLists = JsonSerializer.Deserialize<AddressLists>(File.ReadAllText(fileName))!;
            }
        }

        public void Save()
        {
            // File.Create truncates an existing file, so the JSON is rewritten in full.
            using (var stream = File.Create(fileName!))
                JsonSerializer.Serialize(stream, AddressLists, new JsonSerializerOptions { WriteIndented = true });
        }

        public bool IsTrusted(string address)
        {
            try
            {
                foreach (var s in AddressLists.Trusted)
                    if (string.Compare(s, address, StringComparison.OrdinalIgnoreCase) == 0)
                        return true;

                return false;
            }
            catch
            {
                // Any exception during the scan, such as a null list, is reported as no match.
                return false;
            }
        }

        public bool IsBanned(string address)
        {
            try
            {
                foreach (var s in AddressLists.Banned)
                    if (string.Compare(s, address, StringComparison.OrdinalIgnoreCase) == 0)
                        return true;

                return false;
            }
            catch
            {
                return false;
            }
        }

        public bool IsTrusted(IPAddress address) => IsTrusted(address.ToString());
        public bool IsBanned(IPAddress address) => IsBanned(address.ToString());
    }
}
