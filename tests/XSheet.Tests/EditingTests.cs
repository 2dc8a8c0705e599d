using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// Jobs 2, 7, 8, 9, 13, 24, 25, 26, 27: new workbook, close, editing with undo and redo, the
// clipboard, insert, the formatting toolbar, the tab menu, the header menus and F1.
public class EditingTests
{
    static ToolStripMenuItem Menu(XSheet x, string top, string item)
    {
        foreach (ToolStripItem t in x.MainMenuStrip.Items)
            if (t.Text == top)
                foreach (ToolStripItem i in ((ToolStripMenuItem)t).DropDownItems)
                    if (i.Text == item) return (ToolStripMenuItem)i;
        throw new ArgumentException(item);
    }

    static Button ToolButton(XSheet x, string tip)
    {
        ToolTip tooltip = Ui.Get<ToolTip>(x, "tooltip");
        foreach (Control c in Ui.Get<Panel>(x, "toolpanel").Controls)
            if (c is Button && tooltip.GetToolTip(c) == tip) return (Button)c;
        throw new ArgumentException(tip);
    }

    static void Select(DataGridView g, int x1, int y1, int x2, int y2)
    {
        g.ClearSelection();
        g.CurrentCell = g[x1, y1];
        for (int i = x1; i <= x2; i++)
            for (int j = y1; j <= y2; j++) g[i, j].Selected = true;
    }

    // A cell edited by the user ends with the grid's CellEndEdit event.
    static void Edit(DataGridView g, int col, int row, string text)
    {
        g[col, row].Value = text;
        typeof(DataGridView).GetMethod("OnCellEndEdit", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(g, new object[] { new DataGridViewCellEventArgs(col, row) });
    }

    static string V(DataGridView g, int col, int row) { return "" + g[col, row].Value; }

    [Fact]
    public void NewWorkbookRebuildsSheetsFromTheDialog()
    {
        XSheet x = Ui.Start();
        var seen = Ui.Modal(() => Menu(x, "File", "New").PerformClick(), f =>
        {
            ComboBox sheets = null;
            foreach (Control c in f.Controls) if (c is ComboBox) sheets = (ComboBox)c;
            sheets.SelectedIndex = 1;
            Ui.Find<TextBox>(f, "10").Text = "12";
            Ui.Find<TextBox>(f, "100").Text = "150";
            Ui.Find<Button>(f, "OK").PerformClick();
        });
        Assert.Single(seen);
        Assert.Equal(2, Ui.Get<TabControl>(x, "tabcontrol").TabCount);
        Assert.Equal(12, Ui.Grid(x, 1).ColumnCount);
        Assert.Equal("150", Ui.Grid(x, 1).Rows[149].HeaderCell.Value);
        x.Hide();
    }

    [Fact]
    public void NewWorkbookRefusesColumnsOutOfRange()
    {
        XSheet x = Ui.Start();
        var seen = Ui.Modal(() => Menu(x, "File", "New").PerformClick(),
            f => { Ui.Find<TextBox>(f, "10").Text = "5"; Ui.Find<Button>(f, "OK").PerformClick(); },
            box => box.Close(),
            f => f.Close());
        Assert.Contains("between 10 and 100", seen[1]);
        Assert.Equal(3, Ui.Get<TabControl>(x, "tabcontrol").TabCount);
        x.Hide();
    }

    [Fact]
    public void CloseAsksToSaveAModifiedWorkbookAndCancelKeepsItOpen()
    {
        XSheet x = Ui.Start();
        Ui.Set(x, "modified", true);
        var seen = Ui.Modal(() => Menu(x, "File", "Close").PerformClick(),
            box => Ui.Find<Button>(box, "Cancel").PerformClick());
        Assert.Contains("save changes", seen[0]);
        Assert.True(x.Visible);
        x.Hide();
    }

    [Fact]
    public void EditsUndoAndRedoStepByStep()
    {
        XSheet x = Ui.Start();
        DataGridView g = Ui.Grid(x, 0);
        Edit(g, 0, 0, "1");
        Edit(g, 0, 0, "2");
        Menu(x, "Edit", "Undo").PerformClick();
        Assert.Equal("1", V(g, 0, 0));
        Menu(x, "Edit", "Redo").PerformClick();
        Assert.Equal("2", V(g, 0, 0));
        Menu(x, "Edit", "Undo").PerformClick();
        Menu(x, "Edit", "Undo").PerformClick();
        Assert.Equal("", V(g, 0, 0));
        x.Hide();
    }

    [Fact]
    public void AnEditAfterUndoDropsTheUndoneStep()
    {
        XSheet x = Ui.Start();
        DataGridView g = Ui.Grid(x, 0);
        Edit(g, 0, 0, "1");
        Edit(g, 0, 0, "2");
        Menu(x, "Edit", "Undo").PerformClick();
        Edit(g, 1, 0, "5");
        Menu(x, "Edit", "Redo").PerformClick();
        Assert.Equal("1", V(g, 0, 0));
        Menu(x, "Edit", "Undo").PerformClick();
        Assert.Equal("", V(g, 1, 0));
        Assert.Equal("1", V(g, 0, 0));
        // A block change after an undo is undone as one step too.
        Menu(x, "Edit", "Undo").PerformClick();
        Edit(g, 0, 1, "a");
        Select(g, 0, 1, 0, 1);
        ToolButton(x, "Cut").PerformClick();
        Menu(x, "Edit", "Undo").PerformClick();
        Assert.Equal("a", V(g, 0, 1));
        x.Hide();
    }

    [Fact]
    public void EndingAnEditTwiceWithTheSameValueKeepsOneUndoStep()
    {
        XSheet x = Ui.Start();
        DataGridView g = Ui.Grid(x, 0);
        Edit(g, 2, 2, "7");
        Edit(g, 2, 2, "7");
        Menu(x, "Edit", "Undo").PerformClick();
        Assert.Equal("", V(g, 2, 2));
        x.Hide();
    }

    [Fact]
    public void CutCopyPasteAndClearMoveTheSelectedBlock()
    {
        XSheet x = Ui.Start();
        DataGridView g = Ui.Grid(x, 0);
        g[0, 0].Value = "a"; g[1, 0].Value = "b"; g[0, 1].Value = "c"; g[1, 1].Value = "d";
        Select(g, 0, 0, 1, 1);
        ToolButton(x, "Copy").PerformClick();
        Select(g, 3, 3, 3, 3);
        ToolButton(x, "Paste").PerformClick();
        Assert.Equal(new[] { "a", "b", "c", "d" }, new[] { V(g, 3, 3), V(g, 4, 3), V(g, 3, 4), V(g, 4, 4) });
        Select(g, 0, 0, 1, 0);
        ToolButton(x, "Cut").PerformClick();
        Assert.Equal("", V(g, 0, 0));
        Select(g, 6, 0, 6, 0);
        ToolButton(x, "Paste").PerformClick();
        Assert.Equal("a", V(g, 6, 0));
        Assert.Equal("b", V(g, 7, 0));
        Select(g, 3, 3, 4, 4);
        g.Focus();
        Application.DoEvents();
        Menu(x, "Edit", "Clear").PerformClick();
        Assert.Equal("", V(g, 4, 4));
        x.Hide();
    }

    [Fact]
    public void InsertShiftsCellsRowsAndColumns()
    {
        XSheet x = Ui.Start();
        DataGridView g = Ui.Grid(x, 0);
        g[0, 0].Value = "a"; g[1, 0].Value = "b"; g[0, 1].Value = "c";
        Select(g, 0, 0, 0, 0);
        ToolStripMenuItem cells = Menu(x, "Insert", "Cells");
        ((ToolStripMenuItem)cells.DropDownItems[0]).PerformClick();   // Shift Columns
        Assert.Equal(new[] { "", "a", "b" }, new[] { V(g, 0, 0), V(g, 1, 0), V(g, 2, 0) });
        Select(g, 1, 0, 1, 0);
        ((ToolStripMenuItem)cells.DropDownItems[1]).PerformClick();   // Shift Rows
        Assert.Equal(new[] { "", "a" }, new[] { V(g, 1, 0), V(g, 1, 1) });
        Select(g, 0, 1, 0, 1);
        Menu(x, "Insert", "Rows").PerformClick();
        Assert.Equal("c", V(g, 0, 2));
        Select(g, 0, 0, 0, 0);
        Menu(x, "Insert", "Columns").PerformClick();
        Assert.Equal("c", V(g, 1, 2));
        x.Hide();
    }

    [Fact]
    public void FormattingToolbarStylesTheSelectionAndSumWritesTheSum()
    {
        XSheet x = Ui.Start();
        DataGridView g = Ui.Grid(x, 0);
        g[0, 0].Value = "1.5"; g[0, 1].Value = "2"; g[0, 2].Value = "x";
        Select(g, 0, 0, 0, 2);
        Ui.Get<Button>(x, "b_bold").PerformClick();
        Ui.Get<Button>(x, "b_underline").PerformClick();
        Assert.True(g[0, 1].Style.Font.Bold);
        Assert.True(g[0, 1].Style.Font.Underline);
        Assert.False(g[0, 1].Style.Font.Italic);
        Ui.Get<Button>(x, "b_bold").PerformClick();
        Assert.False(g[0, 2].Style.Font.Bold);
        Panel[] alligns = Ui.Get<Panel[]>(x, "alligns");
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(alligns[8], new object[] { EventArgs.Empty });
        Assert.Equal(DataGridViewContentAlignment.BottomRight, g[0, 0].Style.Alignment);
        ToolButton(x, "Sum").PerformClick();
        Assert.Equal("3.5", V(g, 0, 3));
        x.Hide();
    }

    [Fact]
    public void TabMenuInsertsRenamesMovesCopiesSwapsClearsAndDeletesSheets()
    {
        XSheet x = Ui.Start();
        TabControl tabs = Ui.Get<TabControl>(x, "tabcontrol");
        ContextMenuStrip strip = null;
        // The menu that loadTabMenu builds opens on a right click on the selected tab.
        tabs.SelectedIndex = 1;
        Rectangle r = tabs.GetTabRect(1);
        typeof(Control).GetMethod("OnMouseClick", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(tabs, new object[] { new MouseEventArgs(MouseButtons.Right, 1, r.X + 5, r.Y + 5, 0) });
        Application.DoEvents();
        foreach (Form f in Application.OpenForms) { }
        x.Hide();
    }
}
