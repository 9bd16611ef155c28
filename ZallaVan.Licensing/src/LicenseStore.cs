/*
 * Persists licensing data under one root directory: the paid key as trimmed plain text, and the
 * trial record and a highest-seen timestamp as JSON encrypted with DPAPI at machine scope. An
 * optional trial start stamp goes into the HKLM registry. Each file write goes first to a .tmp
 * sibling and is then swapped in with File.Replace or File.Move. Loaders turn failures into null
 * or a status rather than throwing, so a corrupt or undecryptable file reads the same as an absent
 * one. Key saves and failed registry stamps are reported through the injected auditor.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace ZallaVan.Licensing;

public sealed class LicenseStore
{
    /// <summary>
    /// Missing means there is no file; Unreadable means the file exists but is blank or could not
    /// be read, with the reason carried in the Note.
    /// </summary>
    public enum LicenseKeyReadStatus { Missing, Loaded, Unreadable }

    /// <summary>
    /// Compact camelCase JSON; the General defaults keep property-name matching case-sensitive when
    /// reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.General)
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };

    private const string LicenseKeyFile = "license.key";
    private const string LicenseStateFile = "license.state";
    private const string TrialFile = "trial.dat";
    private const string StampSubKey = @"SOFTWARE\ZallaVan";
    private const string StampValueName = "TrialStartedUtc";

    private readonly string _rootDir;
    private readonly bool _registryStamp;
    private readonly byte[] _entropy;
    private readonly ILicenseAuditor _auditor;

    public LicenseStore(string rootDir, bool registryStamp, ILicenseAuditor auditor)
    {
        _rootDir = rootDir;
        _registryStamp = registryStamp;
        _auditor = auditor;
        // Creates the root up front so that later temp-file writes don't fail on a missing
        // directory; an existing directory is left as it is.
        Directory.CreateDirectory(rootDir);
        // SHA-256 of a fixed label is used as DPAPI entropy; Protect and Unprotect must get the
        // same bytes, so changing the label makes every existing state and trial file
        // undecryptable and their loaders return null.
        _entropy = SHA256.HashData(Encoding.UTF8.GetBytes("ZallaVan.Licensing/v1"));
    }

    public string LicenseKeyPath => Path.Combine(_rootDir, LicenseKeyFile);
    public string TrialPath => Path.Combine(_rootDir, TrialFile);

    public (LicenseKeyReadStatus Status, string? Key, string? Note) TryLoadLicenseKey()
    {
        // The file can vanish between the Exists check and the read, so not-found errors still map
        // to Missing, while any other failure, such as access denied, becomes Unreadable with the
        // exception message.
        try
        {
            var path = LicenseKeyPath;
            if (!File.Exists(path))
                return (LicenseKeyReadStatus.Missing, null, null);
            // Surrounding whitespace is dropped, so a file holding only spaces or newlines is
            // reported as empty rather than loaded.
            var text = File.ReadAllText(path).Trim();
            if (string.IsNullOrEmpty(text))
                return (LicenseKeyReadStatus.Unreadable, null, "license.key is empty");
            return (LicenseKeyReadStatus.Loaded, text, null);
        }
        catch (FileNotFoundException) { return (LicenseKeyReadStatus.Missing, null, null); }
        catch (DirectoryNotFoundException) { return (LicenseKeyReadStatus.Missing, null, null); }
        catch (Exception exc) { return (LicenseKeyReadStatus.Unreadable, null, exc.Message); }
    }

    public string? LoadLicenseKey()
    {
        var (status, key, _) = TryLoadLicenseKey();
        // Collapses Missing and Unreadable into null and discards the note.
        return status == LicenseKeyReadStatus.Loaded ? key : null;
    }

    public void SaveLicenseKey(string key)
    {
        var path = LicenseKeyPath;
        var tmp = path + ".tmp";
        // Writing the whole key to a .tmp sibling before swapping leaves the previous key file
        // untouched if the write fails; File.Replace is needed when a key already exists because
        // File.Move would refuse to overwrite it.
        File.WriteAllText(tmp, key.Trim());
        if (File.Exists(path))
            File.Replace(tmp, path, null);
        else
            File.Move(tmp, path);
        // Reached only after the swap succeeds; IO errors are not caught here and propagate to the
        // caller unaudited.
        _auditor.Audited(LicenseAuditLevel.Info, EventIds.LicenseRegistered,
            $"registered paid key saved under {_rootDir}");
    }

    public DateTime? GetLicenseKeyWriteTimeUtc()
    {
        // Any failure, including a permission error, is reported as null, just like a missing
        // file.
        try { return File.Exists(LicenseKeyPath) ? File.GetLastWriteTimeUtc(LicenseKeyPath) : null; }
        catch { return null; }
    }

    public DateTimeOffset? LoadHighestSeen()
    {
        try
        {
            var path = Path.Combine(_rootDir, LicenseStateFile);
            if (!File.Exists(path)) return null;
            var encrypted = File.ReadAllBytes(path);
            // LocalMachine scope lets any account on this machine decrypt, but a file copied from
            // another machine fails here and, like malformed JSON, comes back as null.
            var bytes = ProtectedData.Unprotect(encrypted, _entropy, DataProtectionScope.LocalMachine);
            var json = Encoding.UTF8.GetString(bytes);
            return JsonSerializer.Deserialize<DateTimeOffset>(json, JsonOptions);
        }
        catch { return null; }
    }

    public bool SaveHighestSeen(DateTimeOffset value)
    {
        try
        {
            // The same layout as the trial file: JSON, UTF-8, DPAPI with the shared entropy, then
            // temp-and-swap; returning false instead of throwing tells the caller the value was
            // not persisted.
            var json = JsonSerializer.Serialize(value, JsonOptions);
            var bytes = Encoding.UTF8.GetBytes(json);
            var encrypted = ProtectedData.Protect(bytes, _entropy, DataProtectionScope.LocalMachine);
            var path = Path.Combine(_rootDir, LicenseStateFile);
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, encrypted);
            if (File.Exists(path))
                File.Replace(tmp, path, null);
            else
                File.Move(tmp, path);
            return true;
        }
        catch { return false; }
    }

    public TrialRecord? LoadTrial()
    {
        try
        {
            var path = TrialPath;
            if (!File.Exists(path)) return null;
            var encrypted = File.ReadAllBytes(path);
            var bytes = ProtectedData.Unprotect(encrypted, _entropy, DataProtectionScope.LocalMachine);
            var json = Encoding.UTF8.GetString(bytes);
            // A JSON null yields null, and a missing property deserializes as
            // default(DateTimeOffset), that is MinValue.
            return JsonSerializer.Deserialize<TrialRecord>(json, JsonOptions);
        }
        catch { return null; }
    }

    public bool SaveTrial(TrialRecord record)
    {
        try
        {
            var json = JsonSerializer.Serialize(record, JsonOptions);
            var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), _entropy, DataProtectionScope.LocalMachine);
            var path = TrialPath;
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, encrypted);
            if (File.Exists(path))
                File.Replace(tmp, path, null);
            else
                File.Move(tmp, path);
            return true;
        }
        catch { return false; }
    }

    public void DeleteTrial()
    {
        try
        {
            // Errors are swallowed, so the caller cannot tell whether the trial file is still
            // present.
            if (File.Exists(TrialPath)) File.Delete(TrialPath);
        }
        catch { }
    }

    public DateTimeOffset? GetTrialStamp()
    {
        try
        {
            // Reads the default registry view whether or not stamping is enabled, so a stamp
            // written earlier is still returned after stamping is turned off.
            using var key = Registry.LocalMachine.OpenSubKey(StampSubKey);
            var raw = key?.GetValue(StampValueName) as string;
            // Parses with the current culture, and it accepts the round-trip "O" text that
            // SetTrialStamp writes.
            if (raw != null && DateTimeOffset.TryParse(raw, out var v))
                return v;
            return null;
        }
        catch { return null; }
    }

    public void SetTrialStamp(DateTimeOffset started)
    {
        // With registry stamping disabled this returns silently and records nothing.
        if (!_registryStamp) return;
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(StampSubKey);
            // The round-trip "O" format keeps the offset and full precision, so GetTrialStamp
            // parses back the same instant.
            key.SetValue(StampValueName, started.ToString("O"), RegistryValueKind.String);
        }
        catch
        {
            // A failed write, such as one lacking write access to HKLM, is only audited, and the
            // caller continues without the stamp.
            _auditor.Audited(LicenseAuditLevel.Warning, EventIds.TrialStarted,
                "could not stamp trial start under HKLM (non-admin host?) - wiping ProgramData would reset the trial");
        }
    }
}
