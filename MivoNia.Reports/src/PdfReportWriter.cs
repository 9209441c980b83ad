/*
 * Turns a ReportDocument into a PDF in two passes: Build assembles a MigraDoc document object
 * model, then Write renders it with PdfDocumentRenderer, optionally stamps a watermark on every
 * rendered page, sets document metadata and saves to a stream. Build fixes an A4 page with margins
 * that leave a 17.5 cm text width, which every table and column width below is sized to fill. The
 * header and footer are added first, then each block is dispatched by its runtime type to a helper
 * that appends paragraphs or borderless tables to the single section. Layout values are shared
 * through the style names defined in DefineStyles, so those styles must exist before any helper
 * assigns them.
 */
using MivoNia.Core;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using PdfSharpCore.Utils;
using SixLabors.ImageSharp.PixelFormats;
using Images = MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes.ImageSource;
using TextFormat = MigraDocCore.DocumentObjectModel.TextFormat;

namespace MivoNia.Reports;

/// <summary>Renders a <see cref="ReportDocument"/> to PDF through MigraDoc.</summary>
public static class PdfReportWriter
{
    private const string TitleStyle = "ReportTitle";
    private const string SubtitleStyle = "ReportSubtitle";
    private const string SmallStyle = "ReportSmall";
    private const string CellStyle = "ReportCell";
    private const string CellSmallStyle = "ReportCellSmall";

    /// <param name="path">File to write; it is overwritten if present.</param>
    public static void Write(ReportDocument report, string path)
    {
        // File.Create truncates an existing file; the using disposes the file only after the
        // stream overload has saved into it.
        using var stream = File.Create(path);
        Write(report, stream);
    }

    /// <summary>Renders the report onto an open stream.</summary>
    /// <param name="stream">Destination; the caller owns and disposes it.</param>
    public static void Write(ReportDocument report, Stream stream)
    {
        // Fonts are installed before rendering, because the renderer resolves fonts while laying
        // out the document.
        ReportFonts.Install();
        var renderer = new PdfDocumentRenderer(unicode: true) { Document = Build(report) };
        // Pages exist only after RenderDocument, so the watermark and the metadata below have to
        // come after this call.
        renderer.RenderDocument();
        PdfDocument pages = renderer.PdfDocument;
        string? watermark = report.Watermark;
        // A null or empty watermark skips the overlay entirely; any other text is drawn on every
        // page.
        if (watermark is { Length: > 0 })
        {
            foreach (PdfPage page in pages.Pages)
            {
                DrawWatermark(page, watermark);
            }
        }

        pages.Info.Title = report.Title;
        pages.Info.Subject = report.Subject;
        pages.Info.Author = report.Author;
        pages.Info.Creator = "MIVONIA Control Center";
        // closeStream: false leaves the stream open, matching the rule that the caller disposes
        // it.
        pages.Save(stream, closeStream: false);
    }

    private static void DrawWatermark(PdfPage page, string text)
    {
        // Drawing through XGraphics on an already rendered page paints over the existing content,
        // so the watermark sits above the report.
        using var graphics = XGraphics.FromPdfPage(page);
        double width = page.Width.Point;
        double height = page.Height.Point;
        // Diagonal, along the line from the lower left to the upper right corner.
        graphics.TranslateTransform(width / 2, height / 2);
        // The angle is the page diagonal in degrees: on the 21 x 29.7 cm page (about 595 x 842 pt)
        // atan2(842, 595) is about 54.8, and the sign is negative because the y axis of XGraphics
        // grows downward.
        graphics.RotateTransform(-Math.Atan2(height, width) * 180 / Math.PI);
        var font = new XFont("Arial", 150, XFontStyle.Bold);
        byte[] ink = Convert.FromHexString("5B6778");
        // The three hex bytes become the RGB channels, with alpha 46 of 255 so the text stays
        // faint over the content.
        var brush = new XSolidBrush(XColor.FromArgb(46, ink[0], ink[1], ink[2]));
        // Centering the string on the translated origin places the middle of the text at the
        // middle of the page.
        graphics.DrawString(text, font, brush, new XPoint(0, 0), XStringFormats.Center);
    }

    internal static Document Build(ReportDocument report)
    {
        var document = new Document();
        document.Info.Title = report.Title;
        DefineStyles(document);

        Section section = document.AddSection();
        // The default setup is cloned so the section gets its own copy instead of changing the
        // document default.
        PageSetup setup = document.DefaultPageSetup.Clone();
        // 21 x 29.7 cm is A4; with left 2.0 and right 1.5 cm margins the text width is 17.5 cm,
        // the figure used for every full-width table and tab stop in this class.
        setup.PageWidth = Unit.FromCentimeter(21);
        setup.PageHeight = Unit.FromCentimeter(29.7);
        setup.TopMargin = Unit.FromCentimeter(1.8);
        setup.BottomMargin = Unit.FromCentimeter(2.0);
        setup.LeftMargin = Unit.FromCentimeter(2.0);
        setup.RightMargin = Unit.FromCentimeter(1.5);
        setup.FooterDistance = Unit.FromCentimeter(1.0);
        section.PageSetup = setup;

        // The footer goes into the section's primary footer, while the header is ordinary body
        // content, so AddHeader must run before the blocks to stay at the top of the first page.
        AddFooter(section, report.Footer);
        AddHeader(section, report);

        // Blocks are appended strictly in list order; the output follows that order.
        foreach (ReportBlock block in report.Blocks)
        {
            AddBlock(section, block);
        }

        return document;
    }

    private static void DefineStyles(Document document)
    {
        Style normal = document.Styles["Normal"]!;
        normal.Font.Name = "Arial";
        normal.Font.Size = Unit.FromPoint(9.5);
        normal.Font.Color = Rgb("1A1F26");
        normal.ParagraphFormat.SpaceAfter = Unit.FromPoint(3);

        Style heading1 = document.Styles["Heading1"]!;
        heading1.Font.Size = Unit.FromPoint(12.5);
        heading1.Font.Bold = true;
        heading1.Font.Color = Rgb("004586");
        heading1.ParagraphFormat.SpaceBefore = Unit.FromPoint(14);
        heading1.ParagraphFormat.SpaceAfter = Unit.FromPoint(6);
        // KeepWithNext stops a heading from being left alone at the bottom of a page, apart from
        // the text that follows it.
        heading1.ParagraphFormat.KeepWithNext = true;

        Style heading2 = document.Styles["Heading2"]!;
        heading2.Font.Size = Unit.FromPoint(10.5);
        heading2.Font.Bold = true;
        heading2.Font.Color = Rgb("1A1F26");
        heading2.ParagraphFormat.SpaceBefore = Unit.FromPoint(10);
        heading2.ParagraphFormat.SpaceAfter = Unit.FromPoint(4);
        heading2.ParagraphFormat.KeepWithNext = true;

        // Custom styles derive from Normal, so they inherit its font name and color unless they
        // set their own.
        Style title = document.Styles.AddStyle(TitleStyle, "Normal");
        title.Font.Size = Unit.FromPoint(17);
        title.Font.Bold = true;
        title.ParagraphFormat.SpaceBefore = Unit.FromPoint(10);
        title.ParagraphFormat.SpaceAfter = Unit.FromPoint(2);

        Style subtitle = document.Styles.AddStyle(SubtitleStyle, "Normal");
        subtitle.Font.Size = Unit.FromPoint(10);
        subtitle.Font.Color = Rgb("5B6778");
        subtitle.ParagraphFormat.SpaceAfter = Unit.FromPoint(12);

        Style small = document.Styles.AddStyle(SmallStyle, "Normal");
        small.Font.Size = Unit.FromPoint(8);
        small.Font.Color = Rgb("5B6778");

        Style cell = document.Styles.AddStyle(CellStyle, "Normal");
        cell.Font.Size = Unit.FromPoint(8.5);
        // Table cell styles drop Normal's 3 pt space after, so cell height comes from padding
        // alone.
        cell.ParagraphFormat.SpaceAfter = Unit.Zero;

        Style cellSmall = document.Styles.AddStyle(CellSmallStyle, "Normal");
        cellSmall.Font.Size = Unit.FromPoint(7.5);
        cellSmall.ParagraphFormat.SpaceAfter = Unit.Zero;

        Style footer = document.Styles["Footer"]!;
        footer.Font.Size = Unit.FromPoint(7.5);
        footer.Font.Color = Rgb("5B6778");
        footer.ParagraphFormat.TabStops.ClearAll();
        // The right-aligned stop at 17.5 cm is the right edge of the text area, so text after a
        // tab in the footer ends flush right.
        footer.ParagraphFormat.AddTabStop(Unit.FromCentimeter(17.5), TabAlignment.Right);
    }

    private static void AddFooter(Section section, string text)
    {
        Paragraph footer = section.Footers.Primary.AddParagraph();
        footer.Style = "Footer";
        footer.Format.Borders.Top.Width = Unit.FromPoint(0.5);
        footer.Format.Borders.Top.Color = Rgb("DCE2EA");
        footer.Format.Borders.DistanceFromTop = Unit.FromPoint(4);
        footer.AddText(text);
        // The tab moves the page-number part to the right-aligned stop defined in DefineStyles,
        // leaving the footer text on the left.
        footer.AddTab();
        footer.AddText("Страница ");
        footer.AddPageField();
        footer.AddText(" из ");
        footer.AddNumPagesField();
    }

    private static void AddHeader(Section section, ReportDocument report)
    {
        // An image is used only when ImageInfo.IsSupported accepts its bytes; otherwise it is
        // treated as absent.
        byte[]? brand = report.Brand is { } b && ImageInfo.IsSupported(b) ? b : null;
        byte[]? customer = report.ClientLogo is { } c && ImageInfo.IsSupported(c) ? c : null;
        // Organization, Address and Details must be non-null, since Length is read on each one
        // directly.
        bool hasIssuer = new[] { report.Organization, report.Address, report.Details }
            .Any(line => line.Length > 0);

        // With no usable images and no issuer lines, a plain title and subtitle replace the band,
        // underlined by a thin rule on the subtitle.
        if (brand is null && customer is null && !hasIssuer)
        {
            Paragraph bare = AddText(section.AddParagraph(), report.Title);
            bare.Style = TitleStyle;
            Paragraph meta = AddText(section.AddParagraph(), report.Subtitle);
            meta.Style = SubtitleStyle;
            if (report.CenteredTitle)
            {
                bare.Format.Alignment = meta.Format.Alignment = ParagraphAlignment.Center;
            }

            meta.Format.Borders.Bottom.Width = Unit.FromPoint(0.75);
            meta.Format.Borders.Bottom.Color = Rgb("9AA6B4");
            meta.Format.Borders.DistanceFromBottom = Unit.FromPoint(6);
            return;
        }

        // One band at the top: the app brand on the left, then the issuer, then the customer
        // logo on the right. Report title and metadata start below the underline.
        (double brandWidth, double brandHeight) = brand is null ? (0, 0) : ReportLook.BrandSize(brand);
        (double logoWidth, double logoHeight) = customer is null ? (0, 0) : ReportLook.LogoSize(customer);
        // Each side column is the image width plus 0.4 cm of gap, or 0.1 cm when there is no
        // image; the middle takes the rest of 17.5 cm, e.g. a 3 cm brand and no logo give 3.4 +
        // 14.0 + 0.1.
        double left = brand is null ? 0.1 : brandWidth + 0.4;
        double right = customer is null ? 0.1 : logoWidth + 0.4;
        double middle = 17.5 - left - right;

        Table band = section.AddTable();
        band.Borders.Visible = false;
        // Zero horizontal padding lets the brand start exactly at the left margin and the logo end
        // at the right one.
        band.LeftPadding = band.RightPadding = Unit.Zero;
        band.AddColumn(Unit.FromCentimeter(left));
        band.AddColumn(Unit.FromCentimeter(middle));
        band.AddColumn(Unit.FromCentimeter(right));
        Row row = band.AddRow();
        row.VerticalAlignment = VerticalAlignment.Center;
        row.BottomPadding = Unit.FromPoint(7);
        // This thick bottom border on the single row is the underline that separates the band from
        // the title.
        row.Borders.Bottom.Width = Unit.FromPoint(2.25);
        row.Borders.Bottom.Color = Rgb("004586");

        if (brand is not null)
        {
            Image image = row.Cells[0].AddParagraph().AddImage(ImageSource(brand));
            image.Width = Unit.FromCentimeter(brandWidth);
            image.Height = Unit.FromCentimeter(brandHeight);
        }

        Paragraph issuer = row.Cells[1].AddParagraph();
        issuer.Format.Alignment = ParagraphAlignment.Right;
        issuer.Format.SpaceAfter = Unit.FromPoint(1);
        // The organization goes bold into the first issuer paragraph; the paragraph is still added
        // when the organization is empty.
        if (report.Organization.Length > 0)
        {
            issuer.AddFormattedText(report.Organization, TextFormat.Bold);
        }

        foreach (string line in new[] { report.Address, report.Details }.Where(l => l.Length > 0))
        {
            // Each non-empty address or details line gets its own paragraph, wrapped by
            // ReportText.WrapParts for the middle column width and 8, the same point size
            // SmallStyle uses.
            Paragraph text = AddText(row.Cells[1].AddParagraph(), ReportText.WrapParts(line, middle, 8));
            text.Style = SmallStyle;
            text.Format.Alignment = ParagraphAlignment.Right;
            text.Format.SpaceAfter = Unit.Zero;
        }

        if (customer is not null)
        {
            Paragraph logo = row.Cells[2].AddParagraph();
            logo.Format.Alignment = ParagraphAlignment.Right;
            Image image = logo.AddImage(ImageSource(customer));
            image.Width = Unit.FromCentimeter(logoWidth);
            image.Height = Unit.FromCentimeter(logoHeight);
        }

        Paragraph reportTitle = AddText(section.AddParagraph(), report.Title);
        reportTitle.Style = TitleStyle;
        // The extra space before pushes the title clear of the band's underline.
        reportTitle.Format.SpaceBefore = Unit.FromPoint(14);
        Paragraph reportMeta = AddText(section.AddParagraph(), report.Subtitle);
        reportMeta.Style = SubtitleStyle;
        if (report.CenteredTitle)
        {
            reportTitle.Format.Alignment = reportMeta.Format.Alignment = ParagraphAlignment.Center;
        }
    }

    private static void AddBlock(Section section, ReportBlock block)
    {
        switch (block)
        {
            case ReportHeading heading:
                // Level 1 or lower, zero and negatives included, maps to Heading1; every higher
                // level shares Heading2.
                section.AddParagraph(heading.Text, heading.Level <= 1 ? "Heading1" : "Heading2");
                break;
            case ReportParagraph paragraph:
                AddParagraph(section, paragraph);
                break;
            case ReportFields fields:
                AddFields(section, fields);
                break;
            case ReportTable table:
                AddTable(section, table);
                break;
            case ReportImage image:
                AddImage(section, image);
                break;
            case ReportVerdict verdict:
                AddVerdict(section, verdict);
                break;
            case ReportSignatures signatures:
                AddSignatures(section, signatures);
                break;
            case ReportSideBySide row:
                AddSideBySide(section, row);
                break;
            // A block of any type not listed here matches no case and adds nothing to the output.
            case ReportPageBreak:
                section.AddPageBreak();
                break;
        }
    }

    /// <summary>
    /// Field rows on the left and a highlighted summary card, merged down across the rows, on
    /// the right.
    /// </summary>
    private static void AddSideBySide(Section section, ReportSideBySide block)
    {
        Table frame = section.AddTable();
        frame.Borders.Visible = false;
        frame.TopPadding = Unit.FromPoint(1.5);
        frame.BottomPadding = Unit.FromPoint(1.5);
        frame.LeftPadding = Unit.Zero;
        frame.RightPadding = Unit.FromPoint(4);
        frame.AddColumn(Unit.FromCentimeter(3.3));
        frame.AddColumn(Unit.FromCentimeter(6.9));
        frame.AddColumn(Unit.FromCentimeter(0.4));
        // The four columns are label 3.3, value 6.9, a 0.4 cm gutter and the card, which gets the
        // remaining 6.9 cm so the total is 17.5.
        frame.AddColumn(Unit.FromCentimeter(17.5 - 3.3 - 6.9 - 0.4));

        // At least one row is created even when there are no fields, so the card below still has a
        // cell to live in.
        int rows = Math.Max(1, block.Rows.Count);
        for (int r = 0; r < rows; r++)
        {
            Row row = frame.AddRow();
            if (r >= block.Rows.Count)
            {
                // Rows past the field count stay empty; this only happens for the single
                // placeholder row when Rows is empty.
                continue;
            }

            ReportField field = block.Rows[r];
            Paragraph label = AddText(row.Cells[0].AddParagraph(), field.Label);
            label.Style = CellStyle;
            label.Format.Font.Color = Rgb("5B6778");
            Paragraph value = AddText(row.Cells[1].AddParagraph(), field.Value);
            value.Style = CellStyle;
            if (field.Tone != Tone.None)
            {
                value.Format.Font.Color = Rgb(ReportLook.ToneColor(field.Tone));
            }
        }

        // Tying the first row to all the rows after it keeps the whole block on one page, e.g. 4
        // rows give KeepWith 3.
        frame.Rows[0].KeepWith = rows - 1;

        Cell cell = frame.Rows[0].Cells[3];
        // The card cell spans every row: MergeDown 3 with 4 rows merges rows 0 through 3 in the
        // last column.
        cell.MergeDown = rows - 1;
        cell.VerticalAlignment = VerticalAlignment.Top;

        ReportHighlight highlight = block.Highlight;
        Color accent = Rgb(ReportLook.ToneColor(highlight.Tone));
        Color shading = Rgb(ReportLook.ToneSoft(highlight.Tone));

        Paragraph card = cell.AddParagraph();
        card.Style = CellStyle;
        card.Format.Alignment = ParagraphAlignment.Center;
        card.Format.Shading.Color = shading;
        card.Format.Borders.Color = shading;
        card.Format.Borders.Width = Unit.FromPoint(0.5);
        // Borders drawn in the shading color at a 6 pt distance widen the shaded area around the
        // text, making the paragraph look like a padded card.
        card.Format.Borders.Distance = Unit.FromPoint(6);
        card.Format.SpaceAfter = Unit.FromPoint(10);

        FormattedText highlightValue = card.AddFormattedText(ReportText.KeepUnits(highlight.Value));
        highlightValue.Size = Unit.FromPoint(22);
        highlightValue.Bold = true;
        highlightValue.Color = accent;

        // Each caption line starts with a line break, so the first line already sits under the
        // large value and every newline in the caption becomes its own line.
        foreach (string line in highlight.Caption.Split('\n'))
        {
            card.AddLineBreak();
            FormattedText caption = card.AddFormattedText(ReportText.KeepUnits(line));
            caption.Size = Unit.FromPoint(8.5);
            caption.Color = accent;
        }

        byte[]? chart = highlight.Png;
        // The chart is added only when its bytes are present and supported; its caption depends on
        // the chart and is skipped with it.
        if (chart is not null && ImageInfo.IsSupported(chart))
        {
            Paragraph image = cell.AddParagraph();
            image.Format.SpaceAfter = Unit.FromPoint(1);
            Image shape = image.AddImage(ImageSource(chart));
            shape.Width = Unit.FromCentimeter(highlight.ImageWidthCm);
            shape.Height = Unit.FromCentimeter(highlight.ImageHeightCm);

            if (highlight.ImageCaption is { } caption)
            {
                Paragraph text = AddText(cell.AddParagraph(), caption);
                text.Style = CellSmallStyle;
                text.Format.Font.Color = Rgb("5B6778");
            }
        }

        // An 8 pt spacer separates this block from what follows.
        Spacer(section, 8);
    }

    private static void AddParagraph(Section section, ReportParagraph block)
    {
        Paragraph paragraph = AddText(section.AddParagraph(), block.Text);
        if (block.Small)
        {
            paragraph.Style = SmallStyle;
        }

        if (block.Tone != Tone.None)
        {
            paragraph.Format.Font.Color = Rgb(ReportLook.ToneColor(block.Tone));
        }

        if (block.Bold)
        {
            paragraph.Format.Font.Bold = true;
        }

        // Bold is only switched on, never off, while Italic is always assigned, so a false Italic
        // explicitly overrides any italic inherited from the style.
        paragraph.Format.Font.Italic = block.Italic;
        if (block.Indent)
        {
            // Indent shifts the whole paragraph 1 cm from the left margin.
            paragraph.Format.LeftIndent = Unit.FromCentimeter(1);
        }
    }

    private static void AddFields(Section section, ReportFields block)
    {
        // An empty field list produces nothing at all, not even the trailing spacer.
        if (block.Rows.Count == 0)
        {
            return;
        }

        Table table = section.AddTable();
        table.Borders.Visible = false;
        table.TopPadding = Unit.FromPoint(1);
        table.BottomPadding = Unit.FromPoint(1);
        table.LeftPadding = Unit.Zero;
        table.RightPadding = Unit.FromPoint(4);
        table.AddColumn(Unit.FromCentimeter(5.2));
        // 5.2 + 12.3 cm fill the 17.5 cm text width.
        table.AddColumn(Unit.FromCentimeter(12.3));

        foreach (ReportField field in block.Rows)
        {
            Row row = table.AddRow();
            Paragraph label = AddText(row.Cells[0].AddParagraph(), field.Label);
            label.Style = CellStyle;
            label.Format.Font.Color = Rgb("5B6778");
            Paragraph value = AddText(row.Cells[1].AddParagraph(), field.Value);
            value.Style = CellStyle;
            if (field.Tone != Tone.None)
            {
                value.Format.Font.Color = Rgb(ReportLook.ToneColor(field.Tone));
            }
        }

        Spacer(section, 4);
    }

    private static void AddTable(Section section, ReportTable block)
    {
        string cellStyle = block.Small ? CellSmallStyle : CellStyle;
        Table table = section.AddTable();
        table.Borders.Visible = false;
        table.TopPadding = Unit.FromPoint(1.6);
        table.BottomPadding = Unit.FromPoint(1.6);
        table.LeftPadding = Unit.FromPoint(2.5);
        table.RightPadding = Unit.FromPoint(2.5);

        // ReportLook.ColumnWidths splits the 17.5 cm width across the columns; the loop reads one
        // width per column, so the array is indexed up to Columns.Count - 1.
        double[] widths = ReportLook.ColumnWidths(block.Columns, 17.5);
        for (int c = 0; c < block.Columns.Count; c++)
        {
            Column column = table.AddColumn(Unit.FromCentimeter(widths[c]));
            column.Format.Alignment = Align(block.Columns[c].Align);
        }

        Row header = table.AddRow();
        // With HeadingFormat set, MigraDoc repeats this row at the top of each page the table
        // continues on.
        header.HeadingFormat = block.RepeatHeader;
        header.Borders.Bottom.Width = Unit.FromPoint(0.75);
        header.Borders.Bottom.Color = Rgb("9AA6B4");
        for (int c = 0; c < block.Columns.Count; c++)
        {
            Paragraph cell = AddText(header.Cells[c].AddParagraph(), block.Columns[c].Header);
            cell.Style = cellStyle;
            cell.Format.Alignment = Align(block.Columns[c].Align);
            cell.Format.Font.Bold = true;
            cell.Format.Font.Color = Rgb("5B6778");
        }

        foreach (IReadOnlyList<ReportCell> cells in block.Rows)
        {
            Row row = table.AddRow();
            row.Borders.Bottom.Width = Unit.FromPoint(0.4);
            row.Borders.Bottom.Color = Rgb("DCE2EA");
            // Cells past the column count are dropped and missing cells stay empty, so a short or
            // long row never fails.
            for (int c = 0; c < block.Columns.Count && c < cells.Count; c++)
            {
                ReportCell source = cells[c];
                Paragraph cell = AddText(row.Cells[c].AddParagraph(), source.Text);
                cell.Style = cellStyle;
                // Alignment is set on the paragraph as well as the column, because the cell style
                // assigned just above would otherwise decide it.
                cell.Format.Alignment = Align(block.Columns[c].Align);
                if (source.Tone != Tone.None)
                {
                    cell.Format.Font.Color = Rgb(ReportLook.ToneColor(source.Tone));
                }

                if (source.Bold)
                {
                    cell.Format.Font.Bold = true;
                }
            }
        }

        Spacer(section, 6);
    }

    private static void AddImage(Section section, ReportImage block)
    {
        Paragraph paragraph = section.AddParagraph();
        paragraph.Format.SpaceBefore = Unit.FromPoint(2);
        // A captioned image keeps only 2 pt below so the caption hugs it; the caption then adds
        // the 8 pt an uncaptioned image gets directly.
        paragraph.Format.SpaceAfter = Unit.FromPoint(block.Caption is null ? 8 : 2);
        // A captioned chart comes as a unit; the caption moves with it when the page turns.
        paragraph.Format.KeepWithNext = block.Caption is not null;
        Image image = paragraph.AddImage(ImageSource(block.Png));
        image.Width = Unit.FromCentimeter(block.WidthCm);
        image.Height = Unit.FromCentimeter(block.HeightCm);

        if (block.Caption is { } caption)
        {
            Paragraph captionParagraph = AddText(section.AddParagraph(), caption);
            captionParagraph.Style = SmallStyle;
            captionParagraph.Format.SpaceAfter = Unit.FromPoint(8);
        }
    }

    private static void AddVerdict(Section section, ReportVerdict block)
    {
        Table frame = section.AddTable();
        frame.Borders.Visible = false;
        frame.TopPadding = frame.BottomPadding = Unit.FromPoint(6);
        frame.LeftPadding = frame.RightPadding = Unit.FromPoint(8);
        // A one-cell table spanning the full 17.5 cm is used because cell shading and a left
        // border give the boxed look with a colored bar.
        frame.AddColumn(Unit.FromCentimeter(17.5));

        Cell cell = frame.AddRow().Cells[0];
        cell.Shading.Color = Rgb(ReportLook.ToneSoft(block.Tone));
        cell.Borders.Left.Width = Unit.FromPoint(3);
        cell.Borders.Left.Color = Rgb(ReportLook.ToneColor(block.Tone));

        Paragraph headline = AddText(cell.AddParagraph(), block.Text);
        headline.Format.Font.Bold = true;
        headline.Format.Font.Size = Unit.FromPoint(10.5);
        headline.Format.Font.Color = Rgb(ReportLook.ToneColor(block.Tone));
        // The headline gets 4 pt below only when detail lines follow, otherwise the cell padding
        // alone closes the box.
        headline.Format.SpaceAfter = Unit.FromPoint(block.Details.Count > 0 ? 4 : 0);

        foreach (string detail in block.Details)
        {
            Paragraph line = AddText(cell.AddParagraph(), "— " + detail);
            line.Format.SpaceAfter = Unit.FromPoint(1);
            line.Format.LeftIndent = Unit.FromPoint(8);
            // Left indent 8 with first-line indent -8 is a hanging indent: the dash starts at the
            // edge and wrapped lines align 8 pt in, under the text.
            line.Format.FirstLineIndent = Unit.FromPoint(-8);
        }

        Spacer(section, 6);
    }

    private static void AddSignatures(Section section, ReportSignatures block)
    {
        Table table = section.AddTable();
        table.Borders.Visible = false;
        table.TopPadding = Unit.FromPoint(10);
        table.BottomPadding = Unit.FromPoint(2);
        table.LeftPadding = Unit.Zero;
        table.RightPadding = Unit.FromPoint(6);
        table.AddColumn(Unit.FromCentimeter(6.5));
        table.AddColumn(Unit.FromCentimeter(5.0));
        // 6.5 + 5.0 + 6.0 cm fill the 17.5 cm text width.
        table.AddColumn(Unit.FromCentimeter(6.0));

        foreach (ReportSigner signer in block.Signers)
        {
            Row row = table.AddRow();
            row.KeepWith = 0;
            // Bottom alignment lines up the role, the signature line and the name on a common base
            // across the three cells.
            row.VerticalAlignment = VerticalAlignment.Bottom;
            Paragraph roleBlock = row.Cells[0].AddParagraph();
            roleBlock.Style = CellStyle;
            roleBlock.AddFormattedText(signer.Role, TextFormat.Bold);
            if (!string.IsNullOrWhiteSpace(signer.Position))
            {
                Paragraph role = AddText(row.Cells[0].AddParagraph(), signer.Position);
                role.Style = CellSmallStyle;
                role.Format.Font.Color = Rgb("5B6778");
            }

            Paragraph line = row.Cells[1].AddParagraph();
            line.Style = CellStyle;
            line.Format.Borders.Bottom.Width = Unit.FromPoint(0.5);
            line.Format.Borders.Bottom.Color = Rgb("1A1F26");
            // A single space gives the paragraph a line of height, so its bottom border is drawn
            // as the signature line.
            line.AddText(" ");

            Paragraph caption = row.Cells[1].AddParagraph("подпись");
            caption.Style = CellSmallStyle;
            caption.Format.Alignment = ParagraphAlignment.Center;
            caption.Format.Font.Color = Rgb("5B6778");

            Paragraph name = AddText(
                row.Cells[2].AddParagraph(),
                string.IsNullOrWhiteSpace(signer.Name) ? "____________________" : signer.Name);
            name.Style = CellStyle;
        }

        Spacer(section, 6);
    }

    /// <summary>
    /// Adds <paramref name="text"/> to <paramref name="paragraph"/>, turning each line break
    /// into a hard break.
    /// </summary>
    private static Paragraph AddText(Paragraph paragraph, string text)
    {
        // Only '\n' splits lines; consecutive newlines still add a break each, e.g. "A\n\nB"
        // yields A, two breaks, then B.
        string[] lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            if (i > 0)
            {
                paragraph.AddLineBreak();
            }

            // Empty lines add no text run, only the break before them.
            if (lines[i].Length > 0)
            {
                paragraph.AddText(ReportText.KeepUnits(lines[i]));
            }
        }

        return paragraph;
    }

    private static void Spacer(Section section, double points)
    {
        Paragraph paragraph = section.AddParagraph();
        // Zero space after plus exact line spacing makes the empty paragraph exactly the given
        // number of points tall, without Normal's 3 pt.
        paragraph.Format.SpaceAfter = Unit.Zero;
        paragraph.Format.LineSpacingRule = LineSpacingRule.Exactly;
        paragraph.Format.LineSpacing = Unit.FromPoint(points);
    }

    /// <summary>
    /// MigraDocCore takes image data as a source read from the bytes, decoded through ImageSharp.
    /// The name is the hash of the bytes, so only identical images share one PDF image.
    /// </summary>
    private static Images.IImageSource ImageSource(byte[] data)
    {
        // The image source implementation is a static shared across calls; it is set on first use
        // and left in place afterwards.
        Images.ImageSourceImpl ??= new ImageSharpImageSource<Rgba32>();
        // The hex SHA-256 of the bytes is the image name, and the delegate returns the same array
        // each time it is read.
        return Images.FromBinary(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)), () => data, 100);
    }

    /// <summary>
    /// Any value other than Right or Center, including values not listed, falls back to left
    /// alignment.
    /// </summary>
    private static ParagraphAlignment Align(ReportAlign align) => align switch
    {
        ReportAlign.Right => ParagraphAlignment.Right,
        ReportAlign.Center => ParagraphAlignment.Center,
        _ => ParagraphAlignment.Left
    };

    /// <summary>
    /// Only the first six characters are read as three hex pairs; a shorter string throws, and a
    /// leading '#' would fail to parse.
    /// </summary>
    private static Color Rgb(string hex) => new(
        Convert.ToByte(hex[..2], 16),
        Convert.ToByte(hex[2..4], 16),
        Convert.ToByte(hex[4..6], 16));
}
