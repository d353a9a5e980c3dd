/*
 * Builds a downloadable PDF analytics report from dashboard results that were already gathered
 * into a dictionary. Each result is read by its key and type-checked, and a missing or mistyped
 * entry falls back to an empty default. QuestPDF then lays out one A4 flow of up to five tables.
 * The pipeline, priority and team tables always appear; the user and revenue tables appear only
 * when they have rows. The rendered bytes go back inside a ResponseType with a file name and
 * content type, and any exception becomes a 500 response instead of propagating.
 */
using obnora.DTO;
using obnora.DTO.Dashboard;
using obnora.Utils.ResponseTypes;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace obnora.Repositories.Dashboard
{
    public partial class DashboardRepo : IDashboardRepo
    {
        /// <summary>
        /// Takes the dictionary assembled by the other dashboard queries and returns 200 with an
        /// anonymous object holding FileName, ContentType and FileContents, or 500 with the
        /// exception message.
        /// </summary>
        private async Task<ResponseType> ExportAnalyticsAndReportsDataToPDF(Dictionary<string, object> responseDataList)
        {
            // The layout lambdas below run inside GeneratePdf, not when Document.Create is called,
            // so this try also covers errors raised while drawing the tables.
            try
            {
                // Starts empty, so the pipeline table prints only its header when the entry is
                // absent or is not a sequence of TicketMetric.
                var dashboardMetrics = new List<TicketMetric>();
                if (responseDataList.TryGetValue(DASHBOARD_DATA, out var dashData) && dashData is IEnumerable<TicketMetric> dataList)
                    dashboardMetrics = dataList.ToList();

                // Falls back to a new response object, which the priority section then handles
                // through its length checks.
                var priorityResponse = new OpenTicketsByPriorityResponse();
                if (responseDataList.TryGetValue(OPEN_TICKETS, out var openData) && openData is OpenTicketsByPriorityResponse res1)
                    priorityResponse = res1;

                // With the default object, both team cells print "00:00" through the null
                // fallbacks further down.
                var teamResponse = new TeamAverageResolutionResponse();
                if (responseDataList.TryGetValue(TEAM_AVG_RESPONSE, out var teamData) && teamData is TeamAverageResolutionResponse res2)
                    teamResponse = res2;

                // User response may be stored as a single object or as a list
                var userAvgList = new List<ResolutionResponseResult>();
                // A list found here is used as-is, not copied; a single result becomes a one-row
                // list; any other type leaves the list empty, which hides the user section.
                if (responseDataList.TryGetValue(USER_AVG_RESPONSE, out var userData))
                {
                    // The list check must come first, because the single-object check only matches
                    // one result.
                    if (userData is List<ResolutionResponseResult> list) userAvgList = list;
                    else if (userData is ResolutionResponseResult single) userAvgList.Add(single);
                }

                // A default response has no Xaxis values, so the revenue section is skipped.
                var revenueResponse = new UserRevenueResponse();
                if (responseDataList.TryGetValue(USER_REVENUE, out var revenueData) && revenueData is UserRevenueResponse revenueResult)
                    revenueResponse = revenueResult;

                // ===================== QuestPDF Report =====================
                var document = QuestPDF.Fluent.Document.Create(container =>
                {
                    // There is a single page definition; QuestPDF flows the content column across
                    // as many A4 pages as it needs.
                    container.Page(page =>
                    {
                        page.Size(PageSizes.A4);
                        page.Margin(40);
                        page.PageColor(Colors.White);
                        // The default is 11 points; titles and section headings override it with
                        // their own sizes.
                        page.DefaultTextStyle(x => x.FontSize(11));

                        // Title
                        page.Header()
                            .Text("Analytics & Reports Export")
                            .FontSize(18).Bold().FontColor(Colors.Black);

                        // Sections stack vertically. Headings after the first get 30 points of top
                        // padding to separate them from the table above.
                        page.Content().PaddingTop(20).Column(column =>
                        {
                            // Section 1: Ticket Metrics
                            column.Item().Text("Category: pipeline").FontSize(14).Bold().FontColor(Colors.Black);
                            // Relative widths 4:1 give the name column four fifths of the content
                            // width and the count column one fifth.
                            column.Item().PaddingTop(10).Table(table =>
                            {
                                table.ColumnsDefinition(columns =>
                                {
                                    columns.RelativeColumn(4);
                                    columns.RelativeColumn(1);
                                });

                                // Header
                                table.Header(header =>
                                {
                                    // QuestPDF repeats the header row when a table continues onto
                                    // another page.
                                    header.Cell().Element(HeaderCell).Text("Name").FontColor(Colors.White).Bold();
                                    header.Cell().Element(HeaderCell).Text("Count").FontColor(Colors.White).Bold().AlignRight();
                                });

                                // Rows
                                bool isAlt = false;
                                // Row shading alternates starting with white, so rows 1, 3, 5 are
                                // white and rows 2, 4, 6 are light grey.
                                foreach (var item in dashboardMetrics)
                                {
                                    // The shading delegate is chosen per row and applied before
                                    // CellContent, so the background wraps each cell's content.
                                    Func<IContainer, IContainer> bgColorFunc = isAlt ? (IContainer c) => c.Background(Colors.Grey.Lighten3) : (IContainer c) => c.Background(Colors.White);

                                    table.Cell().Element(bgColorFunc).Element(CellContent).Text(item.Name);
                                    table.Cell().Element(bgColorFunc).Element(CellContent).Text(item.Count.ToString()).AlignRight();
                                    isAlt = !isAlt;
                                }
                            });

                            // Section 2: Priority Metrics
                            column.Item().PaddingTop(30).Text("Category: tickets-priority").FontSize(14).Bold().FontColor(Colors.Black);
                            // This table always has exactly three rows, whatever the response
                            // holds.
                            column.Item().PaddingTop(10).Table(table =>
                            {
                                table.ColumnsDefinition(columns =>
                                {
                                    columns.RelativeColumn(3);
                                    columns.RelativeColumn(1);
                                });

                                table.Header(header =>
                                {
                                    header.Cell().Element(HeaderCell).Text("Category").FontColor(Colors.White).Bold();
                                    header.Cell().Element(HeaderCell).Text("Count").FontColor(Colors.White).Bold().AlignRight();
                                });

                                // Only the first three counts are read. With fewer than three, all
                                // counts show as zero rather than reading past the end of the
                                // array.
                                int[] counts = (priorityResponse.Counts.Length >= 3) ? priorityResponse.Counts : new int[3];
                                // Each label is cut at its first '(' and trimmed, so "High
                                // Priority (12)" prints as "High Priority". With fewer than three
                                // labels, fixed Low/Medium/High labels are used instead.
                                string[] cats = (priorityResponse.Categories.Length >= 3)
                                    ? priorityResponse.Categories.Select(c => c.Split('(')[0].Trim()).ToArray()
                                    : new[] { "Low Priority", "Medium Priority", "High Priority" };

                                // The counts and labels are checked on their own, so real labels
                                // can sit beside zeroed counts, and the reverse.
                                for (int i = 0; i < 3; i++)
                                {
                                    // Shading follows the index, so the first row here is grey,
                                    // unlike the row-order tables that start with white.
                                    Func<IContainer, IContainer> bgColorFunc = (i % 2 == 0) ? (IContainer c) => c.Background(Colors.Grey.Lighten3) : (IContainer c) => c.Background(Colors.White);

                                    table.Cell().Element(bgColorFunc).Element(CellContent).Text(cats[i]);
                                    table.Cell().Element(bgColorFunc).Element(CellContent).Text(counts[i].ToString()).AlignRight();
                                }
                            });

                            // Section 3: Team Average
                            column.Item().PaddingTop(30).Text("Category: average").FontSize(14).Bold().FontColor(Colors.Black);
                            // Two equal columns holding one data row of team averages.
                            column.Item().PaddingTop(10).Table(table =>
                            {
                                table.ColumnsDefinition(columns =>
                                {
                                    columns.RelativeColumn(1);
                                    columns.RelativeColumn(1);
                                });

                                table.Header(header =>
                                {
                                    header.Cell().Element(HeaderCell).Text("Average Response Time").FontColor(Colors.White).Bold();
                                    header.Cell().Element(HeaderCell).Text("Average Resolution Time").FontColor(Colors.White).Bold().AlignRight();
                                });

                                // The averages are printed as stored strings; only a null value is
                                // replaced with "00:00".
                                table.Cell().Element(c => c.Background(Colors.Grey.Lighten3)).Element(CellContent).Text(teamResponse.AverageResponseTime ?? "00:00");
                                table.Cell().Element(c => c.Background(Colors.Grey.Lighten3)).Element(CellContent).Text(teamResponse.AverageResolutionTime ?? "00:00").AlignRight();
                            });

                            // Section 4: User Performance
                            if (userAvgList.Any())
                            {
                                // Heading and table are both left out when userAvgList is empty,
                                // so no empty user table is drawn.
                                column.Item().PaddingTop(30).Text("Category: tickets-user").FontSize(14).Bold().FontColor(Colors.Black);
                                column.Item().PaddingTop(10).Table(table =>
                                {
                                    // Widths 2:1:1 give half the width to the user name and a
                                    // quarter to each time column.
                                    table.ColumnsDefinition(columns =>
                                    {
                                        columns.RelativeColumn(2);
                                        columns.RelativeColumn(1);
                                        columns.RelativeColumn(1);
                                    });

                                    table.Header(header =>
                                    {
                                        header.Cell().Element(HeaderCell).Text("User Name").FontColor(Colors.White).Bold();
                                        header.Cell().Element(HeaderCell).Text("Average Response Time").FontColor(Colors.White).Bold();
                                        header.Cell().Element(HeaderCell).Text("Average Resolution Time").FontColor(Colors.White).Bold().AlignRight();
                                    });

                                    // This isAlt is local to the user table, so its shading again
                                    // starts with white on the first row.
                                    bool isAlt = false;
                                    foreach (var item in userAvgList)
                                    {
                                        Func<IContainer, IContainer> bgColorFunc = isAlt ? (IContainer c) => c.Background(Colors.Grey.Lighten3) : (IContainer c) => c.Background(Colors.White);

                                        // A null name prints "Unknown" and null times print
                                        // "00:00"; the row itself is still drawn.
                                        table.Cell().Element(bgColorFunc).Element(CellContent).Text(item.UserName ?? "Unknown");
                                        table.Cell().Element(bgColorFunc).Element(CellContent).Text(item.AverageResponseTime ?? "00:00");
                                        table.Cell().Element(bgColorFunc).Element(CellContent).Text(item.AverageResolutionTime ?? "00:00").AlignRight();
                                        isAlt = !isAlt;
                                    }
                                });
                            }

                            // Section 5: Revenue
                            if (revenueResponse.Xaxis != null && revenueResponse.Xaxis.Any())
                            {
                                column.Item().PaddingTop(30).Text("User Revenue").FontSize(14).Bold().FontColor(Colors.Black);
                                column.Item().PaddingTop(10).Table(table =>
                                {
                                    table.ColumnsDefinition(columns =>
                                    {
                                        columns.RelativeColumn(2);
                                        columns.RelativeColumn(1);
                                    });

                                    table.Header(header =>
                                    {
                                        header.Cell().Element(HeaderCell).Text("Date").FontColor(Colors.White).Bold();
                                        header.Cell().Element(HeaderCell).Text("Revenue").FontColor(Colors.White).Bold().AlignRight();
                                    });

                                    var xAxis = revenueResponse.Xaxis;
                                    // A null Data list is treated as empty, so every date row then
                                    // shows 0.00.
                                    var revData = revenueResponse.Data ?? new List<double>();

                                    bool isAlt = false;
                                    // The row count comes from the X-axis. For example, 3 dates
                                    // with Data [10.5] give rows 10.50, 0.00, 0.00, and data
                                    // values beyond the last date are not printed.
                                    for (int i = 0; i < xAxis.Count; i++)
                                    {
                                        Func<IContainer, IContainer> bgColorFunc = isAlt ? (IContainer c) => c.Background(Colors.Grey.Lighten3) : (IContainer c) => c.Background(Colors.White);

                                        double val = (i < revData.Count) ? revData[i] : 0;

                                        table.Cell().Element(bgColorFunc).Element(CellContent).Text(xAxis[i]);
                                        // "N2" uses the current culture, so 1234.5 prints as
                                        // "1,234.50" under en-US, with two decimals and group
                                        // separators.
                                        table.Cell().Element(bgColorFunc).Element(CellContent).Text(val.ToString("N2")).AlignRight();

                                        isAlt = !isAlt;
                                    }
                                });
                            }
                        });

                        // Page numbering such as "2 / 5" is filled in during rendering, after the
                        // total page count is known.
                        page.Footer().AlignCenter().Text(x =>
                        {
                            x.CurrentPageNumber().FontColor(Colors.Grey.Medium);
                            x.Span(" / ");
                            x.TotalPages().FontColor(Colors.Grey.Medium);
                        });
                    });
                });

                // The stream is disposed when the method returns; the bytes handed back come from
                // the ToArray copy.
                using var stream = new MemoryStream();
                // The layout is rendered here; failures inside the lambdas above surface at this
                // call and reach the catch.
                document.GeneratePdf(stream);
                stream.Position = 0;

                byte[] pdfBytes = stream.ToArray();

                // The timestamp uses the server's local clock with seconds precision, so two
                // exports in the same second get the same file name.
                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "PDF report generated successfully.",
                    Data = new
                    {
                        FileName = $"Analytics_Report_{DateTime.Now:yyyyMMdd_HHmmss}.pdf",
                        ContentType = "application/pdf",
                        FileContents = pdfBytes
                    }
                };
            }
            catch (Exception ex)
            {
                // Only the exception message is returned, without Data, so callers must check
                // StatusCode before reading file fields.
                return new ResponseType
                {
                    StatusCode = 500,
                    Message = $"PDF export failed: {ex.Message}"
                };
            }
        }
    }
}
