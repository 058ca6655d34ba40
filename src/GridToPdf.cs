using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Diagnostics;

using iTextSharp.text;
using iTextSharp.text.pdf;

#pragma warning disable 1591 // no XML comment warning

namespace Torvafen {
    /// <summary>
    /// Provides methods for converting a GridView to PDF and exposing
    /// PDF files to the client for download.
    /// </summary>
    /// <remarks>
    /// This .NET class depends on iTextSharp, the free PDF library.
    /// iTextSharp is available at http://sourceforge.net/projects/itextsharp/.
    /// The calling assembly must reference itextsharp.dll and System.Web.dll.
    /// </remarks>
    /// <completionlist cref="Torvafen.GridToPdf" />
    public static class GridToPdf {

        private const bool RTL = true;

        public static void Download(GridView gv)
        {
            Download(gv, null);
        }

        public static void Download(GridView gv, String fileName)
        {
            byte[] PDF;
            using (MemoryStream stream = new MemoryStream()) {
                Convert(gv, stream);
                PDF = stream.ToArray();
            }

            HttpResponse response = HttpContext.Current.Response;
            response.ClearContent();
            // The file name goes into the header unquoted; without a name no content-disposition
            // is sent and the browser decides how to show the PDF.
            if (fileName != null) { response.AddHeader("content-disposition", "attachment; filename=" + fileName); }
            response.ContentType = "application/pdf";
            response.OutputStream.Write(PDF, 0, PDF.Length);
            response.OutputStream.Flush();
            response.OutputStream.Close();
            // End stops the rest of the page from rendering so only the PDF bytes reach the
            // client.
            response.End();
        }

        /// <summary>
        /// Converts the contents of the GridView, along with its styling, to a PDF file in the
        /// specified location.
        /// </summary>
        /// <param name="gv">A DataBound System.Web.UI.WebControls.GridView.</param>
        /// <param name="fileName">The absolute path to the file where the PDF will be stored.</param>
        /// <remarks>
        /// This method repositions and resizes each cell according to the esthetics of the longest
        /// line of data in the cell. If a column's HeaderStyle, ItemStyle, or FooterStyle width is
        /// specified, then that width is observed.
        /// </remarks>
        public static void Convert(GridView gv, String fileName)
        {
            using (FileStream stream = new FileStream(fileName, FileMode.Create)) {
                Convert(gv, stream);
            }
        }

        /// <summary>
        /// Converts the contents of the GridView, along with its styling, to PDF writing it to the
        /// indicated output stream.
        /// </summary>
        /// <param name="gv">A DataBound System.Web.UI.WebControls.GridView.</param>
        /// <param name="stream">The output stream to which the PDF will be written (read from).</param>
        public static void Convert(GridView gv, Stream stream)
        {
            // Load all rows from the single page, if paging is on
            bool restorePagingState = false;
            // Paging is lifted only when a data source is available to rebind from; otherwise
            // DataBind would empty the grid. The matching rebind after the document closes relies
            // on this flag.
            if (gv.AllowPaging && (gv.DataSource != null || !String.IsNullOrEmpty(gv.DataSourceID))) {
                restorePagingState = true;
                gv.AllowPaging = false;
                gv.DataBind();
            }

            // Create PDF document
            Document doc = new Document();
            PdfWriter.GetInstance(doc, stream);
            doc.Open();

            // Register required fonts
            FontFactory.RegisterDirectories();

            // Find total width based on column width info
            // Default to page width / # of columns
            List<float> columnWidths = new List<float>();
            // The default is a share of 100 split across every header cell, while explicit widths
            // come from unitToPoint; PdfPTable treats the array as relative weights, so mixing the
            // two only keeps proportions. Example: 4 header cells give 25 each. A grid with no rows
            // has no HeaderRow, so its columns are counted instead.
            float defaultWidth = 100.0f / (gv.HeaderRow != null ? gv.HeaderRow.Cells.Count : gv.Columns.Count);
            for (int i = 0; i < gv.Columns.Count; ++i) {
                DataControlField dataCol = gv.Columns[i];
                if (dataCol.Visible) {
                    float minWidth = -1;
                    minWidth = getStyleWidth(dataCol.ItemStyle, minWidth);
                    minWidth = getStyleWidth(dataCol.HeaderStyle, minWidth);
                    minWidth = getStyleWidth(dataCol.FooterStyle, minWidth);
                    if (minWidth == -1) {
                        minWidth = defaultWidth;
                    }
                    // Widths are built in reverse column order so the PDF table reads
                    // right-to-left; addRowToPdfTable walks columns from last to first to stay
                    // aligned with this list.
                    columnWidths.Insert(0, minWidth);  // Insert at 0 because there is an r2l layout
                }
            }
            // Account for columns without any controls (such as DatesSelector)
            for (int i=gv.Columns.Count; gv.HeaderRow != null && i<gv.HeaderRow.Cells.Count; ++i) {
                columnWidths.Insert(0, defaultWidth);  // Insert at 0 because there is an r2l layout
            }
            // An empty width array would make the PdfPTable constructor throw; one dummy column
            // keeps the document buildable when no column is visible.
            if (columnWidths.Count == 0) { columnWidths.Add(1); }    // This is only to prevent a fatal table.ctor exception.

            PdfPTable table = new PdfPTable(columnWidths.ToArray());
            table.WidthPercentage = 100;

            // Build the caption/title bar
            if (!String.IsNullOrEmpty(gv.Caption)) {
                // Caption and header rows are counted as header rows so iTextSharp repeats them on
                // every page the table spans.
                ++table.HeaderRows;

                PdfPCell captionCell = new PdfPCell();
                captionCell.Colspan = table.NumberOfColumns;
                captionCell.RunDirection = PdfWriter.RUN_DIRECTION_RTL;
                captionCell.Phrase = getFont(null, gv, false).Process(gv.Caption);
                captionCell.Border = Rectangle.NO_BORDER;
                captionCell.HorizontalAlignment = Element.ALIGN_CENTER;
                captionCell.Padding = 16.5f;
                table.AddCell(captionCell);
            }

            // Build the header row - default h-align is center, default font is bold
            if (gv.ShowHeader && gv.HeaderRow != null) {
                ++table.HeaderRows;

                PdfPCell HeaderCell = new PdfPCell();
                TableItemStyle HeaderStyle = new TableItemStyle(); 
                HeaderStyle.HorizontalAlign = HorizontalAlign.Center;
                HeaderStyle.Font.Bold = true;
                // Bold and centred are only defaults; CopyFrom lets any value set in the grid's
                // HeaderStyle replace them.
                if (gv.HeaderStyle != null && !gv.HeaderStyle.IsEmpty) { HeaderStyle.CopyFrom(gv.HeaderStyle); }

                applyStyleToPdfPCell(HeaderCell, HeaderStyle, gv);
                FontSelector HeaderFont = getFont(HeaderStyle, gv, false);

                addRowToPdfTable(gv.HeaderRow, gv, table, HeaderCell, HeaderFont);
            }

            // Default row cell
            PdfPCell cell = new PdfPCell();
            applyStyleToPdfPCell(cell, gv.RowStyle, gv);
            FontSelector font = getFont(gv.RowStyle, gv, false);

            // Alternating rows
            PdfPCell altCell = new PdfPCell();
            TableItemStyle altStyle = new TableItemStyle();
            if (gv.RowStyle != null && !gv.RowStyle.IsEmpty) { altStyle.CopyFrom(gv.RowStyle); }
            // The alternating style is layered over a copy of RowStyle so it inherits whatever it
            // does not set itself.
            if (gv.AlternatingRowStyle != null && !gv.AlternatingRowStyle.IsEmpty) { altStyle.CopyFrom(gv.AlternatingRowStyle); }
            applyStyleToPdfPCell(altCell, altStyle, gv);
            // Passing true makes RowStyle fonts and fore colour fill in what the alternating style
            // leaves unset.
            FontSelector altFont = getFont(gv.AlternatingRowStyle, gv, true);

            // Build each row
            for (int i = 0; i < gv.Rows.Count; ++i) {
                // Even-indexed rows use the plain row style and odd ones the alternating style, so
                // the first data row is always plain.
                if (i % 2 == 0)
                    addRowToPdfTable(gv.Rows[i], gv, table, cell, font);
                else
                    addRowToPdfTable(gv.Rows[i], gv, table, altCell, altFont);
            }

            // And the footer row
            if (gv.ShowFooter && gv.FooterRow != null) {
                PdfPCell FooterCell = new PdfPCell();
                applyStyleToPdfPCell(FooterCell, gv.FooterStyle, gv);
                FontSelector FooterFont = getFont(gv.FooterStyle, gv, false);
                addRowToPdfTable(gv.FooterRow, gv, table, FooterCell, FooterFont);
            }

            // Draw a border around the table also
            PdfPCell outlineCell = new PdfPCell();
            // The whole table is nested in a single outer cell to draw the grid's own border,
            // padding and background around it.
            outlineCell.BorderColor = new iTextSharp.text.BaseColor(gv.BorderColor);
            outlineCell.Border = (gv.BorderStyle==BorderStyle.None) ? Rectangle.NO_BORDER : Rectangle.BOX;
            outlineCell.BorderWidth = unitToPoint(gv.BorderWidth);
            outlineCell.Padding = unitToPoint(gv.CellPadding);
            if (!gv.BackColor.IsEmpty) { outlineCell.BackgroundColor = new iTextSharp.text.BaseColor(gv.BackColor); }
            outlineCell.AddElement(table);
            PdfPTable tableOutline = new PdfPTable(1);
            tableOutline.WidthPercentage = 100;
            tableOutline.AddCell(outlineCell);

            // And close the document
            doc.Add(tableOutline);
            doc.Close();
            // The caller's stream is closed here, so Download must copy it with ToArray, which
            // still works on a closed MemoryStream.
            stream.Close();

            // Restore the original PagingState if there was one
            if (restorePagingState) {
                gv.AllowPaging = true;
                gv.DataBind();
            }

        }  // End method Convert

        /// <summary>
        /// Returns the larger of minWidth and the style's width in points; a minWidth of -1 means
        /// no width has been found yet.
        /// </summary>
        private static float getStyleWidth(TableItemStyle style, float minWidth)
        {
            if (style != null && !style.IsEmpty) {
                if (!style.Width.IsEmpty) {
                    minWidth = Math.Max(minWidth, unitToPoint(style.Width));
                }
            }
            return minWidth;
        }

        private static void applyStyleToPdfPCell(PdfPCell cell, TableItemStyle style, GridView gv)
        {
            cell.RunDirection = PdfWriter.RUN_DIRECTION_RTL;
            cell.BorderColor = iTextSharp.text.BaseColor.Gray;
            switch(gv.GridLines) {
                case GridLines.Both: cell.Border = Rectangle.BOX; break;
                case GridLines.Horizontal: cell.Border = Rectangle.BOTTOM_BORDER | Rectangle.TOP_BORDER; break;
                case GridLines.None: cell.Border = Rectangle.NO_BORDER; break;
                case GridLines.Vertical: cell.Border = Rectangle.LEFT_BORDER | Rectangle.RIGHT_BORDER; break;
            }

            if (!gv.BorderColor.IsEmpty) { cell.BorderColor = new iTextSharp.text.BaseColor(gv.BorderColor); }

            if (!gv.BackColor.IsEmpty) { cell.BackgroundColor = new iTextSharp.text.BaseColor(gv.BackColor); }

            if (style != null && !style.IsEmpty) {
                setCellAlignment(cell, style);

                if (!style.BorderColor.IsEmpty) {
                    cell.BorderColor = new iTextSharp.text.BaseColor(style.BorderColor);
                }

                if (!style.BorderWidth.IsEmpty) {
                    cell.BorderWidth = unitToPoint(style.BorderWidth);
                }

                if (!style.BackColor.IsEmpty) {
                    cell.BackgroundColor = new iTextSharp.text.BaseColor(style.BackColor);
                }

                if (!style.Height.IsEmpty) {
                    cell.FixedHeight = unitToPoint(style.Height);
                }
            }

            // Padding is the grid's CellPadding plus 4 pixels, and pixels map one-to-one to
            // points. Example: CellPadding 3 gives 7 points.
            cell.Padding = unitToPoint(new Unit(gv.CellPadding + 4, UnitType.Pixel));
            // Cell spacing is simulated by thickening each border and painting it in the grid's
            // background colour, which overrides any border colour set above.
            if (gv.CellSpacing > 0) {
                cell.BorderWidth += gv.CellSpacing;
                cell.BorderColor = new iTextSharp.text.BaseColor(gv.BackColor);
            }
        }

        private static void setCellAlignment(PdfPCell cell, TableItemStyle style)
        {
            if (style == null || style.IsEmpty) return;

            // Left and right are mirrored because of the r2l layout
            switch (style.HorizontalAlign) {
                case HorizontalAlign.Center: cell.HorizontalAlignment = Element.ALIGN_CENTER; break;
                case HorizontalAlign.Justify: cell.HorizontalAlignment = Element.ALIGN_JUSTIFIED; break;
                // Left and Right are swapped because every cell runs right-to-left, where
                // iTextSharp's alignment is mirrored.
                case HorizontalAlign.Left: cell.HorizontalAlignment = Element.ALIGN_RIGHT; break;
                case HorizontalAlign.Right: cell.HorizontalAlignment = Element.ALIGN_LEFT; break;
            }

            switch (style.VerticalAlign) {
                case VerticalAlign.Bottom: cell.VerticalAlignment = Element.ALIGN_BOTTOM; break;
                case VerticalAlign.Middle: cell.VerticalAlignment = Element.ALIGN_MIDDLE; break;
                case VerticalAlign.Top: cell.VerticalAlignment = Element.ALIGN_TOP; break;
            }
        }

        private static int getFontStyle(FontInfo fontInfo)
        {
            int fontStyle = Font.NORMAL;
            if (fontInfo != null) {
                if (fontInfo.Bold) { fontStyle |= Font.BOLD; }
                if (fontInfo.Italic) { fontStyle |= Font.ITALIC; }
                if (fontInfo.Strikeout) { fontStyle |= Font.STRIKETHRU; }
                if (fontInfo.Underline) { fontStyle |= Font.UNDERLINE; }
            }
            return fontStyle;
        }

        private static FontSelector getFont(Style style, GridView gv, bool includeRowStyle)
        {
            FontSelector sel = new FontSelector();
            int fontStyle = Font.NORMAL;
            float pdfSize = 12;
            iTextSharp.text.BaseColor color = iTextSharp.text.BaseColor.Black;

            // style's ForeColor -> rowstyle's ForeColor -> gridview's ForeColor
            if (style != null && !style.ForeColor.IsEmpty) {
                color = new iTextSharp.text.BaseColor(style.ForeColor);
            } else if (includeRowStyle && gv.RowStyle != null && !gv.RowStyle.ForeColor.IsEmpty) {
                color = new iTextSharp.text.BaseColor(gv.RowStyle.ForeColor);
            } else if (!gv.ForeColor.IsEmpty) {
                color = new iTextSharp.text.BaseColor(gv.ForeColor);
            }

            // the style's font is the first of the "cascading" styles
            addFontToSelector(style, sel, ref fontStyle, ref pdfSize, color);
            if (includeRowStyle) {
                // then the gridview's RowStyle, if any, is applied over that
                addFontToSelector(gv.RowStyle, sel, ref fontStyle, ref pdfSize, color);
            }
            // then the gridview's font is used as a backup when the style doesn't specify
            if (gv.Font != null) {
                // The grid's own font style adds to any bold or italic picked up from the cell
                // style above, whose faces are added to the selector first.
                fontStyle |= getFontStyle(gv.Font);
                if (!gv.Font.Size.Unit.IsEmpty) { pdfSize = unitToPoint(gv.Font.Size.Unit); }
                foreach (String face in gv.Font.Names) {
                    sel.AddFont(FontFactory.GetFont(face, BaseFont.IDENTITY_H, pdfSize, fontStyle, color));
                }
            }
            // And if that's empty, then we'll check the backup. The hierarchy is enough to get any
            // missing fonts from the backup as-needed.
            sel.AddFont(FontFactory.GetFont("Tahoma", BaseFont.IDENTITY_H, pdfSize, fontStyle, color));

            return sel;
        }

        private static void addFontToSelector(Style style, FontSelector fs,
            ref int fontStyle, ref float size, iTextSharp.text.BaseColor color)
        {

            if (style != null && !style.IsEmpty && style.Font != null) {
                fontStyle |= getFontStyle(style.Font);
                if (!style.Font.Size.Unit.IsEmpty) {
                    size = unitToPoint(style.Font.Size.Unit);
                }
                foreach (String face in style.Font.Names) {
                    iTextSharp.text.Font f = FontFactory.GetFont(face, BaseFont.IDENTITY_H, size, fontStyle, color);
                    // Faces FontFactory cannot resolve come back with the family name "unknown"
                    // and are skipped so they do not shadow usable fonts.
                    if (f.Familyname != "unknown") {
                        fs.AddFont(f);
                    }
                }
            }

        }

        /// <summary>
        /// Converts a web Unit to PDF points at 72 per inch. Example: 2.54 cm gives 72. Pixel,
        /// Point, Ex and other types pass their value through unchanged.
        /// </summary>
        private static float unitToPoint(Unit unit)
        {
            switch (unit.Type) {
                case UnitType.Cm: return (float)(unit.Value / 2.54 * 72);
                case UnitType.Inch: return (float)(unit.Value * 72.0);
                case UnitType.Mm: return (float)((unit.Value / 10) / 2.54 * 72);
                case UnitType.Pica: return (float)(unit.Value / 6 * 72);
                case UnitType.Pixel: return (float)unit.Value;
                case UnitType.Point: return (float)unit.Value;
                case UnitType.Ex:
                default:
                    return (float)unit.Value;
            }
        }

        private static void addRowToPdfTable(GridViewRow gridRow, GridView gv, PdfPTable pdfTable, PdfPCell pdfCell, FontSelector font)
        {
            // Prepend the invisible column space
            for (int i = gv.HeaderRow.Cells.Count - 1; i >= gv.Columns.Count; --i) {
                pdfCell.Phrase = font.Process(HttpContext.Current.Server.HtmlDecode(getCellText(gridRow.Cells[i])));
                pdfTable.AddCell(pdfCell);
            }

            // Render visible columns
            for (int i = gv.Columns.Count - 1; i >= 0; --i) {
                if (gv.Columns[i].Visible) {
                    pdfCell.Phrase = font.Process(HttpContext.Current.Server.HtmlDecode(getCellText(gridRow.Cells[i])));
                    pdfTable.AddCell(pdfCell);
                }
            }
        }

        /// <summary>
        /// The cell's Text is combined with the Text of each visible child control, separated by
        /// single spaces, so template and bound columns export their content.
        /// </summary>
        private static String getCellText(TableCell cell)
        {
            StringBuilder sb = new StringBuilder(cell.Text);
            foreach (Control control in cell.Controls) {
                if (control.Visible) {
                    String txt = getTextProperty(control);
                    if (txt != null) {
                        // getTextProperty returns an empty string rather than null for controls
                        // without Text, so such a control can still add a separating space.
                        if (sb.Length > 0) { sb.Append(" "); }
                        sb.Append(txt);
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads a public Text property by reflection so any control type exposing one can be
        /// exported; controls without one give an empty string.
        /// </summary>
        private static String getTextProperty(Object o)
        {
            System.Reflection.PropertyInfo propInfo;
            if ((propInfo = o.GetType().GetProperty("Text")) != null) {
                System.Reflection.MethodInfo getAccessor;
                if ((getAccessor = propInfo.GetGetMethod()) != null) {
                    return (String)getAccessor.Invoke(o, null);
                }
            }
            return String.Empty;
        }


    }  // End class GridToPdf
}
