/*
 * Builds an editable Word document from a ReportDocument with the Open XML SDK, using A4 pages
 * whose 17.5 cm usable width sizes every table. Write creates the package, installs the shared
 * paragraph styles, and then drives one Writer through a fixed order: the header, each block in
 * turn, and finally Finish, which appends the section properties that must close the body. The
 * Writer holds the main part, its body and a running image counter across those calls. Its static
 * helpers turn centimetres and points into twips, EMU, half-points and eighths, and build
 * formatted runs, cells and tables.
 */
using System.Globalization;
using System.Security;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using MivoNia.Core;
using Drawing = DocumentFormat.OpenXml.Drawing;
using Pictures = DocumentFormat.OpenXml.Drawing.Pictures;
using Wordprocessing = DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace MivoNia.Reports;

/// <summary>
/// Escribe el informe como documento Word (.docx) editable: cabecera con logos y
/// bloque de identificación, bloques destacados con relleno y filete lateral, pie
/// con la página y marca de agua diagonal en el encabezado.
/// </summary>
public static partial class DocxReportWriter
{
    /// <summary>
    /// Writes the report to a file path by passing the created file stream to the stream overload;
    /// disposing the file stream afterwards closes the file.
    /// </summary>
    public static void Write(ReportDocument report, string path)
    {
        // File.Create replaces any existing file at the path with an empty one before anything is
        // written.
        using var file = File.Create(path);
        Write(report, file);
    }

    /// <summary>
    /// Builds the whole package into the given stream. Disposing the WordprocessingDocument at the
    /// end of the method closes the package and completes the write to the stream, so the stream
    /// holds a complete document only after this method returns.
    /// </summary>
    public static void Write(ReportDocument report, Stream stream)
    {
        // autoSave makes the SDK save changed parts when the document is disposed.
        using var document = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document, autoSave: true);
        // The main part must be given its Document and Body before the Writer is constructed,
        // because the Writer reads the Body in its field initializer.
        var main = document.AddMainDocumentPart();
        main.Document = new Document(new Body());
        // Styles go in before any content so that the style ids the paragraphs refer to ("Title",
        // "Heading1", "Heading2", "Footer") exist in the package.
        AddStyles(main);

        // One Writer is used per document, so its image counter numbers the pictures of this
        // document only.
        var writer = new Writer(main);
        // The header comes first so that the logos, title and subtitle lead the body, ahead of
        // every block.
        writer.AddHeader(report);
        foreach (var block in report.Blocks)
        {
            writer.Add(block);
        }
        // Finish must run after the last block: it appends the SectionProperties, which have to be
        // the final child of the body.
        writer.Finish(report.Footer, report.Watermark);

        // Package core properties take the title, subject and author that Word shows in the
        // document's properties.
        document.PackageProperties.Title = report.Title;
        document.PackageProperties.Subject = report.Subject;
        document.PackageProperties.Creator = report.Author;
        // Explicitly saves the main document XML built in memory before the package is disposed.
        main.Document.Save();
    }

    /// <summary>
    /// Estilos compartidos por todo el documento: se definen una vez en lugar de
    /// repetir tipografía y tamaño en cada párrafo. El defecto es Arial 9.5 pt y
    /// los títulos de sección llevan su nivel de esquema (outline).
    /// </summary>
    private static void AddStyles(MainDocumentPart main)
    {
        // A single styles part holds the document defaults and the four named paragraph styles
        // used by the writer.
        var styles = main.AddNewPart<StyleDefinitionsPart>();
        // The defaults set the font, colour, 9.5 pt size (Half gives "19" half-points) and
        // proofing language for every run, plus 3 pt after each paragraph and a 252/240 line (1.05
        // lines). The heading styles add KeepNext so that a heading is never left alone at the
        // foot of a page. Their outline levels, 0 and 1, let Word list them in the navigation pane
        // and in a table of contents. Footer drops the spacing after its paragraph to zero.
        styles.Styles = new Styles(
            new DocDefaults(
                new RunPropertiesDefault(
                    new RunPropertiesBaseStyle(
                        new RunFonts { Ascii = "Arial", HighAnsi = "Arial", ComplexScript = "Arial", EastAsia = "Arial" },
                        new Color { Val = "1A1F26" },
                        new FontSize { Val = Half(9.5) },
                        new FontSizeComplexScript { Val = Half(9.5) },
                        new Languages { Val = "ru-RU" })),
                new ParagraphPropertiesDefault(
                    new ParagraphPropertiesBaseStyle(new SpacingBetweenLines { After = "60", Line = "252", LineRule = LineSpacingRuleValues.Auto }))),
            ParagraphStyle("Normal", "Normal", basedOn: null, next: null, isDefault: true),
            ParagraphStyle("Title", "Title", "Normal", "Normal", false, new StyleParagraphProperties(
                new SpacingBetweenLines { Before = "200", After = "40" }),
                new StyleRunProperties(new Bold(), new FontSize { Val = Half(17) }, new FontSizeComplexScript { Val = Half(17) })),
            ParagraphStyle("Heading1", "heading 1", "Normal", "Normal", false, new StyleParagraphProperties(
                new KeepNext(), new SpacingBetweenLines { Before = "280", After = "120" },
                new OutlineLevel { Val = 0 }),
                new StyleRunProperties(new Bold(), new Color { Val = "004586" }, new FontSize { Val = Half(12.5) }, new FontSizeComplexScript { Val = Half(12.5) })),
            ParagraphStyle("Heading2", "heading 2", "Normal", "Normal", false, new StyleParagraphProperties(
                new KeepNext(), new SpacingBetweenLines { Before = "200", After = "80" },
                new OutlineLevel { Val = 1 }),
                new StyleRunProperties(new Bold(), new FontSize { Val = Half(10.5) }, new FontSizeComplexScript { Val = Half(10.5) })),
            ParagraphStyle("Footer", "footer", "Normal", null, false, new StyleParagraphProperties(
                new SpacingBetweenLines { After = "0" }),
                new StyleRunProperties(new Color { Val = "5B6778" }, new FontSize { Val = Half(7.5) }, new FontSizeComplexScript { Val = Half(7.5) })));
    }

    /// <summary>
    /// Builds a paragraph style from optional parts. The children are appended in the order the
    /// WordprocessingML schema requires: name, basedOn, next, the primary-style flag, paragraph
    /// properties and then run properties. A null basedOn or next simply omits that element.
    /// </summary>
    private static Style ParagraphStyle(string id, string name, string? basedOn, string? next, bool isDefault, StyleParagraphProperties? paragraph = null, StyleRunProperties? run = null)
    {
        var style = new Style { Type = StyleValues.Paragraph, StyleId = id };
        // Only the style passed with isDefault (Normal) is marked as the default paragraph style;
        // the others leave the attribute unset.
        if (isDefault)
        {
            style.Default = true;
        }
        style.Append(new StyleName { Val = name });
        if (basedOn is not null)
        {
            style.Append(new BasedOn { Val = basedOn });
        }
        if (next is not null)
        {
            style.Append(new NextParagraphStyle { Val = next });
        }
        // PrimaryStyle marks every style built here as a primary style.
        style.Append(new PrimaryStyle());
        if (paragraph is not null)
        {
            style.Append(paragraph);
        }
        if (run is not null)
        {
            style.Append(run);
        }
        return style;
    }

    /// <summary>Medios puntos de un tamaño en puntos.</summary>
    private static string Half(double points) => ((int)Math.Round(points * 2)).ToString(CultureInfo.InvariantCulture);
    /// <summary>Twips (1/1440 de pulgada) de un tamaño en centímetros.</summary>
    private static int Twips(double centimeters) => (int)Math.Round(centimeters * 1440 / 2.54);
    /// <summary>
    /// Twips as invariant text, for attributes typed as strings. For example, 17.5 cm gives 17.5 ×
    /// 1440 / 2.54 = 9921.26, so "9921".
    /// </summary>
    private static string TwipsText(double centimeters) => Twips(centimeters).ToString(CultureInfo.InvariantCulture);
    /// <summary>EMU de un tamaño en centímetros (914.400 EMU por pulgada).</summary>
    private static long Emu(double centimeters) => (long)Math.Round(centimeters * 360000);
    /// <summary>Filetes en octavos de punto, mínimo un cuarto.</summary>
    private static uint Eighths(double points) => (uint)Math.Max(2, Math.Round(points * 8));

    private sealed partial class Writer(MainDocumentPart main)
    {
        /// <summary>
        /// The main part is kept because image, header and footer parts are added to it and then
        /// referenced by their relationship ids.
        /// </summary>
        private MainDocumentPart main = main;
        /// <summary>
        /// The body is read once here, so the document must already have a Body; new content is
        /// always appended to its end.
        /// </summary>
        private readonly Body body = main.Document.Body!;
        /// <summary>
        /// Starts at 1 and rises by one for each image, giving each inline drawing its own
        /// DocProperties id.
        /// </summary>
        private uint imageId = 1;

        /// <summary>
        /// Cabecera: logo de la marca, organización con dirección y datos, y logo
        /// del cliente sobre un filete; después, título y subtítulo. El ancho útil
        /// es el de la A4 descontando los márgenes.
        /// </summary>
        public void AddHeader(ReportDocument report)
        {
            // A logo whose bytes ImageInfo does not support is treated as absent, as if no logo
            // had been given, so no image part is made for it.
            byte[]? markPng = report.Brand is not null && ImageInfo.IsSupported(report.Brand) ? report.Brand : null;
            byte[]? clientPng = report.ClientLogo is not null && ImageInfo.IsSupported(report.ClientLogo) ? report.ClientLogo : null;
            // Only the non-empty lines among address and details are kept, so an empty line adds
            // no empty paragraph to the header.
            var lines = new[] { report.Address, report.Details }.Where(line => line.Length > 0).ToList();
            // Draws the header table only if at least one of the logos, the organization or the
            // lines is present. Otherwise the title opens the page and the subtitle carries the
            // rule instead.
            bool hasHeader = markPng is not null || clientPng is not null || report.Organization.Length > 0 || lines.Count > 0;
            if (hasHeader)
            {
                // Logo sizes in centimetres come from ReportLook; an absent logo gets a size of
                // (0, 0).
                var (markWidth, markHeight) = markPng is not null ? ReportLook.BrandSize(markPng) : (0, 0);
                var (clientWidth, clientHeight) = clientPng is not null ? ReportLook.LogoSize(clientPng) : (0, 0);
                // A logo column is the logo width plus 0.4 cm of room, or a 0.2 cm stub when there
                // is no logo. The text column takes the rest of the 17.5 cm. For example, a 3 cm
                // brand logo and no client logo give columns of 3.4, 13.9 and 0.2 cm.
                double markColumn = markPng is not null ? markWidth + 0.4 : 0.2;
                double clientColumn = clientPng is not null ? clientWidth + 0.4 : 0.2;
                double[] widths = [markColumn, 17.5 - markColumn - clientColumn, clientColumn];

                // The cells are given no table-level margins; the header's spacing comes from each
                // cell's own bottom margin.
                var table = NewTable(widths, vertical: 0, horizontal: 0);
                // CantSplit keeps the single header row whole on one page.
                var row = new TableRow(new TableRowProperties(new CantSplit()));
                // A 2.25 pt rule (18 eighths) under the header row. Each cell gets its own deep
                // clone, because an Open XML element can have only one parent.
                var rule = Line<BottomBorder>(2.25, "004586");

                TableCell HeaderCell(double width)
                {
                    var cell = Cell(width, new TableCellBorders { BottomBorder = (BottomBorder)rule.CloneNode(true) }, TableVerticalAlignmentValues.Center);
                    // A 140 twip (7 pt) bottom margin keeps the cell content clear of the rule.
                    cell.TableCellProperties!.TableCellMargin = new TableCellMargin(new BottomMargin { Width = "140", Type = TableWidthUnitValues.Dxa });
                    return cell;
                }

                // Without a logo, the cell still needs an empty paragraph, because a table cell
                // must contain at least one paragraph.
                var markCell = HeaderCell(widths[0]);
                markCell.Append(markPng is not null
                    ? new Paragraph(Spacing(0, 0), new Run(Image(markPng, markWidth, markHeight)))
                    : new Paragraph());

                var textCell = HeaderCell(widths[1]);
                // The organization paragraph is added even when the organization is empty, so the
                // text cell always has at least one paragraph.
                var organization = new Paragraph(new ParagraphProperties
                {
                    Justification = new Justification { Val = JustificationValues.Right },
                    SpacingBetweenLines = new SpacingBetweenLines { After = "20" },
                });
                if (report.Organization.Length > 0)
                {
                    organization.Append(TextRun(report.Organization, bold: true));
                }
                textCell.Append(organization);
                // Each address or detail line is right-aligned at 8 pt. ReportText.WrapParts
                // receives the text column width and the 8 pt size; newlines in its result become
                // line breaks through TextRuns.
                foreach (var line in lines)
                {
                    textCell.Append(Para(new ParagraphProperties
                    {
                        Justification = new Justification { Val = JustificationValues.Right },
                        SpacingBetweenLines = new SpacingBetweenLines { After = "0" },
                    }, TextRuns(ReportText.WrapParts(line, widths[1], 8), "5B6778", 8)));
                }

                // The client logo is right-aligned so that it sits against the right edge of the
                // text area.
                var clientCell = HeaderCell(widths[2]);
                clientCell.Append(clientPng is not null
                    ? new Paragraph(
                        new ParagraphProperties
                        {
                            Justification = new Justification { Val = JustificationValues.Right },
                            SpacingBetweenLines = new SpacingBetweenLines { After = "0" },
                        },
                        new Run(Image(clientPng, clientWidth, clientHeight)))
                    : new Paragraph());

                // The cell order (brand, text, client) must match the order of the grid columns in
                // widths.
                row.Append(markCell, textCell, clientCell);
                table.Append(row);
                body.Append(table);
            }
            // The centred justification is built once and cloned for the title and the subtitle,
            // since one element cannot be placed in two paragraphs.
            Justification? titleCenter = report.CenteredTitle ? new Justification { Val = JustificationValues.Center } : null;
            // The Title style already sets spacing. When there is a header, 280 twips (14 pt)
            // before the title replaces the style's 200, to separate the title from the header
            // rule.
            body.Append(Para(new ParagraphProperties
            {
                ParagraphStyleId = new ParagraphStyleId { Val = "Title" },
                SpacingBetweenLines = hasHeader ? new SpacingBetweenLines { Before = "280", After = "40" } : null,
                Justification = (Justification?)titleCenter?.CloneNode(true),
            }, TextRuns(report.Title)));
            // Without a header, a 0.75 pt rule under the subtitle, spaced 6 pt from the text,
            // takes the place of the header's rule. In either case 12 pt follow the subtitle.
            body.Append(Para(new ParagraphProperties
            {
                ParagraphBorders = hasHeader ? null : new ParagraphBorders { BottomBorder = Line<BottomBorder>(0.75, "9AA6B4", 6) },
                SpacingBetweenLines = new SpacingBetweenLines { After = "240" },
                Justification = (Justification?)titleCenter?.CloneNode(true),
            }, TextRuns(report.Subtitle, "5B6778", 10)));
        }

        /// <summary>
        /// Dispatches one block to the writer for its type. A block of any other type adds nothing
        /// to the document.
        /// </summary>
        public void Add(ReportBlock block)
        {
            switch (block)
            {
                case ReportHeading heading:
                    // Any level above 1 uses Heading2; level 1, and any lower value, uses
                    // Heading1.
                    body.Append(Para(new ParagraphProperties
                    {
                        ParagraphStyleId = new ParagraphStyleId { Val = heading.Level > 1 ? "Heading2" : "Heading1" },
                    }, TextRuns(heading.Text)));
                    break;
                case ReportParagraph paragraph:
                    // A tone colour takes priority over the grey of small text, so a small toned
                    // paragraph keeps its tone colour but still gets the 8 pt size. A normal
                    // paragraph without a tone inherits the default colour and size.
                    var text = new Paragraph(TextRuns(
                        paragraph.Text,
                        paragraph.Tone != Tone.None ? ReportLook.ToneColor(paragraph.Tone) : paragraph.Small ? "5B6778" : null,
                        paragraph.Small ? 8 : null,
                        paragraph.Bold,
                        paragraph.Italic));
                    // The properties are prepended because ParagraphProperties must be the first
                    // child of a paragraph, ahead of the runs already added.
                    if (paragraph.Indent)
                    {
                        // 567 twips are 1 cm, the PDF writer's indent.
                        text.PrependChild(new ParagraphProperties(new Indentation { Left = "567" }));
                    }
                    body.Append(text);
                    break;
                case ReportFields fields:
                    AddFields(fields);
                    break;
                case ReportTable table:
                    AddTable(table);
                    break;
                case ReportImage image:
                    AddImage(image);
                    break;
                case ReportVerdict verdict:
                    AddVerdict(verdict);
                    break;
                case ReportSignatures signatures:
                    AddSignatures(signatures);
                    break;
                case ReportSideBySide sideBySide:
                    AddSideBySide(sideBySide);
                    break;
                case ReportPageBreak:
                    // A run holding a page break; the following blocks start on a new page.
                    body.Append(new Paragraph(new Run(new Break { Type = BreakValues.Page })));
                    break;
            }
        }

        /// <summary>
        /// Filas de datos a la izquierda y un bloque destacado a la derecha, fusionado
        /// verticalmente sobre todas las filas; ninguna fila se parte entre páginas.
        /// </summary>
        private void AddSideBySide(ReportSideBySide block)
        {
            // The four columns are label, value, a 0.4 cm gap and the highlight, adding up to the
            // 17.5 cm usable width.
            double[] widths = [3.3, 6.9, 0.4, 6.9];
            const int MarginsCm = 30;
            // The value passed as vertical is in twips: 30 twips above and below each cell's
            // content.
            var table = NewTable(widths, vertical: MarginsCm, horizontal: 0);
            // At least one row is made, so that the highlight has a cell to start in even when
            // there are no data rows. Missing fields give empty label and value cells.
            int rowCount = Math.Max(1, block.Rows.Count);
            for (int row = 0; row < rowCount; row++)
            {
                var tableRow = new TableRow(new TableRowProperties(new CantSplit()));
                var field = row < block.Rows.Count ? block.Rows[row] : null;
                var label = Cell(widths[0]);
                var labelParagraph = CellParagraph(field?.Label ?? string.Empty, color: "5B6778", size: 8.5);
                // KeepNext on every label except the last, together with CantSplit on every row,
                // holds the rows together so that the merged highlight is not split across pages.
                if (row < rowCount - 1)
                {
                    labelParagraph.ParagraphProperties!.KeepNext = new KeepNext();
                }
                label.Append(labelParagraph);
                var value = Cell(widths[1]);
                // The value takes its tone colour only when the field exists and has a tone;
                // otherwise it inherits the default colour.
                value.Append(CellParagraph(field?.Value ?? string.Empty, field is not null && field.Tone != Tone.None ? ReportLook.ToneColor(field.Tone) : null, size: 8.5));
                var gap = Cell(widths[2]);
                gap.Append(new Paragraph());
                var highlight = Cell(widths[3], null, TableVerticalAlignmentValues.Top);
                // Restart on the first row opens the vertical merge, and an empty VerticalMerge on
                // each later row continues it, so the highlight spans all rows.
                highlight.TableCellProperties!.VerticalMerge = row == 0
                    ? new VerticalMerge { Val = MergedCellValues.Restart }
                    : new VerticalMerge();
                if (row == 0)
                {
                    AppendHighlight(highlight, block.Highlight);
                }
                else
                {
                    // A continued merge cell still needs a paragraph to be valid; only the first
                    // cell carries content.
                    highlight.Append(new Paragraph());
                }

                tableRow.Append(label, value, gap, highlight);
                table.Append(tableRow);
            }

            body.Append(table);
            // The spacer after a block adds a fixed gap before the next block.
            Spacer(8);
        }

        /// <summary>
        /// Contenido de la celda destacada: el valor en grande dentro de un recuadro
        /// con el relleno del tono, la leyenda debajo y, si la hay, la imagen con su pie.
        /// </summary>
        private void AppendHighlight(TableCell cell, ReportHighlight highlight)
        {
            // The strong tone colour is used for the text and the soft tone colour for the box
            // fill and border.
            string color = ReportLook.ToneColor(highlight.Tone);
            string soft = ReportLook.ToneSoft(highlight.Tone);
            // The box is one paragraph with borders on all four sides and a soft fill. Its 22 pt
            // bold value is centred, and it is indented 120 twips (6 pt) from each side of the
            // cell.
            var box = new Paragraph(new ParagraphProperties
            {
                ParagraphBorders = new ParagraphBorders
                {
                    TopBorder = Line<TopBorder>(0.5, soft, 6),
                    LeftBorder = Line<LeftBorder>(0.5, soft, 6),
                    BottomBorder = Line<BottomBorder>(0.5, soft, 6),
                    RightBorder = Line<RightBorder>(0.5, soft, 6),
                },
                Shading = new Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = soft },
                SpacingBetweenLines = new SpacingBetweenLines { Before = "120", After = "240", Line = "240", LineRule = LineSpacingRuleValues.Auto },
                Indentation = new Indentation { Left = "120", Right = "120" },
                Justification = new Justification { Val = JustificationValues.Center },
            }, TextRun(highlight.Value, color, 22, bold: true));
            // Each caption line is preceded by a line break, so the caption starts on the line
            // below the value. An empty caption still adds one break and an empty run.
            foreach (var line in highlight.Caption.Split('\n'))
            {
                // The break run carries the caption's size so that the new line is measured at 8.5
                // pt.
                box.Append(new Run(RunProps(color, 8.5), new Break()));
                box.Append(TextRun(line, color, 8.5));
            }
            cell.Append(box);

            // The image and its optional caption are added only for supported bytes; an
            // unsupported image is left out together with its caption.
            if (highlight.Png is not null && ImageInfo.IsSupported(highlight.Png))
            {
                cell.Append(new Paragraph(
                    new ParagraphProperties { SpacingBetweenLines = new SpacingBetweenLines { After = "20" } },
                    new Run(Image(highlight.Png, highlight.ImageWidthCm, highlight.ImageHeightCm))));
                if (highlight.ImageCaption is { } caption)
                {
                    cell.Append(CellParagraph(caption, color: "5B6778", size: 7.5));
                }
            }
        }

        /// <summary>
        /// Adds the footer and the optional watermark header, then closes the body with the
        /// section's page settings; this must be called once, after every block.
        /// </summary>
        public void Finish(string footerText, string? watermark)
        {
            var footerPart = main.AddNewPart<FooterPart>();
            // The footer text sits at the left. A right tab stop at 17.5 cm, the right edge of the
            // text area, pushes the page counter to the right margin. PAGE and NUMPAGES are fields
            // with a cached "1" that Word replaces when it updates the fields.
            footerPart.Footer = new Footer(new Paragraph(
                new ParagraphProperties
                {
                    ParagraphStyleId = new ParagraphStyleId { Val = "Footer" },
                    ParagraphBorders = new ParagraphBorders { TopBorder = Line<TopBorder>(0.5, "DCE2EA", 4) },
                    Tabs = new Tabs(new TabStop { Val = TabStopValues.Right, Position = Twips(17.5) }),
                },
                TextRun(footerText),
                new Run(new TabChar()),
                TextRun("Страница "),
                new SimpleField(TextRun("1")) { Instruction = " PAGE " },
                TextRun(" из "),
                new SimpleField(TextRun("1")) { Instruction = " NUMPAGES " }));

            var section = new SectionProperties();
            // A header part is created only for a non-empty watermark; a null or empty watermark
            // leaves the section without a header.
            if (watermark is not null and { Length: > 0 })
            {
                // The header reference is appended before the footer reference, the order the
                // schema requires inside sectPr.
                section.Append(new HeaderReference
                {
                    Type = HeaderFooterValues.Default,
                    Id = main.GetIdOfPart(WatermarkHeader(watermark)),
                });
            }
            // The section is appended here and filled afterwards; its children still follow schema
            // order (header, footer, page size, margins).
            body.Append(section);
            section.Append(new FooterReference { Type = HeaderFooterValues.Default, Id = main.GetIdOfPart(footerPart) });
            // A4 in twips: 21 cm gives 11906 and 29.7 cm gives 16838.
            section.Append(new PageSize { Width = (uint)Twips(21), Height = (uint)Twips(29.7) });
            // Margins of 2 cm on the left and 1.5 cm on the right leave 17.5 cm of text width, the
            // figure every table width in this writer is based on.
            section.Append(new PageMargin
            {
                Top = (int)Twips(1.8),
                Right = (uint)Twips(1.5),
                Bottom = (int)Twips(2),
                Left = (uint)Twips(2),
                Header = (uint)Twips(1),
                Footer = (uint)Twips(1),
                Gutter = 0,
            });
        }

        /// <summary>
        /// Marca de agua diagonal del encabezado: la forma VML de WordArt que genera
        /// Word, girada y semitransparente, con el texto escapado.
        /// </summary>
        private HeaderPart WatermarkHeader(string text)
        {
            // Each call adds a new header part to the main part, whose relationship id Finish then
            // references.
            var header = main.AddNewPart<HeaderPart>();
            const string GrayFill = "#C0C6D0"; // rgb 192,198,208
            // The header XML is written as raw text rather than built from SDK classes. The text
            // is escaped with SecurityElement.Escape so that characters such as &, < and quotes
            // cannot break the string attribute. The shape is rotated 315 degrees, centred on the
            // margins, and filled at half opacity.
            var xml = $"""
                <w:hdr xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main" xmlns:v="urn:schemas-microsoft-com:vml" xmlns:o="urn:schemas-microsoft-com:office:office">
                  <w:p><w:r><w:pict>
                    <v:shapetype id="_x0000_t136" coordsize="21600,21600" o:spt="136" adj="10800" path="m@7,l@8,m@5,21600l@6,21600e">
                      <v:formulas>
                        <v:f eqn="sum #0 0 10800"/><v:f eqn="prod #0 2 1"/><v:f eqn="sum 21600 0 @1"/><v:f eqn="sum 0 0 @2"/>
                        <v:f eqn="sum 21600 0 @3"/><v:f eqn="if @0 @3 0"/><v:f eqn="if @0 21600 @1"/><v:f eqn="if @0 0 @2"/>
                        <v:f eqn="if @0 @4 21600"/><v:f eqn="mid @5 @6"/><v:f eqn="mid @8 @5"/><v:f eqn="mid @7 @8"/>
                        <v:f eqn="mid @6 @7"/><v:f eqn="sum @6 0 @5"/>
                      </v:formulas>
                      <v:path textpathok="t" o:connecttype="custom" o:connectlocs="@9,0;@10,10800;@11,21600;@12,10800" o:connectangles="270,180,90,0"/>
                      <v:textpath on="t" fitshape="t"/>
                      <o:lock v:ext="edit" text="t" shapetype="t"/>
                    </v:shapetype>
                    <v:shape id="MivoNiaWatermark" o:spid="_x0000_s1025" type="#_x0000_t136" o:allowincell="f" fillcolor="{GrayFill}" stroked="f"
                      style="position:absolute;margin-left:0;margin-top:0;width:430pt;height:160pt;rotation:315;z-index:-251657216;mso-position-horizontal:center;mso-position-horizontal-relative:margin;mso-position-vertical:center;mso-position-vertical-relative:margin">
                      <v:fill opacity=".5"/>
                      <v:textpath style="font-family:&quot;Arial&quot;;font-size:1pt;font-weight:bold" string="{SecurityElement.Escape(text)}"/>
                    </v:shape>
                  </w:pict></w:r></w:p>
                </w:hdr>
                """;
            // FileMode.Create replaces any content the part stream already holds.
            using var stream = header.GetStream(FileMode.Create, FileAccess.Write);
            // UTF-8 without a byte order mark is written to the part.
            using var writer = new StreamWriter(stream, new UTF8Encoding(false));
            writer.Write(xml);
            return header;
        }

        /// <summary>
        /// Lays label and value pairs out as a two-column table: grey labels and values in their
        /// tone colour, with 1 pt of spacing above and below each cell.
        /// </summary>
        private void AddFields(ReportFields block)
        {
            // An empty field list adds nothing, since a table needs at least one row.
            if (block.Rows.Count == 0)
            {
                return;
            }

            // The widths of 5.2 and 12.3 cm add up to the 17.5 cm text width.
            double[] widths = [5.2, 12.3];
            var table = NewTable(widths, vertical: 20, horizontal: 0);
            foreach (var field in block.Rows)
            {
                var tableRow = new TableRow();
                var label = Cell(widths[0]);
                label.Append(CellParagraph(field.Label, color: "5B6778", size: 8.5));
                var value = Cell(widths[1]);
                // A field without a tone inherits the default text colour; only toned values are
                // coloured.
                value.Append(CellParagraph(field.Value, field.Tone != Tone.None ? ReportLook.ToneColor(field.Tone) : null, 8.5));
                tableRow.Append(label, value);
                table.Append(tableRow);
            }

            body.Append(table);
            // A 4 pt spacer, smaller than the 6 pt used after other tables.
            Spacer(4);
        }

        private void AddTable(ReportTable block)
        {
            // ReportLook works out the column widths to fit 17.5 cm; this code indexes them by
            // column, so there must be one width per column.
            var widths = ReportLook.ColumnWidths(block.Columns, 17.5);
            double fontSize = block.Small ? 7.5 : 8.5;
            // 30 twips above and below and 50 twips on each side of every cell's content.
            var table = NewTable(widths, vertical: 30, horizontal: 50);

            // El encabezado se repite en cada página al partir una tabla larga
            // (TableHeader) y el filete del encabezado vive en las celdas.
            var headerRow = block.RepeatHeader ? new TableRow(new TableRowProperties(new TableHeader())) : new TableRow();
            // Each header cell carries its own 0.75 pt rule and is bold, grey and aligned like its
            // column.
            for (int column = 0; column < block.Columns.Count; column++)
            {
                var cell = Cell(widths[column], new TableCellBorders { BottomBorder = Line<BottomBorder>(0.75, "9AA6B4") });
                cell.Append(CellParagraph(block.Columns[column].Header, "5B6778", fontSize, bold: true, block.Columns[column].Align));
                headerRow.Append(cell);
            }
            table.Append(headerRow);

            // Every row gets exactly one cell per column: missing cells are filled with empty
            // text, and cells beyond the column count are ignored.
            foreach (var row in block.Rows)
            {
                var tableRow = new TableRow();
                for (int column = 0; column < block.Columns.Count; column++)
                {
                    // A thin 0.4 pt rule (3 eighths) under each body cell separates the rows.
                    var cell = Cell(widths[column], new TableCellBorders { BottomBorder = Line<BottomBorder>(0.4, "DCE2EA") });
                    // A row shorter than the column list is padded with an untoned, non-bold empty
                    // cell, so the grid stays rectangular.
                    var text = column < row.Count ? row[column] : new ReportCell(string.Empty, Tone.None, false);
                    cell.Append(CellParagraph(text.Text, text.Tone != Tone.None ? ReportLook.ToneColor(text.Tone) : null, fontSize, text.Bold, block.Columns[column].Align));
                    tableRow.Append(cell);
                }

                table.Append(tableRow);
            }

            body.Append(table);
            Spacer(6);
        }

        private void AddImage(ReportImage block)
        {
            // With a caption, KeepNext holds the image on the same page as its caption and the gap
            // after the image shrinks to 2 pt. Without one, the paragraph ends with 8 pt after it.
            body.Append(new Paragraph(
                new ParagraphProperties
                {
                    KeepNext = block.Caption is not null ? new KeepNext() : null,
                    SpacingBetweenLines = new SpacingBetweenLines { Before = "40", After = block.Caption is not null ? "40" : "160" },
                },
                new Run(Image(block.Png, block.WidthCm, block.HeightCm))));
            // The caption paragraph supplies the 8 pt after the image and caption pair.
            if (block.Caption is { } caption)
            {
                body.Append(Para(new ParagraphProperties { SpacingBetweenLines = new SpacingBetweenLines { After = "160" } },
                    TextRuns(caption, "5B6778", 8)));
            }
        }

        /// <summary>
        /// Bloque destacado con relleno y filete lateral con el color de la
        /// clasificación: una tabla de una celda cuya fila no se parte entre páginas.
        /// </summary>
        private void AddVerdict(ReportVerdict block)
        {
            // A single full-width column: 120 twips above and below and 160 twips at the sides of
            // the content.
            double[] widths = [17.5];
            var table = NewTable(widths, vertical: 120, horizontal: 160);
            var (toneColor, toneSoft) = (ReportLook.ToneColor(block.Tone), ReportLook.ToneSoft(block.Tone));
            // The 3 pt left rule (24 eighths) uses the strong tone colour and the fill uses the
            // soft one.
            var cell = Cell(widths[0], new TableCellBorders { LeftBorder = Line<LeftBorder>(3, toneColor) }, fill: toneSoft);
            // The main text is followed by 4 pt only when details come after it; otherwise the
            // cell ends directly.
            cell.Append(Para(new ParagraphProperties
            {
                SpacingBetweenLines = new SpacingBetweenLines { After = block.Details.Count > 0 ? "80" : "0" },
            }, TextRuns(block.Text, toneColor, 10.5, bold: true)));
            foreach (var detail in block.Details)
            {
                // A hanging indent of 160 twips lets wrapped lines of a detail line up after its
                // leading dash.
                cell.Append(Para(new ParagraphProperties
                {
                    SpacingBetweenLines = new SpacingBetweenLines { After = "20" },
                    Indentation = new Indentation { Left = "160", Hanging = "160" },
                }, TextRuns("— " + detail)));
            }

            // CantSplit keeps the whole verdict on one page.
            table.Append(new TableRow(new TableRowProperties(new CantSplit()), cell));
            body.Append(table);
            Spacer(6);
        }

        /// <summary>
        /// Bloque de firmas, una fila por firmante alineada abajo: el cargo en negrita
        /// con el puesto debajo, la línea de firma con su leyenda y el nombre.
        /// </summary>
        private void AddSignatures(ReportSignatures block)
        {
            // A table with no rows is invalid, so an empty list adds nothing.
            if (block.Signers.Count == 0)
            {
                // No table is added when there are no signers.
                return;
            }

            // The columns for role, signature line and name add up to 17.5 cm.
            double[] widths = [6.5, 5.0, 6.0];
            var table = NewTable(widths, vertical: 40, horizontal: 0);
            TableCell SignerCell(double width)
            {
                // 10 pt above each signer and 6 pt right of each column, as in the PDF.
                var cell = Cell(width, vertical: TableVerticalAlignmentValues.Bottom);
                cell.TableCellProperties!.TableCellMargin = new TableCellMargin
                {
                    TopMargin = new TopMargin { Width = "200", Type = TableWidthUnitValues.Dxa },
                    RightMargin = new RightMargin { Width = "120", Type = TableWidthUnitValues.Dxa },
                };
                return cell;
            }

            foreach (var signer in block.Signers)
            {
                var role = SignerCell(widths[0]);
                role.Append(CellParagraph(signer.Role, bold: true));
                // The position line is added only when it holds something other than whitespace.
                if (!string.IsNullOrWhiteSpace(signer.Position))
                {
                    role.Append(CellParagraph(signer.Position, color: "5B6778", size: 7.5));
                }

                // The single space gives the paragraph a line, so its bottom rule is the
                // signature line.
                var line = SignerCell(widths[1]);
                // CellParagraph gives every cell paragraph properties, so ParagraphProperties is
                // not null here.
                var rule = CellParagraph(" ");
                rule.ParagraphProperties!.ParagraphBorders = new ParagraphBorders { BottomBorder = Line<BottomBorder>(0.5, "1A1F26") };
                line.Append(rule, CellParagraph("подпись", color: "5B6778", size: 7.5, align: ReportAlign.Center));

                var name = SignerCell(widths[2]);
                // A blank name is replaced by an underline for writing the name by hand.
                name.Append(CellParagraph(string.IsNullOrWhiteSpace(signer.Name) ? "____________________" : signer.Name));

                // CantSplit keeps each signer's row whole on one page.
                table.Append(new TableRow(new TableRowProperties(new CantSplit()), role, line, name));
            }

            body.Append(table);
            Spacer(6);
        }

        /// <summary>
        /// Tabla de ancho fijo con márgenes de celda verticales y horizontales en
        /// twips y una columna de rejilla por cada ancho.
        /// </summary>
        private static Table NewTable(IReadOnlyList<double> widths, int vertical, int horizontal) => new(
            new TableProperties(
                new TableWidth { Width = TwipsText(widths.Sum()), Type = TableWidthUnitValues.Dxa },
                new TableLayout { Type = TableLayoutValues.Fixed },
                new TableCellMarginDefault(
                    new TopMargin { Width = vertical.ToString(CultureInfo.InvariantCulture), Type = TableWidthUnitValues.Dxa },
                    new TableCellLeftMargin { Width = (short)horizontal, Type = TableWidthValues.Dxa },
                    new BottomMargin { Width = vertical.ToString(CultureInfo.InvariantCulture), Type = TableWidthUnitValues.Dxa },
                    new TableCellRightMargin { Width = (short)horizontal, Type = TableWidthValues.Dxa })),
            new TableGrid(widths.Select(width => new GridColumn { Width = TwipsText(width) })));

        /// <summary>
        /// Párrafo de celda sin espacio posterior, con interlineado sencillo y la
        /// alineación de la columna.
        /// </summary>
        private static Paragraph CellParagraph(string text, string? color = null, double size = 8.5, bool bold = false, ReportAlign align = ReportAlign.Left) => Para(
            new ParagraphProperties
            {
                SpacingBetweenLines = new SpacingBetweenLines { After = "0", Line = "240", LineRule = LineSpacingRuleValues.Auto },
                Justification = align switch
                {
                    ReportAlign.Right => new Justification { Val = JustificationValues.Right },
                    ReportAlign.Center => new Justification { Val = JustificationValues.Center },
                    _ => null,
                },
            },
            TextRuns(text, color, size, bold));

        /// <summary>
        /// Separador entre bloques: un párrafo vacío con interlineado exacto de la
        /// altura pedida en puntos.
        /// </summary>
        private void Spacer(double points)
        {
            // The exact line rule fixes the paragraph height at points × 20 twentieths of a point;
            // for example, Spacer(8) gives Line "160", an 8 pt gap. The empty run is set to 2 pt.
            body.Append(new Paragraph(
                new ParagraphProperties { SpacingBetweenLines = new SpacingBetweenLines { After = "0", Line = ((int)(points * 20)).ToString(CultureInfo.InvariantCulture), LineRule = LineSpacingRuleValues.Exact } },
                new Run(RunProps(size: 2))));
        }

        /// <summary>
        /// Filete sencillo con el grosor en puntos, el color y la separación indicados.
        /// </summary>
        private static T Line<T>(double points, string color, uint space = 0) where T : BorderType, new() => new()
        {
            // A single rule. Size is in eighths of a point, with a minimum of 2 (0.25 pt), so 0.5
            // pt gives 4 and 2.25 pt gives 18. Space is the gap to the text in points.
            Val = BorderValues.Single,
            Size = Eighths(points),
            Color = color,
            Space = space,
        };

        /// <summary>
        /// Sets only the properties asked for; anything left unset is inherited from the paragraph
        /// style and the document defaults.
        /// </summary>
        private static RunProperties RunProps(string? color = null, double? size = null, bool bold = false, bool italic = false)
        {
            var properties = new RunProperties();
            if (bold)
            {
                properties.Bold = new Bold();
            }
            if (italic)
            {
                properties.Italic = new Italic();
            }
            if (color is not null)
            {
                properties.Color = new Color { Val = color };
            }
            // The size is written both as the normal size and as the complex-script size in
            // half-points, so both scripts appear at the same size.
            if (size is double fontSize)
            {
                properties.FontSize = new FontSize { Val = Half(fontSize) };
                properties.FontSizeComplexScript = new FontSizeComplexScript { Val = Half(fontSize) };
            }

            return properties;
        }

        /// <summary>
        /// Text passes through ReportText.KeepUnits. Preserve keeps leading and trailing spaces,
        /// such as the spaces around the footer's page words, which Word would otherwise drop.
        /// </summary>
        private static Run TextRun(string text, string? color = null, double? size = null, bool bold = false, bool italic = false) => new(
            RunProps(color, size, bold, italic),
            new Text(ReportText.KeepUnits(text)) { Space = SpaceProcessingModeValues.Preserve });

        /// <summary>
        /// Parte el texto por sus saltos de línea en runs separados por un
        /// <see cref="Break"/>, con el mismo formato que <see cref="TextRun"/>.
        /// </summary>
        private static IEnumerable<OpenXmlElement> TextRuns(string text, string? color = null, double? size = null, bool bold = false, bool italic = false)
        {
            // Splits only on '\n'. For example, "a\nb" yields a run with "a", a break run and a
            // run with "b", while an empty string yields a single empty run.
            var lines = text.Split('\n');
            for (int index = 0; index < lines.Length; index++)
            {
                // The break run carries the same formatting as the text, so the new line takes the
                // same size.
                if (index > 0)
                {
                    yield return new Run(RunProps(color, size, bold, italic), new Break());
                }

                yield return TextRun(lines[index], color, size, bold, italic);
            }
        }

        /// <summary>
        /// Combines the properties with the runs, so the properties stay first in the paragraph.
        /// </summary>
        private static Paragraph Para(ParagraphProperties properties, IEnumerable<OpenXmlElement> runs)
        {
            var paragraph = new Paragraph(properties);
            paragraph.Append(runs);
            return paragraph;
        }

        /// <summary>
        /// Spacing before and after in twentieths of a point; the header uses Spacing(0, 0) for the
        /// brand logo paragraph.
        /// </summary>
        private static ParagraphProperties Spacing(int before, int after) => new()
        {
            SpacingBetweenLines = new SpacingBetweenLines
            {
                Before = before.ToString(CultureInfo.InvariantCulture),
                After = after.ToString(CultureInfo.InvariantCulture),
            },
        };

        /// <summary>
        /// Embeds the image bytes as a new image part and returns an inline drawing of the given
        /// size. Each call adds its own part, so identical bytes used twice are stored twice.
        /// </summary>
        private DocumentFormat.OpenXml.Wordprocessing.Drawing Image(byte[] data, double widthCm, double heightCm)
        {
            // Bytes that ImageInfo does not recognise as PNG are stored as a JPEG part.
            var imagePart = main.AddImagePart(ImageInfo.IsPng(data) ? ImagePartType.Png : ImagePartType.Jpeg);
            using (var stream = new MemoryStream(data))
            {
                imagePart.FeedData(stream);
            }
            // The relationship id links the blip in the drawing to the image part just added.
            string relationshipId = main.GetIdOfPart(imagePart);

            // The counter increments after each use, so the first image has id 1 and is named with
            // 1.
            uint id = imageId++;
            // Centimetres become EMU at 360000 per cm; a 4 cm wide image gives Cx = 1440000. The
            // same extents are used both for the inline size and for the picture transform.
            long width = Emu(widthCm), height = Emu(heightCm);
            // The inline drawing has zero effect extents and zero distance from the text, with the
            // aspect ratio locked. The picture fills its rectangle through a stretch fill.
            return new DocumentFormat.OpenXml.Wordprocessing.Drawing(new Wordprocessing.Inline(
                new Wordprocessing.Extent { Cx = width, Cy = height },
                new Wordprocessing.EffectExtent { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
                new Wordprocessing.DocProperties { Id = id, Name = $"Рисунок {id}" },
                new Wordprocessing.NonVisualGraphicFrameDrawingProperties(new Drawing.GraphicFrameLocks { NoChangeAspect = true }),
                new Drawing.Graphic(new Drawing.GraphicData(
                    new Pictures.Picture(
                        new Pictures.NonVisualPictureProperties(
                            new Pictures.NonVisualDrawingProperties { Id = 0U, Name = $"image{id}" },
                            new Pictures.NonVisualPictureDrawingProperties()),
                        new Pictures.BlipFill(
                            new Drawing.Blip { Embed = relationshipId },
                            new Drawing.Stretch(new Drawing.FillRectangle())),
                        new Pictures.ShapeProperties(
                            new Drawing.Transform2D(new Drawing.Offset { X = 0L, Y = 0L }, new Drawing.Extents { Cx = width, Cy = height }),
                            new Drawing.PresetGeometry(new Drawing.AdjustValueList()) { Preset = Drawing.ShapeTypeValues.Rectangle })))
                    { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))
                { DistanceFromTop = 0U, DistanceFromBottom = 0U, DistanceFromLeft = 0U, DistanceFromRight = 0U });
        }

        /// <summary>Celda de columna: ancho, filetes y relleno.</summary>
        private static TableCell Cell(double widthCm, TableCellBorders? borders = null, TableVerticalAlignmentValues? vertical = null, string? fill = null)
        {
            // The width is given in twips (dxa) for each cell, matching the grid column made by
            // NewTable from the same centimetres. Null borders leave the cell with no borders of
            // its own.
            var properties = new TableCellProperties
            {
                TableCellWidth = new TableCellWidth { Width = TwipsText(widthCm), Type = TableWidthUnitValues.Dxa },
                TableCellBorders = borders,
            };
            // Clear shading with a fill gives a plain background in the given colour.
            if (fill is not null)
            {
                properties.Shading = new Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = fill };
            }
            // Vertical alignment is set only when asked for; otherwise Word's default top
            // alignment applies.
            if (vertical is { } align)
            {
                properties.TableCellVerticalAlignment = new TableCellVerticalAlignment { Val = align };
            }

            return new TableCell(properties);
        }
    }
}
