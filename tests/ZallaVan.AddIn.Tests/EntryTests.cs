/*
 * Exercises the add-in's entry points against the real file system. The eligibility theory builds
 * each input file in a fresh temp folder, or uses the bare name when no content is given, then
 * checks which refusal `Eligibility.Check` returns. The recovery test stages a dirty session under
 * the live sessions root, starts the add-in against a new Excel `Application`, and expects exactly
 * one recovered copy and the dirty marker gone. Both tests share one collection because they touch
 * process-wide state, and each deletes what it created in a `finally` block.
 */
using System.IO.Compression;
using ExcelDna.Integration;
using Xunit;
using ZallaVan.AddIn;

namespace ZallaVan.AddIn.Tests;

/// <summary>Tests that set ExcelDnaUtil.Application share this collection, so they never run side by side.</summary>
[Collection("ExcelDnaUtil.Application")]
public class EntryTests
{
    /// <summary>
    /// Rows with null content never create a file, so refusals for an https address or an
    /// IP-literal UNC host must come from the path alone. The other rows give the file a container:
    /// "text" is plain CSV, "cfb" is a short fixed byte header, "zip" is a minimal workbook
    /// archive, and "links" is that archive plus an external-link part.
    /// </summary>
    [Theory]
    [InlineData("https://host/site/book.xlsx", null, EligibilityRefusal.NotLocalOrUnc)]
    [InlineData(@"\\127.0.0.1\share\book.xlsx", null, EligibilityRefusal.IpLiteralHost)]
    [InlineData("book.csv", "zip", EligibilityRefusal.NotXlsx)]
    [InlineData("book.xlsx", "text", EligibilityRefusal.NotXlsx)]
    [InlineData("book.xlsx", "cfb", EligibilityRefusal.HasPassword)]
    [InlineData("book.xlsx", "links", EligibilityRefusal.ExternalLinks)]
    [InlineData("book.xlsx", "zip", EligibilityRefusal.None)]
    public void Eligibility_refuses_by_path_and_container(string name, string? content, EligibilityRefusal expected)
    {
        string dir = Path.Combine(Path.GetTempPath(), "zv-elig-" + Guid.NewGuid().ToString("N"));
        // Stays the bare name for null-content rows, so nothing on disk is consulted for them.
        string path = name;
        try
        {
            if (content != null)
            {
                Directory.CreateDirectory(dir);
                path = Path.Combine(dir, name);
                // The "cfb" bytes are written verbatim and are expected to come back as
                // `HasPassword`.
                if (content == "text") File.WriteAllText(path, "a,b\n1,2\n");
                else if (content == "cfb") File.WriteAllBytes(path, new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, 0, 0 });
                else
                {
                    // The `using` disposes the archive at the end of this block, so the zip is
                    // complete on disk before `Check` reads it.
                    using var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create);
                    zip.CreateEntry("xl/workbook.xml");
                    if (content == "links") zip.CreateEntry("xl/externalLinks/externalLink1.xml");
                }
            }

            Assert.Equal(expected, Eligibility.Check(path));
        }
        finally
        {
            // The folder exists only for rows that wrote a file; the existence check covers the
            // path-only rows.
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
    }

    /// <summary>
    /// A session folder whose workbook holds "staged edits" and carries a dirty marker stands in
    /// for an add-in that ended without committing.
    /// </summary>
    [Fact]
    public void AutoOpen_recovers_a_crashed_dirty_session()
    {
        string name = "crashed-" + Guid.NewGuid().ToString("N");
        // Uses the real `SessionsRoot`, not a temp root, and a GUID-based name so that recovered
        // files can be matched by prefix without clashing with other sessions.
        string sessionDir = Path.Combine(AddInEntry.SessionsRoot(), "sessions", name);
        string recoveryDir = Path.Combine(AddInEntry.SessionsRoot(), "Recovery");
        Directory.CreateDirectory(sessionDir);
        File.WriteAllText(Path.Combine(sessionDir, name + ".xlsx"), "staged edits");
        SessionMaintenance.MarkSessionDirty(sessionDir, name + ".xlsx");

        // `AutoOpen` needs `ExcelDnaUtil.Application` to be set, which is why this class is in the
        // shared collection.
        ExcelDnaUtil.Application = new Microsoft.Office.Interop.Excel.Application();
        var addIn = new AddInEntry();
        string[] recovered = Array.Empty<string>();
        try
        {
            addIn.AutoOpen();

            // Recovered copies are named `<session>_recovered_*.xlsx` in the Recovery folder;
            // `Assert.Single` fails if more or fewer than one was written.
            recovered = Directory.GetFiles(recoveryDir, name + "_recovered_*.xlsx");
            Assert.Equal("staged edits", File.ReadAllText(Assert.Single(recovered)));
            Assert.False(File.Exists(Path.Combine(sessionDir, SessionMaintenance.DirtyMarkerFileName)));
        }
        finally
        {
            // `AutoClose` runs even when an assertion fails, and the recovered files are deleted
            // so that repeated runs do not accumulate copies.
            addIn.AutoClose();
            Directory.Delete(sessionDir, recursive: true);
            foreach (string file in recovered) File.Delete(file);
        }
    }
}
