/*
 * xUnit tests of workbook files in a started XSheet window: opening .xs and CSV files, the
 * recent-files menu, Save and Save As in their modes and formats, Import of delimited text and the
 * Sort dialog. Files are written to one temporary folder, a menu item or button is clicked, and
 * the forms that come up are answered by actions built from FileName, Import and Sort. These
 * actions find controls by their label, width, type or place in the form's Controls list. Each
 * test then checks cells, tab names, the saved text, or fields such as filepath and modified.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

// Jobs 3, 4, 14 and 15: Open (.xs, .csv, recent files), Save and Save As, Import and Sort.
public class FileTests
{
    // Answers an open or save file dialog with a full file name.
    static Action<Form> FileName(string path)
    {
        return f =>
        {
            // The file name box is taken as the ComboBox level with the File name: label, so the
            // same action serves an open dialog and a save dialog.
            Label label = Ui.Find<Label>(f, "File name:");
            foreach (Control c in f.Controls)
                if (c is ComboBox && c.Top == label.Top) c.Text = path;
            (Ui.Find<Button>(f, "Save") ?? Ui.Find<Button>(f, "Open")).PerformClick();
        };
    }

    static string Temp(string name)
    {
        // CreateDirectory does nothing when the folder exists, so every call returns a path in a
        // folder that is there.
        string dir = Path.Combine(Path.GetTempPath(), "xsheet-filetests");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, name);
    }

    // The Import dialog: file or clipboard text, target sheet and cell, delimiters, then Load and Import.
    static Action<Form> Import(string file, int sheet, string cell, params string[] delims)
    {
        return f =>
        {
            ImportSetup(f, file, sheet, cell, delims);
            Ui.Find<Button>(f, "Load").PerformClick();
            Ui.Find<Button>(f, "Import").PerformClick();
        };
    }

    static void ImportSetup(Form f, string file, int sheet, string cell, string[] delims)
    {
        {
            TextBox filebox = null, cellbox = null;
            foreach (Control c in f.Controls)
                if (c is TextBox) { if (c.Width > 300) filebox = (TextBox)c; else cellbox = (TextBox)c; }
            filebox.Text = file;
            // The first ComboBox in the dialog's controls chooses the target sheet by zero-based
            // index.
            Ui.Controls<ComboBox>(f)[0].SelectedIndex = sheet;
            cellbox.Text = cell;
            ListBox list = null, items = null;
            foreach (Control c in f.Controls)
                if (c is ListBox) { if (list == null) list = (ListBox)c; else items = (ListBox)c; }
            foreach (string d in delims)
            {
                // Each delimiter is selected on its own and added: a one-character name is looked
                // up as a char, a longer one such as TAB as a string, and a name not in the list
                // gives index -1, which selects nothing.
                list.ClearSelected();
                list.SelectedIndex = d.Length == 1 ? list.Items.IndexOf(d[0]) : list.Items.IndexOf(d);
                Ui.Find<Button>(f, "Add").PerformClick();
            }
        }
    }

    // The Sort dialog on the current sheet: columns by index, rows as the row headers number them.
    static Action<Form> Sort(int left, int right, string upper, string lower, int col, bool asc, bool numeric)
    {
        return f =>
        {
            var boxes = new System.Collections.Generic.List<ComboBox>();
            var texts = new System.Collections.Generic.List<TextBox>();
            foreach (Control c in f.Controls)
            {
                if (c is ComboBox) boxes.Add((ComboBox)c);
                if (c is TextBox) texts.Add((TextBox)c);
            }
            // ComboBoxes are taken in the form's Controls order: 1 is the left column, 2 the right
            // column and 3 the sort column, all zero-based, while 0 is left as it is; the first
            // two TextBoxes take the upper and lower rows as one-based text.
            boxes[1].SelectedIndex = left;
            boxes[2].SelectedIndex = right;
            boxes[3].SelectedIndex = col;
            texts[0].Text = upper;
            texts[1].Text = lower;
            Ui.Find<CheckBox>(f, "Sort Ascending").Checked = asc;
            Ui.Find<CheckBox>(f, "Numeric Sort").Checked = numeric;
            Ui.Find<Button>(f, "OK").PerformClick();
        };
    }

    [Fact]
    public void OpenLoadsAnXsWorkbook()
    {
        string path = Temp("open.xs");
        // The text gives 2 sheets of 4 columns and 20 rows: sheet Data with column widths and two
        // cells, each a value and a position line, the second also with alignment, colours and
        // font; then sheet More and a script.
        File.WriteAllText(path, "<xsheet>\n<sheets>\n2\n<columns>\n4\n<rows>\n20\n<alignment>\n3\n" +
            "<backcolor>\n255,255,255\n<forecolor>\n0,0,0\n<font>\nArial,10,Regular\n<title>\nA #tag# B\n" +
            "<grid>\n<name>\nData\n<colwidth>\n90,80,70,60\n<cell>\nhello\n1,2\n</cell>\n" +
            "<cell>\nred\n0,0\n3\n255,0,0\n0,0,255\nArial,12,Bold\n</cell>\n</grid>\n" +
            "<grid>\n<name>\nMore\n<colwidth>\n50,50,50,50\n</grid>\n<script>\n@a=1\n</script>\n");
        XSheet x = Ui.Start();
        Ui.Modal(() => Ui.Menu(x, "File", "Open").PerformClick(), FileName(path));
        TabControl tabs = Ui.Get<TabControl>(x, "tabcontrol");
        Assert.Equal(new[] { "Data", "More" }, new[] { tabs.TabPages[0].Text, tabs.TabPages[1].Text });
        DataGridView g = Ui.Grid(x, 0);
        Assert.Equal(4, g.ColumnCount);
        Assert.Equal(90, g.Columns[0].Width);
        Assert.Equal("hello", Ui.V(g, 1, 2));
        Assert.Equal(System.Drawing.Color.FromArgb(255, 0, 0), g[0, 0].Style.BackColor);
        Assert.True(g[0, 0].Style.Font.Bold);
        Assert.Equal("@a=1", Ui.Get<string>(x, "script"));
        // The title A #tag# B in the file is expected back as A > B.
        Assert.Equal("A > B", Ui.Get<FileSettings>(x, "filesettings").Title);
        x.Hide();
    }

    [Fact]
    public void NewAndOpenFollowEachOtherAndRebuildTheSheets()
    {
        XSheet x = Ui.Start();
        for (int i = 0; i < 2; i++)
            Ui.Modal(() => Ui.Menu(x, "File", "New").PerformClick(), f => Ui.Find<Button>(f, "OK").PerformClick());
        Assert.Equal(3, Ui.Tabs(x).Length);
        string first = Temp("first.xs"), second = Temp("second.xs");
        const string head = "<alignment>\n3\n<backcolor>\n255,255,255\n<forecolor>\n0,0,0\n<font>\nArial,10,Regular\n";
        File.WriteAllText(first, "<xsheet>\n<sheets>\n1\n<columns>\n10\n<rows>\n20\n" + head + "<grid>\n<name>\nOne\n" +
            "<cell>\nold\n0,0\n</cell>\n</grid>\n");
        File.WriteAllText(second, "<xsheet>\n<sheets>\n2\n<columns>\n12\n<rows>\n30\n" + head + "<grid>\n<name>\nA\n" +
            "</grid>\n<grid>\n<name>\nB\n<cell>\nnew\n1,2\n</cell>\n</grid>\n");
        Ui.Modal(() => Ui.Menu(x, "File", "Open").PerformClick(), FileName(first));
        DataGridView old = Ui.Grid(x, 0);
        // The first workbook's grid is kept and its current cell set before and after the second
        // Open, so the test fails if that grid throws once it has been replaced.
        old.CurrentCell = old[3, 4];
        var seen = Ui.Modal(() => Ui.Menu(x, "File", "Open").PerformClick(), FileName(second));
        old.CurrentCell = old[2, 2];
        // Besides the file dialog no other form may come up.
        Assert.Single(seen);
        Assert.Equal(new[] { "A", "B" }, Ui.Tabs(x));
        Assert.Equal(12, Ui.Grid(x, 1).ColumnCount);
        Assert.Equal("new", Ui.V(Ui.Grid(x, 1), 1, 2));
        x.Hide();
    }

    static void Recent(XSheet x, string path)
    {
        // addFile puts the path into the recent menu, whose item with that text is then clicked;
        // if no item has that text, item stays null and the click throws.
        Ui.Call(x, "addFile", path);
        ToolStripMenuItem recent = Ui.Get<ToolStripMenuItem>(x, "m1_recent");
        ToolStripItem item = null;
        foreach (ToolStripItem i in recent.DropDownItems) if (i.Text == path) item = i;
        item.PerformClick();
    }

    [Fact]
    public void RecentFilesItemReopensACsvFile()
    {
        // The upper-case .CSV extension still opens as CSV.
        string path = Temp("recent.CSV");
        File.WriteAllText(path, "a,b\n1,2\n");
        XSheet x = Ui.Start();
        // the open workbook's values and styles, on the first sheet and the others, do not stay
        Ui.Grid(x, 0)[3, 5].Value = "old";
        Ui.Grid(x, 0)[0, 0].Style.BackColor = System.Drawing.Color.Yellow;
        Ui.Grid(x, 1)[0, 0].Value = "other";
        Recent(x, path);
        // The first line is not taken as a header: a,b lands in row 0 and 1,2 in row 1.
        Assert.Equal("b", Ui.V(Ui.Grid(x, 0), 1, 0));
        Assert.Equal("2", Ui.V(Ui.Grid(x, 0), 1, 1));
        Assert.Equal(path, Ui.Get<string>(x, "filepath"));
        Assert.Null(Ui.Grid(x, 0)[3, 5].Value);
        // The yellow cell's style compares equal to style0 after the file is opened.
        Assert.Equal(Ui.Get<DataGridViewCellStyle>(x, "style0"), Ui.Grid(x, 0)[0, 0].Style);
        Assert.Null(Ui.Grid(x, 1)[0, 0].Value);
        x.Hide();
    }

    [Fact]
    public void FilesThatAreNotLoadedDoNotBecomeTheWorkbookPath()
    {
        string path = Temp("notes.txt"), kept = Temp("kept.xs");
        File.WriteAllText(path, "keep me\n");
        XSheet x = Ui.Start();
        Ui.Set(x, "filepath", kept);
        // The .txt file is offered three ways, by File > Open, by the recent menu and by the
        // toolbar's Open button found through its tooltip; none of them changes the workbook path
        // or the file.
        Ui.Modal(() => Ui.Menu(x, "File", "Open").PerformClick(), FileName(path));
        Assert.Equal(kept, Ui.Get<string>(x, "filepath"));
        Recent(x, path);
        Assert.Equal(kept, Ui.Get<string>(x, "filepath"));
        Button open = Ui.Controls<Button>(Ui.Get<Panel>(x, "toolpanel")).Find(b => Ui.Get<ToolTip>(x, "tooltip").GetToolTip(b) == "Open");
        Ui.Modal(() => open.PerformClick(), FileName(path));
        Assert.Equal(kept, Ui.Get<string>(x, "filepath"));
        Assert.Equal("keep me\n", File.ReadAllText(path));
        // a CSV refused for its 501 columns leaves no path, so Save asks for one
        string wide = Temp("wide.csv");
        // 500 commas make one line of 501 empty fields.
        File.WriteAllText(wide, new string(',', 500) + "\n");
        var seen = Ui.Modal(() => Ui.Menu(x, "File", "Open").PerformClick(), FileName(wide));
        // seen[1] is the second form, the message box after the file dialog.
        Assert.StartsWith("Error", seen[1]);
        Assert.Null(Ui.Get<string>(x, "filepath"));
        x.Hide();
    }

    [Fact]
    public void SaveAsAsksAFileNameAndWritesTheChosenStyleMode()
    {
        string path = Temp("saveas.xs");
        File.Delete(path);
        XSheet x = Ui.Start();
        DataGridView g = Ui.Grid(x, 0);
        g[1, 1].Value = "a>b";
        g[2, 3].Style.BackColor = System.Drawing.Color.Yellow;
        Ui.Set(x, "modified", true);
        var seen = Ui.Modal(() => Ui.Menu(x, "File", "Save As").PerformClick(), f =>
        {
            // With styles not saved, cell 1,1 is written as a value and a position only, so
            // </cell> follows its 1,1 line directly, and the yellow 255,255,0 never appears.
            Ui.Find<RadioButton>(f, "Do not save style").Checked = true;
            Ui.Find<Button>(f, "OK").PerformClick();
        }, FileName(path));
        // Two forms are expected: the save options form and the file dialog.
        Assert.Equal(2, seen.Count);
        string text = File.ReadAllText(path);
        Assert.Contains("\n1,1\n</cell>\n", text);
        Assert.DoesNotContain("255,255,0", text);
        Assert.False(Ui.Get<bool>(x, "modified"));
        Assert.Equal(path, Ui.Get<string>(x, "filepath"));

        // The value is cleared and the file read back, so a>b can only come from the file.
        g[1, 1].Value = "";
        Ui.Call(x, "loadFile");
        Assert.Equal("a>b", Ui.V(Ui.Grid(x, 0), 1, 1));
        x.Hide();
    }

    [Fact]
    public void PlainSaveWritesOnFirstUseThenSavesWithoutTheDialog()
    {
        string path = Temp("plain.xs");
        File.Delete(path);
        XSheet x = Ui.Start();
        Ui.Set(x, "filepath", path);
        Ui.Grid(x, 0)[0, 0].Value = "one";
        // The first Save brings up one form; answered with OK as it stands, it writes savemode 1.
        var seen = Ui.Modal(() => Ui.Menu(x, "File", "Save").PerformClick(),
            f => Ui.Find<Button>(f, "OK").PerformClick());
        Assert.Single(seen);
        Assert.Contains("<savemode>\n1\n", File.ReadAllText(path));

        Ui.Grid(x, 0)[0, 0].Value = "two";
        // The second Save brings up no form and writes the new value straight to the same file.
        seen = Ui.Modal(() => Ui.Menu(x, "File", "Save").PerformClick());
        Assert.Empty(seen);
        Assert.Contains("<cell>\ntwo\n0,0\n", File.ReadAllText(path));
        x.Hide();
    }

    [Fact]
    public void SaveAsCsvAndHtmlWriteTheirFormatsAndCloseTheDialog()
    {
        XSheet x = Ui.Start();
        Ui.Grid(x, 0)[0, 0].Value = "x, y";
        Ui.Grid(x, 0)[1, 0].Value = "<b>";
        foreach (string name in new[] { "saveas.csv", "saveas.html" })
        {
            string path = Temp(name);
            File.Delete(path);
            var seen = Ui.Modal(() => Ui.Menu(x, "File", "Save As").PerformClick(), f =>
            {
                // The same Save as CSV choice is made for both files and the extension decides the
                // format: the .csv file gets CSV quoting and the .html file a table.
                Ui.Find<RadioButton>(f, "Save as CSV").Checked = true;
                Ui.Find<Button>(f, "OK").PerformClick();
            }, FileName(path));
            Assert.Equal(2, seen.Count);
            Assert.False(Ui.Get<Form>(x, "saveframe").Visible);
        }
        // The CSV quotes the field holding a comma and leaves <b> as it is; the HTML escapes <b>
        // as &lt;b&gt;.
        Assert.StartsWith("\"x, y\",<b>", File.ReadAllText(Temp("saveas.csv")));
        Assert.Contains(">x, y</td>\n<td>&lt;b&gt;</td>", File.ReadAllText(Temp("saveas.html")));
        x.Hide();
    }

    [Fact]
    public void ScriptWithGreaterThanAndChartBoundsComeBackAsTheyWere()
    {
        string path = Temp("script.xs");
        XSheet x = Ui.Start();
        Ui.Set(x, "filepath", path);
        // The script mixes $, >, # and a line break, all of which have to come back unchanged.
        Ui.Set(x, "script", "{1}(A1)=#if($b1>2,1,0)\n@v=3");
        // Of the bounds, only isymax and ymax are set, so isxmin has to stay false through the
        // save and load.
        ChartArgs ch = new ChartArgs { name = "c", isymax = true, ymax = 7.5, labels = new string[1], colors = new System.Drawing.Color[0] };
        Ui.Get<System.Collections.ArrayList>(x, "chartlist").Add(ch);
        Ui.Call(x, "saveFile", 2, false);
        Ui.Set(x, "script", "");
        Ui.Call(x, "loadFile");
        Assert.Equal("{1}(A1)=#if($b1>2,1,0)\n@v=3", Ui.Get<string>(x, "script"));
        ChartArgs back = (ChartArgs)Ui.Get<System.Collections.ArrayList>(x, "chartlist")[0];
        Assert.True(back.isymax);
        Assert.False(back.isxmin);
        Assert.Equal(7.5, back.ymax);
        x.Hide();
    }

    [Fact]
    public void SaveAsHtmlKeepsEveryStyleOfACellAndDataPastBlankLines()
    {
        string path = Temp("styled.html");
        File.Delete(path);
        XSheet x = Ui.Start();
        DataGridView g = Ui.Grid(x, 0);
        g[0, 0].Value = "c";
        g[0, 0].Style.BackColor = System.Drawing.Color.Yellow;
        g[0, 0].Style.ForeColor = System.Drawing.Color.Red;
        g[2, 2].Value = "past a blank row and column";
        g[2, 2].Style.Alignment = DataGridViewContentAlignment.MiddleLeft;
        Ui.Modal(() => Ui.Menu(x, "File", "Save As").PerformClick(), f =>
        {
            Ui.Find<RadioButton>(f, "Save as CSV").Checked = true;
            Ui.Find<Button>(f, "OK").PerformClick();
        }, FileName(path));
        string html = File.ReadAllText(path);
        // The cell with back and fore colours gets both a fill and a text class, and the
        // left-aligned cell at column 2, row 2 gets an align class even though row 1 and column 1
        // are blank.
        Assert.Contains("<td class=\"fill0 text0 \">c</td>", html);
        Assert.Contains("<td class=\"align0 \">past a blank row and column</td>", html);
        // MiddleLeft comes out as text-align: left in the align0 rule.
        Assert.Contains(".align0{ text-align: left;}", html);
        x.Hide();
    }

    [Fact]
    public void ImportPutsTabDelimitedTextIntoTheChosenSheetAtTheStartCell()
    {
        string path = Temp("import.txt");
        File.WriteAllText(path, "a\tb\r\n1\t2\r\n");
        XSheet x = Ui.Start();
        // Start cell B3 on sheet index 1: B is column index 1 and row 3 is index 2, so a goes to
        // (1, 2), b to (2, 2), 1 to (1, 3) and 2 to (2, 3).
        var seen = Ui.Modal(() => Ui.Menu(x, "Insert", "Import").PerformClick(), Import(path, 1, "B3", "TAB"));
        Assert.Single(seen);
        DataGridView g = Ui.Grid(x, 1);
        Assert.Equal(new[] { "a", "b", "1", "2" }, new[] { Ui.V(g, 1, 2), Ui.V(g, 2, 2), Ui.V(g, 1, 3), Ui.V(g, 2, 3) });
        // The same place on sheet 0 stays empty.
        Assert.Equal("", Ui.V(Ui.Grid(x, 0), 1, 2));
        Assert.True(Ui.Get<bool>(x, "modified"));
        x.Hide();
    }

    [Fact]
    public void ImportReadsCsvFieldsWithQuotedCommas()
    {
        string path = Temp("import.csv");
        File.WriteAllText(path, "id,name\n1,\"Smith, John\"\n");
        XSheet x = Ui.Start();
        // No delimiter is added, yet the fields split at commas and the quoted comma stays inside
        // its field; start C2 puts id in column index 2 and name in 3 on row index 1, with Smith,
        // John below name.
        Ui.Modal(() => Ui.Menu(x, "Insert", "Import").PerformClick(), Import(path, 0, "C2"));
        DataGridView g = Ui.Grid(x, 0);
        Assert.Equal("name", Ui.V(g, 3, 1));
        Assert.Equal("Smith, John", Ui.V(g, 3, 2));
        x.Hide();
    }

    [Fact]
    public void ImportPreviewLabelsTheTargetRowsAndColumns()
    {
        string path = Temp("preview.txt");
        File.WriteAllText(path, "a\tb\r\n1\t2\r\n");
        XSheet x = Ui.Start();
        // A value already in the target area, at B4, does not change the labels.
        Ui.Grid(x, 1)[1, 3].Value = "cell";
        var labels = new System.Collections.Generic.List<string>();
        Ui.Modal(() => Ui.Menu(x, "Insert", "Import").PerformClick(), f =>
        {
            ImportSetup(f, path, 1, "B3", new[] { "TAB" });
            DataGridView table = Ui.Controls<DataGridView>(f)[0];
            Func<string> headers = () => table.Columns[0].HeaderText + " " + table.Columns[1].HeaderText + " "
                + table.Rows[0].HeaderCell.Value + " " + table.Rows[1].HeaderCell.Value;
            Ui.Find<Button>(f, "Load").PerformClick();
            labels.Add(headers());
            Ui.Find<Button>(f, "Preview").PerformClick();
            labels.Add(headers());
            f.Close();
        });
        // After Load and after Preview alike, the columns are labelled from B and the rows from 3,
        // which is the start cell B3.
        Assert.Equal(new[] { "B C Row 3 Row 4", "B C Row 3 Row 4" }, labels);
        x.Hide();
    }

    [Fact]
    public void ImportPreviewWithoutDelimitersSaysSo()
    {
        XSheet x = Ui.Start();
        string message = null;
        Ui.Modal(() => Ui.Menu(x, "Insert", "Import").PerformClick(),
            f => { Ui.Find<Button>(f, "Preview").PerformClick(); f.Close(); },
            box => { message = (string)Ui.Get(box, "msgbox_text"); box.Close(); });
        Assert.Equal("No delimiters specified!", message);
        x.Hide();
    }

    [Fact]
    public void SortOrdersOnlyTheChosenRowsAsText()
    {
        XSheet x = Ui.Start();
        DataGridView g = Ui.Grid(x, 0);
        string[] vals = { "top", "pear", "apple", "fig", "end" };
        // Column B holds each row's first place, which shows that whole rows move.
        for (int i = 0; i < vals.Length; i++) { g[0, i].Value = vals[i]; g[1, i].Value = "" + i; }
        // Rows 2 to 4 (one-based) are sorted on column A as text: pear, apple, fig become apple,
        // fig, pear, B follows as 2, 3, 1, and top and end stay put.
        Ui.Modal(() => Ui.Menu(x, "Tools", "Sort").PerformClick(), Sort(0, 1, "2", "4", 0, true, false));
        Assert.Equal(new[] { "top", "apple", "fig", "pear", "end" }, new[] { Ui.V(g, 0, 0), Ui.V(g, 0, 1), Ui.V(g, 0, 2), Ui.V(g, 0, 3), Ui.V(g, 0, 4) });
        Assert.Equal(new[] { "0", "2", "3", "1", "4" }, new[] { Ui.V(g, 1, 0), Ui.V(g, 1, 1), Ui.V(g, 1, 2), Ui.V(g, 1, 3), Ui.V(g, 1, 4) });
        Assert.True(Ui.Get<bool>(x, "modified"));
        x.Hide();
    }

    [Fact]
    public void SortTakesColumnsPastZAtTheirListPosition()
    {
        XSheet x = Ui.Start();
        Ui.Modal(() => Ui.Menu(x, "File", "New").PerformClick(), f =>
        {
            // The New dialog's text box showing 10 is set to 30, which gives columns past Z.
            Ui.Find<TextBox>(f, "10").Text = "30";
            Ui.Find<Button>(f, "OK").PerformClick();
        });
        DataGridView g = Ui.Grid(x, 0);
        string[] vals = { "pear", "apple", "fig" };
        for (int i = 0; i < vals.Length; i++) { g[27, i].Value = vals[i]; g[28, i].Value = "" + i; }
        string item = null;
        Ui.Modal(() => Ui.Menu(x, "Tools", "Sort").PerformClick(), f =>
        {
            // Item 27 of the sort column list is Column AB: A to Z take 0 to 25, AA is 26 and AB
            // is 27.
            item = "" + Ui.Controls<ComboBox>(f)[3].Items[27];
            // Columns 27 and 28 (AB and AC), rows 1 to 3, sorted on AB: pear, apple, fig become
            // apple, fig, pear, and AC follows as 1, 2, 0.
            Sort(27, 28, "1", "3", 27, true, false)(f);
        });
        Assert.Equal("Column AB", item);
        Assert.Equal(new[] { "apple", "fig", "pear", "1", "2", "0" }, new[] { Ui.V(g, 27, 0), Ui.V(g, 27, 1), Ui.V(g, 27, 2), Ui.V(g, 28, 0), Ui.V(g, 28, 1), Ui.V(g, 28, 2) });
        x.Hide();
    }

    [Fact]
    public void NumericSortTakesDecimalsAndPutsEmptyCellsLastBothWays()
    {
        XSheet x = Ui.Start();
        DataGridView g = Ui.Grid(x, 0);
        string[] vals = { "10", "", "2.5", "-1", "3" };
        // A text sort would put 10 before 2.5 and 3; here the values have to be read as numbers,
        // including the decimal 2.5 and the negative -1.
        for (int i = 0; i < vals.Length; i++) g[0, i].Value = vals[i];
        // Ascending leaves the empty cell after all the numbers.
        Ui.Modal(() => Ui.Menu(x, "Tools", "Numeric Sort").PerformClick(), Sort(0, 0, "1", "5", 0, true, true));
        Assert.Equal(new[] { "-1", "2.5", "3", "10", "" }, new[] { Ui.V(g, 0, 0), Ui.V(g, 0, 1), Ui.V(g, 0, 2), Ui.V(g, 0, 3), Ui.V(g, 0, 4) });
        // Descending gives the exact reverse, with the empty cell first.
        Ui.Modal(() => Ui.Menu(x, "Tools", "Numeric Sort").PerformClick(), Sort(0, 0, "1", "5", 0, false, true));
        Assert.Equal(new[] { "", "10", "3", "2.5", "-1" }, new[] { Ui.V(g, 0, 0), Ui.V(g, 0, 1), Ui.V(g, 0, 2), Ui.V(g, 0, 3), Ui.V(g, 0, 4) });
        x.Hide();
    }
}
