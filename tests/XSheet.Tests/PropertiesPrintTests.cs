using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;
using Xunit;

// Jobs 5 and 6: File > Print (sheets or selection, preview pages, next, previous, zoom, printing
// the pages) and File > Properties (fields, statistics, OK applies, saved in .xs).
public class PropertiesPrintTests
{
    static ToolStripMenuItem Menu(XSheet x, string item)
    {
        foreach (ToolStripItem i in ((ToolStripMenuItem)x.MainMenuStrip.Items[0]).DropDownItems)
            if (i.Text == item) return (ToolStripMenuItem)i;
        throw new ArgumentException(item);
    }

    static TabPage Tab(Form f, string text)
    {
        foreach (TabPage t in ((TabControl)f.Controls[0]).TabPages) if (t.Text == text) return t;
        throw new ArgumentException(text);
    }

    // The n object that the print dialog's buttons are hooked to.
    static object PrintHandlers(XSheet x)
    {
        Button print = Ui.Find<Button>(Ui.Get<Form>(x, "printframe"), "Print");
        var events = (System.ComponentModel.EventHandlerList)Ui.Get(print, "Events");
        object key = Ui.Get(typeof(Control), "ClickEvent") ?? Ui.Get(typeof(Control), "EventClick");
        return ((Delegate)events[key]).Target;
    }

    [Fact]
    public void PropertiesShowFieldsAndStatisticsAndOkAppliesAndIsSaved()
    {
        XSheet x = Ui.Start();
        Ui.Grid(x, 0)[0, 0].Value = "ab1";
        Ui.Grid(x, 0)[1, 2].Value = "2.5";
        Ui.Grid(x, 1)[0, 0].Value = "x";
        string stats = null, cols = null;
        Ui.Modal(() => Menu(x, "Properties").PerformClick(), f =>
        {
            stats = Ui.Texts(Tab(f, "Statistics"));
            cols = Ui.Get<TextBox>(x, "t_cols").Text;
            Ui.Get<TextBox>(x, "t_title").Text = "Budget";
            Ui.Get<TextBox>(x, "t_rows").Text = "150";
            Ui.Get<TextBox>(x, "cellR").Text = "200";
            Ui.Find<Button>(f, "OK").PerformClick();
        });
        Assert.Contains("Sheet1 2 Sheet2 1 Sheet3 0", stats.Replace("  ", " "));
        Assert.Equal("10", cols);
        Assert.Equal(151, Ui.Grid(x, 2).RowCount);
        Assert.Equal(200, Ui.Grid(x, 0)[3, 3].Style.BackColor.R);

        string file = Path.Combine(Path.GetTempPath(), "h3props.xs");
        Ui.Set(x, "filepath", file);
        Ui.Call(x, "saveFile", file, true);
        XSheet y = Ui.Start();
        Ui.Set(y, "filepath", file);
        Ui.Call(y, "loadFile");
        Assert.Equal("Budget", Ui.Get<string>(Ui.Get(y, "filesettings"), "Title"));
        Assert.Equal(200, Ui.Get<DataGridViewCellStyle>(y, "style0").BackColor.R);
        x.Hide(); y.Hide();
    }

    [Fact]
    public void PropertiesTakeBadColoursQuietlyAndRefuseRowsOutOfRange()
    {
        XSheet x = Ui.Start();
        var seen = Ui.Modal(() => Menu(x, "Properties").PerformClick(), f =>
        {
            // typing a channel value over 255 or a letter leaves the last valid colour
            Ui.Get<TextBox>(x, "textR").Text = "300";
            Ui.Get<TextBox>(x, "textG").Text = "a";
            Assert.Equal(Color.Black.ToArgb(), Ui.Get<Panel>(x, "textP").BackColor.ToArgb());
            Ui.Get<TextBox>(x, "t_rows").Text = "50";
            Ui.Find<Button>(f, "OK").PerformClick();
            f.Close();
        });
        Assert.Contains("between 100 and 10,000", seen[1]);
        Assert.Equal(101, Ui.Grid(x, 0).RowCount);
        x.Hide();
    }

    [Fact]
    public void PropertiesOkKeepsTheWorkbookFontSize()
    {
        XSheet x = Ui.Start();
        var style0 = Ui.Get<DataGridViewCellStyle>(x, "style0");
        style0.Font = new Font(style0.Font.FontFamily, 14, style0.Font.Style);
        Ui.Modal(() => Menu(x, "Properties").PerformClick(), f => Ui.Find<Button>(f, "OK").PerformClick());
        Assert.Equal(14, Ui.Get<DataGridViewCellStyle>(x, "style0").Font.Size);
        x.Hide();
    }

    [Fact]
    public void PrintPreviewShowsEveryCheckedSheetOverItsPagesWithNextPreviousAndZoom()
    {
        XSheet x = Ui.Start();
        for (int j = 0; j < 100; j++) Ui.Grid(x, 0)[0, j].Value = "r" + j;
        Ui.Grid(x, 2)[1, 1].Value = "last";
        var pages = new System.Collections.Generic.List<string>();
        bool nextAtEnd = true, zoomed = false;
        Ui.Modal(() => Menu(x, "Print").PerformClick(), f =>
        {
            Ui.Find<Button>(f, "Preview").PerformClick();
            f.Close();
        }, p =>
        {
            Button next = Ui.Find<Button>(p, "Next Page");
            Label pnum = (Label)next.Parent.Controls[2];
            PictureBox box = (PictureBox)((Panel)p.Controls[1]).Controls[0];
            pages.Add(pnum.Text);
            while (next.Enabled && pages.Count < 10) { next.PerformClick(); pages.Add(pnum.Text); }
            nextAtEnd = next.Enabled;
            Ui.Find<Button>(p, "Previous Page").PerformClick();
            pages.Add(pnum.Text);
            int w = box.Width;
            Ui.Call(box, "OnClick", EventArgs.Empty);
            zoomed = box.Width > w;
            p.Close();
        });
        // sheet 1 needs 3 pages of 100 rows (about 40 a page), sheet 3 one page; sheet 2 is empty
        Assert.Equal(new[] { "Page 1", "Page 2", "Page 3", "Page 4", "Page 3" }, pages);
        Assert.False(nextAtEnd);
        Assert.True(zoomed);
        x.Hide();
    }

    [Fact]
    public void PrintHandsEachPageToThePrintDocument()
    {
        XSheet x = Ui.Start();
        for (int j = 0; j < 100; j++) Ui.Grid(x, 0)[0, j].Value = "r" + j;
        Ui.Modal(() => Menu(x, "Print").PerformClick(), f => f.Close());
        object n = PrintHandlers(x);
        // Print lays out from the first checked sheet; the print dialog is left out here
        Ui.Set(n, "idx", 0); Ui.Set(n, "range", null); Ui.Set(n, "scale", 100);
        int count = 0;
        using (var bmp = new Bitmap(850, 1100))
        using (Graphics g = Graphics.FromImage(bmp))
        {
            var e = new PrintPageEventArgs(g, new Rectangle(0, 0, 850, 1100), new Rectangle(0, 0, 850, 1100), new PageSettings());
            do { e.HasMorePages = false; Ui.Call(n, "PrintPage", x, e); count++; } while (e.HasMorePages && count < 10);
        }
        Assert.Equal(3, count);
        x.Hide();
    }

    [Fact]
    public void PrintPreviewOfASelectionAndOfAnEmptySelection()
    {
        XSheet x = Ui.Start();
        DataGridView g = Ui.Grid(x, 0);
        for (int j = 0; j < 100; j++) g[0, j].Value = "r" + j;
        g.ClearSelection();
        g[0, 5].Selected = true; g[0, 6].Selected = true;
        string one = null, none = null;
        Action<Form> preview = f =>
        {
            var boxes = (Panel)f.Controls[4];
            ((CheckBox)boxes.Controls[1]).Checked = true;   // sheet 1: "Print selection"
            Ui.Find<Button>(f, "Preview").PerformClick();
            f.Close();
        };
        Action<Form> read = p => { one = one ?? Ui.Find<Button>(p, "Next Page").Enabled + ""; p.Close(); };
        Ui.Modal(() => Menu(x, "Print").PerformClick(), preview, read);
        g.ClearSelection();
        Ui.Modal(() => Menu(x, "Print").PerformClick(), f => { Ui.Find<Button>(f, "Preview").PerformClick(); f.Close(); },
            p => { none = Ui.Find<Button>(p, "Next Page").Enabled + ""; p.Close(); });
        Assert.NotNull(one);
        Assert.NotNull(none);
        x.Hide();
    }
}
