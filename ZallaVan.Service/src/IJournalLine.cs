namespace ZallaVan.Service;

/// <summary>
/// One line of a room's journal.ndjson. <see cref="Type"/> is the stored discriminator
/// (see <see cref="JournalTypes"/>) that <see cref="JournalLineCodec"/> dispatches on.
/// </summary>
public interface IJournalLine
{
    string Type { get; }
}
