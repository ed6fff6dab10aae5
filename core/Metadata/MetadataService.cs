/*
 * Reads and strips document metadata from PDF and Office Open XML files, choosing the path by
 * DocumentText.IsPdf. Inspect and Clean both run inside Guard, which turns access and format
 * errors into IOException or InvalidDataException. Clean leaves the source untouched: it writes a
 * copy, strips it, then runs Inspect on the copy so the caller sees what is left. Every reported
 * value passes through Add, which drops empty values and merges repeated names.
 */
using System.Text;
using System.Xml;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SecManager.Core.Pdf;
using SecManager.Core.Privacy;

namespace SecManager.Core.Metadata;

public sealed record MetaField(string Name, string Value);

/// <summary>Metadaten von PDF- und Office-Dateien anzeigen und entfernen.</summary>
public static class MetadataService
{
    /// <summary>
    /// Known Info keys get a German label; any other key is shown without its leading slash, e.g.
    /// "/Trapped" as "Trapped".
    /// </summary>
    private static readonly Dictionary<string, string> PdfNames = new()
    {
        ["/Title"] = "Titel", ["/Author"] = "Autor", ["/Subject"] = "Thema", ["/Keywords"] = "Stichwörter",
        ["/Creator"] = "Erstellt mit", ["/Producer"] = "PDF-Erzeuger", ["/CreationDate"] = "Erstellt am", ["/ModDate"] = "Geändert am",
    };

    /// <summary>
    /// Only extended properties named here are reported; every other element of the app part is
    /// skipped.
    /// </summary>
    private static readonly Dictionary<string, string> AppNames = new()
    {
        ["Application"] = "Anwendung", ["AppVersion"] = "Anwendungsversion", ["Company"] = "Firma", ["Manager"] = "Manager",
        ["Template"] = "Vorlage", ["TotalTime"] = "Bearbeitungszeit (Minuten)", ["HyperlinkBase"] = "Hyperlinkbasis",
    };

    /// <summary>PDF: Info-Wörterbuch und XMP; Office: Dokument-, Anwendungs- und benutzerdefinierte Eigenschaften.</summary>
    public static List<MetaField> Inspect(string path) => Guard(() =>
    {
        if (DocumentText.IsPdf(path))
        {
            using var doc = PdfService.Open(path, PdfDocumentOpenMode.Import);
            return PdfFields(doc);
        }
        using var pkg = OfficeText.Open(path, false);
        return OfficeFields(pkg);
    });

    /// <summary>
    /// Schreibt eine bereinigte Kopie (Standard: "&lt;Name&gt;_bereinigt.&lt;Endung&gt;" daneben) und meldet, was
    /// darin noch steht. Das Original bleibt unverändert.
    /// </summary>
    public static (string OutputPath, List<MetaField> Kept) Clean(string path, string? output) => Guard(() =>
    {
        // With no output given, "C:\Docs\Bericht.docx" becomes "C:\Docs\Bericht_bereinigt.docx";
        // GetFullPath makes a bare file name resolve against the current directory.
        output ??= Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!,
            Path.GetFileNameWithoutExtension(path) + "_bereinigt" + Path.GetExtension(path));
        if (DocumentText.IsPdf(path))
        {
            using (var doc = PdfService.Open(path, PdfDocumentOpenMode.Modify))
            {
                doc.Info.Elements.Clear();
                // The catalog and every page dictionary may carry an XMP stream (/Metadata) and
                // application private data (/PieceInfo); both are removed from each.
                foreach (var d in doc.Pages.Cast<PdfDictionary>().Prepend(doc.Internals.Catalog))
                {
                    d.Elements.Remove("/Metadata");
                    d.Elements.Remove("/PieceInfo");
                }
                PdfService.Save(doc, output);
            }
            // PDFsharp stamps every file it saves (Creator/Producer and a fresh XMP packet with its name and
            // new random ids). That names the cleaning tool, not the author, so it is not reported as kept.
            return (output, Inspect(output).Where(f => !f.Value.Contains("PDFsharp") && f.Name is not ("XMP xmpMM:DocumentID" or "XMP xmpMM:InstanceID")).ToList());
        }
        // The copy is made first and overwrites an existing output file; only the copy is opened
        // for writing.
        File.Copy(path, output, true);
        try
        {
            using (var pkg = OfficeText.Open(output, true)) Strip(pkg);
        }
        catch
        {
            // A half-stripped copy is deleted so a failed clean leaves no output file, then the
            // exception goes on to Guard.
            File.Delete(output);
            throw;
        }
        return (output, Inspect(output));
    });

    /// <summary>Removes core, app and custom properties and the preview picture from an open package.</summary>
    internal static void Strip(OpenXmlPackage pkg)
    {
        // ToList snapshots the matching direct parts before any is deleted, since deleting while
        // enumerating Parts would change the collection under the loop.
        foreach (var part in pkg.Parts.Select(p => p.OpenXmlPart)
                     .Where(p => p is CoreFilePropertiesPart or ExtendedFilePropertiesPart or CustomFilePropertiesPart or ThumbnailPart).ToList())
            pkg.DeletePart(part);
    }

    private static List<MetaField> PdfFields(PdfDocument doc)
    {
        var fields = new List<MetaField>();
        foreach (var key in doc.Info.Elements.Keys)
        {
            // Info values can be indirect references; the referenced object is read instead.
            var v = doc.Info.Elements[key] is PdfSharp.Pdf.Advanced.PdfReference r ? r.Value : doc.Info.Elements[key];
            string text = v is PdfString s ? s.Value : v?.ToString() ?? "";
            // A value starting with the PDF date prefix "D:" is shown as dd.MM.yyyy HH:mm when
            // GetDateTime parses it; if it returns default, the raw text stays.
            if (text.StartsWith("D:") && doc.Info.Elements.GetDateTime(key, default) is var dt && dt != default)
                text = dt.ToString("dd.MM.yyyy HH:mm");
            Add(fields, PdfNames.GetValueOrDefault(key, key.TrimStart('/')), text);
        }
        if (doc.Internals.Catalog.Elements.GetDictionary("/Metadata")?.Stream is { } xmp)
        {
            // The packet is decoded as UTF-8 and stripped of BOM, NUL and whitespace at both ends
            // before parsing; an unparsable packet is reported only as present.
            try { Xmp(fields, XDocument.Parse(Encoding.UTF8.GetString(xmp.UnfilteredValue).Trim('\uFEFF', '\0', ' ', '\r', '\n'))); }
            catch (XmlException) { Add(fields, "XMP", "vorhanden (nicht lesbar)"); }
        }
        return fields;
    }

    /// <summary>XMP properties as "XMP dc:creator"; rdf:li values count for their property.</summary>
    private static void Xmp(List<MetaField> fields, XDocument x)
    {
        // Three cases: attributes of rdf:Description are short-form properties; a leaf outside the
        // rdf namespace is a property itself; an rdf leaf such as rdf:li inside dc:creator/rdf:Seq
        // belongs to its nearest non-rdf ancestor, so values "A" and "B" become "XMP dc:creator" =
        // "A; B" through Add.
        XNamespace rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
        string Q(XElement owner, XName n) => $"XMP {owner.GetPrefixOfNamespace(n.Namespace)}:{n.LocalName}";
        foreach (var e in x.Descendants())
        {
            if (e.Name == rdf + "Description")
                foreach (var a in e.Attributes().Where(a => !a.IsNamespaceDeclaration && a.Name.Namespace != rdf && a.Name.Namespace != XNamespace.None))
                    Add(fields, Q(e, a.Name), a.Value);
            else if (!e.HasElements && e.Name.Namespace != rdf)
                Add(fields, Q(e, e.Name), e.Value);
            else if (!e.HasElements && e.Ancestors().FirstOrDefault(a => a.Name.Namespace != rdf) is { } owner)
                Add(fields, Q(owner, owner.Name), e.Value);
        }
    }

    private static List<MetaField> OfficeFields(OpenXmlPackage pkg)
    {
        var fields = new List<MetaField>();
        if (Part<CoreFilePropertiesPart>(pkg) is not null)
        {
            // PackageProperties is read only when a core properties part exists; dates are
            // converted to local time before formatting.
            var p = pkg.PackageProperties;
            foreach (var (n, v) in new[] { ("Titel", p.Title), ("Thema", p.Subject), ("Autor", p.Creator), ("Stichwörter", p.Keywords),
                         ("Kommentar", p.Description), ("Zuletzt geändert von", p.LastModifiedBy), ("Revision", p.Revision),
                         ("Kategorie", p.Category), ("Status", p.ContentStatus), ("Sprache", p.Language), ("Kennung", p.Identifier),
                         ("Version", p.Version), ("Erstellt am", p.Created?.ToLocalTime().ToString("dd.MM.yyyy HH:mm")),
                         ("Geändert am", p.Modified?.ToLocalTime().ToString("dd.MM.yyyy HH:mm")),
                         ("Zuletzt gedruckt", p.LastPrinted?.ToLocalTime().ToString("dd.MM.yyyy HH:mm")) })
                Add(fields, n, v);
        }
        foreach (var e in Part<ExtendedFilePropertiesPart>(pkg)?.Properties?.ChildElements ?? Enumerable.Empty<OpenXmlElement>())
            if (AppNames.TryGetValue(e.LocalName, out var name)) Add(fields, name, e.InnerText);
        foreach (var c in Part<CustomFilePropertiesPart>(pkg)?.Properties?.ChildElements.OfType<DocumentFormat.OpenXml.CustomProperties.CustomDocumentProperty>() ?? [])
            Add(fields, "Benutzerdefiniert: " + c.Name?.Value, c.InnerText);
        // The thumbnail is reported only as present, never by content.
        if (Part<ThumbnailPart>(pkg) is not null) Add(fields, "Vorschaubild", "vorhanden");
        return fields;
    }

    private static T? Part<T>(OpenXmlPackage pkg) where T : OpenXmlPart => pkg.GetPartsOfType<T>().FirstOrDefault();

    /// <summary>Leere Werte zählen nicht; ein zweiter Wert desselben Namens wird angehängt.</summary>
    private static void Add(List<MetaField> fields, string name, string? value)
    {
        value = value?.Trim();
        // PDFsharp writes 0001-01-01 as an empty XMP date.
        if (string.IsNullOrEmpty(value) || value.StartsWith("0001-01-01")) return;
        // A repeated name keeps the first field's position: "Autor" = "A" followed by "B" gives
        // "Autor" = "A; B".
        int i = fields.FindIndex(f => f.Name == name);
        if (i < 0) fields.Add(new MetaField(name, value));
        else fields[i] = fields[i] with { Value = fields[i].Value + "; " + value };
    }

    /// <summary>Library errors reach the page as the exceptions it catches (IO, InvalidData, NotSupported, PdfReader).</summary>
    private static T Guard<T>(Func<T> work)
    {
        // Unauthorized access becomes an IOException and the listed library format errors become
        // InvalidDataException, both keeping the original as inner exception; any other exception
        // passes through unchanged.
        try { return work(); }
        catch (UnauthorizedAccessException ex) { throw new IOException("Kein Zugriff auf die Datei: " + ex.Message, ex); }
        catch (Exception ex) when (ex is OpenXmlPackageException or FileFormatException or XmlException or InvalidOperationException)
        {
            throw new InvalidDataException("Die Datei ist beschädigt oder hat ein unerwartetes Format.", ex);
        }
    }
}
