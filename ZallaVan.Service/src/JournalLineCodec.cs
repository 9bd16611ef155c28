using System.Text.Json;
using ZallaVan.Protocol;

namespace ZallaVan.Service;

/// <summary>
/// journal.ndjson line codec: one line per committed op ({"type":"op",...}),
/// a commit-intent line, a commit-aborted line and a room-header line.
/// Parsing tolerates an unknown "type" (forward compatibility).
/// </summary>
public static class JournalLineCodec
{
    /// <summary>
    /// Any line type other than these four throws, so a new line kind has to be added here and in
    /// TryParse together.
    /// </summary>
    public static string Serialize(IJournalLine line) => line switch
    {
        OpJournalLine op => JsonSerializer.Serialize(op, ZallaVanJson.Options),
        CommitIntentJournalLine intent => JsonSerializer.Serialize(intent, ZallaVanJson.Options),
        CommitAbortedJournalLine aborted => JsonSerializer.Serialize(aborted, ZallaVanJson.Options),
        RoomHeaderJournalLine header => JsonSerializer.Serialize(header, ZallaVanJson.Options),
        _ => throw new ArgumentOutOfRangeException(nameof(line), line.GetType().Name)
    };

    /// <summary>Parses one line; returns null for unknown/invalid lines.</summary>
    public static IJournalLine? TryParse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A root without a string "type" counts as an unknown line, not an error.
            if (!doc.RootElement.TryGetProperty("type", out var typeEl) || typeEl.ValueKind != JsonValueKind.String)
                return null;
            // An unknown type returns null instead of throwing, so journals that contain newer
            // line kinds still load.
            return typeEl.GetString() switch
            {
                JournalTypes.Op => JsonSerializer.Deserialize<OpJournalLine>(json, ZallaVanJson.Options),
                JournalTypes.CommitIntent => JsonSerializer.Deserialize<CommitIntentJournalLine>(json, ZallaVanJson.Options),
                JournalTypes.CommitAborted => JsonSerializer.Deserialize<CommitAbortedJournalLine>(json, ZallaVanJson.Options),
                JournalTypes.Header => JsonSerializer.Deserialize<RoomHeaderJournalLine>(json, ZallaVanJson.Options),
                _ => null
            };
        }
        catch (JsonException)
        {
            // Malformed JSON, such as a partly written last line, becomes null instead of stopping
            // the read.
            return null;
        }
    }
}
