// Stand-in for the QuestPDF package, which no registry here serves: only the fluent members that
// DashboardRepo (PDF export of the dashboard) and ExportRepo call. It keeps the document as a tree of
// texts, columns and tables and writes it with PdfSharpCore, top to bottom, breaking pages as they fill.
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using QuestPDF.Infrastructure;

namespace QuestPDF.Infrastructure
{
    public enum Unit { Point, Centimetre }

    public class TextStyle
    {
        internal float? Size; internal bool? IsBold;
        public TextStyle FontSize(float size) { Size = size; return this; }
        /// <summary>
        /// This sets plain bold, while QuestPDF's SemiBold selects the lighter 600 weight.
        /// </summary>
        public TextStyle SemiBold() { IsBold = true; return this; }
    }

    // A box of the page: decorations, then one child (text, column, table or a nested box).
    public class IContainer
    {
        internal float PadTop, PadBottom, Border; internal string? Fill, Line; internal TextStyle? Style;
        internal bool Center; internal object? Child;
        internal T Set<T>(T child) where T : class { Child = child; return child; }
    }
}

namespace QuestPDF.Helpers
{
    public static class PageSizes { public static readonly XSize A4 = new(595, 842); }

    public static class Colors
    {
        public const string White = "#FFFFFF", Black = "#000000";
        public static class Grey { public const string Lighten1 = "#BDBDBD", Lighten2 = "#E0E0E0", Lighten3 = "#EEEEEE", Medium = "#9E9E9E"; }
        public static class Green { public const string Lighten1 = "#66BB6A"; }
    }
}

namespace QuestPDF.Fluent
{
    public class TextSpanDescriptor
    {
        internal string Text = ""; internal float? Size; internal bool Bold_; internal string Color = "#000000";
        internal Func<int, int, string>? Page; internal XStringFormat Align = XStringFormats.TopLeft;
        public TextSpanDescriptor FontSize(float size) { Size = size; return this; }
        public TextSpanDescriptor Bold() { Bold_ = true; return this; }
        public TextSpanDescriptor FontColor(string color) { Color = color; return this; }
        public TextSpanDescriptor AlignRight() { Align = XStringFormats.TopRight; return this; }
        public TextSpanDescriptor AlignCenter() { Align = XStringFormats.TopCenter; return this; }
    }

    public class TextDescriptor
    {
        internal readonly List<TextSpanDescriptor> Spans = [];
        public TextSpanDescriptor Span(string text) { var s = new TextSpanDescriptor { Text = text }; Spans.Add(s); return s; }
        public TextSpanDescriptor CurrentPageNumber() { var s = Span(""); s.Page = (p, _) => p.ToString(); return s; }
        public TextSpanDescriptor TotalPages() { var s = Span(""); s.Page = (_, n) => n.ToString(); return s; }
    }

    public class ColumnDescriptor
    {
        internal readonly List<IContainer> Items = [];
        public IContainer Item() { var c = new IContainer(); Items.Add(c); return c; }
    }

    public class TableColumnsDefinitionDescriptor
    {
        internal readonly List<float> Widths = [];
        public void RelativeColumn(float width = 1) => Widths.Add(width);
    }

    public class TableCellDescriptor
    {
        internal readonly List<IContainer> Cells = [];
        public IContainer Cell() { var c = new IContainer(); Cells.Add(c); return c; }
    }

    public class TableDescriptor : TableCellDescriptor
    {
        internal readonly TableColumnsDefinitionDescriptor Columns = new();
        internal readonly TableCellDescriptor HeaderCells = new();
        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(Columns);
        public void Header(Action<TableCellDescriptor> handler) => handler(HeaderCells);
    }

    public static class ContainerExtensions
    {
        public static TextSpanDescriptor Text(this IContainer c, string? text) { var t = c.Set(new TextDescriptor()); return t.Span(text ?? ""); }
        public static void Text(this IContainer c, Action<TextDescriptor> handler) => handler(c.Set(new TextDescriptor()));
        public static IContainer Element(this IContainer c, Func<IContainer, IContainer> style) => style(c.Set(new IContainer()));
        public static void Element(this IContainer c, Action<IContainer> handler) => handler(c.Set(new IContainer()));
        public static void Column(this IContainer c, Action<ColumnDescriptor> handler) => handler(c.Set(new ColumnDescriptor()));
        public static void Table(this IContainer c, Action<TableDescriptor> handler) => handler(c.Set(new TableDescriptor()));
        public static IContainer PaddingTop(this IContainer c, float value) { c.PadTop += value; return c; }
        public static IContainer PaddingBottom(this IContainer c, float value) { c.PadBottom += value; return c; }
        public static IContainer PaddingVertical(this IContainer c, float value) => c.PaddingTop(value).PaddingBottom(value);
        public static IContainer Background(this IContainer c, string color) { c.Fill = color; return c; }
        public static IContainer BorderBottom(this IContainer c, float width) { c.Border = width; return c; }
        public static IContainer BorderColor(this IContainer c, string color) { c.Line = color; return c; }
        /// <summary>
        /// Only text placed directly in this box uses this flag; QuestPDF's AlignCenter centres any
        /// child, nested boxes included.
        /// </summary>
        public static IContainer AlignCenter(this IContainer c) { c.Center = true; return c; }
        public static IContainer DefaultTextStyle(this IContainer c, Func<TextStyle, TextStyle> style) { c.Style = style(new TextStyle()); return c; }
    }

    public class PageDescriptor
    {
        internal XSize PageSize = Helpers.PageSizes.A4; internal float MarginPt = 40; internal string Fill = "#FFFFFF";
        internal TextStyle Style = new(); internal readonly IContainer HeaderBox = new(), ContentBox = new(), FooterBox = new();
        public void Size(XSize size) => PageSize = size;
        /// <summary>
        /// A centimetre is taken as 28.35 points; QuestPDF uses 72/2.54, about 28.3465.
        /// </summary>
        public void Margin(float value, Unit unit = Unit.Point) => MarginPt = unit == Unit.Centimetre ? value * 28.35f : value;
        public void PageColor(string color) => Fill = color;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Style = style(new TextStyle());
        public IContainer Header() => HeaderBox;
        public IContainer Content() => ContentBox;
        public IContainer Footer() => FooterBox;
    }

    public interface IDocumentContainer { void Page(Action<PageDescriptor> handler); }

    public class Document : IDocumentContainer
    {
        private readonly List<PageDescriptor> _pages = [];
        public static Document Create(Action<IDocumentContainer> handler) { var d = new Document(); handler(d); return d; }
        public void Page(Action<PageDescriptor> handler) { var p = new PageDescriptor(); handler(p); _pages.Add(p); }

        public void GeneratePdf(Stream stream)
        {
            var pdf = new PdfDocument();
            foreach (var page in _pages) new Writer(pdf, page).Write();
            pdf.Save(stream, false);
        }

        // Lays the boxes out top to bottom; the footer is drawn on every page once the page count is known.
        private class Writer(PdfDocument pdf, PageDescriptor page)
        {
            private readonly List<PdfPage> _made = [];
            private XGraphics _g = null!; private double _y;
            private double Left => page.MarginPt; private double Width => page.PageSize.Width - 2 * page.MarginPt;
            private double Bottom => page.PageSize.Height - page.MarginPt - 30;

            public void Write()
            {
                NewPage();
                // The page header is drawn only once, at the top of the first PDF page, whereas
                // QuestPDF repeats Header() on every page; the footer below is repeated on every
                // page.
                Draw(page.HeaderBox, Left, Width, 11, false);
                Draw(page.ContentBox, Left, Width, 11, false);
                _g.Dispose();
                for (int i = 0; i < _made.Count; i++)
                {
                    using var g = XGraphics.FromPdfPage(_made[i]);
                    (_g, _y) = (g, page.PageSize.Height - page.MarginPt - 20);
                    Draw(page.FooterBox, Left, Width, 11, false, i + 1, _made.Count);
                }
            }

            private void NewPage()
            {
                _g?.Dispose();
                var p = pdf.AddPage(); p.Width = page.PageSize.Width; p.Height = page.PageSize.Height; _made.Add(p);
                _g = XGraphics.FromPdfPage(p);
                _g.DrawRectangle(new XSolidBrush(XColor.FromArgb(Argb(page.Fill))), 0, 0, p.Width, p.Height);
                _y = page.MarginPt;
            }

            private static int Argb(string hex) => unchecked((int)(0xFF000000 | Convert.ToUInt32(hex.TrimStart('#'), 16)));
            private static XFont Font(double size, bool bold) => new("DejaVu Sans", size, bold ? XFontStyle.Bold : XFontStyle.Regular);

            private double Draw(IContainer c, double x, double w, double size, bool bold, int pageNo = 0, int pages = 0)
            {
                if (c.Style?.Size != null) size = c.Style.Size.Value;
                bold |= c.Style?.IsBold == true;
                double top = _y += c.PadTop;
                switch (c.Child)
                {
                    case IContainer inner: Draw(inner, x, w, size, bold, pageNo, pages); break;
                    case TextDescriptor t: DrawText(t, x, w, size, bold, c.Center, pageNo, pages); break;
                    case ColumnDescriptor col: foreach (var item in col.Items) Draw(item, x, w, size, bold, pageNo, pages); break;
                    case TableDescriptor table: DrawTable(table, x, w, size, bold); break;
                }
                _y += c.PadBottom;
                if (c.Border > 0) _g.DrawLine(new XPen(XColor.FromArgb(Argb(c.Line ?? "#000000")), c.Border), x, _y, x + w, _y);
                return _y - top;
            }

            /// <summary>
            /// Every span is drawn on one line with no wrapping, so text wider than the box runs
            /// past it, whereas QuestPDF wraps text to the available width.
            /// </summary>
            private void DrawText(TextDescriptor t, double x, double w, double size, bool bold, bool center, int pageNo, int pages)
            {
                var height = t.Spans.Select(s => s.Size ?? size).DefaultIfEmpty(size).Max() * 1.4;
                if (_y + height > Bottom && pageNo == 0) NewPage();
                var texts = t.Spans.Select(s => s.Page != null ? s.Page(pageNo, pages) : s.Text).ToList();
                var fonts = t.Spans.Select(s => Font(s.Size ?? size, s.Bold_ || bold)).ToList();
                double total = texts.Select((s, i) => _g.MeasureString(s, fonts[i]).Width).Sum(), cx = center ? x + (w - total) / 2 : x;
                for (int i = 0; i < t.Spans.Count; i++)
                {
                    var brush = new XSolidBrush(XColor.FromArgb(Argb(t.Spans[i].Color)));
                    if (t.Spans.Count == 1 && !center) _g.DrawString(texts[i], fonts[i], brush, new XRect(x, _y, w, height), t.Spans[i].Align);
                    else _g.DrawString(texts[i], fonts[i], brush, new XRect(cx, _y, w, height), XStringFormats.TopLeft);
                    cx += _g.MeasureString(texts[i], fonts[i]).Width;
                }
                _y += height;
            }

            private void DrawTable(TableDescriptor table, double x, double w, double size, bool bold)
            {
                var widths = table.Columns.Widths.Count > 0 ? table.Columns.Widths : [1f];
                var sum = widths.Sum();
                void Rows(List<IContainer> cells, bool isHeader)
                {
                    for (int r = 0; r < cells.Count; r += widths.Count)
                    {
                        var row = cells.Skip(r).Take(widths.Count).ToList();
                        if (_y + size * 2 > Bottom) { NewPage(); if (!isHeader) Rows(table.HeaderCells.Cells, true); }
                        double start = _y, cx = x, end = start;
                        for (int i = 0; i < row.Count; i++)
                        {
                            var cw = w * widths[i] / sum;
                            var fill = Fill(row[i]);
                            // The fill covers only one line's height (font size × 1.4 + 8) from
                            // the row top, while QuestPDF's Background fills the cell's whole
                            // area, however tall the cell is.
                            if (fill != null) _g.DrawRectangle(new XSolidBrush(XColor.FromArgb(Argb(fill))), cx, start, cw, size * 1.4 + 8);
                            _y = start;
                            Draw(row[i], cx + 4, cw - 8, size, bold);
                            end = Math.Max(end, _y);
                            cx += cw;
                        }
                        _y = end + 2;
                    }
                }
                Rows(table.HeaderCells.Cells, true);
                Rows(table.Cells, false);
            }

            private static string? Fill(IContainer c) => c.Fill ?? (c.Child is IContainer inner ? Fill(inner) : null);
        }
    }
}
