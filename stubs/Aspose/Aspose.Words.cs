// Stand-in for Aspose.Words (paid, not used): the members this module calls; .docx mail merge over DocumentFormat.OpenXml, a text-only PDF over PDFsharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Aspose.Words.MailMerging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words;

public enum SaveFormat { Pdf }

public class Document
{
    private readonly WordprocessingDocument _doc;
    internal W.Body Body => _doc.MainDocumentPart.Document.Body;

    /// <summary>
    /// Only .docx packages open in this stub, whereas Aspose.Words also loads .doc, .rtf and other
    /// formats.
    /// </summary>
    public Document(Stream stream)
    {
        var ms = new MemoryStream();
        stream.CopyTo(ms);
        _doc = WordprocessingDocument.Open(ms, true);
        MailMerge = new MailMerge(this);
        MailMerge.NormalizeComplexFields(Body);
    }

    public MailMerge MailMerge { get; }

    /// <summary>Text only: a line per paragraph or table row; Latin in DejaVu Sans, CJK (U+2E80 up) in Droid Sans Fallback.</summary>
    public void Save(Stream stream, SaveFormat saveFormat)
    {
        FontResolver.Ensure();
        var pdf = new PdfDocument();
        var options = new XPdfFontOptions(PdfFontEncoding.Unicode);
        XFont latin = new XFont(FontResolver.Latin, 10.5, XFontStyleEx.Regular, options), cjk = new XFont(FontResolver.Cjk, 10.5, XFontStyleEx.Regular, options);
        const double margin = 50, lineHeight = 15;
        XGraphics g = null;
        PdfPage page = null;
        double y = 0;
        void NewPage() { g?.Dispose(); page = pdf.AddPage(); page.Size = PdfSharp.PageSize.A4; g = XGraphics.FromPdfPage(page); y = margin; }
        IEnumerable<(string Text, XFont Font)> Parts(string s) =>
            Regex.Matches(s, @"[\u2E80-\uFFFF]+|[^\u2E80-\uFFFF]+").Select(m => (m.Value, m.Value[0] >= '\u2E80' ? cjk : latin));
        double Width(string s) => Parts(s).Sum(p => g.MeasureString(p.Text, p.Font).Width);
        NewPage();
        double width = page.Width.Point - 2 * margin;
        foreach (var raw in Lines(Body).SelectMany(l => l.Replace("\t", "    ").Split('\n')))
            foreach (var line in Wrap(raw.TrimEnd('\r'), Width, width))
            {
                if (y + lineHeight > page.Height.Point - margin) NewPage();
                double x = margin;
                foreach (var p in Parts(line)) { g.DrawString(p.Text, p.Font, XBrushes.Black, x, y, XStringFormats.TopLeft); x += g.MeasureString(p.Text, p.Font).Width; }
                y += lineHeight;
            }
        g.Dispose();
        pdf.Save(stream, false);
    }

    private static IEnumerable<string> Lines(OpenXmlElement e)
    {
        if (e is W.Paragraph p) return new[] { Text(p) };
        if (e is W.Table t)
            return t.Elements<W.TableRow>().Select(r => string.Join("\t", r.Elements<W.TableCell>()
                .Select(c => string.Join(" ", c.Descendants<W.Paragraph>().Select(Text)))));
        return e.ChildElements.SelectMany(Lines);
    }

    private static string Text(W.Paragraph p)
    {
        var sb = new StringBuilder();
        foreach (var e in p.Descendants())
            if (e is W.Text t) sb.Append(t.Text);
            else if (e is W.TabChar) sb.Append('\t');
            else if (e is W.Break || e is W.CarriageReturn) sb.Append('\n');
        return sb.ToString();
    }

    private static IEnumerable<string> Wrap(string s, Func<string, double> measure, double width)
    {
        for (int n; s.Length > 1 && measure(s) > width; s = s.Substring(n))
        {
            for (n = 1; n < s.Length && measure(s.Substring(0, n + 1)) <= width; n++) { }
            int space = s.LastIndexOf(' ', n);
            if (space > 0) n = space + 1;
            yield return s.Substring(0, n).TrimEnd();
        }
        yield return s;
    }

    /// <summary>
    /// Fonts come only from two fixed Linux paths, and if neither file exists a
    /// FileNotFoundException is thrown. Aspose.Words instead substitutes fonts when it lays out the
    /// document.
    /// </summary>
    private sealed class FontResolver : IFontResolver
    {
        internal const string Latin = "StubLatin", Cjk = "StubCjk";
        private const string Droid = "/usr/share/fonts/truetype/droid/DroidSansFallbackFull.ttf", DejaVu = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
        private static readonly object Gate = new object();

        internal static void Ensure() { lock (Gate) if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new FontResolver(); }
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) => new FontResolverInfo(familyName == Cjk ? Cjk : Latin);
        public byte[] GetFont(string faceName) => File.ReadAllBytes((faceName == Cjk ? new[] { Droid, DejaVu } : new[] { DejaVu, Droid })
            .FirstOrDefault(File.Exists) ?? throw new FileNotFoundException("No PDF font: apt-get install fonts-droid-fallback fonts-dejavu-core"));
    }
}

public class MailMerge
{
    private const StringComparison IgnoreCase = StringComparison.OrdinalIgnoreCase;
    private static readonly Regex MergeField = new Regex(@"^\s*MERGEFIELD\s+(?:""([^""]*)""|(\S+))", RegexOptions.IgnoreCase);
    private readonly Document _doc;
    internal MailMerge(Document doc) { _doc = doc; }

    public void Execute(string[] fieldNames, object[] values)
    {
        int depth = 0;
        foreach (var (f, name) in Fields(_doc.Body).ToList())
            if (name.StartsWith("TableStart:", IgnoreCase)) depth++;
            else if (name.StartsWith("TableEnd:", IgnoreCase)) depth = Math.Max(0, depth - 1);
            else if (depth == 0)
            {
                int i = Array.FindIndex(fieldNames, n => string.Equals(n, name, IgnoreCase));
                if (i >= 0) Fill(f, i < values.Length ? values[i] : null);
            }
    }

    /// <summary>First remaining region named TableName (any if empty): its table rows, else the elements between, once per record.</summary>
    public void ExecuteWithRegions(IMailMergeDataSource dataSource)
    {
        // GetChildDataSource is never called here, so a nested region inside the repeated block
        // keeps its TableStart/TableEnd fields. Aspose.Words asks the data source for child
        // sources to merge nested regions.
        var fields = Fields(_doc.Body).ToList();
        var want = dataSource.TableName;
        int si = fields.FindIndex(x => x.Name.StartsWith("TableStart:", IgnoreCase)
            && (string.IsNullOrEmpty(want) || string.Equals(x.Name.Substring(11), want, IgnoreCase)));
        if (si < 0) return;
        var start = fields[si].Field;
        var end = fields.Skip(si + 1).FirstOrDefault(x => string.Equals(x.Name, "TableEnd:" + fields[si].Name.Substring(11), IgnoreCase)).Field;
        if (end == null) return;

        OpenXmlElement a = start.Ancestors<W.TableRow>().FirstOrDefault(), b = end.Ancestors<W.TableRow>().FirstOrDefault();
        if (a == null || b == null || a.Parent != b.Parent)
        {
            a = start;
            while (!a.Parent.Descendants().Contains(end)) a = a.Parent;
            b = end;
            while (b.Parent != a.Parent) b = b.Parent;
        }
        var template = new List<OpenXmlElement>();
        for (var e = a; e != null; e = e.NextSibling()) { template.Add(e); if (e == b) break; }
        var holders = new[] { start.Parent, end.Parent }.OfType<W.Paragraph>().Distinct().ToList();
        foreach (var f in new[] { start, end }) { template.Remove(f); f.Remove(); }
        foreach (var p in holders.Where(p => template.Contains(p) && !p.Descendants<W.Run>().Any() && !p.Descendants<W.SimpleField>().Any()))
        { template.Remove(p); p.Remove(); }
        if (template.Count == 0) return;
        var table = template[0].Parent as W.Table;

        while (dataSource.MoveNext())
            foreach (var t in template)
            {
                var clone = t.CloneNode(true);
                template[0].InsertBeforeSelf(clone);
                foreach (var (f, name) in Fields(clone).ToList())
                    if (dataSource.GetValue(name, out var v)) Fill(f, v);
            }
        foreach (var t in template) t.Remove();
        if (table != null && !table.Elements<W.TableRow>().Any()) table.Remove();
    }

    private static IEnumerable<(W.SimpleField Field, string Name)> Fields(OpenXmlElement root) =>
        (root is W.SimpleField s ? new[] { s } : Enumerable.Empty<W.SimpleField>()).Concat(root.Descendants<W.SimpleField>())
        .Select(f => (f, Name(f.Instruction?.Value))).Where(x => x.Item2 != null);

    private static string Name(string instr)
    {
        var m = MergeField.Match(instr ?? "");
        return !m.Success ? null : m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
    }

    private static void Fill(W.SimpleField f, object value)
    {
        var text = (value is DBNull ? "" : Convert.ToString(value) ?? "").Replace("\r", "");
        var run = new W.Run(f.Descendants<W.RunProperties>().Take(1).Select(r => r.CloneNode(true)));
        run.Append(text.Split('\n').SelectMany((l, i) => new OpenXmlElement[] { i > 0 ? new W.Break() : null, new W.Text(l) { Space = SpaceProcessingModeValues.Preserve } }).Where(x => x != null));
        f.InsertBeforeSelf(run);
        f.Remove();
    }

    /// <summary>Turns complex MERGEFIELDs (fldChar begin/instrText/separate/end runs in one parent) into w:fldSimple.</summary>
    internal static void NormalizeComplexFields(OpenXmlElement root)
    {
        var begins = root.Descendants<W.FieldChar>().Where(c => c.FieldCharType?.Value == W.FieldCharValues.Begin)
            .Select(c => c.Parent as W.Run).Where(r => r != null).Distinct().ToList();
        foreach (var begin in begins)
        {
            if (begin.Parent == null) continue;
            var span = new List<OpenXmlElement>();
            var result = new List<W.Run>();
            var instr = new StringBuilder();
            int depth = 0;
            bool separated = false, done = false;
            for (var e = (OpenXmlElement)begin; e != null && !done; e = e.NextSibling())
            {
                span.Add(e);
                foreach (var c in e.ChildElements)
                {
                    var type = (c as W.FieldChar)?.FieldCharType?.Value;
                    if (type == W.FieldCharValues.Begin) depth++;
                    else if (type == W.FieldCharValues.Separate && depth == 1) separated = true;
                    else if (type == W.FieldCharValues.End && --depth == 0) { done = true; break; }
                    else if (c is W.FieldCode code && depth == 1 && !separated) instr.Append(code.Text);
                }
                if (separated && !done && depth == 1 && e is W.Run r && !r.Elements<W.FieldChar>().Any()) result.Add(r);
            }
            if (!done || Name(instr.ToString()) == null) continue;
            var field = new W.SimpleField { Instruction = instr.ToString() };
            foreach (var r in result) field.Append(r.CloneNode(true));
            begin.InsertBeforeSelf(field);
            foreach (var e in span) e.Remove();
        }
    }
}
