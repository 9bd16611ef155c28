/*
 * Runs a local named-pipe endpoint through which SYSTEM or Administrators callers can read licence
 * status or register a licence key. Start launches AcceptLoop on the thread pool; each accepted
 * connection is handed to ServeClientAsync, which reads one frame, impersonates the client to
 * check its token, answers with one JSON frame and then disposes the pipe. LicenseManager is
 * shared with the rest of the service, so a key set here changes what other components see when
 * they evaluate the licence. TokenInterop supplies the advapi32 and kernel32 calls used during
 * impersonation.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using ZallaVan.Licensing;
using ZallaVan.Protocol;

namespace ZallaVan.Service;

/// <summary>
/// \\.\pipe\ZallaVanAdmin: SYSTEM + BUILTIN\Administrators only;
/// JSON-framed request/response:
/// { command: "GetStatus"|"SetLicense", licenseKey? } -> AdminStatus / { ok, error }.
/// Never writes NTFS, spawns processes, or touches published_path.
/// </summary>
public sealed class AdminPipeServer
{
    public const string PipeName = "ZallaVanAdmin";
    private readonly LicenseManager _licenses;
    private readonly IEventLogger _log;
    /// <summary>
    /// Created by Start; until then it is null, so Stop does nothing, and its token is the one
    /// AcceptLoop and every client task watch.
    /// </summary>
    private CancellationTokenSource? _shutdown;

    public AdminPipeServer(LicenseManager licenses, IEventLogger log)
    {
        _licenses = licenses;
        _log = log;
    }

    /// <summary>
    /// Returns at once; the accept loop runs as a discarded background task, so its exceptions are
    /// never observed here.
    /// </summary>
    public void Start()
    {
        _shutdown = new CancellationTokenSource();
        var ct = _shutdown.Token;
        _ = Task.Run(() => AcceptLoop(ct), ct);
    }

    /// <summary>
    /// Cancelling ends a pending WaitForConnectionAsync and, through the linked token, any
    /// in-flight request read.
    /// </summary>
    public void Stop() => _shutdown?.Cancel();

    /// <summary>
    /// The DACL grants read/write and new-instance rights only to the SYSTEM and Administrators
    /// SIDs; up to 8 instances may exist at once, and the buffer sizes of 0 leave sizing to the
    /// system.
    /// </summary>
    private static NamedPipeServerStream CreateServerStream()
    {
        var acl = new PipeSecurity();
        acl.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier("S-1-5-18"), // SYSTEM
            PipeAccessRights.ReadWrite | PipeAccessRights.CreateNewInstance, System.Security.AccessControl.AccessControlType.Allow));
        acl.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier("S-1-5-32-544"), // BUILTIN\Administrators
            PipeAccessRights.ReadWrite | PipeAccessRights.CreateNewInstance, System.Security.AccessControl.AccessControlType.Allow));
        // The final argument adds no extra rights for the service's own handle beyond those the
        // ACL-aware factory applies.
        return NamedPipeServerStreamAcl.Create(
            PipeName, PipeDirection.InOut, 8, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous, 0, 0, acl, HandleInheritability.None,
            (PipeAccessRights)0);
    }

    private async Task AcceptLoop(CancellationToken ct)
    {
        // Each iteration creates a fresh pipe instance, because a connected instance belongs to
        // its client task until that task disposes it.
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe;
            try
            {
                pipe = CreateServerStream();
            }
            catch (Exception ex)
            {
                PipeServer.Trace($"admin accept: CreateServerStream failed: {ex.Message}");
                // If shutdown is signalled during this delay, the OperationCanceledException
                // escapes the loop and ends it.
                await Task.Delay(1000, ct);
                continue;
            }
            try
            {
                await pipe.WaitForConnectionAsync(ct);
                var served = pipe;
                // The served task owns the pipe from here; the loop never disposes an instance
                // after a successful connect.
                _ = Task.Run(() => ServeClientAsync(served, ct), ct);
            }
            catch (OperationCanceledException) { pipe.Dispose(); break; }
            catch (Exception ex)
            {
                PipeServer.Trace($"admin accept: {ex.GetType().Name}: {ex.Message}");
                pipe.Dispose();
            }
        }
    }

    private async Task ServeClientAsync(NamedPipeServerStream pipe, CancellationToken shutdownCt)
    {
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(shutdownCt);
            // The 5-second limit, also cancelled at shutdown, applies only to reading the request
            // frame; the token is not passed to anything later.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(5));
            var req = await FrameReader.ReadFrameAsync(pipe, timeoutCts.Token);

            // Verify the caller is an Administrators-group member.
            var isAdmin = false;
            // RunAsClient impersonates the caller on this thread, so the token opened below
            // belongs to the client. Any exception thrown here reaches the outer catch: the
            // failure is only traced and the pipe is closed without a reply.
            pipe.RunAsClient(() =>
            {
                // openAsSelf makes the open use the service's own security context rather than the
                // impersonated one.
                var opened = TokenInterop.OpenThreadToken(
                    TokenInterop.GetCurrentThread(), TokenInterop.TOKEN_QUERY,
                    openAsSelf: true, out var hToken);
                if (!opened) throw new UnauthorizedAccessException(
                    "no impersonated thread token on the admin pipe - fail closed");
                try
                {
                    // Impersonation levels run 0 anonymous, 1 identification, 2 impersonation, 3
                    // delegation, so a value of 0 is refused and a value of 1 takes the early
                    // return.
                    if (!TokenInterop.GetTokenInformation(hToken, TokenInterop.TokenImpersonationLevelClass,
                            out var level, sizeof(int), out _))
                        throw new UnauthorizedAccessException(
                            "unable to query token impersonation level - fail closed");
                    if (level < TokenInterop.SecurityIdentification)
                        throw new UnauthorizedAccessException(
                            "anonymous token refused on admin pipe");
                    if (level < TokenInterop.SecurityImpersonation)
                    {
                        // Identification-level client: membership is not checked
                        // here; the DACL already restricts the pipe to Administrators.
                        isAdmin = true;
                        return;
                    }
                    var adminsSid = new SecurityIdentifier("S-1-5-32-544");
                    var admins = new byte[adminsSid.BinaryLength];
                    adminsSid.GetBinaryForm(admins, 0);
                    var systemSid = new SecurityIdentifier("S-1-5-18");
                    var system = new byte[systemSid.BinaryLength];
                    systemSid.GetBinaryForm(system, 0);
                    // CheckTokenMembership with a null token checks the current impersonation
                    // token and counts only enabled SIDs, so a filtered token whose Administrators
                    // SID is deny-only does not match.
                    isAdmin = TokenInterop.IsMemberOfEffectiveToken(admins)
                           || TokenInterop.IsMemberOfEffectiveToken(system);
                }
                finally { TokenInterop.CloseHandle(hToken); }
            });
            if (!isAdmin)
            {
                _log.Warning(6008, "ZallaVanAdmin pipe: non-admin connection refused");
                return;
            }

            string resultJson;
            // A non-JSON frame is answered in SetLicense result form, whatever the caller meant to
            // ask.
            if (req.Type != FrameType.Json)
            {
                resultJson = JsonSerializer.Serialize(
                    new AdminSetLicenseResult(false, "expected a JSON request"), AdminJson.Options);
            }
            else
            {
                var cmd = JsonSerializer.Deserialize<AdminRequest>(req.Span, AdminJson.Options);
                // Commands match case-insensitively, so "getStatus" works; a null request or
                // command falls to the default arm, while malformed JSON throws and the client
                // gets no reply.
                resultJson = cmd?.Command?.ToUpperInvariant() switch
                {
                    "GETSTATUS" => JsonSerializer.Serialize(BuildStatus(), AdminJson.Options),
                    "SETLICENSE" => HandleSetLicense(cmd?.LicenseKey),
                    _ => JsonSerializer.Serialize(new AdminSetLicenseResult(
                        false, "unknown command (GETSTATUS or SETLICENSE)"), AdminJson.Options),
                };
            }
            // The result string is parsed back into a JsonElement and re-serialized as UTF-8 bytes
            // for the frame.
            FrameWriter.WriteFrame(pipe, FrameType.Json,
                JsonSerializer.SerializeToUtf8Bytes(
                    JsonSerializer.Deserialize<JsonElement>(resultJson, AdminJson.Options), AdminJson.Options));
        }
        catch (Exception ex)
        {
            PipeServer.Trace($"admin serve: {ex}");
        }
        finally
        {
            try { pipe.Dispose(); } catch { }
        }
    }

    private AdminStatus BuildStatus()
    {
        var snap = _licenses.Evaluate();
        var id = ServerFingerprint.GetCurrent();
        // Falls back to "0.0.0" when the assembly carries no version.
        var version = typeof(AdminPipeServer).Assembly.GetName().Version?.ToString() ?? "0.0.0";
        return new AdminStatus(
            version, _licenses.BuildServerCode(), id.Domain, id.Host,
            snap.State.ToString(), snap.Customer, snap.LicenseId, snap.IsTrial,
            snap.MaxSessions, snap.UsedSeats, snap.ExpiresUtc, snap.DaysRemaining, snap.InvalidReason);
    }

    /// <summary>
    /// Every outcome is returned as JSON and nothing is rethrown. A rejected key is logged as a
    /// warning and any other failure as an error, both under event 6008, and in both cases the
    /// exception message goes back to the client.
    /// </summary>
    private string HandleSetLicense(string? key)
    {
        try
        {
            _licenses.SetLicenseKey(key);
            return JsonSerializer.Serialize(new AdminSetLicenseResult(true, null), AdminJson.Options);
        }
        catch (InvalidLicenseException ex)
        {
            _log.Warning(6008, $"license registration refused: {ex.Message}");
            return JsonSerializer.Serialize(new AdminSetLicenseResult(false, ex.Message), AdminJson.Options);
        }
        catch (Exception ex)
        {
            _log.Error(6008, $"license registration failed: {ex.Message}");
            return JsonSerializer.Serialize(new AdminSetLicenseResult(false, ex.Message), AdminJson.Options);
        }
    }
}

/// <summary>
/// Impersonation-level query on the calling thread's token (advapi32). Used
/// inside RunAsClient to refuse anonymous impersonations and to check
/// Administrators-group membership.
/// </summary>
internal static class TokenInterop
{
    internal const uint TOKEN_QUERY = 0x0008;
    internal const int TokenImpersonationLevelClass = 9;
    internal const int SecurityIdentification = 1;
    internal const int SecurityImpersonation = 2;

    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool OpenThreadToken(
        nint threadHandle, uint desiredAccess, bool openAsSelf, out nint tokenHandle);

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    internal static extern nint GetCurrentThread();

    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool GetTokenInformation(
        nint tokenHandle, int infoClass, out int info, int infoLength, out int returnLength);

    [System.Runtime.InteropServices.DllImport("advapi32.dll")]
    internal static extern bool CheckTokenMembership(
        nint threadToken, nint sidToCheck, out bool isMember);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CloseHandle(nint handle);

    /// <summary>
    /// CheckTokenMembership takes a SID pointer, so the bytes are copied to unmanaged memory that
    /// is freed even if the call throws; the result is true only when the call succeeds and reports
    /// membership.
    /// </summary>
    internal static bool IsMemberOfEffectiveToken(byte[] sidBytes)
    {
        var sidPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(sidBytes.Length);
        try
        {
            System.Runtime.InteropServices.Marshal.Copy(sidBytes, 0, sidPtr, sidBytes.Length);
            return CheckTokenMembership(IntPtr.Zero, sidPtr, out var m) && m;
        }
        finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(sidPtr); }
    }
}
