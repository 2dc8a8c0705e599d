using System;
using System.Drawing;
using System.Reflection;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// Jobs 2, 7, 8, 9, 13, 24, 25, 26, 27: new workbook, close, editing with undo and redo, the
// clipboard, insert, the formatting toolbar, the tab menu, the header menus and F1.
public class EditingTests
{
    /// <summary>
    /// Toolbar buttons are looked up by their tooltip text. A tip that matches no button throws
    /// with that text, so a renamed tooltip fails here rather than as a null reference later.
    /// </summary>
    static Button ToolButton(XSheet x, string tip)
    {
        ToolTip tooltip = Ui.Get<ToolTip>(x, "tooltip");
        foreach (Control c in Ui.Get<Panel>(x, "toolpanel").Controls)
            if (c is Button && tooltip.GetToolTip(c) == tip) return (Button)c;
        throw new ArgumentException(tip);
    }

    // A key-down through the form's key processing, as typed in the control: its shortcuts.
    static bool ShortcutKey(Control c, Keys k)
    {
        // ProcessCmdKey is protected, so it is reached by reflection. The message carries only the
        // key code, with the modifier bits masked off, while keyData keeps Ctrl. The result is
        // true when a shortcut took the key.
        return (bool)typeof(Control).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(c, new object[] { Message.Create(c.Handle, 0x100, (IntPtr)(k & Keys.KeyCode), IntPtr.Zero), k });
    }

    // A cell edited by the user ends with the grid's CellEndEdit event.
    static void Edit(DataGridView g, int col, int row, string text)
    {
        g[col, row].Value = text;
        // Setting Value alone raises no CellEndEdit, so the event is raised here. The undo steps
        // in these tests come from it.
        typeof(DataGridView).GetMethod("OnCellEndEdit", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(g, new object[] { new DataGridViewCellEventArgs(col, row) });
    }

    [Fact]
    public void NewWorkbookRebuildsSheetsFromTheDialog()
    {
        XSheet x = Ui.Start();
        // Each handler answers the next window that opens, in order. Assert.Single then shows that
        // no window besides the dialog opened.
        var seen = Ui.Modal(() => Ui.Menu(x, "File", "New").PerformClick(), f =>
        {
            ComboBox sheets = null;
            // The last ComboBox on the dialog is taken as the sheet count list. Index 1 gives the
            // two tabs checked below.
            foreach (Control c in f.Controls) if (c is ComboBox) sheets = (ComboBox)c;
            sheets.SelectedIndex = 1;
            Ui.Enter(sheets);
            // The column and row boxes are found by their default texts, "10" and "100".
            Ui.Find<TextBox>(f, "10").Text = "12";
            Ui.Find<TextBox>(f, "100").Text = "150";
            Ui.Find<Button>(f, "OK").PerformClick();
        });
        Assert.Single(seen);
        Assert.Equal(2, Ui.Get<TabControl>(x, "tabcontrol").TabCount);
        Assert.Equal(12, Ui.Grid(x, 1).ColumnCount);
        // Row headers number rows from 1, so the 150th row, at index 149, reads "150".
        Assert.Equal("150", Ui.Grid(x, 1).Rows[149].HeaderCell.Value);
        x.Hide();
    }

    [Fact]
    public void NewWorkbookRefusesColumnsOutOfRange()
    {
        XSheet x = Ui.Start();
        // The refusal leaves the dialog open, so it is closed after OK. The second handler closes
        // the message box.
        var seen = Ui.Modal(() => Ui.Menu(x, "File", "New").PerformClick(),
            f => { Ui.Find<TextBox>(f, "10").Text = "5"; Ui.Find<Button>(f, "OK").PerformClick(); f.Close(); },
            box => box.Close());
        Assert.Contains("between 10 and 100", seen[1]);
        // The three sheets of the start workbook are unchanged.
        Assert.Equal(3, Ui.Get<TabControl>(x, "tabcontrol").TabCount);
        x.Hide();
    }

    [Fact]
    public void CloseAsksToSaveAModifiedWorkbookAndCancelKeepsItOpen()
    {
        XSheet x = Ui.Start();
        // The flag is set directly so that Close has a change to ask about.
        Ui.Set(x, "modified", true);
        var seen = Ui.Modal(() => Ui.Menu(x, "File", "Close").PerformClick(),
            box => Ui.Find<Button>(box, "Cancel").PerformClick());
        Assert.Contains("save changes", seen[0]);
        Assert.True(x.Visible);
        x.Hide();
    }

    [Fact]
    public void EditsUndoAndRedoStepByStepFromTheMenuAndTheirShortcutKeys()
    {
        XSheet x = Ui.Start();
        DataGridView g = Ui.Grid(x, 0);
        Edit(g, 0, 0, "1");
        Edit(g, 0, 0, "2");
        // Ctrl+Z and Ctrl+Y go through the form's key processing, as typed in the grid.
        Func<Keys, bool> press = k => ShortcutKey(g, k);
        // The cell went "1" then "2"; Ctrl+Z steps back to "1" and Ctrl+Y forward to "2" again.
        Assert.True(press(Keys.Control | Keys.Z));
        Assert.Equal("1", Ui.V(g, 0, 0));
        Assert.True(press(Keys.Control | Keys.Y));
        Assert.Equal("2", Ui.V(g, 0, 0));
        Ui.Menu(x, "Edit", "Undo").PerformClick();
        Ui.Menu(x, "Edit", "Undo").PerformClick();
        // From "2", two undos pass "1" and reach the empty start.
        Assert.Equal("", Ui.V(g, 0, 0));
        Ui.Menu(x, "Edit", "Redo").PerformClick();
        Assert.Equal("1", Ui.V(g, 0, 0));
        x.Hide();
    }

    [Fact]
    public void CtrlChordsInTheGridActEachTimeAndOpenNoCell()
    {
        XSheet x = Ui.Start();
        DataGridView g = Ui.Grid(x, 0);
        g[0, 0].Value = "a"; g[1, 0].Value = "b";
        Ui.Select(g, 0, 0, 0, 0);
        g.Focus();
        Application.DoEvents();
        // Each key as the message loop hands it to the focused control: the key-down to the
        // form's shortcuts (with the chord's Ctrl), then to the control; then the key-up.
        Action<Keys> press = k =>
        {
            foreach (int msg in new[] { 0x100, 0x101 })
            {
                // Once a cell is in edit mode, keys go to its editing control, as the message loop
                // would send them.
                Control c = g.IsCurrentCellInEditMode ? g.EditingControl : g;
                // A key-down that a shortcut takes is not passed on to the control; the key-up
                // still is.
                if (msg == 0x100 && ShortcutKey(c, k)) continue;
                Ui.Key(c, msg, (int)(k & Keys.KeyCode));
            }
        };
        press(Keys.Control | Keys.C);
        // A Ctrl chord must not open the cell for editing.
        Assert.False(g.IsCurrentCellInEditMode);
        press(Keys.Escape);
        Ui.Select(g, 1, 0, 1, 0);
        press(Keys.Control | Keys.X);
        Assert.False(g.IsCurrentCellInEditMode);
        Assert.Equal("", Ui.V(g, 1, 0));
        // A typed key opens the cell; Escape closes it and leaves the grid its shortcuts.
        Ui.Select(g, 0, 0, 0, 0);
        press(Keys.Q);
        Assert.True(g.IsCurrentCellInEditMode);
        press(Keys.Escape);
        // After Escape the cell keeps its "a", and Ctrl+X reaches the grid's shortcuts again and
        // cuts it.
        press(Keys.Control | Keys.X);
        Assert.Equal("", Ui.V(g, 0, 0));
        x.Hide();
    }

    [Fact]
    public void AnEditAfterUndoDropsTheUndoneStep()
    {
        XSheet x = Ui.Start();
        DataGridView g = Ui.Grid(x, 0);
        Edit(g, 0, 0, "1");
        Edit(g, 0, 0, "2");
        Ui.Menu(x, "Edit", "Undo").PerformClick();
        // This new step drops the undone "2", so the Redo below finds nothing and the cell stays
        // "1".
        Edit(g, 1, 0, "5");
        Ui.Menu(x, "Edit", "Redo").PerformClick();
        Assert.Equal("1", Ui.V(g, 0, 0));
        // This undo takes back the "5" alone.
        Ui.Menu(x, "Edit", "Undo").PerformClick();
        Assert.Equal("", Ui.V(g, 1, 0));
        Assert.Equal("1", Ui.V(g, 0, 0));
        // A block change after an undo is undone as one step too.
        Ui.Menu(x, "Edit", "Undo").PerformClick();
        Edit(g, 0, 1, "a");
        Ui.Select(g, 0, 1, 0, 1);
        ToolButton(x, "Cut").PerformClick();
        Ui.Menu(x, "Edit", "Undo").PerformClick();
        Assert.Equal("a", Ui.V(g, 0, 1));
        x.Hide();
    }

    [Fact]
    public void EndingAnEditTwiceWithTheSameValueKeepsOneUndoStep()
    {
        XSheet x = Ui.Start();
        DataGridView g = Ui.Grid(x, 0);
        Edit(g, 2, 2, "7");
        // The same value ended twice adds no second step: one undo reaches the empty start.
        Edit(g, 2, 2, "7");
        Ui.Menu(x, "Edit", "Undo").PerformClick();
        Assert.Equal("", Ui.V(g, 2, 2));
        x.Hide();
    }

    [Fact]
    public void CutCopyPasteAndClearMoveTheSelectedBlock()
    {
        XSheet x = Ui.Start();
        DataGridView g = Ui.Grid(x, 0);
        g[0, 0].Value = "a"; g[1, 0].Value = "b"; g[0, 1].Value = "c"; g[1, 1].Value = "d";
        g[5, 3].Value = "keep";
        Ui.Select(g, 0, 0, 1, 1);
        ToolButton(x, "Copy").PerformClick();
        Ui.Select(g, 3, 3, 3, 3);
        ToolButton(x, "Paste").PerformClick();
        Assert.Equal(new[] { "a", "b", "c", "d" }, new[] { Ui.V(g, 3, 3), Ui.V(g, 4, 3), Ui.V(g, 3, 4), Ui.V(g, 4, 4) });
        // A paste writes only the copied block's width, so the cell to its right keeps its value.
        Assert.Equal("keep", Ui.V(g, 5, 3));
        Ui.Select(g, 0, 0, 1, 0);
        ToolButton(x, "Cut").PerformClick();
        Assert.Equal("", Ui.V(g, 0, 0));
        Ui.Select(g, 6, 0, 6, 0);
        ToolButton(x, "Paste").PerformClick();
        Assert.Equal("a", Ui.V(g, 6, 0));
        Assert.Equal("b", Ui.V(g, 7, 0));
        Ui.Select(g, 3, 3, 3, 4);
        g.Focus();
        Application.DoEvents();
        Ui.Menu(x, "Edit", "Clear").PerformClick();
        // Clear acts only on the selected column, so "b" at column 4 stays.
        Assert.Equal(new[] { "", "", "b" }, new[] { Ui.V(g, 3, 3), Ui.V(g, 3, 4), Ui.V(g, 4, 3) });
        // Empty cells, a block of them or a lone one, copy as empty cells.
        foreach (int size in new[] { 1, 0 })
        {
            // Worked cases: size 1 copies the empty 2x2 block at (8,8), which empties both (3,3)
            // and (4,4). Size 0 copies one empty cell, which empties only (3,3).
            g[3, 3].Value = "z"; g[4, 4].Value = "d";
            Ui.Select(g, 8, 8, 8 + size, 8 + size);
            ToolButton(x, "Copy").PerformClick();
            Ui.Select(g, 3, 3, 3, 3);
            ToolButton(x, "Paste").PerformClick();
            Assert.Equal(new[] { "", size == 1 ? "" : "d", "keep" }, new[] { Ui.V(g, 3, 3), Ui.V(g, 4, 4), Ui.V(g, 5, 3) });
        }
        // Corners picked one up-right of the other, as Ctrl+click leaves them, give the block
        // between them to Copy, Clear and Cut.
        Action<int, int, int, int> corners = (x1, y1, x2, y2) =>
        {
            // Two cells selected one by one leave two single-cell selections; the block spans
            // them.
            g.ClearSelection();
            g[x1, y1].Selected = true;
            g[x2, y2].Selected = true;
        };
        g[0, 5].Value = "p"; g[1, 5].Value = "q"; g[0, 6].Value = "r"; g[1, 6].Value = "s";
        // (1,5) and (0,6) are the top-right and bottom-left corners of the 2x2 block from (0,5).
        corners(1, 5, 0, 6);
        ToolButton(x, "Copy").PerformClick();
        Ui.Select(g, 6, 5, 6, 5);
        ToolButton(x, "Paste").PerformClick();
        Assert.Equal(new[] { "p", "q", "r", "s" }, new[] { Ui.V(g, 6, 5), Ui.V(g, 7, 5), Ui.V(g, 6, 6), Ui.V(g, 7, 6) });
        corners(7, 5, 6, 6);
        Ui.Menu(x, "Edit", "Clear").PerformClick();
        Assert.Equal(new[] { "", "", "", "" }, new[] { Ui.V(g, 6, 5), Ui.V(g, 7, 5), Ui.V(g, 6, 6), Ui.V(g, 7, 6) });
        corners(1, 5, 0, 6);
        ToolButton(x, "Cut").PerformClick();
        Assert.Equal(new[] { "", "", "", "" }, new[] { Ui.V(g, 0, 5), Ui.V(g, 1, 5), Ui.V(g, 0, 6), Ui.V(g, 1, 6) });
        corners(7, 5, 6, 6);
        // Paste starts at the block's top-left, (6,5), not at the first corner picked.
        ToolButton(x, "Paste").PerformClick();
        Assert.Equal(new[] { "p", "q", "r", "s" }, new[] { Ui.V(g, 6, 5), Ui.V(g, 7, 5), Ui.V(g, 6, 6), Ui.V(g, 7, 6) });
        x.Hide();
    }

    [Fact]
    public void PasteOfTextWithWindowsLineEndsWritesOnlyItsCells()
    {
        XSheet x = Ui.Start();
        DataGridView g = Ui.Grid(x, 0);
        g[2, 0].Value = "right"; g[0, 2].Value = "below";
        // The trailing CRLF must add no empty row, and no "\r" may end up in a cell or widen the
        // block.
        Clipboard.SetText("a\tb\r\nc\td\r\n");
        Ui.Select(g, 0, 0, 0, 0);
        ToolButton(x, "Paste").PerformClick();
        Assert.Equal(new[] { "a", "b", "c", "d" }, new[] { Ui.V(g, 0, 0), Ui.V(g, 1, 0), Ui.V(g, 0, 1), Ui.V(g, 1, 1) });
        Assert.Equal(new[] { "right", "below" }, new[] { Ui.V(g, 2, 0), Ui.V(g, 0, 2) });
        x.Hide();
    }

    [Fact]
    public void InsertShiftsCellsRowsAndColumns()
    {
        XSheet x = Ui.Start();
        DataGridView g = Ui.Grid(x, 0);
        g[0, 0].Value = "a"; g[1, 0].Value = "b"; g[0, 1].Value = "c";
        Ui.Select(g, 0, 0, 0, 0);
        ToolStripMenuItem cells = Ui.Menu(x, "Insert", "Cells");
        ((ToolStripMenuItem)cells.DropDownItems[0]).PerformClick();   // Shift Columns
        // Shift Columns moves the row's cells right by one: "a" goes to column 1 and "b" to column
        // 2.
        Assert.Equal(new[] { "", "a", "b" }, new[] { Ui.V(g, 0, 0), Ui.V(g, 1, 0), Ui.V(g, 2, 0) });
        Ui.Select(g, 1, 0, 1, 0);
        ((ToolStripMenuItem)cells.DropDownItems[1]).PerformClick();   // Shift Rows
        // Shift Rows moves only the selected column down, so column 0 keeps "c" at row 1.
        Assert.Equal(new[] { "", "a" }, new[] { Ui.V(g, 1, 0), Ui.V(g, 1, 1) });
        Ui.Select(g, 0, 1, 0, 1);
        // Inserting at row 1 pushes "c" down to row 2.
        Ui.Menu(x, "Insert", "Rows").PerformClick();
        Assert.Equal("c", Ui.V(g, 0, 2));
        Ui.Select(g, 0, 0, 0, 0);
        Ui.Menu(x, "Insert", "Columns").PerformClick();
        Assert.Equal("c", Ui.V(g, 1, 2));
        x.Hide();
    }

    [Fact]
    public void InsertCellsShiftsEveryRowAndColumnOfTheSelectedBlock()
    {
        XSheet x = Ui.Start();
        DataGridView g = Ui.Grid(x, 0);
        g[1, 1].Value = "B2"; g[2, 1].Value = "C2"; g[1, 2].Value = "B3"; g[2, 2].Value = "C3";
        ToolStripMenuItem cells = Ui.Menu(x, "Insert", "Cells");
        Ui.Select(g, 1, 1, 2, 2);
        ((ToolStripMenuItem)cells.DropDownItems[0]).PerformClick();   // Shift Columns
        // A 2-wide block shifts by two columns: B2 at column 1 moves to column 3, and the block is
        // left empty.
        Assert.Equal(new[] { "", "", "B2", "C2", "B3", "C3" },
            new[] { Ui.V(g, 1, 1), Ui.V(g, 2, 2), Ui.V(g, 3, 1), Ui.V(g, 4, 1), Ui.V(g, 3, 2), Ui.V(g, 4, 2) });
        Ui.Select(g, 3, 1, 4, 2);
        ((ToolStripMenuItem)cells.DropDownItems[1]).PerformClick();   // Shift Rows
        // A 2-high block shifts by two rows: rows 1 and 2 move to rows 3 and 4.
        Assert.Equal(new[] { "", "", "B2", "B3", "C2", "C3" },
            new[] { Ui.V(g, 3, 1), Ui.V(g, 4, 2), Ui.V(g, 3, 3), Ui.V(g, 3, 4), Ui.V(g, 4, 3), Ui.V(g, 4, 4) });
        x.Hide();
    }

    [Fact]
    public void FormattingToolbarStylesTheSelectionAndSumWritesTheSum()
    {
        XSheet x = Ui.Start();
        DataGridView g = Ui.Grid(x, 0);
        // "x" is not a number. Sum writes 1.5 + 2 = 3.5 into the first cell below the selection,
        // row 3.
        g[0, 0].Value = "1.5"; g[0, 1].Value = "2"; g[0, 2].Value = "x";
        Ui.Select(g, 0, 0, 0, 2);
        ComboBox size = Ui.Get<ComboBox>(x, "fontsizes");
        size.SelectedItem = 14;
        Ui.Enter(size);
        Ui.Get<Button>(x, "b_bold").PerformClick();
        Ui.Get<Button>(x, "b_underline").PerformClick();
        Assert.Equal(14f, g[0, 1].Style.Font.Size);
        Assert.True(g[0, 1].Style.Font.Bold);
        Assert.True(g[0, 1].Style.Font.Underline);
        Assert.False(g[0, 1].Style.Font.Italic);
        // A second Bold turns bold off across the selection.
        Ui.Get<Button>(x, "b_bold").PerformClick();
        Assert.False(g[0, 2].Style.Font.Bold);
        Panel[] alligns = Ui.Get<Panel[]>(x, "alligns");
        // OnClick is protected. The panel at index 8 gives BottomRight.
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(alligns[8], new object[] { EventArgs.Empty });
        Assert.Equal(DataGridViewContentAlignment.BottomRight, g[0, 0].Style.Alignment);
        ToolButton(x, "Sum").PerformClick();
        Assert.Equal("3.5", Ui.V(g, 0, 3));
        // Enter on the last row moves to the grid's new-row line, whose cells have no style of
        // their own; the toolbar keeps its state.
        Ui.Select(g, 0, g.RowCount - 1, 0, g.RowCount - 1);
        x.Hide();
    }

    // The menu that loadTabMenu attaches to the tab strip's right click.
    static ContextMenuStrip OpenTabMenu(XSheet x, int tab)
    {
        // The menu is not the control's ContextMenuStrip. It is reached through the MouseClick
        // handler in the control's private Events list.
        TabControl tabs = Ui.Get<TabControl>(x, "tabcontrol");
        tabs.SelectedIndex = tab;
        Application.DoEvents();
        var events = (System.ComponentModel.EventHandlerList)typeof(System.ComponentModel.Component)
            .GetProperty("Events", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(tabs);
        Delegate click = events[typeof(Control).GetField("MouseClickEvent", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)];
        ContextMenuStrip strip = null;
        // The strip is a field of the handler's target object. The last ContextMenuStrip field
        // found is used.
        foreach (FieldInfo f in click.Target.GetType().GetFields())
            if (f.FieldType == typeof(ContextMenuStrip)) strip = (ContextMenuStrip)f.GetValue(click.Target);
        Rectangle r = tabs.GetTabRect(tab);
        // The click lands at the tab's center so that the handler's hit test picks that tab.
        click.DynamicInvoke(tabs, new MouseEventArgs(MouseButtons.Right, 1, r.X + r.Width / 2, r.Y + r.Height / 2, 0));
        Application.DoEvents();
        Assert.True(strip.Visible);
        return strip;
    }

    static void TabMenu(XSheet x, int tab, string item, string sub = null)
    {
        ContextMenuStrip strip = OpenTabMenu(x, tab);
        foreach (ToolStripMenuItem i in strip.Items)
            if (i.Text == item)
            {
                // With a sub name, the sub-item of that name is clicked; these are sheet names for
                // Move After, Copy and Swap.
                if (sub == null) i.PerformClick();
                else foreach (ToolStripItem s in i.DropDownItems) if (s.Text == sub) s.PerformClick();
            }
        // The strip is closed so that the next call opens it afresh.
        strip.Close();
    }

    static string Name(Form prompt, string name)
    {
        // Every TextBox on the prompt gets the name.
        foreach (Control c in prompt.Controls) if (c is TextBox) c.Text = name;
        Ui.Find<Button>(prompt, "OK").PerformClick();
        return name;
    }

    [Fact]
    public void TabMenuInsertsRenamesMovesCopiesSwapsClearsAndDeletesSheets()
    {
        XSheet x = Ui.Start();
        Ui.Grid(x, 0)[0, 0].Value = "one";
        Ui.Grid(x, 1)[0, 0].Value = "two";
        Ui.Modal(() => TabMenu(x, 1, "Insert After"), f => Name(f, "New"));
        Ui.Modal(() => TabMenu(x, 0, "Insert Before"), f => Name(f, "First"));
        Assert.Equal(new[] { "First", "Sheet 1", "Sheet 2", "New", "Sheet 3" }, Ui.Tabs(x));
        Ui.Modal(() => TabMenu(x, 3, "Rename"), f => Name(f, "Data"));
        Assert.Equal("Data", Ui.Tabs(x)[3]);
        // Sheet 1 at tab 1 moves to just after Data.
        TabMenu(x, 1, "Move After", "Data");
        Assert.Equal(new[] { "First", "Sheet 2", "Data", "Sheet 1", "Sheet 3" }, Ui.Tabs(x));
        // A grid moves with its tab: "one" is now at index 3.
        Assert.Equal("one", "" + Ui.Grid(x, 3)[0, 0].Value);
        // Copy puts the Sheet 2 grid with "two" into Sheet 3.
        TabMenu(x, 1, "Copy", "Sheet 3");
        Assert.Equal("two", "" + Ui.Grid(x, 4)[0, 0].Value);
        // Swap exchanges contents, not names: First now holds "one", and Sheet 1 is empty.
        TabMenu(x, 3, "Swap", "First");
        Assert.Equal("one", "" + Ui.Grid(x, 0)[0, 0].Value);
        Assert.Equal("", "" + Ui.Grid(x, 3)[0, 0].Value);
        TabMenu(x, 4, "Clear");
        Assert.Equal("", "" + Ui.Grid(x, 4)[0, 0].Value);
        // Index 2 is Data.
        TabMenu(x, 2, "Delete");
        Assert.Equal(new[] { "First", "Sheet 2", "Sheet 1", "Sheet 3" }, Ui.Tabs(x));
        // The next sheet is shown in place of the deleted one.
        TabPage shown = Ui.Get<TabControl>(x, "tabcontrol").SelectedTab;
        Assert.Equal("Sheet 1", shown.Text);
        Assert.True(shown.Visible);
        // The grid events follow each grid after the moves: a click on the last sheet's cell
        // shows that cell's reference.
        DataGridView last = Ui.Grid(x, 3);
        Ui.Get<TabControl>(x, "tabcontrol").SelectedIndex = 3;
        Ui.Select(last, 2, 4, 2, 4);
        // The reference is a column letter from A and a row number from 1: (2,4) reads "C5".
        Assert.Equal("C5", Ui.Get<TextBox>(x, "cellbox").Text);
        x.Hide();
    }

    [Fact]
    public void TabMenuRefusesAnInvalidOrDuplicateName()
    {
        XSheet x = Ui.Start();
        // "Sheet 2" already exists, and "a,b" holds a comma. The message box is the second window
        // after the prompt.
        var seen = Ui.Modal(() => TabMenu(x, 0, "Rename"), f => Name(f, "Sheet 2"), box => box.Close());
        Assert.Contains("unique", seen[1]);
        seen = Ui.Modal(() => TabMenu(x, 0, "Insert After"), f => Name(f, "a,b"), box => box.Close());
        Assert.Contains("Invalid", seen[1]);
        Assert.Equal(new[] { "Sheet 1", "Sheet 2", "Sheet 3" }, Ui.Tabs(x));
        x.Hide();
    }

    // A right click on a row or column header, through the grid's mouse events; returns the menu
    // after its item is clicked.
    static ContextMenuStrip HeaderMenu(XSheet x, DataGridView g, bool row, int index, string item, string count = null)
    {
        // An index of -1 selects the header row or header column in the rectangle lookup.
        Rectangle r = g.GetCellDisplayRectangle(row ? -1 : index, row ? index : -1, false);
        // OnMouseUp is protected. A right button release over a header opens that header cell's
        // menu.
        typeof(Control).GetMethod("OnMouseUp", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(g, new object[] {
            new MouseEventArgs(MouseButtons.Right, 1, r.X + r.Width / 2, r.Y + r.Height / 2, 0) });
        ContextMenuStrip menu = row ? g.Rows[index].HeaderCell.ContextMenuStrip : g.Columns[index].HeaderCell.ContextMenuStrip;
        Assert.True(menu.Visible);
        foreach (ToolStripItem i in menu.Items) if (i.Text == item) i.PerformClick();
        menu.Close();
        if (count == null) return menu;
        // The count prompt is a DialogBox inside the form's controls, not a modal window, so it is
        // found there and answered.
        foreach (Control c in x.Controls)
            if (c is DialogBox)
            {
                DialogBox box = (DialogBox)c;
                box.textbox.Text = count;
                Ui.Find<Button>(box, "OK").PerformClick();
            }
        return menu;
    }

    [Fact]
    public void RowAndColumnHeaderMenusActOnTheClickedHeader()
    {
        XSheet x = Ui.Start();
        DataGridView g = Ui.Grid(x, 0);
        for (int j = 0; j < 4; j++) g[0, j].Value = "r" + j;
        g[1, 0].Value = "b";
        HeaderMenu(x, g, true, 1, "Insert");
        Assert.Equal(new[] { "r0", "", "r1", "r2" }, new[] { Ui.V(g, 0, 0), Ui.V(g, 0, 1), Ui.V(g, 0, 2), Ui.V(g, 0, 3) });
        // Deleting 2 rows from row 0 removes "r0" and the inserted empty row.
        HeaderMenu(x, g, true, 0, "Delete", "2");
        Assert.Equal(new[] { "r1", "r2", "r3" }, new[] { Ui.V(g, 0, 0), Ui.V(g, 0, 1), Ui.V(g, 0, 2) });
        // The DialogBox is removed from the form after OK.
        Assert.Empty(x.Controls.OfType<DialogBox>());
        HeaderMenu(x, g, false, 0, "Insert");
        Assert.Equal("r1", Ui.V(g, 1, 0));
        HeaderMenu(x, g, false, 0, "Delete", "1");
        Assert.Equal("r1", Ui.V(g, 0, 0));
        HeaderMenu(x, g, true, 1, "Clear");
        Assert.Equal(new[] { "r1", "", "r3" }, new[] { Ui.V(g, 0, 0), Ui.V(g, 0, 1), Ui.V(g, 0, 2) });
        // Cut and Paste act on the clicked header, wherever the selection is.
        Ui.Select(g, 5, 5, 5, 5);
        HeaderMenu(x, g, true, 2, "Cut");
        HeaderMenu(x, g, true, 4, "Paste");
        // The whole row is cut and pasted into row 4; column 1 of row 4 stays empty, and the
        // selection at (5,5) plays no part.
        Assert.Equal(new[] { "", "r3", "" }, new[] { Ui.V(g, 0, 2), Ui.V(g, 0, 4), Ui.V(g, 1, 4) });
        HeaderMenu(x, g, false, 0, "Clear");
        Assert.Equal("", Ui.V(g, 0, 0));
        x.Hide();
    }

    [Fact]
    public void F1AppendsTheSelectionToTheFormulaBox()
    {
        XSheet x = Ui.Start();
        DataGridView g = Ui.Grid(x, 0);
        // OnKeyDown is protected and is raised on the form itself.
        Action f1 = () => typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(x, new object[] { new KeyEventArgs(Keys.F1) });
        Ui.Select(g, 1, 1, 2, 3);
        f1();
        // Columns 1 to 2 become B to C, and rows 1 to 3 become 2 to 4.
        Assert.Equal("($B2:$C4)", Ui.Get<TextBox>(x, "formulabox").Text);
        // Corners picked up-right of each other give the block's top-left and bottom-right.
        g.ClearSelection();
        g[2, 1].Selected = true;
        g[1, 3].Selected = true;
        f1();
        // The second reference is appended to the box. Corners (2,1) and (1,3) give the same
        // block.
        Assert.Equal("($B2:$C4)$B2:$C4", Ui.Get<TextBox>(x, "formulabox").Text);
        x.Hide();
    }
}
