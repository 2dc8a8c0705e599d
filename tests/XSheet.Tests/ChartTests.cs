/*
 * xUnit tests that drive the chart dialog opened by Tools > Plot on a started XSheet window. Each
 * test fills cells, reaches the dialog object through its Plot button's Click handler, sets that
 * object's controls by their field names, presses the dialog's buttons, and then checks the drawn
 * image, the dialog's controls or the chart records kept in the window's chartlist. Setup and
 * Click are the common steps. Order matters inside a session, because later plots, loads and
 * deletes act on the named charts stored by earlier ones. Every test hides the window at its end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class ChartTests
{
    /// <summary>The dialog's ChartDialog, the target of its Plot button's handler.</summary>
    static object Dialog(Form f)
    {
        // Control keeps its handlers in the protected Events list under a private static key
        // object, and a handler's Target is the instance that subscribed it, which is how the
        // dialog is reached from its button.
        Button ok = Ui.Find<Button>(f, "Plot");
        var events = (EventHandlerList)Ui.Get(ok, "Events");
        object key;
        // The first field name is tried, and the second only when the first throws
        // MissingMemberException.
        try { key = Ui.Get(typeof(Control), "ClickEvent"); } catch (MissingMemberException) { key = Ui.Get(typeof(Control), "EventClick"); }
        // Only the first subscriber is taken, so the dialog's handler has to be the first one
        // added to the Plot button's Click.
        return events[key].GetInvocationList()[0].Target;
    }

    static T C<T>(object cd, string name) { return Ui.Get<T>(cd, name); }

    /// <summary>Sheet 1: A = domain 3,1,2,5,4; B = 10..50; C = 5..1 (rows 1 to 5).</summary>
    static XSheet Filled()
    {
        XSheet x = Ui.Start();
        DataGridView g = Ui.Grid(x, 0);
        int[] dom = { 3, 1, 2, 5, 4 };
        // Row j gets A = dom[j], B = 10*(j+1) and C = 5-j, all as strings; for j = 0 that is 3, 10
        // and 5, and for j = 4 it is 4, 50 and 1.
        for (int j = 0; j < 5; j++)
        {
            g[0, j].Value = "" + dom[j];
            g[1, j].Value = "" + (10 * (j + 1));
            g[2, j].Value = "" + (5 - j);
        }
        return x;
    }

    /// <summary>Columns first..last, rows 1..5 on sheet 1, named name.</summary>
    static void Setup(object cd, int first, int last, string name)
    {
        // The column boxes take zero-based column indices (0 is A), while the row boxes take
        // one-based row numbers as text, so rows 1 to 5 cover the grid rows 0 to 4 that Filled
        // wrote.
        C<ComboBox>(cd, "sheetbox").SelectedIndex = 0;
        C<ComboBox>(cd, "col1box").SelectedIndex = first;
        C<ComboBox>(cd, "col2box").SelectedIndex = last;
        C<TextBox>(cd, "row1box").Text = "1";
        C<TextBox>(cd, "row2box").Text = "5";
        C<TextBox>(cd, "tb_name").Text = name;
    }

    /// <summary>Shows the tab page of the button, as a user would, and clicks it.</summary>
    static void Click(Form f, string text)
    {
        Button b = Ui.Find<Button>(f, text);
        // PerformClick raises Click only when the button can be selected, and a button on a tab
        // page that is not shown is not visible, so its page is selected first.
        TabPage page = (TabPage)b.Parent;
        ((TabControl)page.Parent).SelectedTab = page;
        b.PerformClick();
    }

    static object Chart(XSheet x, string name)
    {
        // A linear search by name; null means that no chart of that name is stored, which the
        // tests use to check a deletion.
        foreach (object c in Ui.Get<ArrayList>(x, "chartlist")) if ((string)Ui.Get(c, "name") == name) return c;
        return null;
    }

    static bool HasColor(Image img, Color c)
    {
        // The cast throws unless the image is a Bitmap; colours are compared by ARGB value,
        // because Color equality also compares names and would miss a named colour drawn as plain
        // pixels.
        Bitmap b = (Bitmap)img;
        for (int i = 0; i < b.Width; i++)
            for (int j = 0; j < b.Height; j++)
                if (b.GetPixel(i, j).ToArgb() == c.ToArgb()) return true;
        return false;
    }

    [Fact]
    public void PlotLineBarPieThenLoadAndDeleteNamedCharts()
    {
        XSheet x = Filled();
        var got = new List<string>();
        // The dialog's controls keep their values between plots, so each later step only changes
        // what differs from the step before.
        Ui.Modal(() => Ui.Menu(x, "Tools", "Plot").PerformClick(), f =>
        {
            object cd = Dialog(f);
            PictureBox plot = C<PictureBox>(cd, "plot");
            Color[] colors = C<Color[]>(cd, "scolors");
            Setup(cd, 0, 2, "lines");
            C<CheckBox>(cd, "cb_domain").Checked = true;
            C<ComboBox>(cd, "domainbox").SelectedIndex = 0;
            C<TextBox>(cd, "tb_title").Text = "Sales";
            C<CheckBox>(cd, "cb_grid").Checked = true;
            Click(f, "Plot");
            // the series B and C (A is their domain) are drawn in their colours
            got.Add("line " + HasColor(plot.Image, colors[1]) + HasColor(plot.Image, colors[2]));
            C<RadioButton>(cd, "rb_bar").Checked = true;
            Setup(cd, 1, 2, "bars");
            Click(f, "Plot");
            got.Add("bar " + HasColor(plot.Image, colors[1]));
            C<RadioButton>(cd, "rb_pie").Checked = true;
            Setup(cd, 1, 1, "pie");
            Click(f, "Plot");
            // slices take the colours of the rows
            got.Add("pie " + HasColor(plot.Image, colors[4]));
            ComboBox names = C<ComboBox>(cd, "namebox");
            // After a plot the name box selects the chart just plotted, so the last plot leaves
            // pie selected.
            got.Add("selected " + names.SelectedItem);
            names.SelectedItem = "lines";
            // Load puts the stored settings of lines back into the controls that the bar and pie
            // plots changed, for example col2box goes from the pie's 1 back to 2.
            Click(f, "Load");
            got.Add("loaded " + C<RadioButton>(cd, "rb_line").Checked + " " + C<TextBox>(cd, "tb_title").Text
                + " " + C<CheckBox>(cd, "cb_domain").Checked + " " + C<ComboBox>(cd, "col2box").SelectedIndex);
            // Delete removes the chart selected in the name box, which is still lines.
            Click(f, "Delete");
            got.Add("names " + string.Join(",", names.Items.Cast<object>()));
            f.Close();
        });
        Assert.Equal(new[] { "line TrueTrue", "bar True", "pie True", "selected pie", "loaded True Sales True 2", "names bars,pie" }, got);
        Assert.Null(Chart(x, "lines"));
        // Each stored chart records its kind as a number: the bar chart as 1 and the pie as 2.
        Assert.Equal(1, Ui.Get(Chart(x, "bars"), "type"));
        Assert.Equal(2, Ui.Get(Chart(x, "pie"), "type"));
        x.Hide();
    }

    [Fact]
    public void ChartPlottedAgainUnderItsNameIsUpdatedAndLoadsWithTitleAndBounds()
    {
        XSheet x = Filled();
        var got = new List<string>();
        Ui.Modal(() => Ui.Menu(x, "Tools", "Plot").PerformClick(), f =>
        {
            object cd = Dialog(f);
            // Plotting twice under c and twice under p stores two charts, not four: a plot under
            // an existing name replaces that chart, so the later titles second and pie two are the
            // ones kept.
            Setup(cd, 1, 2, "c");
            C<TextBox>(cd, "x1box").Text = "0";
            C<TextBox>(cd, "tb_title").Text = "first";
            C<ComboBox>(cd, "style1box").SelectedIndex = 1;
            Click(f, "Plot");
            C<TextBox>(cd, "tb_title").Text = "second";
            C<TextBox>(cd, "tb_xlabel").Text = "days";
            Click(f, "Plot");
            C<RadioButton>(cd, "rb_pie").Checked = true;
            Setup(cd, 1, 2, "p");
            Click(f, "Plot");
            C<TextBox>(cd, "tb_title").Text = "pie two";
            Click(f, "Plot");
            C<RadioButton>(cd, "rb_line").Checked = true;
            // The controls are cleared or changed before c is loaded, so the values read after
            // Load can only come from the stored chart: x1box returns as 0 and style1box's index 1
            // as Solid Line.
            C<TextBox>(cd, "tb_title").Text = "";
            C<TextBox>(cd, "x1box").Text = "";
            C<ComboBox>(cd, "namebox").SelectedItem = "c";
            Click(f, "Load");
            got.Add(C<TextBox>(cd, "tb_title").Text + "|" + C<TextBox>(cd, "tb_xlabel").Text + "|" + C<TextBox>(cd, "x1box").Text
                + "|" + C<ComboBox>(cd, "style1box").SelectedItem);
            f.Close();
        });
        Assert.Equal(2, Ui.Get<ArrayList>(x, "chartlist").Count);
        Assert.Equal("second", Ui.Get(Chart(x, "c"), "title"));
        Assert.Equal("pie two", Ui.Get(Chart(x, "p"), "title"));
        Assert.Equal("second|days|0|Solid Line", got[0]);
        x.Hide();
    }

    [Fact]
    public void DialogOpensOverAWiderSheetWithAColumnPastTheFirstSheetsSelected()
    {
        XSheet x = Ui.Start();
        DataGridView g = Ui.Grid(x, 1);
        // width is the first sheet's column count, which is also the index of the column added to
        // the second sheet.
        int width = Ui.Grid(x, 0).ColumnCount;
        // as Import widens a sheet to its start cell
        g.Columns.Add("K", "K");
        // Each added cell gets its own clone of style0 rather than sharing one style object.
        for (int j = 0; j < g.RowCount; j++) g[width, j].Style = Ui.Get<DataGridViewCellStyle>(x, "style0").Clone();
        Ui.Get<TabControl>(x, "tabcontrol").SelectedIndex = 1;
        // DoEvents lets the tab switch be processed before the selection is made and the dialog
        // opens.
        Application.DoEvents();
        Ui.Select(g, width, 1, width, 2);
        string got = null;
        Ui.Modal(() => Ui.Menu(x, "Tools", "Plot").PerformClick(), f =>
        {
            object cd = Dialog(f);
            got = C<ComboBox>(cd, "col2box").Items.Count + " " + C<ComboBox>(cd, "col2box").SelectedIndex + " " + C<ComboBox>(cd, "sheetbox").SelectedIndex;
            f.Close();
        });
        // col2box holds width entries, one fewer than the widened sheet's columns, so the selected
        // column has no entry and the box falls to index 0, while sheetbox shows sheet index 1,
        // the one in view.
        Assert.Equal(width + " 0 1", got);
        x.Hide();
    }

    [Fact]
    public void ChartPrintDialogIsGivenTheChartsDocument()
    {
        XSheet x = Filled();
        object document = null;
        Ui.Modal(() => Ui.Menu(x, "Tools", "Plot").PerformClick(), f =>
        {
            object cd = Dialog(f);
            Setup(cd, 1, 2, "");
            Click(f, "Plot");
            Click(f, "Print");
            f.Close();
        }, d =>
        {
            // no printer here: the dialog is cancelled after its document is read
            document = Ui.Get(Ui.Get(d, "owner"), "Document");
            d.Close();
        });
        // A null Document here means the print dialog was opened without the chart's print
        // document.
        Assert.NotNull(document);
        x.Hide();
    }

    [Fact]
    public void ChartFromAnotherSheetKeepsAndLoadsItsSheet()
    {
        XSheet x = Ui.Start();
        for (int j = 0; j < 5; j++) { Ui.Grid(x, 1)[1, j].Value = "" + (j + 1); Ui.Grid(x, 1)[2, j].Value = "" + (9 - j); }
        int loaded = -1;
        Ui.Modal(() => Ui.Menu(x, "Tools", "Plot").PerformClick(), f =>
        {
            object cd = Dialog(f);
            Setup(cd, 1, 2, "bars");
            C<RadioButton>(cd, "rb_bar").Checked = true;
            // Setup sets sheetbox to 0, so sheet 1 has to be chosen after it; the other way round
            // Setup would undo the choice.
            C<ComboBox>(cd, "sheetbox").SelectedIndex = 1;
            Click(f, "Plot");
            C<RadioButton>(cd, "rb_pie").Checked = true;
            Setup(cd, 1, 1, "pie");
            C<ComboBox>(cd, "sheetbox").SelectedIndex = 1;
            Click(f, "Plot");
            // The sheet box is moved to 0 before loading, so loaded = 1 shows that Load puts back
            // the chart's own sheet.
            C<ComboBox>(cd, "sheetbox").SelectedIndex = 0;
            C<ComboBox>(cd, "namebox").SelectedItem = "bars";
            Click(f, "Load");
            loaded = C<ComboBox>(cd, "sheetbox").SelectedIndex;
            f.Close();
        });
        Assert.Equal(1, loaded);
        Assert.Equal(new object[] { 1, 1 }, new[] { Ui.Get(Chart(x, "bars"), "sheet"), Ui.Get(Chart(x, "pie"), "sheet") });
        x.Hide();
    }

    [Fact]
    public void ChartSurvivesSaveAndOpenOfTheWorkbook()
    {
        XSheet x = Filled();
        Ui.Modal(() => Ui.Menu(x, "Tools", "Plot").PerformClick(), f =>
        {
            object cd = Dialog(f);
            // domain A lies left of the plotted columns B..C
            Setup(cd, 1, 2, "kept");
            C<CheckBox>(cd, "cb_domain").Checked = true;
            C<ComboBox>(cd, "domainbox").SelectedIndex = 0;
            C<TextBox>(cd, "tb_title").Text = "Sales";
            C<TextBox>(cd, "tb_ylabel").Text = "units";
            Click(f, "Plot");
            f.Close();
        });
        string path = Path.Combine(Path.GetTempPath(), "charttest.xs");
        Ui.Set(x, "filepath", path);
        // The chart list is emptied after the save and before the load, so the chart named kept
        // can only come from the file.
        Ui.Call(x, "saveFile", 2, false);
        Ui.Get<ArrayList>(x, "chartlist").Clear();
        Ui.Call(x, "loadFile");
        File.Delete(path);
        object c = Chart(x, "kept");
        // Title, ylabel, domaincol, col1 and col2 are joined by bars: Sales, units, column A as 0,
        // and B..C as 1 and 2.
        Assert.Equal("Sales|units|0|1|2", Ui.Get(c, "title") + "|" + Ui.Get(c, "ylabel") + "|" + Ui.Get(c, "domaincol")
            + "|" + Ui.Get(c, "col1") + "|" + Ui.Get(c, "col2"));
        x.Hide();
    }

    [Fact]
    public void MistakesInTheSetupGiveTheirMessages()
    {
        XSheet x = Filled();
        var messages = new List<string>();
        // Each message box is recorded as its caption and text, then closed so that the next step
        // can run.
        Action<Form> answer = m => { messages.Add(m.Text + ": " + Ui.Get(m, "msgbox_text")); m.Close(); };
        Ui.Modal(() => Ui.Menu(x, "Tools", "Plot").PerformClick(), f =>
        {
            object cd = Dialog(f);
            // clicked after this step returns, so that the message boxes come up as the next steps
            f.BeginInvoke((Action)(() =>
            {
                try
                {
                    Setup(cd, 1, 2, "");
                    // SelectedIndex -1 leaves no sheet chosen, the first of the three setup
                    // mistakes.
                    C<ComboBox>(cd, "sheetbox").SelectedIndex = -1;
                    Click(f, "Plot");
                    Setup(cd, 1, 2, "");
                    // one past the last row of the sheet
                    C<TextBox>(cd, "row2box").Text = "" + (Ui.Grid(x, 0).RowCount + 1);
                    Click(f, "Plot");
                    C<RadioButton>(cd, "rb_pie").Checked = true;
                    Setup(cd, 1, 1, "");
                    // The pie chart checks its last row as well and gives the same message as the
                    // line chart.
                    C<TextBox>(cd, "row2box").Text = "" + (Ui.Grid(x, 0).RowCount + 1);
                    Click(f, "Plot");
                }
                catch (Exception e) { messages.Add(e.GetType().Name); }
                finally { f.Close(); }
            }));
        }, answer, answer, answer);
        Assert.Equal(new[] { "Error: Sheet is not selected!", "Error: Invalid last row specified!", "Error: Invalid last row specified!" }, messages);
        x.Hide();
    }

    [Fact]
    public void CoordinatesShowUnderTheMouseForSmallRanges()
    {
        XSheet x = Ui.Start();
        DataGridView g = Ui.Grid(x, 0);
        // Column A gets 0.1, 0.2, 0.3 and column B 0.01, 0.02, 0.03; the ranges asserted below, 0
        // to 0.4 and 0 to 0.04, are a little wider than the data.
        for (int j = 0; j < 3; j++) { g[0, j].Value = "0." + (j + 1); g[1, j].Value = "0.0" + (j + 1); }
        string shown = null;
        Ui.Modal(() => Ui.Menu(x, "Tools", "Plot").PerformClick(), f =>
        {
            object cd = Dialog(f);
            Setup(cd, 0, 1, "");
            C<TextBox>(cd, "row2box").Text = "3";
            C<CheckBox>(cd, "cb_domain").Checked = true;
            C<ComboBox>(cd, "domainbox").SelectedIndex = 0;
            Click(f, "Plot");
            PictureBox plot = C<PictureBox>(cd, "plot");
            // OnMouseMove is the protected method that raises MouseMove; calling it with the point
            // (100, 100) stands for the mouse moving over the plot.
            Ui.Call(plot, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 100, 100, 0));
            shown = C<StatusBarPanel>(cd, "sbpanel1").Text;
            f.Close();
        });
        // The status text is expected as x and y split by one comma, each read with double.Parse
        // in the current culture.
        string[] xy = shown.Split(',');
        Assert.Equal(2, xy.Length);
        Assert.InRange(double.Parse(xy[0]), 0.0, 0.4);
        Assert.InRange(double.Parse(xy[1]), 0.0, 0.04);
        x.Hide();
    }

    [Fact]
    public void StylePanelShowsLabelsOfTheSheetColumnsAndSkipsTheDomain()
    {
        XSheet x = Filled();
        var got = new List<string>();
        Ui.Modal(() => Ui.Menu(x, "Tools", "Plot").PerformClick(), f =>
        {
            object cd = Dialog(f);
            // slabels is indexed by sheet column, so slabels[2] is the label of column C; with
            // columns B..C, labelbox[0] is B and labelbox[1] is C, which therefore shows Cost.
            C<string[]>(cd, "slabels")[2] = "Cost";
            C<ComboBox>(cd, "col1box").SelectedIndex = 1;
            C<ComboBox>(cd, "col2box").SelectedIndex = 2;
            got.Add(C<TextBox[]>(cd, "labelbox")[1].Text);
            // With B (index 1) as the domain, B's box is skipped and left null while C's box keeps
            // Cost.
            C<ComboBox>(cd, "domainbox").SelectedIndex = 1;
            C<CheckBox>(cd, "cb_domain").Checked = true;
            TextBox[] boxes = C<TextBox[]>(cd, "labelbox");
            got.Add((boxes[0] == null) + " " + (boxes[1] == null ? "none" : boxes[1].Text));
            // the pie rows run from the one-based first row to the sheet's last row
            C<RadioButton>(cd, "rb_pie").Checked = true;
            C<TextBox>(cd, "row1box").Text = "1";
            C<TextBox>(cd, "row2box").Text = "" + Ui.Grid(x, 0).RowCount;
            // A pie has one label box for each row, so from row 1 to the last row the count equals
            // the sheet's RowCount.
            got.Add("pie rows " + (C<TextBox[]>(cd, "labelbox").Length == Ui.Grid(x, 0).RowCount));
            f.Close();
        });
        Assert.Equal(new[] { "Cost", "True Cost", "pie rows True" }, got);
        x.Hide();
    }
}
