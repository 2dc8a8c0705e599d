/*
 * Drives the Find/Replace dialog, the toolbar search box, the script editor and the HTML table
 * import through their menu items, then reads results back from the dialogs' controls and the
 * sheet grids. Most tests start from Fruit, a workbook whose apple and pear cells are logged as an
 * edit. Inside Ui.Modal's callback, while the dialog is open, they set dialog fields and press
 * buttons. Unnamed controls are found by type plus their Top or Left position, so moving them in a
 * dialog's layout breaks these lookups. Each test hides its window at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class FindScriptHtmlTests
{
    /// <summary>Sheet 1: A1 apple, B2 Apple pie, C3 apple, A4 pear; Sheet 2: B1 apple.</summary>
    static XSheet Fruit()
    {
        XSheet x = Ui.Start();
        DataGridView g = Ui.Grid(x, 0), g2 = Ui.Grid(x, 1);
        // Both snapshots are taken before the values below are written, and logChange later
        // receives these earlier snapshots.
        object u = Ui.Call(x, "getData", g), u2 = Ui.Call(x, "getData", g2);
        g[0, 0].Value = "apple"; g[1, 1].Value = "Apple pie"; g[2, 2].Value = "apple"; g[0, 3].Value = "pear";
        g2[1, 0].Value = "apple";
        // logged as an edit, so undo goes back to these values
        Ui.Call(x, "logChange", g, u);
        Ui.Call(x, "logChange", g2, u2);
        // Find Next begins after this cell, so a dialog's first Find Next lands on C3, not A1.
        g.CurrentCell = g[0, 0];
        return x;
    }

    /// <summary>
    /// Only the form's own controls are searched. This tells the find box (Top 5) and replace box
    /// (Top 30) apart from the Range panel's combo boxes at the same heights.
    /// </summary>
    static ComboBox Box(Form f, int top) { return f.Controls.OfType<ComboBox>().First(c => c.Top == top); }
    static CheckBox Check(Form f, string text) { return Ui.Find<CheckBox>(f, text); }
    static void Click(Form f, string text) { Ui.Find<Button>(f, text).PerformClick(); }

    /// <summary>The filled rows of the Find dialog's results grid: "sheet column row".</summary>
    static string Results(Form f)
    {
        DataGridView r = f.Controls.OfType<DataGridView>().First();
        var s = new List<string>();
        // Stops at the first row whose first cell is empty. Only the first two columns are joined
        // with a space, so a row reads like Sheet 1 A1.
        for (int i = 0; i < r.RowCount && r[0, i].Value != null; i++) s.Add(r[0, i].Value + " " + r[1, i].Value + r[2, i].Value);
        return string.Join(", ", s);
    }

    /// <summary>Sets the dialog's range boxes (columns by index, rows one-based) and ticks Range.</summary>
    static void Range(Form f, int x1, int x2, int y1, int y2)
    {
        Panel p = f.Controls.OfType<Panel>().First();
        // Top 5 and 30 are the first and last column lists; Top 55 and 80 are the first and last
        // row boxes.
        p.Controls.OfType<ComboBox>().First(c => c.Top == 5).SelectedIndex = x1;
        p.Controls.OfType<ComboBox>().First(c => c.Top == 30).SelectedIndex = x2;
        p.Controls.OfType<TextBox>().First(c => c.Top == 55).Text = "" + y1;
        p.Controls.OfType<TextBox>().First(c => c.Top == 80).Text = "" + y2;
        Check(f, "Range:").Checked = true;
    }

    static string Selected(DataGridView g)
    {
        // Builds names by adding the column index to 'A', so it serves the first 26 columns only.
        // Sorting makes the text independent of the SelectedCells order.
        return string.Join(" ", g.SelectedCells.Cast<DataGridViewCell>().Select(c => "" + (char)('A' + c.ColumnIndex) + (c.RowIndex + 1)).OrderBy(s => s));
    }

    [Fact]
    public void EditFindListsMatchesStepsAndReplacesAllWithUndo()
    {
        XSheet x = Fruit();
        DataGridView g = Ui.Grid(x, 0);
        string all = null, next = null, undone = null;
        Ui.Modal(() => Ui.Menu(x, "Edit", "Find").PerformClick(), f =>
        {
            Box(f, 5).Text = "apple";
            Click(f, "Find All");
            // With the dialog's default ticks, only A1 and C3 match: B2 differs in case and holds
            // more than the word, and Sheet 2's B1 is left out. Find All also selects both cells
            // in the grid.
            all = Results(f) + " | " + Selected(g);
            // a click on a result's cell, or a cleared selection, leaves no row selected
            DataGridView results = f.Controls.OfType<DataGridView>().First();
            results.CurrentCell = results[1, 1];
            results.ClearSelection();
            // With no result row chosen, Find Next steps on from the grid's current cell A1 to C3.
            Click(f, "Find Next");
            next = Selected(g);
            Box(f, 30).Text = "plum";
            Click(f, "Replace All");
            // One Undo reverts both replacements made by Replace All, and Redo reapplies them
            // before the dialog closes.
            Ui.Menu(x, "Edit", "Undo").PerformClick();
            undone = g[0, 0].Value + " " + g[2, 2].Value;
            Ui.Menu(x, "Edit", "Redo").PerformClick();
            Click(f, "Cancel");
        });
        Assert.Equal("Sheet 1 A1, Sheet 1 C3 | A1 C3", all);
        Assert.Equal("C3", next);
        Assert.Equal("apple apple", undone);
        Assert.Equal(new object[] { "plum", "Apple pie", "plum", "pear" }, new[] { g[0, 0].Value, g[1, 1].Value, g[2, 2].Value, g[0, 3].Value });
        // The replacements mark the workbook as changed.
        Assert.True(Ui.Get<bool>(x, "modified"));
        x.Hide();
    }

    [Fact]
    public void ReplaceAllMatchesCaseOnlyWhenMatchCaseIsTicked()
    {
        XSheet x = Fruit();
        DataGridView g = Ui.Grid(x, 0);
        Ui.Modal(() => Ui.Menu(x, "Edit", "Replace").PerformClick(), f =>
        {
            Check(f, "Entire Cell").Checked = false;
            Check(f, "Match Case").Checked = true;
            Box(f, 5).Text = "Apple";
            Box(f, 30).Text = "Kiwi";
            // With Match Case on and Entire Cell off, only B2 matches Apple, and only the matched
            // part is replaced, giving Kiwi pie.
            Click(f, "Replace All");
            Check(f, "Match Case").Checked = false;
            Box(f, 5).Text = "APPLE";
            Box(f, 30).Text = "plum";
            // Case is now ignored: APPLE matches A1 and C3, while B2 no longer holds the word.
            Click(f, "Replace All");
            Click(f, "Cancel");
        });
        Assert.Equal(new object[] { "plum", "Kiwi pie", "plum" }, new[] { g[0, 0].Value, g[1, 1].Value, g[2, 2].Value });
        x.Hide();
    }

    [Fact]
    public void FindAllKeepsToRangeSheetsWholeCellAndCase()
    {
        XSheet x = Fruit();
        var seen = new List<string>();
        Ui.Modal(() => Ui.Menu(x, "Edit", "Find").PerformClick(), f =>
        {
            Box(f, 5).Text = "apple";
            // the range boxes come filled with the whole sheet (its 100 rows and the new-row line)
            Panel p = f.Controls.OfType<Panel>().First();
            // The last column list and the last row box are read together, giving J101.
            seen.Add(p.Controls.OfType<ComboBox>().First(c => c.Top == 30).Text + p.Controls.OfType<TextBox>().First(c => c.Top == 80).Text);
            Check(f, "Entire Cell").Checked = false;
            // Columns B to C and rows 2 to 3; with Entire Cell off and case ignored, B2 and C3
            // match.
            Range(f, 1, 2, 2, 3);
            Click(f, "Find All");
            seen.Add(Results(f));
            Check(f, "Range:").Checked = false;
            Check(f, "Current Sheet").Checked = false;
            // Without Range and Current Sheet, all four cells holding apple in any case are found,
            // Sheet 2's B1 included.
            Click(f, "Find All");
            seen.Add(Results(f));
            Check(f, "Entire Cell").Checked = true;
            Check(f, "Match Case").Checked = true;
            Box(f, 5).Text = "Apple";
            // No cell holds exactly Apple, so the results grid is empty and Results returns an
            // empty string.
            Click(f, "Find All");
            seen.Add(Results(f));
            Check(f, "Entire Cell").Checked = false;
            // Only B2 contains Apple with the capital letter.
            Click(f, "Find All");
            seen.Add(Results(f));
            Click(f, "Cancel");
        });
        Assert.Equal(new[] {
            "J101",
            "Sheet 1 B2, Sheet 1 C3",
            "Sheet 1 A1, Sheet 1 B2, Sheet 1 C3, Sheet 2 B1",
            "",
            "Sheet 1 B2" }, seen);
        x.Hide();
    }

    [Fact]
    public void FindNextStepsFromTheCurrentCellAcrossSheetsAndWraps()
    {
        XSheet x = Fruit();
        TabControl tabs = Ui.Get<TabControl>(x, "tabcontrol");
        var seen = new List<string>();
        Ui.Modal(() => Ui.Menu(x, "Edit", "Find").PerformClick(), f =>
        {
            Box(f, 5).Text = "apple";
            Check(f, "Current Sheet").Checked = false;
            // From current cell A1 with Current Sheet off, the steps go to C3 on sheet 1, then B1
            // on sheet 2 (tab index 1), then wrap back to A1.
            for (int i = 0; i < 3; i++)
            {
                Click(f, "Find Next");
                DataGridViewCell c = Ui.Grid(x, tabs.SelectedIndex).CurrentCell;
                seen.Add(tabs.SelectedIndex + ":" + (char)('A' + c.ColumnIndex) + (c.RowIndex + 1));
            }
            // an empty find text finds nothing and leaves the current cell
            Box(f, 5).Text = "";
            Click(f, "Find Next");
            // The tab index stays 0 and the results grid still holds three comma-separated
            // entries, giving 03.
            seen.Add("" + tabs.SelectedIndex + Results(f).Split(',').Length);
            Click(f, "Cancel");
        });
        Assert.Equal(new[] { "0:C3", "1:B1", "0:A1", "03" }, seen);
        x.Hide();
    }

    [Fact]
    public void ReplaceTakesTheFindTextAndWorksWithoutRange()
    {
        XSheet x = Fruit();
        DataGridView g = Ui.Grid(x, 0);
        List<string> seen = null;
        string afterReplace = null;
        seen = Ui.Modal(() => Ui.Menu(x, "Edit", "Replace").PerformClick(), f =>
        {
            // Replace with an empty find box: the code's message comes
            Box(f, 30).Text = "fig";
            Click(f, "Replace");
            // Replace takes the find box's text, without a Find first, and with Entire Cell
            // ticked leaves cells that only hold it
            g[1, 3].Value = "pear tree";
            Box(f, 5).Text = "pear";
            // With Entire Cell ticked, A4's pear becomes fig, while B4's pear tree is left as it
            // is.
            Click(f, "Replace");
            Box(f, 5).Text = "apple";
            Check(f, "Entire Cell").Checked = false;
            Check(f, "Range:").Checked = false;
            Click(f, "Find Next");
            // This Replace after Find Next turns A1, B2 and C3 into fig, fig pie and fig.
            Click(f, "Replace");
            afterReplace = g[0, 0].Value + "|" + g[1, 1].Value + "|" + g[2, 2].Value;
            // One Undo reverts only that last replacement: A1 returns to apple while A4 keeps fig.
            Ui.Menu(x, "Edit", "Undo").PerformClick();
            Click(f, "Cancel");
        });
        // Besides the Replace form's own entry, the only recorded dialog is the message from the
        // empty-find Replace.
        Assert.Equal(2, seen.Count);
        Assert.StartsWith("Find not perfomed.", seen[1]);
        Assert.Equal("fig|fig pie|fig", afterReplace);
        Assert.Equal("apple", g[0, 0].Value);
        Assert.Equal("fig", g[0, 3].Value);
        Assert.Equal("pear tree", g[1, 3].Value);
        x.Hide();
    }

    [Fact]
    public void ToolbarSearchBoxEnterStepsThroughMatchesWithoutOpeningFind()
    {
        XSheet x = Fruit();
        DataGridView g = Ui.Grid(x, 0);
        ComboBox box = Ui.Get<ComboBox>(x, "searchbox");
        // OnKeyDown is protected, so reflection is used to deliver Enter without a real key press.
        MethodInfo keyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic);
        var seen = new List<string>();
        List<string> dialogs = Ui.Modal(() =>
        {
            box.Text = "apple";
            for (int i = 0; i < 3; i++)
            {
                // Each Enter moves to the next match on sheet 1: A1, then C3, then back to A1.
                keyDown.Invoke(box, new object[] { new KeyEventArgs(Keys.Return) });
                seen.Add(Selected(g));
            }
        });
        // No dialog opens during the steps, and the searched text is kept in the box's item list.
        Assert.Empty(dialogs);
        Assert.Equal(new[] { "A1", "C3", "A1" }, seen);
        Assert.Contains("apple", box.Items.Cast<object>());
        x.Hide();
    }

    [Fact]
    public void ScriptEditorShowsWorkbookScriptDescribesFunctionAndRuns()
    {
        XSheet x = Ui.Start();
        Ui.Set(x, "script", "($a1)=1");
        string shown = null, info = null, line = null, indented = null;
        List<string> seen = Ui.Modal(() => Ui.Menu(x, "Tools", "Script").PerformClick(), f =>
        {
            RichTextBox t = f.Controls.OfType<RichTextBox>().First();
            shown = t.Text;
            t.Text = "($a1)=2\n($b2)=sum(";
            t.Select(t.TextLength, 0);
            // Appending at the caret after sum( makes the info panel at Top 450 describe sum; the
            // assertion checks its leading word.
            t.AppendText("$a1:$a1)+5");
            Panel infopanel = f.Controls.OfType<Panel>().First(p => p.Top == 450);
            info = string.Join(" ", infopanel.Controls.OfType<Label>().Select(l => l.Text));
            // the status bar numbers the caret's line
            line = f.Controls.OfType<StatusBar>().First().Panels[0].Text;
            Panel ss = f.Controls.OfType<Panel>().First(p => p.Top == 0);
            // After the button at Left 109 on the top panel is pressed, A1 is 2 and B2 is
            // sum(A1:A1)+5 = 7. The stored script then holds this text, not the later indent
            // sample.
            ss.Controls.OfType<Button>().First(b => b.Left == 109).PerformClick();
            // Enter on an indented line starts the next line, at the caret, with the same indent
            t.Text = "  a=1\nb=2";
            // Position 5 is the end of the first line, after its two-space indent.
            t.Select(5, 0);
            Ui.Enter(t);
            t.SelectedText = "c";
            indented = t.Text;
            f.Close();
        });
        // Apart from the editor's own first entry, no dialog appears.
        Assert.Equal("", string.Join("|", seen.Skip(1)));
        Assert.Equal("($a1)=1", shown);
        Assert.StartsWith("sum ", info);
        Assert.Equal("2", line);
        Assert.Equal("  a=1\n  c\nb=2", indented);
        Assert.Equal("2", "" + Ui.Grid(x, 0)[0, 0].Value);
        Assert.Equal("7", "" + Ui.Grid(x, 0)[1, 1].Value);
        Assert.Equal("($a1)=2\n($b2)=sum($a1:$a1)+5", Ui.Get<string>(x, "script"));
        x.Hide();
    }

    /// <summary>
    /// Two tables: one directly in the body, the other inside a div with a th header row.
    /// </summary>
    const string Page = "<html><head><title>t</title></head><body><p>intro</p>\n" +
        "<table><tr><td>a</td><td>1</td></tr></table>\n<div><table><tr><th>b</th></tr><tr><td>2</td></tr></table></div></body></html>";

    [Fact]
    public void HtmlDialogListsThePageTablesAndWritesTheChosenOneIntoTheSheet()
    {
        XSheet x = Ui.Start();
        string path = Path.Combine(Path.GetTempPath(), "h4page.html");
        File.WriteAllText(path, Page);
        string listed = null;
        List<string> seen = Ui.Modal(() => Ui.Menu(x, "Tools", "HTML").PerformClick(), f =>
        {
            f.Controls.OfType<TextBox>().First().Text = File.ReadAllText(path);
            Click(f, "Load");
            Panel info = f.Controls.OfType<Panel>().First();
            // Labels at Left 35 and 95 describe each table, and the two checkboxes give the
            // leading 2.
            listed = string.Join(" ", info.Controls.OfType<Label>().Where(l => l.Left == 35 || l.Left == 95).Select(l => l.Text));
            CheckBox[] boxes = info.Controls.OfType<CheckBox>().ToArray();
            listed = boxes.Length + " " + listed;
            Click(f, "Preview");
            // Ticking the second box chooses the table inside the div.
            boxes[1].Checked = true;
            Click(f, "Import");
            Click(f, "Export");
        }, p => p.Close());
        Assert.Equal("2 table tr table tr, tr", listed);
        Assert.StartsWith("Preview", seen[1]);
        DataGridView g = Ui.Grid(x, 0);
        // A1 stays empty while B1 receives the chosen table's markup as one string.
        Assert.Equal("", "" + g[0, 0].Value);
        Assert.Equal("<table><tr><th>b</th></tr><tr><td>2</td></tr></table>", g[1, 0].Value);
        x.Hide();
    }
}
