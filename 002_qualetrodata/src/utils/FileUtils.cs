namespace qualetro.utils;

public static class FileUtils
{
    /// <summary>
    /// Deletes the folder with everything beneath it; a folder that is not there is left alone.
    /// </summary>
    public static void WipeFolder(string path)
    {
        if (Directory.Exists(path))
        {
            Directory.Delete(path, true);
        }
    }
}
