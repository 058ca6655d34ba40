/*
 * Tests the GridToPdf converter by building a GridView over a small DataTable, converting it, and
 * reading the text back out of the PDF. The constructor sets up an HttpContext over a Worker, so
 * Download's response bytes end up in Worker.Body. Orders builds the rows and Grid declares the
 * columns. ToPdf binds the grid before converting it, and Runs pulls each drawn string with its
 * font and x position. The expected PDF text starts with the caption, then lists each row's cells
 * from the last column to the first, and ends with the footer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using iTextSharp.text.pdf;
using Torvafen;
using Xunit;

public class GridToPdfTests
{
    /// <summary>The server side of one request, keeping the response body it is sent.</summary>
    class Worker : HttpWorkerRequest
    {
        /// <summary>
        /// Collects every chunk the response sends from memory; the tests read it only after
        /// HttpResponse.Flush.
        /// </summary>
        public MemoryStream Body = new MemoryStream();
        public override void EndOfRequest() { }
        public override void FlushResponse(bool finalFlush) { }
        public override string GetHttpVerbName() { return "GET"; }
        public override string GetHttpVersion() { return "HTTP/1.0"; }
        public override string GetLocalAddress() { return "127.0.0.1"; }
        public override int GetLocalPort() { return 80; }
        public override string GetQueryString() { return ""; }
        public override string GetRawUrl() { return "/Default.aspx"; }
        public override string GetRemoteAddress() { return "127.0.0.1"; }
        public override int GetRemotePort() { return 0; }
        public override string GetUriPath() { return "/Default.aspx"; }
        public override void SendKnownResponseHeader(int index, string value) { }
        public override void SendResponseFromFile(string filename, long offset, long length) { }
        public override void SendResponseFromFile(IntPtr handle, long offset, long length) { }
        /// <summary>
        /// Only this send method keeps bytes; status, header and file sends are dropped, so headers
        /// are checked through HttpResponse.Headers.
        /// </summary>
        public override void SendResponseFromMemory(byte[] data, int length) { Body.Write(data, 0, length); }
        public override void SendStatus(int statusCode, string statusDescription) { }
        public override void SendUnknownResponseHeader(string name, string value) { }
    }

    /// <summary>A template column's item: a Label showing one field of the row.</summary>
    class LabelTemplate : ITemplate
    {
        readonly string field;
        public LabelTemplate(string field) { this.field = field; }
        public void InstantiateIn(Control container)
        {
            Label label = new Label();
            // The label's text is set only during data binding, by evaluating the field on the
            // data item of the row that is its naming container.
            label.DataBinding += (s, e) => label.Text = DataBinder.Eval(((IDataItemContainer)label.NamingContainer).DataItem, field).ToString();
            container.Controls.Add(label);
        }
    }

    readonly Worker worker = new Worker();

    public GridToPdfTests()
    {
        // xUnit makes a new instance for each test, so each test gets a fresh Worker and context
        // for Download to answer into.
        HttpContext.Current = new HttpContext(worker);
    }

    static DataTable Orders(int rows)
    {
        DataTable t = new DataTable();
        t.Columns.Add("Id"); t.Columns.Add("Name"); t.Columns.Add("City");
        string[] names = { "Alice", "Bob", "Carol", "Dave", "Erin" }, cities = { "Oslo", "Rome", "Lima", "Kiev", "Bern" };
        // Columns added without a type hold strings, and Id counts from 1; rows must be at most 5,
        // since higher indexes run past the name arrays.
        for (int i = 0; i < rows; ++i) { t.Rows.Add((i + 1).ToString(), names[i], cities[i]); }
        return t;
    }

    /// <summary>A grid as a page declares it, with a caption, a footer and a BoundField per column; unbound.</summary>
    static GridView Grid(DataTable data, params string[] widths)
    {
        GridView gv = new GridView { DataSource = data, Caption = "Orders", ShowFooter = true, AutoGenerateColumns = false };
        for (int i = 0; i < data.Columns.Count; ++i) {
            string name = data.Columns[i].ColumnName;
            BoundField field = new BoundField { DataField = name, HeaderText = name, FooterText = "F" + name };
            // Widths go to columns in order, and columns past the given widths keep an unset
            // width, e.g. "2cm" becomes a centimetre Unit.
            if (widths.Length > i) { field.ItemStyle.Width = Unit.Parse(widths[i]); }
            gv.Columns.Add(field);
        }
        return gv;
    }

    static byte[] ToPdf(GridView gv)
    {
        // Convert reads the grid's bound rows, so the grid must be bound first.
        gv.DataBind();
        MemoryStream stream = new MemoryStream();
        GridToPdf.Convert(gv, stream);
        return stream.ToArray();
    }

    /// <summary>Each text shown on the PDF's pages, in drawing order, with its font and x position.</summary>
    static List<(string Font, float X, string Text)> Runs(byte[] pdf)
    {
        PdfReader reader = new PdfReader(pdf);
        List<(string, float, string)> runs = new List<(string, float, string)>();
        for (int page = 1; page <= reader.NumberOfPages; ++page) {
            // This page's font resources are used to turn the resource name in each Tf into its
            // base font name.
            PdfDictionary fonts = reader.GetPageN(page).GetAsDict(PdfName.Resources).GetAsDict(PdfName.Font);
            string font = null;
            float x = 0;
            // Code page 1252 maps each byte to a single char, so the regex can scan raw content
            // bytes as text.
            string content = Encoding.GetEncoding(1252).GetString(reader.GetPageContent(page));
            // The alternatives capture the x operand before Tm, the font resource in Tf, and the
            // literal string of Tj; each Tj takes the latest x and font seen on its page.
            foreach (Match m in Regex.Matches(content, @"([-\d.]+) [-\d.]+ Tm|/(\w+) [\d.]+ Tf|\((.*?)\)Tj")) {
                if (m.Groups[1].Success) { x = float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture); }
                else if (m.Groups[2].Success) { font = fonts.GetAsDict(new PdfName(m.Groups[2].Value)).GetAsName(PdfName.Basefont).ToString(); }
                else { runs.Add((font, x, m.Groups[3].Value)); }
            }
        }
        return runs;
    }

    static string[] Texts(byte[] pdf)
    {
        return Runs(pdf).Select(r => r.Text).ToArray();
    }

    /// <summary>
    /// Header, data and footer cells all come from the last column to the first, e.g. City, Name,
    /// Id.
    /// </summary>
    static readonly string[] OrdersPdfText = {
        "Orders",
        "City", "Name", "Id",
        "Oslo", "Alice", "1",
        "Rome", "Bob", "2",
        "Lima", "Carol", "3",
        "FCity", "FName", "FId",
    };

    // J1
    [Fact]
    public void ConvertToStreamWritesEveryCellRightToLeftAndClosesTheStream()
    {
        GridView gv = Grid(Orders(3));
        gv.DataBind();
        MemoryStream stream = new MemoryStream();

        GridToPdf.Convert(gv, stream);

        // A MemoryStream still gives ToArray after it is closed, so CanWrite being false shows
        // Convert closed it without losing the bytes.
        Assert.False(stream.CanWrite);
        Assert.Equal(OrdersPdfText, Texts(stream.ToArray()));
    }

    [Fact]
    public void AGridWithNoRowsGivesAnEmptyTable()
    {
        // With no rows, not even the caption, header or footer is drawn.
        Assert.Empty(Texts(ToPdf(Grid(Orders(0)))));
    }

    // J2
    [Fact]
    public void ConvertToFileWritesThePdfAtThatPathOverAnyOldFile()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
        // Prefilling the file with 100000 bytes lets the length check show that the file was
        // replaced, not written over in place.
        File.WriteAllBytes(path, new byte[100000]);
        GridView gv = Grid(Orders(3));
        gv.DataBind();
        try {
            GridToPdf.Convert(gv, path);

            byte[] pdf = File.ReadAllBytes(path);
            Assert.True(pdf.Length < 100000);
            Assert.Equal(OrdersPdfText, Texts(pdf));
        } finally {
            File.Delete(path);
        }
    }

    // J3
    [Theory]
    [InlineData("orders.pdf", "attachment; filename=orders.pdf")]
    [InlineData(null, null)]
    public void DownloadAnswersWithThePdf(string fileName, string disposition)
    {
        GridView gv = Grid(Orders(3));
        gv.DataBind();

        // The null case uses the overload without a name, which is expected to send no
        // content-disposition header.
        if (fileName == null) { GridToPdf.Download(gv); } else { GridToPdf.Download(gv, fileName); }
        HttpResponse response = HttpContext.Current.Response;
        // Flush pushes the buffered PDF through Worker.SendResponseFromMemory into Body.
        response.Flush();

        Assert.Equal("application/pdf", response.ContentType);
        Assert.Equal(disposition, response.Headers["content-disposition"]);
        Assert.Equal(OrdersPdfText, Texts(worker.Body.ToArray()));
    }

    [Fact]
    public void PagingIsLiftedForTheExportAndRestoredAfter()
    {
        GridView gv = new GridView { DataSource = Orders(5), AllowPaging = true, PageSize = 2 };

        string[] texts = Texts(ToPdf(gv));

        Assert.Equal(new[] { "City", "Name", "Id", "Oslo" }, texts.Take(4));
        Assert.Contains("Bern", texts);
        Assert.True(gv.AllowPaging);
        // Two rows afterwards shows the grid was bound again with paging back on.
        Assert.Equal(2, gv.Rows.Count);
    }

    [Fact]
    public void CellTextLeavesOutInvisibleColumnsTakesTemplateControlsAndDecodesEntities()
    {
        DataTable data = Orders(1);
        data.Rows[0]["City"] = "Tom & Jerry";
        GridView gv = Grid(data);
        // The hidden Id column is left out, and the appended template column comes first in
        // right-to-left order. The BoundField's encoded ampersand must come out decoded.
        gv.Columns[0].Visible = false;
        gv.Columns.Add(new TemplateField { HeaderText = "Label", ItemTemplate = new LabelTemplate("Id") });

        Assert.Equal(new[] { "Orders", "Label", "City", "Name", "1", "Tom & Jerry", "Alice" }, Texts(ToPdf(gv)).Take(7));
    }

    [Theory]
    [InlineData("2cm", "20mm")]
    [InlineData("2in", "12pc")]
    public void EqualWidthsInOtherUnitsGiveEqualColumns(string width, string sameWidth)
    {
        DataTable data = new DataTable();
        data.Columns.Add("C1"); data.Columns.Add("C2"); data.Columns.Add("C3");
        data.Rows.Add("a", "b", "c");

        // Skip(1) passes the caption, and the next three runs are the header cells. Equal widths
        // at both ends, e.g. 2cm, 20mm, 2cm or 2in, 12pc, 2in, should give equal spacing between
        // their x positions.
        float[] x = Runs(ToPdf(Grid(data, width, sameWidth, width))).Skip(1).Take(3).Select(r => r.X).ToArray();

        Assert.Equal(x[1] - x[0], x[2] - x[1], 1);
    }

    [Fact]
    public void HeaderIsBoldAndRowStylesAddTheirBoldOrItalicToTheGridsFont()
    {
        GridView gv = Grid(Orders(2));
        gv.RowStyle.Font.Italic = true;
        gv.AlternatingRowStyle.Font.Bold = true;

        var runs = Runs(ToPdf(gv));

        // Runs 1 to 3 are the header, 4 to 6 are the first row and 7 to 9 are the second. The
        // second row is expected in BoldOblique, with bold from the alternating style and italic
        // from the row style.
        Assert.Equal(("/Helvetica-Bold", "Id"), (runs[3].Font, runs[3].Text));
        Assert.Equal(("/Helvetica-Oblique", "1"), (runs[6].Font, runs[6].Text));
        Assert.Equal(("/Helvetica-BoldOblique", "2"), (runs[9].Font, runs[9].Text));
    }

    [Fact]
    public void NamedFontSizesStillShowTheText()
    {
        GridView gv = Grid(Orders(1));
        // Small and Large are named sizes with no point value, yet the cells must still be drawn.
        gv.Font.Size = FontUnit.Small;
        gv.HeaderStyle.Font.Size = FontUnit.Large;

        Assert.Equal(new[] { "Orders", "City", "Name", "Id", "Oslo", "Alice", "1" }, Texts(ToPdf(gv)).Take(7));
    }
}
