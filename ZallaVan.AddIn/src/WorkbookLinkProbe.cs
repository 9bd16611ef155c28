using System;
using System.IO;
using System.IO.Compression;

namespace ZallaVan.AddIn;

/// <summary>
/// Detects external-workbook-link parts (<c>xl/externalLinks/externalLink*.xml</c>)
/// without opening the workbook in Excel.
/// </summary>
public static class WorkbookLinkProbe
{
    private const string ExternalLinksPartPrefix = "xl/externalLinks/";

    /// <summary>
    /// True when the .xlsx container lists any <c>xl/externalLinks/*.xml</c> part.
    /// Unreadable or corrupt containers throw.
    /// </summary>
    public static bool HasExternalLinkParts(string workbookPath)
    {
        // The wide sharing flags let the probe read a workbook that Excel or another writer still
        // holds open.
        using var stream = new FileStream(
            workbookPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // Only part names are compared, and no content is read. Any .xml entry under the
            // prefix counts, not just names starting with externalLink.
            if (entry.FullName.StartsWith(ExternalLinksPartPrefix, StringComparison.OrdinalIgnoreCase)
                && entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
