using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using ZallaVan.Protocol;
using ZallaVan.Service;

namespace ZallaVan.Tests;

/// <summary>A temp folder with a small canonical workbook, removed on dispose.</summary>
public class ServiceScratch : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("zv-svc-").FullName;
    public string Canonical => Path.Combine(Dir, "book.xlsx");
    public string JournalPath => Path.Combine(Dir, "journal", "room.jsonl");
    public string RoomKey => RoomHost.RoomKeyForPath(Canonical);

    public ServiceScratch()
    {
        Directory.CreateDirectory(Path.Combine(Dir, "journal"));
        WriteXlsx(Canonical, "v0", "A1:B2");
    }

    public virtual void Dispose() => Directory.Delete(Dir, recursive: true);

    /// <summary>A minimal SpreadsheetML package: one worksheet per dimension ref (null = none).</summary>
    public static void WriteXlsx(string path, string a1Text, params string?[] dims)
    {
        using var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create);
        void Part(string name, string xml) { using var w = new StreamWriter(zip.CreateEntry(name).Open()); w.Write(xml); }
        const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        var overrides = new StringBuilder();
        var sheets = new StringBuilder();
        var rels = new StringBuilder();
        for (int i = 1; i <= dims.Length; i++)
        {
            overrides.Append($"<Override PartName=\"/xl/worksheets/sheet{i}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
            sheets.Append($"<sheet name=\"S{i}\" sheetId=\"{i}\" r:id=\"rId{i}\"/>");
            rels.Append($"<Relationship Id=\"rId{i}\" Type=\"{Rel}/worksheet\" Target=\"worksheets/sheet{i}.xml\"/>");
            var dim = dims[i - 1] is { } d ? $"<dimension ref=\"{d}\"/>" : "";
            Part($"xl/worksheets/sheet{i}.xml", $"<worksheet xmlns=\"{Main}\">{dim}<sheetData><row r=\"1\"><c r=\"A1\" t=\"inlineStr\"><is><t>{a1Text}</t></is></c></row></sheetData></worksheet>");
        }
        Part("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" + overrides + "</Types>");
        Part("_rels/.rels", $"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"{Rel}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        Part("xl/workbook.xml", $"<workbook xmlns=\"{Main}\" xmlns:r=\"{Rel}\"><sheets>{sheets}</sheets></workbook>");
        Part("xl/_rels/workbook.xml.rels", $"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">{rels}</Relationships>");
    }

    public static string Sha(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();

    /// <summary>A new room over LocalFileStore, as the commit path runs it here.</summary>
    public RoomActor NewActor(out LocalFileStore files, long journalCap = 1 << 20, TimeProvider? clock = null)
    {
        files = new LocalFileStore(Canonical);
        return RoomActor.CreateNew(RoomKey, new RoomJournal(JournalPath, journalCap), files, clock: clock);
    }

    /// <summary>A client's message handler, as RoomContext builds one per request, after ClientReady.</summary>
    public static RoomMessageHandler Ready(RoomActor actor, string client)
    {
        var handler = new RoomMessageHandler(actor, client, "S-1-5-21-" + client, @"CORP\" + client);
        handler.Handle(ProtocolEnvelope.Create(Methods.ClientReady, new ClientReadyNotice(actor.RoomKey, client)));
        return handler;
    }

    public static SubmitCellOpAck Ack(RoomMessageHandler handler, SubmitCellOpRequest op) =>
        handler.Handle(ProtocolEnvelope.Create(Methods.SubmitCellOp, op)).Reply!.ReadPayload<SubmitCellOpAck>()!;

    /// <summary>Writes the client's staged upload for a commit and returns its hash.</summary>
    public static string Stage(IFileStore files, string commitId, string a1Text, string dim = "A1:B2")
    {
        WriteXlsx(files.StagedPathFor(commitId), a1Text, dim);
        return Sha(files.StagedPathFor(commitId));
    }

    public SubmitCellOpRequest Op(string client, string clientOpId, long layout = 1, int sheet = 1, int row = 1) =>
        new(RoomKey, client, clientOpId, layout, sheet, [new CellUpdate(row, 1, Value: CellValue.Number(row))]);

    public CommitReadyRequest Commit(string commitId, long snapshotSeq, string sha, bool checkpoint = true,
        bool shifts = false, int? sheet = null, long layout = 1) =>
        new(RoomKey, "c1", commitId, layout, snapshotSeq, sha, checkpoint, shifts, sheet);
}

/// <summary>Records the lines the room logs.</summary>
public sealed class ServiceLog : IEventLogger
{
    public readonly List<string> Lines = new();
    public void Info(int id, string message) { lock (Lines) Lines.Add($"I{id} {message}"); }
    public void Warning(int id, string message) { lock (Lines) Lines.Add($"W{id} {message}"); }
    public void Error(int id, string message) { lock (Lines) Lines.Add($"E{id} {message}"); }
}

/// <summary>
/// A room put together the way RoomHost.GetOrCreateRoom does (journal, lock manager, backups,
/// WindowsFileStore, RoomActor, DiskSwapWorker, RoomContext), with clients attached the way
/// PipeServer's ClientConnection attaches them: AddClient for broadcasts, DispatchAsync per frame.
/// </summary>
public sealed class ServiceRoom : ServiceScratch
{
    public readonly RoomContext Room;
    private readonly Dictionary<string, List<ProtocolEnvelope>> _inbox = new();

    public ServiceRoom()
    {
        var config = ServiceConfig.Default;
        var host = new RoomHost(config, new ServiceLog(), Path.Combine(Dir, "journal"), Path.Combine(Dir, "backups"));
        var journal = new RoomJournal(JournalPath, config.MaxJournalBytesPerRoom);
        var locks = new LockManager(Canonical);
        var store = new WindowsFileStore(Canonical, RoomKey, new BackupStore(Path.Combine(Dir, "backups")), locks);
        var actor = RoomActor.CreateNew(RoomKey, journal, store, config);
        Room = new RoomContext(host, actor, journal, store, locks, new DiskSwapWorker(store, new OpenXmlWorkbookInspector()));
    }

    public override void Dispose() { Room.Dispose(); base.Dispose(); }

    /// <summary>Registers the client's send delegate, as a successful join does.</summary>
    public void Attach(string client)
    {
        lock (_inbox) _inbox[client] = new();
        Room.AddClient(client, env => { lock (_inbox) _inbox[client].Add(env); });
    }

    /// <summary>Attaches the client, joins and announces it ready.</summary>
    public void Connect(string client)
    {
        Attach(client);
        Send(client, Methods.JoinRoom, new JoinRoomRequest("share", "book.xlsx", client));
        Send(client, Methods.ClientReady, new ClientReadyNotice(RoomKey, client));
        Drain(client);
    }

    /// <summary>Dispatches one request and waits until the actor has also sent its broadcasts.</summary>
    public ProtocolEnvelope? Send(string client, string method, object payload, string? correlationId = null)
    {
        var request = ProtocolEnvelope.Create(method, payload);
        if (correlationId is not null) request = request with { CorrelationId = correlationId };
        var reply = Room.DispatchAsync(request, new AuthorIdentity("S-1-5-21-" + client, @"CORP\" + client), client,
            CancellationToken.None).GetAwaiter().GetResult();
        Room.OnActor("settle", () => { });
        return reply;
    }

    /// <summary>Takes what the client has been sent so far.</summary>
    public List<ProtocolEnvelope> Drain(string client)
    {
        lock (_inbox) { var got = _inbox[client].ToList(); _inbox[client].Clear(); return got; }
    }
}

/// <summary>
/// Swap callbacks as RoomContext's HostSwapCallbacks runs them: prepared on the actor, completion
/// and failure through the room's SYSTEM message handler; the envelopes are kept for the test.
/// </summary>
public sealed class ServiceSwapCallbacks(RoomActor actor) : ISwapCallbacks
{
    private readonly RoomMessageHandler _system = new(actor, "SYSTEM", "SYSTEM", "ZallaVan Service");
    public SwapDispatchResult? Result;
    public void OnSwapPrepared(string commitId) => actor.OnSwapPrepared(commitId);
    public SwapCompletion? OnSwapCompleted(string commitId) { Result = _system.CompleteSwap(commitId); return null; }
    public SwapAbortResult? OnSwapFailed(string commitId, SwapFailure failure) { Result = _system.AbortSwap(commitId, failure); return null; }
}
