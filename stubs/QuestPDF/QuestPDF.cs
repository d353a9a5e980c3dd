// Stand-in for QuestPDF, which no registry here serves: the fluent members that the code calls. The document is
// described with the same calls, laid out in a simple top-down flow (text, columns, tables; header and footer on
// every page; page breaks between table rows) and drawn as a real PDF with PdfSharpCore.
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using QuestPDF.Infrastructure;

namespace QuestPDF.Infrastructure
{
    public enum Unit { Point, Centimetre, Millimetre, Inch }

    public interface IContainer { }
    public interface IDocumentContainer { }

    public class TextStyle
    {
        internal float? Size; internal bool? IsBold; internal string? Color;
        public TextStyle SemiBold() { IsBold = true; return this; }
        public TextStyle Bold() { IsBold = true; return this; }
        public TextStyle FontSize(float size) { Size = size; return this; }
    }

    public readonly record struct PageSize(float Width, float Height);
}

namespace QuestPDF.Helpers
{
    public static class PageSizes { public static readonly PageSize A4 = new(595.4f, 842f); }

    public static class Colors
    {
        public static class Grey { public const string Lighten1 = "#BDBDBD", Lighten2 = "#E0E0E0"; }
        public static class Green { public const string Lighten1 = "#66BB6A"; }
    }
}

namespace QuestPDF.Fluent
{
    // A place in the layout: its modifiers (padding, border, alignment, text style) and at most one content.
    internal class Slot : IContainer
    {
        internal float PadTop, PadBottom, BorderBottom; internal string BorderColor = "#000000";
        internal bool Center; internal TextStyle? Style; internal object? Content;
    }

    public class TextSpanDescriptor
    {
        internal string? Text; internal int Kind; // 0 text, 1 current page, 2 total pages
        internal readonly TextStyle Style = new(); internal TextDescriptor? Block;
        public TextSpanDescriptor FontSize(float size) { Style.Size = size; return this; }
        public TextSpanDescriptor Bold() { Style.IsBold = true; return this; }
        public TextSpanDescriptor FontColor(string color) { Style.Color = color; return this; }
        public TextSpanDescriptor AlignCenter() { if (Block != null) Block.Center = true; return this; }
    }

    public class TextDescriptor
    {
        internal readonly List<TextSpanDescriptor> Spans = new(); internal bool Center;
        TextSpanDescriptor Add(string? text, int kind) { var s = new TextSpanDescriptor { Text = text, Kind = kind, Block = this }; Spans.Add(s); return s; }
        public TextSpanDescriptor Span(string text) => Add(text, 0);
        public TextSpanDescriptor CurrentPageNumber() => Add(null, 1);
        public TextSpanDescriptor TotalPages() => Add(null, 2);
    }

    public class ColumnDescriptor
    {
        internal readonly List<Slot> Items = new();
        public IContainer Item() { var s = new Slot(); Items.Add(s); return s; }
    }

    public class TableColumnsDefinitionDescriptor
    {
        internal readonly List<float> Weights = new();
        public void RelativeColumn(float size = 1) => Weights.Add(size);
    }

    public class TableCellDescriptor
    {
        internal readonly List<Slot> Cells = new();
        public IContainer Cell() { var s = new Slot(); Cells.Add(s); return s; }
    }

    public class TableDescriptor : TableCellDescriptor
    {
        internal readonly TableColumnsDefinitionDescriptor Columns = new(); internal readonly TableCellDescriptor HeaderCells = new();
        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(Columns);
        public void Header(Action<TableCellDescriptor> handler) => handler(HeaderCells);
    }

    public class PageDescriptor
    {
        internal PageSize PageSize = QuestPDF.Helpers.PageSizes.A4; internal float MarginPoints;
        internal readonly Slot HeaderSlot = new(), ContentSlot = new(), FooterSlot = new();
        public void Size(PageSize size) => PageSize = size;
        public void Margin(float value, Unit unit = Unit.Point) => MarginPoints = value * unit switch
        { Unit.Centimetre => 28.3465f, Unit.Millimetre => 2.83465f, Unit.Inch => 72f, _ => 1f };
        public IContainer Header() => HeaderSlot;
        public IContainer Content() => ContentSlot;
        public IContainer Footer() => FooterSlot;
    }

    public class DocumentContainer : IDocumentContainer
    {
        internal readonly List<PageDescriptor> Pages = new();
    }

    public static class ContainerExtensions
    {
        static Slot S(IContainer c) => (Slot)c;
        public static void Page(this IDocumentContainer c, Action<PageDescriptor> handler) { var page = new PageDescriptor(); handler(page); ((DocumentContainer)c).Pages.Add(page); }
        public static void Element(this IContainer c, Action<IContainer> handler) => handler(c);
        public static IContainer Element(this IContainer c, Func<IContainer, IContainer> handler) => handler(c);
        public static IContainer PaddingVertical(this IContainer c, float value) { S(c).PadTop += value; S(c).PadBottom += value; return c; }
        public static IContainer PaddingBottom(this IContainer c, float value) { S(c).PadBottom += value; return c; }
        public static IContainer BorderBottom(this IContainer c, float value) { S(c).BorderBottom = value; return c; }
        public static IContainer BorderColor(this IContainer c, string color) { S(c).BorderColor = color; return c; }
        public static IContainer AlignCenter(this IContainer c) { S(c).Center = true; return c; }
        public static IContainer DefaultTextStyle(this IContainer c, Func<TextStyle, TextStyle> style) { S(c).Style = style(new TextStyle()); return c; }
        public static void Column(this IContainer c, Action<ColumnDescriptor> handler) { var d = new ColumnDescriptor(); handler(d); S(c).Content = d; }
        public static void Table(this IContainer c, Action<TableDescriptor> handler) { var d = new TableDescriptor(); handler(d); S(c).Content = d; }
        public static void Text(this IContainer c, Action<TextDescriptor> handler) { var d = new TextDescriptor(); handler(d); S(c).Content = d; }
        public static TextSpanDescriptor Text(this IContainer c, string text) { var d = new TextDescriptor(); S(c).Content = d; return d.Span(text); }
    }

    public class Document
    {
        readonly DocumentContainer _container = new();
        public static Document Create(Action<IDocumentContainer> handler) { var d = new Document(); handler(d._container); return d; }

        public void GeneratePdf(Stream stream)
        {
            var pdf = new PdfDocument();
            foreach (var page in _container.Pages) new Renderer(pdf, page).Run();
            pdf.Save(stream, false);
        }
    }

    // Draws one page description, breaking onto new pages as the content needs.
    internal class Renderer
    {
        const string Family = "DejaVu Sans";
        readonly PdfDocument _pdf; readonly PageDescriptor _page;
        readonly List<(PdfPage Page, XGraphics Gfx)> _pages = new();
        XGraphics _gfx = null!; float _y, _bottom;
        int _current, _total;

        public Renderer(PdfDocument pdf, PageDescriptor page) { _pdf = pdf; _page = page; }
        float Left => _page.MarginPoints;
        float Width => _page.PageSize.Width - 2 * _page.MarginPoints;

        public void Run()
        {
            NewPage();
            Draw(_page.ContentSlot, Left, Width, new TextStyle());
            _total = _pages.Count;
            for (var i = 0; i < _pages.Count; i++)
            {
                (_gfx, _current) = (_pages[i].Gfx, i + 1);
                _y = _page.PageSize.Height - _page.MarginPoints - Measure(_page.FooterSlot, Width, new TextStyle());
                Draw(_page.FooterSlot, Left, Width, new TextStyle());
                _gfx.Dispose();
            }
        }

        void NewPage()
        {
            var p = _pdf.AddPage();
            p.Width = XUnit.FromPoint(_page.PageSize.Width); p.Height = XUnit.FromPoint(_page.PageSize.Height);
            _gfx = XGraphics.FromPdfPage(p); _pages.Add((p, _gfx)); _current = _pages.Count;
            _y = _page.MarginPoints;
            Draw(_page.HeaderSlot, Left, Width, new TextStyle());
            _bottom = _page.PageSize.Height - _page.MarginPoints - Measure(_page.FooterSlot, Width, new TextStyle()) - 5;
        }

        static TextStyle Merge(TextStyle outer, TextStyle? inner) => inner == null ? outer :
            new TextStyle { Size = inner.Size ?? outer.Size, IsBold = inner.IsBold ?? outer.IsBold, Color = inner.Color ?? outer.Color };

        static XFont Font(TextStyle s) => new(Family, s.Size ?? 12, s.IsBold == true ? XFontStyle.Bold : XFontStyle.Regular);

        // The lines of a text block: words with their fonts, wrapped to the width.
        List<List<(string Word, XFont Font, string Color)>> Lines(TextDescriptor text, float width, TextStyle style)
        {
            var lines = new List<List<(string, XFont, string)>> { new() }; float x = 0;
            foreach (var span in text.Spans)
            {
                var s = Merge(style, span.Style); var font = Font(s);
                var value = span.Kind switch { 1 => _current.ToString(), 2 => _total.ToString(), _ => span.Text ?? "" };
                foreach (var word in System.Text.RegularExpressions.Regex.Split(value, @"(?<= )"))
                {
                    if (word.Length == 0) continue;
                    var w = (float)_gfx.MeasureString(word, font).Width;
                    if (x + w > width && x > 0) { lines.Add(new()); x = 0; }
                    lines[^1].Add((word, font, s.Color ?? "#000000")); x += w;
                }
            }
            return lines;
        }

        static float LineHeight(List<(string Word, XFont Font, string Color)> line) => line.Count == 0 ? 0 : (float)line.Max(w => w.Font.Size) * 1.25f;

        float Measure(Slot slot, float width, TextStyle style)
        {
            style = Merge(style, slot.Style);
            var inner = slot.Content switch
            {
                TextDescriptor t => Lines(t, width, style).Sum(LineHeight),
                ColumnDescriptor c => c.Items.Sum(i => Measure(i, width, style)),
                TableDescriptor t => RowHeight(t.HeaderCells.Cells, t, width, style) + Rows(t).Sum(r => RowHeight(r, t, width, style)),
                _ => 0f
            };
            return slot.PadTop + inner + slot.PadBottom + slot.BorderBottom;
        }

        void Draw(Slot slot, float x, float width, TextStyle style)
        {
            style = Merge(style, slot.Style);
            var top = _y; _y += slot.PadTop;
            switch (slot.Content)
            {
                case TextDescriptor t:
                    foreach (var line in Lines(t, width, style))
                    {
                        var lineWidth = line.Sum(w => (float)_gfx.MeasureString(w.Word, w.Font).Width);
                        var cx = x + (slot.Center || t.Center ? (width - lineWidth) / 2 : 0);
                        foreach (var (word, font, color) in line)
                        {
                            _gfx.DrawString(word, font, new XSolidBrush(XColor.FromArgb(Convert.ToInt32(color.TrimStart('#'), 16) | unchecked((int)0xFF000000))), cx, _y + font.Size, XStringFormats.BaseLineLeft);
                            cx += (float)_gfx.MeasureString(word, font).Width;
                        }
                        _y += LineHeight(line);
                    }
                    break;
                case ColumnDescriptor c:
                    foreach (var item in c.Items) Draw(item, x, width, style);
                    break;
                case TableDescriptor t:
                    DrawRow(t.HeaderCells.Cells, t, x, width, style);
                    foreach (var row in Rows(t))
                    {
                        if (_y + RowHeight(row, t, width, style) > _bottom) { NewPage(); DrawRow(t.HeaderCells.Cells, t, x, width, style); }
                        DrawRow(row, t, x, width, style);
                    }
                    break;
            }
            _y += slot.PadBottom;
            if (slot.BorderBottom > 0)
            {
                _gfx.DrawLine(new XPen(XColor.FromArgb(Convert.ToInt32(slot.BorderColor.TrimStart('#'), 16) | unchecked((int)0xFF000000)), slot.BorderBottom), x, _y, x + width, _y);
                _y += slot.BorderBottom;
            }
            if (_y < top) _y = top;
        }

        static List<List<Slot>> Rows(TableDescriptor t) => t.Cells.Chunk(Math.Max(1, t.Columns.Weights.Count)).Select(r => r.ToList()).ToList();

        float[] Widths(TableDescriptor t, float width) => t.Columns.Weights.Select(w => width * w / t.Columns.Weights.Sum()).ToArray();

        float RowHeight(List<Slot> row, TableDescriptor t, float width, TextStyle style)
        {
            var widths = Widths(t, width);
            return row.Select((cell, i) => Measure(cell, widths[i], style)).DefaultIfEmpty(0).Max();
        }

        void DrawRow(List<Slot> row, TableDescriptor t, float x, float width, TextStyle style)
        {
            var widths = Widths(t, width); var top = _y; var height = RowHeight(row, t, width, style);
            for (var i = 0; i < row.Count; i++)
            {
                _y = top; Draw(row[i], x, widths[i] - 4, style); x += widths[i];
            }
            _y = top + height;
        }
    }
}
