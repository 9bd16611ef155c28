namespace ZallaVan.AddIn;

/// <summary>
/// Why a workbook is refused for co-editing.
/// </summary>
public enum EligibilityRefusal
{
    /// <summary>
    /// Means the workbook was not refused. It is the default value of the enum.
    /// </summary>
    None,

    /// <summary>Path is neither a local path nor a UNC path.</summary>
    NotLocalOrUnc,

    /// <summary>Path host is an IP literal.</summary>
    IpLiteralHost,

    /// <summary>Not an .xlsx container.</summary>
    NotXlsx,

    /// <summary>Workbook has an open password.</summary>
    HasPassword,

    /// <summary>Workbook contains external link parts.</summary>
    ExternalLinks,

    /// <summary>DFS path resolves to more than one target.</summary>
    MultiTargetDfs,
}

/// <summary>
/// The add-in's write decision: either submit an edit as a live cell op or
/// fall through to a staged checkpoint.
/// </summary>
public enum EditPath
{
    /// <summary>
    /// No edit path was chosen.
    /// </summary>
    None,

    /// <summary>
    /// Submitted over the live pipe as a cell op.
    /// </summary>
    LiveCellOp,

    /// <summary>
    /// Staged into the session workbook as a single shifting checkpoint.
    /// </summary>
    ShiftingCheckpoint,

    /// <summary>
    /// Staged as a single non-shifting checkpoint.
    /// </summary>
    NonShiftingCheckpoint,
}
