using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Xml;

namespace ZallaVan.Service;

/// <summary>
/// Reads a workbook's structural shape (sheet identity and declared
/// dimension bounds) straight off the file.
/// </summary>
public sealed class OpenXmlWorkbookInspector : IWorkbookInspector
{
    // DTDs and external resolution are refused outright, and the document
    // and entity expansion sizes are bounded.
    private static readonly XmlReaderSettings Settings = new()
    {
        DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreWhitespace = false, CloseInput = true,
        MaxCharactersInDocument = 32L * 1024 * 1024, // 32 MB
        MaxCharactersFromEntities = 1024,
    };

    private const string RelsNamespace = "http://schemas.openxmlformats.org/package/2006/relationships";
    private const string OfficeRelsNamespace =
        "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    public WorkbookShape Inspect(string workbookPath)
    {
        // Only the listed parse and zip exceptions are turned into WorkbookValidationException;
        // I/O and other errors pass through unchanged.
        try
        {
            using FileStream stream = new(
                workbookPath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using ZipArchive zip = new(stream, ZipArchiveMode.Read, leaveOpen: false);

            // Read every non-directory entry once so that corrupt compressed
            // data surfaces here.
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                // Directory entries end with "/" and have an empty Name; they hold no data to
                // check.
                if (string.IsNullOrEmpty(entry.Name) && entry.FullName.EndsWith('/'))
                    continue;
                using Stream partStream = entry.Open();
                // Decompressing every entry surfaces corrupt data as InvalidDataException, which
                // is then reported as a validation failure.
                partStream.CopyTo(Stream.Null);
            }

            Dictionary<string, string> relationships = ReadRelationships(zip);
            (List<long> sheetIds, List<string> relationIds) =
                ReadSheetList(zip);

            List<SheetDimension> dimensions = new(sheetIds.Count);
            // sheetIds and relationIds are filled in pairs, so index i refers to the same sheet
            // element in both lists.
            for (int i = 0; i < sheetIds.Count; i++)
            {
                if (!relationships.TryGetValue(relationIds[i], out string? target))
                    throw new WorkbookValidationException(
                        $"Workbook sheet references missing relationship {relationIds[i]}.");

                string partName = ResolvePart(target);
                dimensions.Add(ReadDimension(zip, partName, sheetIds[i]));
            }

            return new WorkbookShape(sheetIds.Count, sheetIds, dimensions);
        }
        catch (Exception ex) when (ex is InvalidDataException or XmlException or KeyNotFoundException or FormatException or OverflowException)
        {
            throw new WorkbookValidationException("Unable to inspect workbook: " + ex.Message);
        }
    }

    private static Dictionary<string, string> ReadRelationships(ZipArchive zip)
    {
        Dictionary<string, string> map = new(StringComparer.Ordinal);
        using XmlReader reader = OpenPart(zip, "xl/_rels/workbook.xml.rels");
        while (reader.Read())
        {
            if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "Relationship") continue;
            string? id = reader.GetAttribute("Id");
            string? target = reader.GetAttribute("Target");
            // A later Relationship with the same Id replaces an earlier one.
            if (id is not null && target is not null) map[id] = target;
        }
        return map;
    }

    private static (List<long> SheetIds, List<string> RelationIds) ReadSheetList(ZipArchive zip)
    {
        List<long> sheetIds = [];
        List<string> relationIds = [];
        using XmlReader reader = OpenPart(zip, "xl/workbook.xml");
        while (reader.Read())
        {
            if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "sheet") continue;
            // Prefers the namespace-qualified id and falls back to the literal "r:id" attribute
            // name.
            string? relationId = reader.GetAttribute("id", OfficeRelsNamespace) ?? reader.GetAttribute("r:id");
            string? sheetIdText = reader.GetAttribute("sheetId");
            if (relationId is null || sheetIdText is null
                || !long.TryParse(sheetIdText, NumberStyles.Integer, CultureInfo.InvariantCulture, out long sheetId))
                throw new WorkbookValidationException("Malformed <sheet> element in xl/workbook.xml.");
            sheetIds.Add(sheetId);
            relationIds.Add(relationId);
        }
        // At least one sheet is required, so an inspected shape never has a SheetCount of zero.
        if (sheetIds.Count == 0)
            throw new WorkbookValidationException("xl/workbook.xml declares no worksheets.");
        return (sheetIds, relationIds);
    }

    /// <summary>
    /// Scans one worksheet part for its first <c>dimension</c> element.
    /// Returns a null <see cref="SheetDimension.Ref"/> when no dimension
    /// element is declared — Excel still writes a valid workbook this way.
    /// </summary>
    private static SheetDimension ReadDimension(ZipArchive zip, string part, long sheetId)
    {
        using XmlReader reader = OpenPart(zip, part);
        string? declaredRef = null;
        while (reader.Read())
        {
            // Only the first dimension element counts.
            if (declaredRef is not null || reader.NodeType != XmlNodeType.Element || reader.LocalName != "dimension") continue;

            string? refText = reader.GetAttribute("ref");
            // A dimension element without a ref attribute is allowed and leaves the Ref null.
            if (refText is not null && CellRefParser.TryParse(refText) is null)
                throw new WorkbookValidationException(
                    $"Unparseable <dimension ref=\"{refText}\"/> in {part}.");
            declaredRef = refText;
        }

        return new SheetDimension(part, sheetId, declaredRef);
    }

    private static XmlReader OpenPart(ZipArchive zip, string partName)
    {
        ZipArchiveEntry entry = zip.GetEntry(partName)
            ?? throw new WorkbookValidationException($"Missing package part {partName}.");
        // The reader owns the entry stream because Settings sets CloseInput.
        return XmlReader.Create(entry.Open(), Settings);
    }

    /// <summary>
    /// Resolves a relationship Target (package-relative path) to an absolute
    /// zip entry name. Targets are authored relative to the owning part's own
    /// directory: workbook.xml lives in xl/, so its sheet relationships are
    /// relative to xl/, giving "worksheets/sheet1.xml" -> "xl/worksheets/...".
    /// A leading "/" is already absolute and just loses the slash.
    /// </summary>
    private static string ResolvePart(string target)
    {
        string normalized = target.Replace('\\', '/');
        // For example, "/xl/worksheets/sheet2.xml" becomes "xl/worksheets/sheet2.xml".
        if (normalized.StartsWith('/')) return normalized.TrimStart('/');
        string wbDir = "xl/"; // every part we resolve is referenced from workbook.xml, which lives in xl/
        // Each leading "../" walks one directory up from xl/.
        while (normalized.StartsWith("../"))
        {
            normalized = normalized[3..];
            // Searching from Length-2 skips the trailing slash, so "xl/" drops to "" and "../../x"
            // still resolves to "x".
            int slash = wbDir.LastIndexOf('/', wbDir.Length - 2);
            wbDir = slash <= 0 ? "" : wbDir[..(slash + 1)];
        }
        return wbDir + normalized;
    }
}
