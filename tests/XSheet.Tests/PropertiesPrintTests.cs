using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;
using Xunit;

// Jobs 5 and 6: File > Print (sheets or selection, preview pages, next, previous, zoom, printing
// the pages) and File > Properties (fields, statistics, OK applies, saved in .xs).
public class PropertiesPrintTests
{
    static string Stats(XSheet x)
    {
        string s = "";
        foreach (Label l in Ui.Get<Label[]>(x, "l_stats")) s += l.Text + " ";
        return s.Trim();
    }

    // The handler object (class n) that the print dialog's Print button is hooked to.
    static object N(XSheet x)
    {
        Button print = Ui.Find<Button>(Ui.Get<Form>(x, "printframe"), "Print");
        var events = (System.ComponentModel.EventHandlerList)Ui.Get(print, "Events");
        return ((Delegate)events[Ui.Get(typeof(Control), "ClickEvent")]).Target;
    }

    static XSheet Filled()
    {
        XSheet x = Ui.Start();
        for (int j = 0; j < 100; j++) Ui.Grid(x, 0)[0, j].Value = "r" + j;
        Ui.Grid(x, 2)[1, 1].Value = "last";
        return x;
    }

    // Opens File > Print, lets before set up the dialog, presses Preview and pages forward to the
    // end; returns the page labels seen, then the one after Previous.
    static List<string> Preview(XSheet x, Action<object> before)
    {
        var pages = new List<string>();
        Ui.Modal(() => Ui.Menu(x, "File", "Print").PerformClick(), f =>
        {
            if (before != null) before(N(x));
            Ui.Find<Button>(f, "Preview").PerformClick();
            f.Close();
        }, p =>
        {
            object n = N(x);
            Button next = Ui.Get<Button>(n, "nextpage");
            Func<string> page = () => Ui.Get<Label>(n, "pnum").Text;
            pages.Add(page());
            while (next.Enabled && pages.Count < 10) { next.PerformClick(); pages.Add(page()); }
            Ui.Get<Button>(n, "prevpage").PerformClick();
            pages.Add(page());
            p.Close();
        });
        return pages;
    }

    [Fact]
    public void PropertiesShowFieldsAndStatisticsAndOkAppliesAndIsSaved()
    {
        XSheet x = Ui.Start();
        Ui.Grid(x, 0)[0, 0].Value = "ab1";
        Ui.Grid(x, 0)[1, 2].Value = "2.5";
        Ui.Grid(x, 1)[0, 0].Value = "x";
        string stats = null, cols = null;
        Ui.Modal(() => Ui.Menu(x, "File", "Properties").PerformClick(), f =>
        {
            stats = Stats(x);
            cols = Ui.Get<TextBox>(x, "t_cols").Text;
            Ui.Get<TextBox>(x, "t_title").Text = "Budget";
            Ui.Get<TextBox>(x, "t_rows").Text = "150";
            Ui.Get<TextBox>(x, "cellR").Text = "200";
            Ui.Find<Button>(f, "OK").PerformClick();
        });
        Assert.Equal("2 1 0", stats);
        Assert.Equal("10", cols);
        Assert.Equal(151, Ui.Grid(x, 2).RowCount);
        Assert.Equal(200, Ui.Grid(x, 0)[3, 3].Style.BackColor.R);
        // The first added row is numbered and styled like the others.
        Assert.Equal("101", Ui.Grid(x, 2).Rows[100].HeaderCell.Value);
        Assert.Equal(200, Ui.Grid(x, 2)[0, 100].Style.BackColor.R);

        string file = Path.Combine(Path.GetTempPath(), "h3props.xs");
        Ui.Set(x, "filepath", file);
        Ui.Call(x, "saveFile", 1, true);
        XSheet y = Ui.Start();
        Ui.Set(y, "filepath", file);
        Ui.Call(y, "loadFile");
        Assert.Equal("Budget", Ui.Get<string>(Ui.Get(y, "filesettings"), "Title"));
        Assert.Equal(200, Ui.Get<DataGridViewCellStyle>(y, "style0").BackColor.R);
        Assert.Equal(151, Ui.Grid(y, 0).RowCount);
        x.Hide(); y.Hide();
    }

    [Fact]
    public void PropertiesTakeBadColoursQuietlyAndRefuseRowsOutOfRange()
    {
        XSheet x = Ui.Start();
        int swatch = 0, cell = 0, cellBefore = 0;
        string message = null;
        Ui.Modal(() => Ui.Menu(x, "File", "Properties").PerformClick(), f =>
        {
            // a channel over 255 or a letter, typed, leaves the last valid colour
            Ui.Get<TextBox>(x, "textR").Text = "300";
            Ui.Get<TextBox>(x, "textG").Text = "a";
            swatch = Ui.Get<Panel>(x, "textP").BackColor.ToArgb();
            // so do they in the cell colour; a click on either swatch then opens the colour dialog
            cellBefore = Ui.Get<Panel>(x, "cellP").BackColor.ToArgb();
            Ui.Get<TextBox>(x, "cellG").Text = "x";
            Ui.Get<TextBox>(x, "cellB").Text = "999";
            cell = Ui.Get<Panel>(x, "cellP").BackColor.ToArgb();
            Ui.Call(Ui.Get<Panel>(x, "textP"), "OnClick", EventArgs.Empty);
            Ui.Call(Ui.Get<Panel>(x, "cellP"), "OnClick", EventArgs.Empty);
            Ui.Get<TextBox>(x, "t_rows").Text = "50";
            Ui.Find<Button>(f, "OK").PerformClick();
            f.Close();
        }, colours => colours.Close(), colours => colours.Close(),
        box => { message = (string)Ui.Get(box, "msgbox_text"); box.Close(); });
        Assert.Equal(Color.Black.ToArgb(), swatch);
        Assert.Equal(cellBefore, cell);
        Assert.Equal("Style: The number of rows must be between 100 and 10,000!", message);
        Assert.Equal(101, Ui.Grid(x, 0).RowCount);
        x.Hide();
    }

    [Fact]
    public void PropertiesOkKeepsTheWorkbookFontSize()
    {
        XSheet x = Ui.Start();
        var style0 = Ui.Get<DataGridViewCellStyle>(x, "style0");
        style0.Font = new Font(style0.Font.FontFamily, 14, style0.Font.Style);
        var seen = Ui.Modal(() => Ui.Menu(x, "File", "Properties").PerformClick(), f => Ui.Find<Button>(f, "OK").PerformClick());
        Assert.Single(seen);
        Assert.Equal(14, Ui.Get<DataGridViewCellStyle>(x, "style0").Font.Size);
        x.Hide();
    }

    [Fact]
    public void PrintPreviewShowsEveryCheckedSheetOverItsPagesWithNextPreviousAndZoom()
    {
        XSheet x = Filled();
        // sheet 1 takes 3 pages, empty sheet 2 none, sheet 3 one; Next stops at the last
        Assert.Equal(new[] { "Page 1", "Page 2", "Page 3", "Page 4", "Page 3" }, Preview(x, null));
        // letters typed into the scale box leave its scale chosen
        Assert.Equal(new[] { "Page 1", "Page 2", "Page 3", "Page 4", "Page 3" }, Preview(x, d =>
        {
            Type("abc")(d);
            Assert.Equal("100%", Ui.Get<ComboBox>(d, "scalebox").SelectedItem);
        }));
        object n = N(x);
        PictureBox box = Ui.Get<PictureBox>(n, "pagebox");
        int w = box.Width;
        Ui.Call(box, "OnClick", EventArgs.Empty);
        Assert.True(box.Width > w);
        Ui.Call(box, "OnClick", EventArgs.Empty);
        Assert.Equal(w, box.Width);
        // two pages wide as well, sheet 1 takes 3 pages down its left columns, then 3 down its right
        for (int i = 1; i < 10; i++) Ui.Grid(x, 0)[i, 99].Value = "z";
        Assert.Equal(new[] { "Page 1", "Page 2", "Page 3", "Page 4", "Page 5", "Page 6", "Page 7", "Page 6" }, Preview(x, null));
        x.Hide();
    }

    // Text typed into the print dialog's scale box, key by key.
    static Action<object> Type(string text)
    {
        return n =>
        {
            ComboBox box = Ui.Get<ComboBox>(n, "scalebox");
            box.Focus();
            foreach (char c in text) Ui.Key(box, 0x102, c);
        };
    }

    // Opens File > Print, lets before set up the dialog, presses Print and cancels the print
    // dialog; with no printer here, the pages the PrintDocument would ask PrintPage for are then
    // drawn on a bitmap. Returns their count.
    static int Printed(XSheet x, Action<object> before)
    {
        var seen = Ui.Modal(() => Ui.Menu(x, "File", "Print").PerformClick(), f =>
        {
            if (before != null) before(N(x));
            Ui.Find<Button>(f, "Print").PerformClick();
            f.Close();
        }, dialog =>
        {
            // The print dialog (Mono's form keeps it in owner) sets up the job's own document.
            Assert.NotNull(Ui.Get(Ui.Get(dialog, "owner"), "Document"));
            dialog.Close();
        });
        Assert.Equal(2, seen.Count);
        int count = 0;
        using (var bmp = new Bitmap(850, 1100))
        using (Graphics g = Graphics.FromImage(bmp))
        {
            var e = new PrintPageEventArgs(g, new Rectangle(68, 68, 714, 964), new Rectangle(0, 0, 850, 1100), new PageSettings());
            do { e.HasMorePages = false; Ui.Call(N(x), "PrintPage", x, e); count++; } while (e.HasMorePages && count < 20);
        }
        return count;
    }

    [Fact]
    public void PrintHandsEachPageToThePrintDocument()
    {
        XSheet x = Filled();
        for (int i = 1; i < 10; i++) Ui.Grid(x, 0)[i, 99].Value = "z";   // two pages wide
        // sheet 1 is 3 pages down by 2 across; empty sheet 2 gives its name alone; sheet 3 one page
        Assert.Equal(8, Printed(x, null));
        Assert.Equal(8, Printed(x, Type("abc")));
        x.Hide();
    }

    [Fact]
    public void PrintWithoutTrimmingTakesTheSheetUpToItsLastRow()
    {
        XSheet x = Filled();
        Assert.Equal(6, Printed(x, n =>
        {
            Ui.Get<CheckBox>(n, "cb_trim").Checked = false;
            Ui.Get<CheckBox[]>(n, "cb_sheet")[1].Checked = false;
            Ui.Get<CheckBox[]>(n, "cb_sheet")[2].Checked = false;
        }));   // all 10 columns and 100 rows: 2 across by 3 down
        Assert.Equal(new[] { 0, 0, 9, 99 }, Ui.Get<int[]>(N(x), "range"));
        x.Hide();
    }

    [Fact]
    public void PrintAndPreviewEndWithTheRowAndColumnThatCrossTheMargins()
    {
        XSheet x = Ui.Start();
        Ui.Modal(() => Ui.Menu(x, "File", "Print").PerformClick(), f => f.Close());
        object n = N(x);
        DataGridView g = Ui.Grid(x, 0);
        int margin = (int)(0.08 * Ui.Get<int>(n, "pagewidth"));
        // as many rows and columns as a page takes, the last of each crossing its margin
        int rows = (Ui.Get<int>(n, "pageheight") - 2 * margin) / g.Rows[0].Height + 1;
        int cols = (Ui.Get<int>(n, "pagewidth") - 2 * margin) / g.Columns[0].Width + 1;
        for (int j = 0; j < rows; j++) g[0, j].Value = "r" + j;
        for (int i = 0; i < cols; i++) g[i, 0].Value = "c" + i;
        Action<object> firstSheet = d =>
        {
            Ui.Get<CheckBox[]>(d, "cb_sheet")[1].Checked = false;
            Ui.Get<CheckBox[]>(d, "cb_sheet")[2].Checked = false;
        };
        Assert.Equal(1, Printed(x, firstSheet));
        Assert.Equal(new[] { "Page 1", "Page 1" }, Preview(x, firstSheet));
        x.Hide();
    }

    [Fact]
    public void PrintPreviewOfASelectionAndOfASheetWithoutOne()
    {
        XSheet x = Filled();
        DataGridView g = Ui.Grid(x, 0);
        g.ClearSelection();
        g[0, 5].Selected = true; g[0, 6].Selected = true;
        Action<object> onlySelection = n =>
        {
            Ui.Get<CheckBox[]>(n, "cb_selection")[0].Checked = true;
            Ui.Get<CheckBox[]>(n, "cb_sheet")[1].Checked = false;
            Ui.Get<CheckBox[]>(n, "cb_sheet")[2].Checked = false;
        };
        // one page, so Next is off from the start
        Assert.Equal(new[] { "Page 1", "Page 1" }, Preview(x, onlySelection));
        // with nothing selected the whole sheet is previewed; an empty last sheet gives a page with
        // its name alone, where Next stops
        g.ClearSelection();
        Assert.Equal(new[] { "Page 1", "Page 2", "Page 3", "Page 4", "Page 3" },
            Preview(x, n => Ui.Get<CheckBox[]>(n, "cb_sheet")[1].Checked = true));
        x.Hide();
    }
}
