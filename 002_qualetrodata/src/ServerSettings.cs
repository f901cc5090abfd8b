/*
 * Holds the mail server's configuration as one object tree kept in serversettings.json as JSON.
 * Load picks the data folder from the Storage:Data key, records the file path in a static field
 * and returns settings taken from that file, from a sample, or from defaults, saving the latter
 * two at once. Save writes to the recorded path, so Load has to run first. The nested classes are
 * property bags whose initializers give the values used when a key is absent from the JSON.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;

namespace qualetro.data {
    public class ServerSettings {
        /// <summary>
        /// The attribute makes this property serialize under the JSON name $schema instead of
        /// Schema.
        /// </summary>
        [JsonPropertyName("$schema")]
        public string Schema { get; set; } = "https://mailserver.example/schemas/serversettings-schema.json#";
        public Services Services { get; set; } = new Services();
        public ConfCertificate Certificate { get; set; } = new ConfCertificate();
        public SpamAssassinSettings SpamAssassin { get; set; } = new SpamAssassinSettings();
        public AutoLockoutSettings AutoLockout { get; set; } = new AutoLockoutSettings();
        public AbuseIPDBSettings AbuseIPDB { get; set; } = new AbuseIPDBSettings();
        public Options Options { get; set; } = new Options();
        public List<Mailbag> Mailbags { get; set; } = new List<Mailbag>();
        public SmartServer SmartServer { get; set; } = new SmartServer();

        /// <summary>
        /// The data folder is relative to the working directory unless configured otherwise, and
        /// the combined path, such as data/serversettings.json, is stored in the shared static
        /// field before any branch runs, so every later Save targets it.
        /// </summary>
        public static ServerSettings Load(IConfiguration config) {
            // get the configuration
            string? data = config.GetValue<string?>("Storage:Data") ?? "data/";

            // ensure the folder exists
            if (!Directory.Exists(data)) {
                Directory.CreateDirectory(data);
            }

            // get the data file name
            fileName = Path.Combine(data, "serversettings.json");

            // does the file exist?
            if (File.Exists(fileName)) {
                // read as json
                using Stream fs = File.OpenRead(fileName);
                // An existing file is deserialized and returned as is, without being written back.
                return JsonSerializer.Deserialize<ServerSettings>(fs)!;
            }

            // is there a sample at app root?
            else if (File.Exists("serversettings.sample.json")) {
                // copy it
                using Stream fs = File.OpenRead("serversettings.sample.json");
                // The sample is looked up relative to the working directory and left untouched;
                // the Save below copies its contents into the data folder.
                ServerSettings srvSettings = JsonSerializer.Deserialize<ServerSettings>(fs)!;
                // save the ServerSettings object immediately
                srvSettings.Save();
                return srvSettings;
            }

            // no file, no sample, create a new class with defaults, then save it
            else {
                // With neither file present, the property initializers supply every value, and
                // saving them produces a complete file to edit.
                ServerSettings srvSettings = new ServerSettings();
                // save the ServerSettings object immediately
                srvSettings.Save();
                return srvSettings;
            }
        }
        /// <summary>
        /// Static, so one path is shared by all instances and set only by Load; it is not part of
        /// the written JSON.
        /// </summary>
        [JsonIgnore]
        private static string fileName = string.Empty;

        /// <summary>
        /// File.OpenWrite does not truncate, so the old file is deleted first; otherwise a shorter
        /// new document would leave trailing bytes of the previous one and yield invalid JSON.
        /// </summary>
        public void Save() {
            // does the file exist?
            if (File.Exists(fileName)) {
                // delete it
                File.Delete(fileName);
            }

            // write it out as json
            using Stream fs = File.OpenWrite(fileName);
            var options = new JsonSerializerOptions { WriteIndented = true };
            JsonSerializer.Serialize<ServerSettings>(fs, this, options);
        }

    }

    public class Services {
        public Service Smtp { get; set; } = new Service();
        public Service Pop { get; set; } = new Service();
        public Service Imap { get; set; } = new Service();
        public Service Mailbag { get; set; } = new Service();

        public DeliveryService Delivery { get; set; } = new DeliveryService();

        public MailbagDeliveryService MailbagDelivery { get; set; } = new MailbagDeliveryService();

    }

    /// <summary>
    /// Mirrors the scalar fields of Service without its Bindings list.
    /// </summary>
    public class SubService {
        public bool Enable { get; set; } = false;
        public string Greeting { get; set; } = "Welcome";
        public int Limit { get; set; } = 0;

        /// <summary>
        /// Copies Enable, Greeting and Limit only, so the result never carries the service's
        /// bindings.
        /// </summary>
        public static SubService CreateSubService(Service service) {
            return new SubService {
                Enable = service.Enable,
                Greeting = service.Greeting,
                Limit = service.Limit,
            };
        }
    }

    public class Service {
        public bool Enable { get; set; } = false;
        public string Greeting { get; set; } = "Welcome";
        public int Limit { get; set; } = 0;

        /// <summary>
        /// Overwrites the three scalar fields from the sub-service and leaves Bindings as they are,
        /// so a round trip through SubService keeps the address list.
        /// </summary>
        public void PopulateSubService(SubService subService) {
            Enable = subService.Enable;
            Greeting = subService.Greeting;
            Limit = subService.Limit;
        }

        public List<Binding> Bindings { get; set; } = new List<Binding>();
    }

    public class DeliveryService {
        public bool Enable { get; set; } = false;
        public int NextAttempt { get; set; } = 10;    // first retry in 10 minutes
        public int DeliveryQueuePeriod { get; set; } = 3; // check for delivery every 3 minutes
        public int MaxDeliveryThreads { get; set; } = 3;
        public int MaxDeliveryAttempts { get; set; } = 10;
    }

    public class MailbagDeliveryService {
        public bool Enable { get; set; } = false;
        public int DeliveryQueuePeriod { get; set; } = 5; // check for delivery every 5 minutes
        public int MaxDeliveryAttempts { get; set; } = 10;
    }

    public class Binding {
        public string IPAddress { get; set; } = string.Empty;
        public int Port { get; set; } = 0;
        public bool Secure { get; set; } = false;
        public bool Secondary { get; set; } = false;
    }

    public class AbuseIPDBSettings {
        public bool Enable { get; set; } = false;
        public string Key { get; set; } = "";
        public int UpdateFrequency { get; set; } = 3; // days to wait before updating
        public int MinConfidenceScore { get; set; } = 80;   // only report if the abusive score is at least this value
    }


    public class ConfCertificate {
        public string PublicKey { get; set; } = string.Empty;
        public string PrivateKey { get; set; } = string.Empty;
    }

    public class SmartServer {
        public bool Enabled { get; set; } = false;
        /// <summary>
        /// Stored as an ordinary property, so this explanatory text is written into the JSON
        /// alongside the real settings.
        /// </summary>
        public string Comment { get; set; } = "If enabled, will be used for the domains in the Domains list.  If it is empty, will be used for all domains.";
        public List<string> Domains { get; set; } = new List<string>();
        public string Host { get; set; } = string.Empty;
        public int Port { get; set; } = 25;
        public string UserName { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
    }

}// namespace
