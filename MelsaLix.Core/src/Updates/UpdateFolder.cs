namespace MelsaLix.Core.Updates;

/// <summary>
/// Where a downloaded update waits to be installed: the archive and, once it is complete, its
/// manifest beside it. Only one update waits at a time.
/// </summary>
public sealed class UpdateFolder
{
    private const string ManifestName = "manifest.json";

    public UpdateFolder(string directory) => Directory = directory;

    public string Directory { get; }

    /// <summary>Where the archive of <paramref name="manifest"/> is downloaded to.</summary>
    public string ArchivePath(UpdateManifest manifest) => Path.Combine(Directory, manifest.File);

    /// <summary>Marks the downloaded archive complete by writing its manifest beside it.</summary>
    public void Save(UpdateManifest manifest)
    {
        System.IO.Directory.CreateDirectory(Directory);
        File.WriteAllText(Path.Combine(Directory, ManifestName), manifest.Json);
    }

    /// <summary>
    /// The waiting update if its manifest is signed by one of <paramref name="keys"/>, is newer
    /// than <paramref name="current"/> and its archive is whole (size and SHA-256 match);
    /// otherwise null. Everything else in the folder is deleted.
    /// </summary>
    public UpdateManifest? Ready(System.Version current, IReadOnlyDictionary<int, byte[]> keys)
    {
        UpdateManifest? ready = null;
        try
        {
            var manifest = UpdateManifest.Parse(File.ReadAllText(Path.Combine(Directory, ManifestName)));
            if (manifest.IsSignedBy(keys) && manifest.ParsedVersion is { } version && version > current && IsWhole(manifest))
                ready = manifest;
        }
        catch (Exception ex) when (ex is UpdateException or IOException or UnauthorizedAccessException)
        {
        }
        Drop(ready is null ? [] : [ManifestName, ready.File]);
        return ready;
    }

    /// <summary>Deletes everything waiting.</summary>
    public void Clear() => Drop([]);

    private bool IsWhole(UpdateManifest manifest)
    {
        var path = ArchivePath(manifest);
        if (!File.Exists(path) || new FileInfo(path).Length != manifest.Size) return false;
        using var stream = File.OpenRead(path);
        return UpdateSignature.Sha256Hex(stream).Equals(manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Deletes the folder's files and subfolders except those named; what is in use stays.</summary>
    private void Drop(string[] keep)
    {
        if (!System.IO.Directory.Exists(Directory)) return;
        foreach (var entry in System.IO.Directory.GetFileSystemEntries(Directory))
        {
            if (keep.Contains(Path.GetFileName(entry), StringComparer.OrdinalIgnoreCase)) continue;
            try
            {
                if (System.IO.Directory.Exists(entry)) System.IO.Directory.Delete(entry, recursive: true);
                else File.Delete(entry);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
