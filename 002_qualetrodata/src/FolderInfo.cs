/*
 * Keeps a folder's subscription state and UID counters in a JSON file. Load returns a fresh
 * instance with both counters at 1 when the file is absent, and Save stamps LastUpdated before
 * serializing, both sharing one process-wide lock.
 */
namespace qualetro.data;

using System.Text.Json;

public class FolderInfo
{
    public bool Subscribed { get; set; }
    public int UidlValidity { get; set; } = 1;
    public int UidNext { get; set; } = 1;
    public DateTime LastUpdated { get; set; } = DateTime.Now;
    // No reader or writer of a folderinfo.json meets a file that another thread is writing
    private static readonly object fileLock = new();

    public static FolderInfo Load(string fileName)
    {
        lock (fileLock)
        {
            if (File.Exists(fileName))
            {
                var json = File.ReadAllText(fileName);
                return JsonSerializer.Deserialize<FolderInfo>(json)!;
            }
        }

        return new FolderInfo();
    }

    public void Save(string fileName)
    {
        this.LastUpdated = DateTime.Now;
        var json = JsonSerializer.Serialize(this);
        lock (fileLock) File.WriteAllText(fileName, json);
    }
}
