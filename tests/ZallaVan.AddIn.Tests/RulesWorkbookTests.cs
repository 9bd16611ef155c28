/*
 * Checks two workbook helpers. `WorkbookLinkProbe` looks inside the xlsx zip for external-link
 * parts and throws on a file that is not a zip. `RangeCoalescer` merges cell ops into per-sheet
 * rectangles, where the op with the higher seq wins a cell and values are listed row by row.
 */
using System.IO.Compression;
using ZallaVan.Protocol;

namespace ZallaVan.AddIn.Tests;

public class RulesWorkbookTests
{
    /// <summary>
    /// Matching ignores case but requires an xml part directly under xl/externalLinks, so a `.rels`
    /// file in its `_rels` folder and ordinary sheets do not count.
    /// </summary>
    [Theory]
    [InlineData("xl/externalLinks/externalLink1.xml", true)]
    [InlineData("XL/ExternalLinks/link.XML", true)]
    [InlineData("xl/externalLinks/_rels/externalLink1.xml.rels", false)]
    [InlineData("xl/worksheets/sheet1.xml", false)]
    public void Link_probe_finds_external_link_parts_by_name(string entry, bool linked)
    {
        var path = Path.Combine(Path.GetTempPath(), "zv-probe-" + Guid.NewGuid().ToString("N") + ".xlsx");
        try
        {
            // The archive is disposed before probing so that its central directory is written.
            using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                zip.CreateEntry("xl/workbook.xml");
                zip.CreateEntry(entry);
            }

            Assert.Equal(linked, WorkbookLinkProbe.HasExternalLinkParts(path));
            File.WriteAllText(path, "not a zip");
            // After the file is overwritten with text, the probe throws; `ThrowsAny` also accepts
            // exception types derived from `InvalidDataException`.
            Assert.ThrowsAny<InvalidDataException>(() => WorkbookLinkProbe.HasExternalLinkParts(path));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void Coalescer_merges_the_latest_values_into_row_major_rectangles_per_sheet()
    {
        // Sheet 1: B2:C3 (C2 rewritten by the later op, given first), then D5 alone; sheet 2: a row run A1:B1
        // and A2, which has another width and stays its own range.
        var ops = new[]
        {
            RulesInFlightTests.Op(9, 1, (2, 3)),
            RulesInFlightTests.Op(4, 1, (2, 2), (2, 3), (3, 2), (3, 3), (5, 4)),
            RulesInFlightTests.Op(7, 2, (1, 1), (1, 2), (2, 1)),
        };

        // Input order does not decide which value wins: op 9 comes first in the array yet still
        // overrides op 4 at C2.
        var ranges = RangeCoalescer.Coalesce(ops);

        // Each range is rendered as "sheet:top-left rows x cols values". The letter conversion
        // covers single-letter columns only, which is all these cells use.
        Assert.Equal(
            new[] { "1:B2 2x2 4,9,4,4", "1:D5 1x1 4", "2:A1 1x2 7,7", "2:A2 1x1 7" },
            ranges.Select(r => $"{r.SheetIndex}:{(char)('A' + r.Col - 1)}{r.Row} {r.RowCount}x{r.ColCount} " +
                string.Join(",", r.Cells.Select(c => c.Value!.NumberValue))));
        // No ops yields no ranges.
        Assert.Empty(RangeCoalescer.Coalesce(Array.Empty<CellEditOp>()));
    }
}
