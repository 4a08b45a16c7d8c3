using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cross_platform.Server;

/// <summary>
/// Rolling backups of the persistent data directory. Every account, character, guild, and sale lives
/// under <c>data/</c> and is rewritten as files change, so without snapshots a botched edit, a bug in a
/// writer, or a pointed-at wrong directory destroys players with no way back. One zip every
/// <c>interval</c> into a sibling <c>&lt;data&gt;-backups</c> directory, keeping the newest <c>keep</c>.
/// This is operator-side: it only reads the directory and never touches the live stores' files.
/// </summary>
public static class DataBackup
{
    /// <summary>
    /// Snapshot once on start, then every <paramref name="interval"/>. Run it in the background next to
    /// the save loop; it stops with the token. Keeps the newest <see cref="KeepDefault"/> archives.
    /// </summary>
    public static Task RunPeriodic(string dataDir, TimeSpan interval, CancellationToken ct,
        Action<string> log = null)
    {
        return Task.Run(async () =>
        {
            // The first snapshot runs before the loop, so even a token cancelled at once still
            // gets one archive.
            Snapshot(dataDir, keep: KeepDefault, log: log);
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // Cancellation during the wait throws and ends the loop; a snapshot already
                    // running is never interrupted.
                    await Task.Delay(interval, ct);
                    Snapshot(dataDir, keep: KeepDefault, log: log);
                }
            }
            catch (OperationCanceledException) { /* shutdown */ }
        });
    }

    /// <summary>Retention when <see cref="RunPeriodic"/> takes its snapshots.</summary>
    const int KeepDefault = 14;

    /// <summary>
    /// Zip the whole data directory to a timestamped archive under a sibling backup directory, then prune
    /// the oldest archives so at most <paramref name="keep"/> remain. Returns the archive path, or null
    /// when there is nothing to back up (no .json files) or the snapshot itself failed.
    /// </summary>
    public static string Snapshot(string dataDir, int keep = 14, Action<string> log = null)
    {
        try
        {
            if (!Directory.Exists(dataDir)) return null;
            // Nothing to save yet — no .json anywhere under the tree.
            if (!Directory.EnumerateFiles(dataDir, "*.json", SearchOption.AllDirectories).Any()) return null;

            // Trimming the trailing separator makes "data/" and "data" give the same parent and
            // the same "data-backups" name.
            string full = Path.GetFullPath(dataDir).TrimEnd(Path.DirectorySeparatorChar);
            string parent = Path.GetDirectoryName(full);
            string backupDir = Path.Combine(parent, Path.GetFileName(full) + "-backups");
            Directory.CreateDirectory(backupDir);

            // Local time at second resolution; two snapshots in the same second target the same
            // name and the second fails, which the catch turns into null.
            string archive = Path.Combine(backupDir, $"saves-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
            // Fastest favours a short pause over size; the archive holds the directory contents
            // without a top-level folder.
            ZipFile.CreateFromDirectory(full, archive, CompressionLevel.Fastest, includeBaseDirectory: false);

            // Prune oldest by name (the timestamp sorts chronologically) beyond the keep count.
            foreach (var old in Directory.GetFiles(backupDir, "saves-*.zip").OrderByDescending(f => f).Skip(keep))
            {
                File.Delete(old);
            }
            log?.Invoke("[Backup] " + archive);
            return archive;
        }
        catch (Exception e)
        {
            log?.Invoke("[Backup] failed: " + e.Message);
            return null;
        }
    }
}
