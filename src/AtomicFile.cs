using System.IO;

namespace Cross_platform.Server;

/// <summary>Whole-file writes that a crash can't leave half done.</summary>
public static class AtomicFile
{
    /// <summary>
    /// Writes beside the target, then renames over it; a rename within one folder replaces
    /// the file in one step, so readers see the old text or the new, never a mix.
    /// </summary>
    public static void Write(string path, string text)
    {
        var temp = path + ".tmp";
        File.WriteAllText(temp, text);
        File.Move(temp, path, overwrite: true);
    }
}
