using System;
using System.Collections.Generic;

namespace ZallaVan.Protocol;

/// <summary>
/// The broadcast frame. Authoritative Seq and Layout changes. Does NOT snapshot the whole workspace.
/// Contains enough data for clients to apply optimistically before the local workspace file is written.
/// </summary>
public sealed record CellEditOp(
    long Seq,
    long LayoutVersion,
    string RoomKey,
    string ClientOpId,
    string AuthorUserSid,
    string AuthorDisplayName,
    string AuthorClientId,
    DateTimeOffset ServerTimestampUtc,
    int SheetIndex,
    IReadOnlyList<CellUpdate> Updates)
{
    /// <summary>
    /// Returns on the first failing rule, so error describes only that one; error is null exactly
    /// when the result is true.
    /// </summary>
    public bool IsValid(out string? error)
    {
        if (Seq < 1) { error = $"Seq {Seq} must be >= 1."; return false; }
        if (LayoutVersion < 1) { error = $"LayoutVersion {LayoutVersion} must be >= 1."; return false; }
        if (string.IsNullOrWhiteSpace(RoomKey) || string.IsNullOrWhiteSpace(ClientOpId))
        { error = "RoomKey and ClientOpId are required."; return false; }
        // Sheet indexes are 1-based here, so 0 is invalid.
        if (SheetIndex < 1) { error = $"SheetIndex {SheetIndex} must be >= 1."; return false; }
        // Caps a single frame at 10,000 cell updates; an empty list is rejected, so every
        // broadcast carries at least one change.
        if (Updates is null || Updates.Count == 0 || Updates.Count > ExcelBounds.MaxUpdatesPerOp)
        { error = "Updates is null, empty, or exceeds limit."; return false; }
        for (int i = 0; i < Updates.Count; i++)
        {
            var u = Updates[i];
            if (u is null) { error = $"Updates[{i}] is null."; return false; }
            // Each update's own validator sets error, which is passed through unchanged.
            if (!u.IsValid(out error)) return false;
        }
        error = null; return true;
    }
}
