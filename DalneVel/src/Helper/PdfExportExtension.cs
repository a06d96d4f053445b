/*
 * Builds PDF reports with QuestPDF from several view models and passes each finished document to
 * FileSaveHelper.ShowPrintDialog as a byte array with a fixed suggested file name. Each public
 * extension method builds its document in memory. It sets up A4 pages with a title and local
 * timestamp header, fills the content from its source collection, and calls GeneratePdf into a
 * MemoryStream before passing on that stream's bytes. Trip groups and setting nodes hand their
 * tables to RenderTable and RenderSettingsTable, while the record and matrix exports build their
 * tables inline. All tables share the CellStyle and CellHeaderStyle decorators, and all headers
 * share GetTimestamp.
 */
using System.Collections.ObjectModel;
using DalneVel.Library.Models.Setting;
using DalneVel.Library.Models.Trip;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using DalneVel.ViewModels;
using DalneVel.ViewModels.EventRecordViewModel;
using DalneVel.Platforms.Windows;
using DalneVel.ViewModels.SettingViewModels;
using Colors = QuestPDF.Helpers.Colors;
using IContainer = QuestPDF.Infrastructure.IContainer;

namespace DalneVel.Helper
{
    /// <summary>
    /// Static so its Export methods can extend the collections and view models they report on, with
    /// the private helpers further down shared between them.
    /// </summary>
    public static class PdfExportExtension
    {
       /// <summary>
       /// Writes one portrait A4 report covering every trip group in collection order. Each group
       /// gets its heading, then up to three two-column tables (Settings, Measurements, Results),
       /// then a thin grey divider.
       /// </summary>
       public static async Task ExportToPdf(this ObservableCollection<TripGroupModel> tripGroups, string reportTitle = "Report")
        {
            // Holds the generated PDF and is disposed when the method returns, after ToArray has
            // copied its bytes out.
            using var memoryStream = new MemoryStream();

            // The layout is described inside this lambda and rendered into memoryStream by the
            // GeneratePdf call chained after it.
            Document.Create(container =>
            {
                // A single page definition: QuestPDF flows the content column onto as many
                // physical pages as it needs and repeats the header on each one.
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    // A 20-point margin on every side leaves about 555 of A4's 595 points of width
                    // for the header row and the tables.
                    page.Margin(20);
                    page.PageColor(Colors.White);
                    // Ten-point text is the default for the page; the title, timestamp and trip
                    // headings override it with their own sizes.
                    page.DefaultTextStyle(x => x.FontSize(10));

                    // Header
                    page.Header().Container().PaddingBottom(10).Row(row =>
                    {
                        // The title column takes whatever width the fixed 150-point timestamp
                        // column leaves.
                        row.RelativeColumn()
                            .Text(reportTitle)
                            .Bold().FontColor(Colors.Blue.Medium).FontSize(16);

                        row.ConstantColumn(150)
                            .AlignRight()
                            .Text(GetTimestamp())
                            .FontColor(Colors.Grey.Darken1).FontSize(10);
                    });

                    // Content
                    page.Content().Column(col =>
                    {
                        // Each trip group adds a heading, its non-empty tables and a divider, so
                        // an empty collection yields a page with only the header.
                        foreach (var trip in tripGroups)
                        {
                            col.Item().Text(trip.Heading).SemiBold().FontSize(12).FontColor(Colors.Black);

                            // RenderTable adds nothing for a null or empty list, so a trip without
                            // one of these sections shows neither its caption nor its table. The
                            // call order here fixes the order of the sections in the report.
                            RenderTable(col, "Settings", trip.Settings);
                            RenderTable(col, "Measurements", trip.Measurements);
                            RenderTable(col, "Results", trip.Results);

                            col.Item().Container().PaddingVertical(5)
                                .LineHorizontal(1)
                                .LineColor(Colors.Grey.Lighten2);
                        }
                    });
                });
            })
            .GeneratePdf(memoryStream);

            // ToArray copies the whole stream content regardless of the current position, so no
            // rewind is needed after GeneratePdf has written to it.
            FileSaveHelper.ShowPrintDialog(memoryStream.ToArray(),"FactoryReport.pdf");

        }

        /// <summary>
        /// Appends a bold caption of the form "title:" and a two-column Parameter/Value table to
        /// the caller's column, with one row per parameter in collection order. It adds nothing at
        /// all for a null or empty list, which lets callers pass every section without checking it
        /// first.
        /// </summary>
        private static void RenderTable(ColumnDescriptor col, string title, ObservableCollection<TripParamModel> parameters)
        {
            if (parameters == null || !parameters.Any())
                return;

            col.Item().Text($"{title}:").Bold();

            col.Item().Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    // Names get a fixed 200 points and the value column stretches over the rest,
                    // about 355 points on the portrait page that ExportToPdf sets up.
                    columns.ConstantColumn(200);
                    columns.RelativeColumn();
                });

                // The table fills cells left to right and wraps after two, so these two header
                // cells form the first row and each pass of the loop below adds one complete row.
                table.Cell().Element(CellHeaderStyle).Text("Parameter");
                table.Cell().Element(CellHeaderStyle).Text("Value");

                foreach (var param in parameters)
                {
                    table.Cell().Element(CellStyle).Text(param.ParameterName);
                    // A non-blank UserValue wins, and a null, empty or whitespace-only UserValue
                    // falls back to DisplayValue. For example, UserValue "  " with DisplayValue
                    // "5" prints 5.
                    table.Cell().Element(CellStyle).Text(string.IsNullOrWhiteSpace(param.UserValue) ? param.DisplayValue : param.UserValue);
                }
            });
        }
        
        /// <summary>
        /// Writes one portrait A4 report for a single settings node. The node name appears as an
        /// underlined title. Each entry in GroupedParameters then gets an optional subheading, a
        /// Type/Value/Unit table and a divider. A null node produces no document and opens no
        /// dialog.
        /// </summary>
        public static async Task ExportSettingsNodeToPdf(this SettingNodeViewModel selectedNode, string reportTitle = "Settings Report")
        {
            if (selectedNode == null) return;

            using var memoryStream = new MemoryStream();

            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(20);
                    page.PageColor(Colors.White);
                    page.DefaultTextStyle(x => x.FontSize(10));

                    // Header
                    page.Header().Row(row =>
                    {
                        // Here the bottom padding sits on the title cell alone, whereas
                        // ExportToPdf pads the whole header row.
                        row.RelativeColumn()
                            .Container()
                            .PaddingBottom(10)
                            .Text(reportTitle)
                            .Bold().FontSize(16).FontColor(Colors.Blue.Medium);

                        row.ConstantColumn(150)
                            .AlignRight()
                            .Text(GetTimestamp())
                            .FontSize(10).FontColor(Colors.Grey.Darken1);
                    });

                    // Content
                    page.Content().Column(col =>
                    {
                        // Node Name
                        col.Item().Container().PaddingBottom(10).PaddingTop(6)
                            .Text(selectedNode.NodeName)
                            .FontSize(14).Bold().Underline().FontColor(Colors.Black);

                        // Groups are printed in the order GroupedParameters yields them.
                        foreach (var group in selectedNode.GroupedParameters)
                        {
                            // Skip subheading if same as NodeName
                            if (!string.Equals(group.Heading, selectedNode.NodeName, StringComparison.OrdinalIgnoreCase))
                            {
                                // Reached only when the headings differ even after ignoring case.
                                // A group headed "general" under a node named "General" skips this
                                // line but still gets its table and divider.
                                col.Item().Container().PaddingBottom(10)
                                    .Text(group.Heading)
                                    .FontSize(12).Bold().FontColor(Colors.Grey.Darken2);
                            }

                            // A null or empty parameter list adds no table, but the divider below
                            // is still drawn, so such a group leaves just its subheading and a
                            // line.
                            RenderSettingsTable(col, group.Parameters);

                            // A thinner 0.5-point rule than the 1-point divider in the trip
                            // report.
                            col.Item().PaddingVertical(5)
                                .LineHorizontal(0.5f)
                                .LineColor(Colors.Grey.Lighten2);
                        }
                    });
                });
            })
            .GeneratePdf(memoryStream);

            FileSaveHelper.ShowPrintDialog(memoryStream.ToArray(), "SettingReport.pdf");
        }

        /// <summary>
        /// Appends a Type/Value/Unit table with one row per setting parameter and adds nothing for
        /// null or empty input. Missing values and units print as "-", so every row keeps exactly
        /// three cells and later rows do not shift across the columns.
        /// </summary>
        private static void RenderSettingsTable(ColumnDescriptor col, IEnumerable<SettingParameter> parameters)
        {
            if (parameters == null || !parameters.Any())
                return;

            col.Item().Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    // The widths split 2:1:1, so the name column takes half the available width
                    // and value and unit take a quarter each.
                    columns.RelativeColumn(2);
                    columns.RelativeColumn(1);
                    columns.RelativeColumn(1);
                });

                table.Cell().Element(CellHeaderStyle).Text("Type");
                table.Cell().Element(CellHeaderStyle).Text("Value");
                table.Cell().Element(CellHeaderStyle).Text("Unit");

                foreach (var param in parameters)
                {
                    table.Cell().Element(CellStyle).Text(param.ParameterName);
                    // Only null is replaced with "-"; an empty string prints as a blank cell.
                    table.Cell().Element(CellStyle).Text(param.SelectedValue ?? "-");
                    table.Cell().Element(CellStyle).Text(param.Unit ?? "-");
                }
            });
        }

        /// <summary>
        /// Renders the fault record grid as one table whose columns mirror faultRecordsVm.Columns
        /// in order and share the width equally. The table places cells left to right and wraps
        /// after the column count, so each row's Cells are expected to line up one-to-one with
        /// Columns. When there are no rows, a single spanning cell states that no records are
        /// available.
        /// </summary>
        public static async Task ExportFaultRecordsToPdf(this FaultRecordsViewModel faultRecordsVm, string reportTitle = "Fault Records Report")
        {
            if (faultRecordsVm == null) return;
            using var memoryStream = new MemoryStream();

            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(20);
                    page.PageColor(Colors.White);
                    page.DefaultTextStyle(x => x.FontSize(10));

                    // Header
                    page.Header().Row(row =>
                    {
                        row.RelativeColumn()
                            .Container()
                            .PaddingBottom(10)
                            .Text(reportTitle)
                            .Bold().FontSize(16).FontColor(Colors.Blue.Medium);

                        row.ConstantColumn(150)
                            .AlignRight()
                            .Text(GetTimestamp())
                            .FontSize(10).FontColor(Colors.Grey.Darken1);
                    });

                    // Content
                    page.Content().Column(col =>
                    {
                        col.Item().Table(table =>
                        {
                            // Define columns dynamically
                            table.ColumnsDefinition(columns =>
                            {
                                // Adds one equal relative column per view model column. For
                                // example, five columns on the roughly 555-point portrait width
                                // get about 111 points each.
                                foreach (var _ in faultRecordsVm.Columns)
                                {
                                    columns.RelativeColumn();
                                }
                            });

                            // Table Header
                            foreach (var column in faultRecordsVm.Columns)
                            {
                                // The header labels come from ColHeader in the same order the
                                // columns were defined, so label and width stay paired.
                                table.Cell().Element(CellHeaderStyle).Text(column.ColHeader);
                            }

                            // Table Rows (Fault Records)
                            if (faultRecordsVm.Rows.Any())
                            {
                                foreach (var row in faultRecordsVm.Rows)
                                {
                                    foreach (var cell in row.Cells)
                                    {
                                        // Cell text is passed through unchanged, with no
                                        // placeholder for null text.
                                        table.Cell().Element(CellStyle).Text(cell.Text);
                                    }
                                }
                            }
                            else
                            {
                                // Spans every column so the message fills exactly one full row
                                // beneath the header.
                                table.Cell()
                                    .ColumnSpan((uint)faultRecordsVm.Columns.Count)
                                    .Element(CellStyle)
                                    .AlignCenter()
                                    .Text("No records available")
                                    .Italic().FontColor(Colors.Grey.Darken1);
                            }
                        });
                    });
                });
            })
            .GeneratePdf(memoryStream);

            FileSaveHelper.ShowPrintDialog(memoryStream.ToArray(), "FaultRecordReport.pdf");
        }

        /// <summary>
        /// Mirrors the fault record export for the event records view model, using its Columns and
        /// Rows in the same way. The only difference in the grid is that a null cell text prints as
        /// "-".
        /// </summary>
        public static async Task ExportEventRecordsToPdf(this EventRecordsViewModel eventRecordsVm, string reportTitle = "Event Records Report")
        {
            if (eventRecordsVm == null) return;

            using var memoryStream = new MemoryStream();

            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(20);
                    page.PageColor(Colors.White);
                    page.DefaultTextStyle(x => x.FontSize(10));

                    // Header
                    page.Header().Row(row =>
                    {
                        row.RelativeColumn()
                            .Container()
                            .PaddingBottom(10)
                            .Text(reportTitle)
                            .Bold().FontSize(16).FontColor(Colors.Blue.Medium);

                        row.ConstantColumn(150)
                            .AlignRight()
                            .Text(GetTimestamp())
                            .FontSize(10).FontColor(Colors.Grey.Darken1);
                    });

                    // Content
                    page.Content().Column(col =>
                    {
                        col.Item().Table(table =>
                        {
                            // Define columns dynamically
                            table.ColumnsDefinition(columns =>
                            {
                                foreach (var _ in eventRecordsVm.Columns)
                                {
                                    columns.RelativeColumn();
                                }
                            });

                            // Table Header
                            foreach (var column in eventRecordsVm.Columns)
                            {
                                table.Cell().Element(CellHeaderStyle).Text(column.ColHeader);
                            }

                            // Table Rows (Event Records)
                            if (eventRecordsVm.Rows.Any())
                            {
                                foreach (var row in eventRecordsVm.Rows)
                                {
                                    foreach (var cell in row.Cells)
                                    {
                                        table.Cell().Element(CellStyle).Text(cell.Text ?? "-"); // Handle null values
                                    }
                                }
                            }
                            else
                            {
                                table.Cell()
                                    .ColumnSpan((uint)eventRecordsVm.Columns.Count)
                                    .Element(CellStyle)
                                    .AlignCenter()
                                    .Text("No records available")
                                    .Italic().FontColor(Colors.Grey.Darken1);
                            }
                        });
                    });
                });
            })
            .GeneratePdf(memoryStream);

            FileSaveHelper.ShowPrintDialog(memoryStream.ToArray(), "EventRecordsReport.pdf");
        }

        /// <summary>
        /// Prints the BO matrix on landscape A4, splitting the matrix headers into chunks that fit
        /// the page width and defining one page per chunk. Every page repeats all visible
        /// parameters as rows, showing a tick or cross for each header in that page's chunk, and
        /// ends with a "Page n of m" footer. Nothing is produced when the view model is null or has
        /// no visible parameters.
        /// </summary>
        public static async Task ExportMatrixToPdf(this MatrixViewModel matrixVm, string reportTitle = "BO Matrix Report")
        {
            if (matrixVm == null || matrixVm.VisibleParameters == null || !matrixVm.VisibleParameters.Any())
                return;

            using var memoryStream = new MemoryStream();

            // A4 landscape is about 842 points wide, and the two 20-point margins set below leave
            // 802.
            double pageWidth = 802; // Available width after margins
            double firstColumnWidth = 150;
            double boColumnWidth = 40;

            // (802 - 150) / 40 = 16.3, which truncates to 16 header columns per page. The
            // 150-point name column plus 16 × 40 = 640 points totals 790 and fits within 802.
            int maxColumnsPerPage = (int)((pageWidth - firstColumnWidth) / boColumnWidth);

            // Pairs each header with its position and groups by position divided by
            // maxColumnsPerPage. With 16 per page, 40 headers become chunks of 16, 16 and 8,
            // giving three page definitions. Each chunk keeps the headers' original order, and
            // each header value is later used both as a column label and as the index to look up.
            var boChunks = matrixVm.MatrixHeaders
                .Select((h, i) => new { h, i })
                .GroupBy(x => x.i / maxColumnsPerPage)
                .Select(g => g.Select(x => x.h).ToList())
                .ToList();

            // Track total pages
            int totalPages = boChunks.Count;
            // Incremented after each chunk's Page call and read together with totalPages for the
            // footer text.
            int currentPage = 1;

            Document.Create(container =>
            {
                // Each chunk gets its own page definition. A parameter list too long for one sheet
                // continues on further physical pages that share the same header, columns and
                // footer.
                foreach (var boChunk in boChunks)
                {
                    container.Page(page =>
                    {
                        // Landscape orientation gives the wide grid room, and the default text
                        // drops to 9 points so more fits in each row.
                        page.Size(PageSizes.A4.Landscape());
                        page.Margin(20);
                        page.PageColor(Colors.White);
                        page.DefaultTextStyle(x => x.FontSize(9));

                        // Header
                        page.Header().Column(headerCol =>
                        {
                            headerCol.Item().Row(row =>
                            {
                                row.RelativeColumn()
                                    .Text(reportTitle)
                                    .Bold().FontSize(16).FontColor(Colors.Blue.Medium);

                                row.ConstantColumn(180)
                                    .AlignRight()
                                    .Text(GetTimestamp())
                                    .FontSize(10).FontColor(Colors.Grey.Darken1);
                            });

                            // Light separation line
                            headerCol.Item().PaddingTop(5).LineHorizontal(1).LineColor(Colors.Grey.Lighten2);
                        });

                        // Content
                        page.Content().Table(table =>
                        {
                            // Define columns (parameter + chunked BOs)
                            table.ColumnsDefinition(columns =>
                            {
                                // These constant widths must match the values used to compute
                                // maxColumnsPerPage. If one is changed without the other, a chunk
                                // either overruns the page width or leaves space unused.
                                columns.ConstantColumn((float)firstColumnWidth); // Parameter column
                                foreach (var _ in boChunk)
                                {
                                    columns.ConstantColumn((float)boColumnWidth); // BO columns
                                }
                            });

                            // Header row
                            table.Cell().Element(CellHeaderStyle).Text("Trip Event");
                            // Each header prints as "BO" followed by the header value itself, so a
                            // header of 3 labels its column BO3.
                            foreach (var boIndex in boChunk)
                            {
                                table.Cell().Element(CellHeaderStyle)
                                    .Text($"BO{boIndex}")
                                    .FontSize(7) // Smaller header font
                                    .AlignCenter();
                            }

                            // Content rows
                            foreach (var param in matrixVm.VisibleParameters)
                            {
                                table.Cell().Element(CellStyle).Text(param.ParameterName);

                                foreach (var boIndex in boChunk)
                                {
                                    // Looks up the assignment whose Index equals the header value.
                                    // A missing assignment is shown the same way as an unchecked
                                    // one, as a grey cross, while a checked one shows a green
                                    // tick.
                                    var assignment = param.BoAssignments.FirstOrDefault(b => b.Index == boIndex);
                                    table.Cell().Element(CellStyle)
                                        .Text(assignment != null && assignment.IsChecked ? "✔" : "✘")
                                        .FontColor(assignment != null && assignment.IsChecked
                                            ? Colors.Green.Medium
                                            : Colors.Grey.Darken1)
                                        .AlignCenter();
                                }
                            }

                            if (!matrixVm.VisibleParameters.Any())
                            {
                                table.Cell()
                                    .ColumnSpan((uint)(1 + boChunk.Count))
                                    .Element(CellStyle)
                                    .AlignCenter()
                                    .Text("No Matrix data available")
                                    .Italic().FontColor(Colors.Grey.Darken1);
                            }
                        });

                        // Footer
                        page.Footer()
                            .AlignCenter()
                            .Text($"Page {currentPage} of {totalPages}")
                            .FontSize(10)
                            .FontColor(Colors.Grey.Darken1);
                    });

                    currentPage++; // Move to the next page
                }
            })
            .GeneratePdf(memoryStream);

            // Only the final byte array leaves this method; the stream itself is disposed on
            // return.
            FileSaveHelper.ShowPrintDialog(memoryStream.ToArray(), "MatrixReport.pdf");
        }

        /// <summary>
        /// Produces the BI matrix report with the same chunked landscape layout as
        /// ExportMatrixToPdf: a 150-point name column, up to 16 header columns per page and one
        /// page definition per chunk, each listing every visible parameter. Column labels use the
        /// "BI" prefix, and each cell looks up the parameter's BoAssignments by Index.
        /// </summary>
        public static async Task ExportBIMatrixToPdf(this BIMatrixViewModel biMatrixVm, string reportTitle = "BI Matrix Report")
        {
            if (biMatrixVm == null || biMatrixVm.VisibleParameters == null || !biMatrixVm.VisibleParameters.Any())
                return;

            using var memoryStream = new MemoryStream();

            double pageWidth = 802; // Available width after margins
            double firstColumnWidth = 150;
            double biColumnWidth = 40;

            // The same arithmetic as the BO matrix gives (802 - 150) / 40 = 16.3, which truncates
            // to 16 columns per page.
            int maxColumnsPerPage = (int)((pageWidth - firstColumnWidth) / biColumnWidth);

            // For example, 20 headers become chunks of 16 and 4, giving two page definitions whose
            // footers read out of 2.
            var biChunks = biMatrixVm.MatrixHeaders
                .Select((h, i) => new { h, i })
                .GroupBy(x => x.i / maxColumnsPerPage)
                .Select(g => g.Select(x => x.h).ToList())
                .ToList();

            // Track total pages
            int totalPages = biChunks.Count;
            int currentPage = 1;

            Document.Create(container =>
            {
                foreach (var biChunk in biChunks)
                {
                    container.Page(page =>
                    {
                        page.Size(PageSizes.A4.Landscape());
                        page.Margin(20);
                        page.PageColor(Colors.White);
                        page.DefaultTextStyle(x => x.FontSize(9));

                        // Header
                        page.Header().Column(headerCol =>
                        {
                            headerCol.Item().Row(row =>
                            {
                                row.RelativeColumn()
                                    .Text(reportTitle)
                                    .Bold().FontSize(16).FontColor(Colors.Blue.Medium);

                                row.ConstantColumn(180)
                                    .AlignRight()
                                    .Text(GetTimestamp())
                                    .FontSize(10).FontColor(Colors.Grey.Darken1);
                            });

                            // Light separation line
                            headerCol.Item().PaddingTop(5).LineHorizontal(1).LineColor(Colors.Grey.Lighten2);
                        });

                        // Content
                        page.Content().Table(table =>
                        {
                            // Define columns (parameter + chunked BIs)
                            table.ColumnsDefinition(columns =>
                            {
                                columns.ConstantColumn((float)firstColumnWidth); // Parameter column
                                foreach (var _ in biChunk)
                                {
                                    columns.ConstantColumn((float)biColumnWidth); // BIs columns
                                }
                            });

                            // Header row
                            table.Cell().Element(CellHeaderStyle).Text("Trip Event");
                            // Each label is "BI" followed by the header value, which is also the
                            // index matched in the loop below.
                            foreach (var biIndex in biChunk)
                            {
                                table.Cell().Element(CellHeaderStyle)
                                    .Text($"BI{biIndex}")
                                    .FontSize(7) // Smaller header font
                                    .AlignCenter();
                            }

                            // Content rows
                            foreach (var param in biMatrixVm.VisibleParameters)
                            {
                                table.Cell().Element(CellStyle).Text(param.ParameterName);

                                foreach (var biIndex in biChunk)
                                {
                                    // A missing or unchecked assignment prints a grey cross; only
                                    // a checked one prints a green tick.
                                    var assignment = param.BoAssignments.FirstOrDefault(b => b.Index == biIndex);
                                    table.Cell().Element(CellStyle)
                                        .Text(assignment != null && assignment.IsChecked ? "✔" : "✘")
                                        .FontColor(assignment != null && assignment.IsChecked
                                            ? Colors.Green.Medium
                                            : Colors.Grey.Darken1)
                                        .AlignCenter();
                                }
                            }

                            if (!biMatrixVm.VisibleParameters.Any())
                            {
                                table.Cell()
                                    .ColumnSpan((uint)(1 + biChunk.Count))
                                    .Element(CellStyle)
                                    .AlignCenter()
                                    .Text("No BI Matrix data available")
                                    .Italic().FontColor(Colors.Grey.Darken1);
                            }
                        });

                        // Footer
                        page.Footer()
                            .AlignCenter()
                            .Text($"Page {currentPage} of {totalPages}")
                            .FontSize(10)
                            .FontColor(Colors.Grey.Darken1);
                    });

                    currentPage++; // Move to the next page
                }
            })
            .GeneratePdf(memoryStream);

            FileSaveHelper.ShowPrintDialog(memoryStream.ToArray(), "BIMatrixReport.pdf");
        }

        /// <summary>
        /// Applied through Element, so each body cell gets 5 points of padding and a thin
        /// light-grey bottom rule that acts as the row separator. The returned container is where
        /// the cell's text is placed.
        /// </summary>
        private static IContainer CellStyle(IContainer container) =>
            container.Padding(5).BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2);

        /// <summary>
        /// Header cells get a light grey fill and a heavier black bottom rule that sets them apart
        /// from the body. The background is applied before the padding, so the fill covers the
        /// padding too.
        /// </summary>
        private static IContainer CellHeaderStyle(IContainer container) =>
            container.Background(Colors.Grey.Lighten3).Padding(5).BorderBottom(1).BorderColor(Colors.Black);

        /// <summary>
        /// Formats the local current time on a 12-hour clock with an AM/PM designator. The month
        /// abbreviation and designator follow the current culture. It is called whenever a report
        /// header is built.
        /// </summary>
        private static string GetTimestamp()
        {
            return DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss tt");
        }
    }
}
