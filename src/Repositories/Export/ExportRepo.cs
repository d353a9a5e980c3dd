/*
 * Turns a sequence of objects into an Excel workbook or a PDF table held in memory. Both exports
 * read T's public properties by reflection and leave out any property named "Id". They use the
 * remaining property names as column headers and each value's ToString as the cell text, with null
 * shown as empty. Each method writes the whole document into a new MemoryStream and rewinds it
 * before returning, and the caller is left to dispose it.
 */
using System.Reflection;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Office2016.Drawing.ChartDrawing;
using FluentValidation.Validators;
using Microsoft.AspNetCore.SignalR;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace obnora.Repositories.Export
{
    public class ExportRepo : IExportRepo
    {
        /// <summary>
        /// Builds a single-sheet workbook with the property names in row 1 and one row per item
        /// below. For example, five items with three properties give a sheet of 6 rows by 3
        /// columns.
        /// </summary>
        public MemoryStream ExportToExcel<T>(IEnumerable<T> data)
        {
            var stream = new MemoryStream();
            using (var workbook = new XLWorkbook())
            {
                var worksheet = workbook.Worksheets.Add("Sheet1");
                // Column order follows GetProperties. The filter compares names exactly, so a
                // property named "ID" or "id" is still exported.
                PropertyInfo[] properties = typeof(T).GetProperties().Where(p => p.Name != "Id").ToArray();

                for (int i = 0; i < properties.Length; i++)
                {
                    // ClosedXML cells are 1-based, so the zero-based property index is shifted by
                    // one.
                    worksheet.Cell(1, i + 1).Value = properties[i].Name;
                }

                int row = 2;
                foreach (var item in data)
                {
                    for (int i = 0; i < properties.Length; i++)
                    {
                        var value = properties[i].GetValue(item);
                        // Every value is written as a string, so numbers and dates end up as text
                        // cells.
                        worksheet.Cell(row, i + 1).Value = value?.ToString() ?? string.Empty;
                    }
                    row++;
                }
                // Widths are sized after all rows are written, so each column fits its longest
                // value.
                worksheet.Columns().AdjustToContents();
                workbook.SaveAs(stream);
            }
            // The using block disposes the workbook but not the stream, and SaveAs leaves the
            // position at the end, so it is rewound here for the caller.
            stream.Position = 0;
            return stream;
        }

/// <summary>
/// Generate a PDF from the list of elements provided
/// </summary>
/// <param name="data">List of elements</param>
/// <param name="heading">Heading</param>
/// <typeparam name="T">Type of the listed elements</typeparam>
        public MemoryStream ExportToPdf<T>(IEnumerable<T> data, string heading)
        {
            var stream = new MemoryStream();
            // This list is computed once and shared by the column definitions, the header and the
            // row loops, which keeps their counts equal.
            PropertyInfo[] properties = typeof(T).GetProperties().Where(p => p.Name != "Id").ToArray();
            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(2, Unit.Centimetre);
                    page.Header()
                        .Element(header =>
                        {
                            header.Column(column =>
                            {
                                column.Item().Text(heading)
                                             .FontSize(20)
                                             .Bold()
                                             .AlignCenter();

                                // An empty item with bottom padding leaves 20 points of space
                                // between the heading and the table.
                                column.Item().PaddingBottom(20);
                            });
                        });

                    page.Content()
                        .Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                // One relative column per property gives them equal widths, and
                                // each row must supply exactly this many cells.
                                for (int i = 0; i < properties.Length; i++)
                                    columns.RelativeColumn();
                            });

                            // Header
                            table.Header(header =>
                            {
                                foreach (var property in properties)
                                {
                                    header.Cell().Element(CellStyle).Text(property.Name).Bold();
                                }

                                // The header style uses a darker border than the row style, and
                                // each local CellStyle is visible only inside its own lambda.
                                static IContainer CellStyle(IContainer container) => container
                                    .DefaultTextStyle(x => x.SemiBold())
                                    .PaddingVertical(5)
                                    .BorderBottom(1)
                                    .BorderColor(Colors.Grey.Lighten1);
                            });

                            // Rows
                            foreach (var item in data)
                            {
                                foreach (var property in properties)
                                {
                                    // Cells are added in property order, and the table starts a
                                    // new row after each full set of columns.
                                    var value = property.GetValue(item)?.ToString() ?? string.Empty;
                                    table.Cell().Element(CellStyle).Text(value);
                                }
                            }

                            static IContainer CellStyle(IContainer container) => container
                                .BorderBottom(1)
                                .BorderColor(Colors.Grey.Lighten2)
                                .PaddingVertical(5);
                        });

                    page.Footer().AlignCenter().Text(x =>
                    {
                        x.Span("Page ").FontSize(10).FontColor(Colors.Green.Lighten1);
                        // The current page number and the total are filled in during rendering,
                        // producing text such as "Page 2 of 5".
                        x.CurrentPageNumber().FontSize(10).FontColor(Colors.Green.Lighten1);
                        x.Span(" of ").FontSize(10).FontColor(Colors.Green.Lighten1);
                        x.TotalPages().FontSize(10).FontColor(Colors.Green.Lighten1);
                    });
                });
            }).GeneratePdf(stream);
            stream.Position = 0;
            return stream;
        }
    }
}
