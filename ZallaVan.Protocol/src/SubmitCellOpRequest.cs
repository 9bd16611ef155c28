using System.Collections.Generic;

namespace ZallaVan.Protocol;

/// <summary>
/// Request body for submitting a structural cell op to a shared room.
/// </summary>
public sealed record SubmitCellOpRequest
{
    /// <summary>
    /// Maximum number of cells per structural-op submission. Defends against
    /// pathological request bodies. 10_000 is well above any realistic
    /// fill-drag / paste / formula-propagate use case.
    /// </summary>
    private const int MaxCellsPerOp = 10_000;

    public string RoomKey { get; init; }

    /// <summary>
    /// Client's stable per-instance identifier (matches the pipe connection
    /// and the server's connection registry).
    /// </summary>
    public string ClientInstanceId { get; init; }

    /// <summary>
    /// Client-generated op id, used to dedupe retries.
    /// </summary>
    public string ClientOpId { get; init; }

    /// <summary>
    /// Layout version the client is editing against.
    /// </summary>
    public long LayoutVersion { get; init; }

    public int SheetIndex { get; init; }

    /// <summary>
    /// Cells to apply atomically as one structural op.
    /// </summary>
    public IReadOnlyList<CellUpdate> Updates { get; init; }

    /// <param name="RoomKey">Composite room key of the shared session.</param>
    /// <param name="ClientInstanceId">Client's stable per-instance identifier (matches the pipe connection and the server's connection registry).</param>
    /// <param name="ClientOpId">Client-generated op id, used to dedupe retries.</param>
    /// <param name="LayoutVersion">Layout version the client is editing against.</param>
    /// <param name="SheetIndex">Sheet index the op applies to.</param>
    /// <param name="Updates">Cells to apply atomically as one structural op.</param>
    public SubmitCellOpRequest(string RoomKey, string ClientInstanceId, string ClientOpId, long LayoutVersion, int SheetIndex, IReadOnlyList<CellUpdate> Updates)
    {
        this.RoomKey = RoomKey;
        this.ClientInstanceId = ClientInstanceId;
        this.ClientOpId = ClientOpId;
        this.LayoutVersion = LayoutVersion;
        this.SheetIndex = SheetIndex;
        this.Updates = Updates;
    }

    /// <summary>
    /// Checks run in a fixed order and stop at the first failure, so error names only one problem.
    /// On success error is null; on failure it is always set.
    /// </summary>
    public bool IsValid(out string? error)
    {
        if (string.IsNullOrWhiteSpace(RoomKey))
        {
            error = "RoomKey is required.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(ClientInstanceId))
        {
            error = "ClientInstanceId is required.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(ClientOpId))
        {
            error = "ClientOpId is required.";
            return false;
        }

        // Zero and negative versions are rejected, so the lowest valid layout version is 1.
        if (LayoutVersion < 1)
        {
            error = $"LayoutVersion {LayoutVersion} must be >= 1.";
            return false;
        }

        // Sheet indexes are 1-based here: 0 is rejected, so a client sending a 0-based index for
        // the first sheet fails validation.
        if (SheetIndex < 1)
        {
            error = $"SheetIndex {SheetIndex} must be >= 1.";
            return false;
        }

        if (Updates is null || Updates.Count == 0)
        {
            error = "Updates must contain at least one cell update.";
            return false;
        }

        // Exactly MaxCellsPerOp updates still pass; only counts above the limit are rejected.
        if (Updates.Count > MaxCellsPerOp)
        {
            error = $"Updates count {Updates.Count} exceeds limit {MaxCellsPerOp}.";
            return false;
        }

        // Cells are checked in order and the first failure wins, so error describes only the
        // lowest failing index and later cells are not examined.
        for (int i = 0; i < Updates.Count; i++)
        {
            var cell = Updates[i];
            if (cell is null)
            {
                error = $"Updates[{i}] is null.";
                return false;
            }
            // The cell's own validation sets error through the out parameter, so its message is
            // passed back unchanged.
            if (!cell.IsValid(out error))
            {
                return false;
            }
        }

        error = null;
        return true;
    }

    /// <summary>
    /// Positional deconstruction, so the request can be unpacked in the same order as the
    /// constructor parameters.
    /// </summary>
    public void Deconstruct(out string RoomKey, out string ClientInstanceId, out string ClientOpId, out long LayoutVersion, out int SheetIndex, out IReadOnlyList<CellUpdate> Updates)
    {
        RoomKey = this.RoomKey;
        ClientInstanceId = this.ClientInstanceId;
        ClientOpId = this.ClientOpId;
        LayoutVersion = this.LayoutVersion;
        SheetIndex = this.SheetIndex;
        Updates = this.Updates;
    }
}
