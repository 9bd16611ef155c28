/*
 * Implements the store on the local disk: the canonical path is made absolute once, and each
 * commit's staged file sits in the same directory under a name built from the commit id. Replacing
 * is one overwriting move of that staged file, and quarantining moves a file aside without
 * overwriting.
 */
using System.Security.Cryptography;

namespace ZallaVan.Service;

/// <summary>Real local-filesystem <see cref="IFileStore"/> for the daemon. The staged file path is
/// <c>.zallavan.&lt;commit_id&gt;.tmp</c> beside the canonical file.</summary>
public sealed class LocalFileStore : IFileStore
{
    public LocalFileStore(string canonicalPath)
    {
        this.CanonicalPath = Path.GetFullPath(canonicalPath);
    }

    public string CanonicalPath { get; }

    private string? Directory => Path.GetDirectoryName(this.CanonicalPath);

    public string StagedPathFor(string commitId) =>
        Path.Combine(this.Directory!, $".zallavan.{commitId}.tmp");

    public bool StagedFileExists(string commitId) => File.Exists(this.StagedPathFor(commitId));

    public void DeleteStagedFile(string commitId)
    {
        var path = this.StagedPathFor(commitId);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    public string ComputeSha256(string path)
    {
        // The wide share mode lets this open succeed while another handle, such as the swap
        // worker's read hold, is on the file.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(stream); // .NET streams internally; never loads whole file to memory
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public void ReplaceWithStaged(string commitId)
    {
        var staged = this.StagedPathFor(commitId);
        File.Move(staged, this.CanonicalPath, overwrite: true);
    }

    public void Quarantine(string path, string destSuffix)
    {
        var dest = path + destSuffix;
        var counter = 0;
        while (File.Exists(dest))
        {
            // For example, with x.bad and x.bad.1 both present the file is moved to x.bad.2.
            dest = $"{path}{destSuffix}.{++counter}"; // never overwrite an existing quarantined file
        }

        File.Move(path, dest);
    }
}
