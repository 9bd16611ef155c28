/*
 * Checks one staged workbook file and moves it over the canonical path, reporting the outcome
 * through the callbacks rather than returning it. Run confirms the staged file exists, then holds
 * a read-only handle on it while its SHA-256 is compared with the declared hash and, when the job
 * asks, its shape is checked against the canonical workbook. After OnSwapPrepared it drops the
 * handle, hashes again inside the optional replace gate and asks the store to replace.
 * Cancellation is reported as Timeout, other exceptions as WorkbookValidation or ReplaceFailed.
 */
namespace ZallaVan.Service;

/// <summary>
/// Worker that carries out one final save-boundary swap: sha-check the staged file, optionally
/// validate it against the canonical workbook through an <see cref="IWorkbookInspector"/>, re-check
/// the hash and then replace the canonical path. Reports the outcome back through
/// <see cref="ISwapCallbacks"/> rather than knowing anything about rooms or the watchdog.
/// </summary>
public sealed class DiskSwapWorker : ISwapWorker
{
    private readonly IFileStore _files;
    /// <summary>
    /// May be null; a job that asks for dimension validation then fails with a WorkbookValidation
    /// message instead of skipping the check.
    /// </summary>
    private readonly IWorkbookInspector? _inspector;

    public DiskSwapWorker(IFileStore files, IWorkbookInspector? inspector = null)
    {
        this._files = files;
        this._inspector = inspector;
    }

    public void Run(SwapJob job, ISwapCallbacks callbacks)
    {
        var completed = false;
        try
        {
            // Cancellation is checked before each costly or irreversible step, and the resulting
            // OperationCanceledException is reported as Timeout.
            job.Cancellation.ThrowIfCancellationRequested();
            if (!this._files.StagedFileExists(job.CommitId))
            {
                callbacks.OnSwapFailed(job.CommitId, new SwapFailure(SwapFailureKind.StagedFileMissing, "Staged .tmp file is missing."));
                return;
            }

            // Hold the staged file open without write sharing while it is hashed and validated.
            FileStream? hold = null;
            try
            {
                if (File.Exists(job.StagedPath))
                {
                    // FileShare.Read lets the hash stream read the file while any open for writing
                    // or deleting fails until the handle is disposed.
                    hold = new FileStream(job.StagedPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                }

                var declared = job.DeclaredSha256;
                var actual = this._files.ComputeSha256(job.StagedPath);
                if (!string.Equals(actual, declared, StringComparison.OrdinalIgnoreCase))
                {
                    hold?.Dispose();
                    hold = null;
                    callbacks.OnSwapFailed(job.CommitId, new SwapFailure(SwapFailureKind.ShaMismatch, "Staged file sha-256 does not match the declared hash."));
                    return;
                }

                job.Cancellation.ThrowIfCancellationRequested();

                WorkbookShape? stagedShape = null;
                if (this._inspector is not null)
                {
                    // The staged file is inspected whenever an inspector exists, even without
                    // validation, and an exception thrown here reaches the catches below.
                    stagedShape = this._inspector.Inspect(job.StagedPath);
                }

                if (job.ValidateDimensions)
                {
                    var validationError = this.ValidateDimensions(job, stagedShape);
                    if (validationError is not null)
                    {
                        hold?.Dispose();
                        hold = null;
                        callbacks.OnSwapFailed(job.CommitId, new SwapFailure(SwapFailureKind.WorkbookValidation, validationError));
                        return;
                    }
                }

                job.Cancellation.ThrowIfCancellationRequested();
                callbacks.OnSwapPrepared(job.CommitId);

                // With no ReplaceGate the lock is taken on a fresh object, so this replace is not
                // serialized with any other job.
                lock (job.ReplaceGate ?? new object())
                {
                    job.Cancellation.ThrowIfCancellationRequested();
                    // Released before the move because it was opened without delete sharing and
                    // would block it; the second hash then catches a change made after the first
                    // check and aborts with ReplaceFailed.
                    hold?.Dispose();
                    hold = null;
                    if (!string.Equals(this._files.ComputeSha256(job.StagedPath), job.DeclaredSha256, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("Staged file changed after validation; aborting swap.");
                    }

                    // IFileStore's default body for this overload ignores the token and calls the
                    // single-argument replace.
                    this._files.ReplaceWithStaged(job.CommitId, job.Cancellation);
                }
            }
            finally
            {
                hold?.Dispose();
            }

            callbacks.OnSwapCompleted(job.CommitId);
            completed = true;
        }
        catch (OperationCanceledException) when (!completed)
        {
            callbacks.OnSwapFailed(job.CommitId, new SwapFailure(SwapFailureKind.Timeout, "Swap worker cancelled due to timeout."));
        }
        catch (WorkbookValidationException ex) when (!completed)
        {
            callbacks.OnSwapFailed(job.CommitId, new SwapFailure(SwapFailureKind.WorkbookValidation, ex.Message));
        }
        catch (Exception ex) when (!completed)
        {
            callbacks.OnSwapFailed(job.CommitId, new SwapFailure(SwapFailureKind.ReplaceFailed, ex.Message));
        }
    }

    private string? ValidateDimensions(SwapJob job, WorkbookShape? preInspectedStaged)
    {
        if (this._inspector is null)
        {
            return "Dimension validation requested but no workbook inspector is configured.";
        }

        var staged = preInspectedStaged ?? this._inspector.Inspect(job.StagedPath);
        var canonical = this._inspector.Inspect(this._files.CanonicalPath);

        var checkpointOps = job.OpsForValidation ?? Array.Empty<ZallaVan.Protocol.CellEditOp>();
        return NonShiftingCheckpointValidator.Validate(staged, canonical, checkpointOps);
    }
}
