using ZallaVan.Protocol;

namespace ZallaVan.Service;

/// <summary>Failure categories for the final save-boundary swap.</summary>
public enum SwapFailureKind
{
    /// <summary>
    /// Only DiskSwapWorker reports StagedFileMissing, ShaMismatch, WorkbookValidation and
    /// ReplaceFailed; it and RoomActor report Timeout. Any other kind has to come from elsewhere.
    /// </summary>
    StagedFileMissing,
    ShaMismatch,
    Timeout,
    NonShiftingMismatch,
    ReplaceFailed,
    /// <summary>
    /// These names go out with swap_failed events. Renaming or reordering them can change what
    /// clients receive.
    /// </summary>
    TargetMissing,
    ReadOnlyTarget,
    UnsupportedPlatform,
    ProbeDenied,
    WorkbookValidation,
}

/// <summary>The payload carried alongside a <c>swap_failed</c> event.</summary>
public sealed record SwapFailure(SwapFailureKind Kind, string Detail);

/// <summary>Parameters for one final-swap attempt, derived from a finalize request's manifest.
/// <paramref name="CommitId"/> is the client's GUID string (see
/// <see cref="SwapPaths.IsValidCommitId"/>).</summary>
public sealed record SwapJob(
    string CommitId,
    string StagedPath,
    string DeclaredSha256,
    bool ValidateDimensions = false,
    IReadOnlyList<CellEditOp>? OpsForValidation = null,
    CancellationToken Cancellation = default,
    // Optional cross-room serializer for the actual replace step.
    object? ReplaceGate = null);

/// <summary>
/// Seam over the final-swap commit's filesystem access. The service uses a
/// <see cref="WindowsFileStore"/>; other implementations can stand in for the OS filesystem.
/// </summary>
public interface IFileStore
{
    string CanonicalPath { get; }
    /// <summary>
    /// The commit id has to pass SwapPaths.IsValidCommitId before it gets here, because it is built
    /// straight into a file name.
    /// </summary>
    string StagedPathFor(string commitId);
    bool StagedFileExists(string commitId);
    void DeleteStagedFile(string commitId);

    /// <summary>Stream-computed lowercase hex SHA-256 of the file at <paramref name="path"/>.</summary>
    string ComputeSha256(string path);

    /// <summary>Replace the canonical path with the staged file, so the staged file no longer
    /// exists on success.</summary>
    void ReplaceWithStaged(string commitId);
    /// <summary>Replace the canonical path with the staged file after a caller-owned
    /// cancellation token has already proven the job is still current.</summary>
    void ReplaceWithStaged(string commitId, CancellationToken ct) => ReplaceWithStaged(commitId);

    /// <summary>Move a file (e.g. a staged upload that fails verification, or a half-written staged
    /// file) into the quarantine location with a descriptive suffix.</summary>
    void Quarantine(string path, string destSuffix);
}

/// <summary>
/// A "D" GUID holds only hex digits and hyphens, so a valid id can never bring a path separator or
/// ".." into the staged file name.
/// </summary>
public static class SwapPaths
{
    /// <summary>Validate a client-supplied commit id is a well-formed GUID before it is combined
    /// into a filesystem path.</summary>
    public static bool IsValidCommitId(string commitId) =>
        Guid.TryParseExact(commitId, "D", out _);
}
