namespace ZallaVan.Service;

/// <summary>
/// Service limits shared by the host, the rooms and the pipe front end. Every property has a
/// default, so a settings file may name only the limits it changes.
/// </summary>
public sealed record ServiceConfig
{
    public static ServiceConfig Default { get; } = new();

    /// <summary>A swap still running after this many seconds is failed as a Timeout; well
    /// inside the client's 60-second call budget.</summary>
    public int SwapTimeoutSeconds { get; init; } = 30;

    public int MaxClientsPerRoom { get; init; } = 50;

    /// <summary>Byte budget of one CatchUp page, kept well under the 1 MiB frame cap so the
    /// envelope around the ops still fits.</summary>
    public long MaxCatchUpPageBytes { get; init; } = 256 * 1024;

    /// <summary>Journal cap per room; an op that would pass it is rejected as JournalFull.</summary>
    public long MaxJournalBytesPerRoom { get; init; } = 64L * 1024 * 1024;

    public int MaxActiveRooms { get; init; } = 256;

    public int MaxOutboundQueueDepth { get; init; } = 1024;

    /// <summary>A client silent for longer than this is disconnected.</summary>
    public int ClientIdleTimeoutSeconds { get; init; } = 30;

    public int MaxJoinsPerUserPerMinute { get; init; } = 5;

    /// <summary>Returns this config, or throws when a limit is out of range.</summary>
    public ServiceConfig Validate()
    {
        if (SwapTimeoutSeconds < 1) throw new ArgumentOutOfRangeException(nameof(SwapTimeoutSeconds), SwapTimeoutSeconds, "must be at least 1");
        if (MaxClientsPerRoom < 1) throw new ArgumentOutOfRangeException(nameof(MaxClientsPerRoom), MaxClientsPerRoom, "must be at least 1");
        // A page budget at or above the frame cap would let a page outgrow its own frame.
        if (MaxCatchUpPageBytes < 1 || MaxCatchUpPageBytes >= ZallaVan.Protocol.FrameConstants.MaxPayloadBytes)
            throw new ArgumentOutOfRangeException(nameof(MaxCatchUpPageBytes), MaxCatchUpPageBytes, "must be below the 1 MiB frame cap");
        if (MaxJournalBytesPerRoom < 1) throw new ArgumentOutOfRangeException(nameof(MaxJournalBytesPerRoom), MaxJournalBytesPerRoom, "must be at least 1");
        if (MaxActiveRooms < 1) throw new ArgumentOutOfRangeException(nameof(MaxActiveRooms), MaxActiveRooms, "must be at least 1");
        if (MaxOutboundQueueDepth < 1) throw new ArgumentOutOfRangeException(nameof(MaxOutboundQueueDepth), MaxOutboundQueueDepth, "must be at least 1");
        if (ClientIdleTimeoutSeconds < 1) throw new ArgumentOutOfRangeException(nameof(ClientIdleTimeoutSeconds), ClientIdleTimeoutSeconds, "must be at least 1");
        if (MaxJoinsPerUserPerMinute < 1) throw new ArgumentOutOfRangeException(nameof(MaxJoinsPerUserPerMinute), MaxJoinsPerUserPerMinute, "must be at least 1");
        return this;
    }
}
