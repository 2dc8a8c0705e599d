/*
 * Provides four pieces of the spreadsheet window: a Find and Replace dialog, a loader that reads
 * function descriptions from a tagged text file, a script editor with a clickable function list,
 * and a dialog that imports HTML tables into a sheet. Each dialog is built on its first call, kept
 * in a field (findframe, scriptframe, htmlframe) and then shown modally. Its working state lives
 * in locals captured by its event handlers, so that state persists for as long as the form does.
 * showScriptFrame reads the functions list that loadFunctions fills, and it uses
 * findFunctionAtCaret and addFunctionControls to describe the call under the caret. Edits to cells
 * take a getData snapshot first and pass it to logChange, and they set modified.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Windows.Forms;

using LumenWorks.Framework.IO.Csv;

using System.Drawing.Drawing2D;
using HtmlAgilityPack;

public partial class XSheet : Form
{
    /// <summary>
    /// Opens the modal Find and Replace dialog. Its handlers share keyword, findpos, locs, range
    /// and found, so a search, a click on a result row and a later replace all act on the same
    /// state. ShowDialog at the end blocks until the dialog is closed.
    /// </summary>
    private void showFindFrame()
    {
        // The dialog is built once and kept; later calls only show it again with its last
        // contents.
        if (findframe == null)
        {
            // Assigning the field first makes the null test fail on every later call, so the
            // controls below are created only once.
            findframe = new Form();
            findframe.Size = new Size(600, 300);
            findframe.Text = "Find and Replace";
            findframe.MaximizeBox = false;
            // With a fixed border and no maximize box the 600 by 300 size holds, and the absolute
            // positions below stay valid.
            findframe.FormBorderStyle = FormBorderStyle.FixedDialog;

            addLabel(findframe, new Rectangle(5, 5, 60, 20), "Find:");

            // No items are added to this box, so it works as a plain text field that is read
            // through Text.
            ComboBox findbox = new ComboBox();
            findbox.SetBounds(80, 5, 150, 20);
            findframe.Controls.Add(findbox);

            addLabel(findframe, new Rectangle(5, 30, 60, 20), "Replace:");

            ComboBox replacebox = new ComboBox();
            replacebox.SetBounds(80, 30, 150, 20);
            findframe.Controls.Add(replacebox);

            // The box starts ticked, so by default searches are limited to the columns and rows in
            // the range panel.
            CheckBox cb_range = new CheckBox();
            cb_range.Text = "Range:";
            cb_range.Checked = true;
            cb_range.SetBounds(5, 55, 100, 20);
            findframe.Controls.Add(cb_range);

            Panel rangepanel = new Panel();
            rangepanel.BorderStyle = BorderStyle.Fixed3D;
            rangepanel.SetBounds(5, 80, 120, 105);
            findframe.Controls.Add(rangepanel);

            // x1box and x2box list column names, and their SelectedIndex is the column index.
            // y1box and y2box hold one-based row numbers as text. The Shown handler fills all
            // four.
            ComboBox x1box = new ComboBox();
            ComboBox x2box = new ComboBox();
            TextBox y1box = new TextBox();
            TextBox y2box = new TextBox();

            addLabel(rangepanel, new Rectangle(5, 5, 50, 20), "Col 1:");
            x1box.SetBounds(60, 5, 45, 20);
            rangepanel.Controls.Add(x1box);

            addLabel(rangepanel, new Rectangle(5, 30, 50, 20), "Col 2:");
            x2box.SetBounds(60, 30, 45, 20);
            rangepanel.Controls.Add(x2box);

            addLabel(rangepanel, new Rectangle(5, 55, 50, 20), "Row 1:");
            y1box.SetBounds(60, 55, 45, 20);
            rangepanel.Controls.Add(y1box);

            addLabel(rangepanel, new Rectangle(5, 80, 50, 20), "Row 2:");
            y2box.SetBounds(60, 80, 45, 20);
            rangepanel.Controls.Add(y2box);

            // When Range is unticked the boxes keep their values but are ignored. Find Next, Find
            // All and Replace All then leave range null, and Replace widens its bounds to the
            // whole sheet.
            cb_range.CheckedChanged += delegate(Object sender, EventArgs e) {
                if (cb_range.Checked == true)
                {
                    rangepanel.Enabled = true;
                }
                else
                {
                    rangepanel.Enabled = false;
                }
            };

            // The three options are passed unchanged to findAction and find as case1, entire1 and
            // sheet1.
            CheckBox cb_case = new CheckBox();
            CheckBox cb_entire = new CheckBox();
            CheckBox cb_sheet = new CheckBox();

            cb_case.SetBounds(130, 55, 110, 20);
            cb_case.Text = "Match Case";
            findframe.Controls.Add(cb_case);

            cb_entire.SetBounds(130, 80, 110, 20);
            cb_entire.Text = "Entire Cell";
            findframe.Controls.Add(cb_entire);

            cb_sheet.SetBounds(130, 105, 110, 20);
            cb_sheet.Text = "Current Sheet";
            findframe.Controls.Add(cb_sheet);

            // By default a search needs the whole cell to match and stays on the current sheet.
            cb_sheet.Checked = true;
            cb_entire.Checked = true;

            // Results grid with one row per hit: sheet tab text, column name and one-based row
            // number.
            DataGridView findgrid = new DataGridView();
            findgrid.Columns.Add("Sheet", "Sheet");
            findgrid.Columns[0].Width = 150;
            findgrid.Columns.Add("Col", "Col");
            findgrid.Columns[1].Width = 55;
            findgrid.Columns.Add("Row", "Row");
            findgrid.Columns[2].Width = 55;

            findgrid.SetBounds(260, 5, 330, 250);

            // findAction writes each hit into the first row whose Sheet cell is empty. It adds a
            // row only when all rows are already filled.
            for (int i = 0; i < 50; i++)
            {
                findgrid.Rows.Add();
                findgrid.Rows[i].HeaderCell.Value = "" + (i + 1);
            }
            findgrid.RowHeadersWidth = 50;
            // Users cannot edit the results. Only code writes to them.
            findgrid.EditMode = DataGridViewEditMode.EditProgrammatically;
            findgrid.AutoSize = false;

            // keyword holds the text of the last successful search. Replace All searches the found
            // cells for it, and Replace overwrites it.
            String keyword = null;
            // findpos is an index into found. A value of -1 lets findAction choose a match from
            // the current cell; any other value picks that match directly.
            int findpos = 0;
            // locs maps a results row to the index in found that the row showed when it was
            // written. It grows to the number of results rows.
            int[] locs = null;
            // The range boxes' cells {x1, y1, x2, y2} while Range is ticked (makeRange builds it), else
            // null (whole sheet); found holds the matches of the last search, in find()'s order.
            int[] range = null;
            ArrayList found = new ArrayList();
            // findAction is declared here and assigned further down, because the button handlers
            // built later call it. int.Parse throws FormatException on Row text that is not a
            // whole number, and these handlers do not catch it.
            Func<String, bool, bool, bool, DataGridView, bool> findAction = null;
            Func<String, int> Parse = int.Parse;
            // Reorders the values into the {col1, row1, col2, row2} layout that findAction uses as
            // an area. For columns B to D and rows 1 to 10 this gives makeRange(1, 3, 0, 9) = {1,
            // 0, 3, 9}.
            Func<int, int, int, int, int[]> makeRange = (x1, x2, y1, y2) => new int[] { x1, y1, x2, y2 };

            // Clicking a listed result sets findpos to that row's stored index in found. A row
            // past the end of locs, or an empty selection, leaves findpos unchanged.
            findgrid.SelectionChanged += delegate(Object sender, EventArgs e) {
                // sr is -1 when no search has filled locs yet, when nothing is selected, or when
                // the selected row lies beyond locs.
                int sr = (locs != null && findgrid.SelectedRows.Count > 0 && findgrid.SelectedRows[0].Index < locs.Length) ? findgrid.SelectedRows[0].Index : -1;
				if (sr >= 0){
					findpos = locs[sr];
				}
            };
            
            findframe.Controls.Add(findgrid);

            Button replaceallbutton = new Button();
            Button replacebutton = new Button();
            Button findallbutton = new Button();
            Button findnextbutton = new Button();
            Button cancelbutton = new Button();
            
            replacebutton.Text = "Replace";
            replacebutton.SetBounds(40, 205, 70, 25);
            findframe.Controls.Add(replacebutton);

            replaceallbutton.Text = "Replace All";
            replaceallbutton.SetBounds(40, 235, 70, 25);
            findframe.Controls.Add(replaceallbutton);

            findnextbutton.Text = "Find Next";
            findnextbutton.SetBounds(115, 205, 65, 25);
            findframe.Controls.Add(findnextbutton);

            findallbutton.Text = "Find All";
            findallbutton.SetBounds(115, 235, 65, 25);
            findframe.Controls.Add(findallbutton);

            cancelbutton.Text = "Cancel";
            cancelbutton.SetBounds(185, 235, 60, 25);
            findframe.Controls.Add(cancelbutton);


            // Every show resets the range boxes to the sheet that is current at that moment.
            // Earlier range choices are therefore lost when the dialog is reopened.
            findframe.Shown += delegate(Object sender, EventArgs e) {
                findbox.SelectAll();
                // At each show the range boxes start on the whole of the current sheet.
                DataGridView g = grid[tabcontrol.SelectedIndex];
                x1box.Items.Clear();
                x2box.Items.Clear();
                for (int i = 0; i < g.ColumnCount; i++)
                {
                    x1box.Items.Add(colnames[i]);
                    x2box.Items.Add(colnames[i]);
                }
                x1box.SelectedIndex = 0;
                // The last column and the row count as a one-based last row make the default range
                // cover the whole sheet. A sheet of 26 columns and 500 rows gives Z as Col 2 and
                // 500 as Row 2.
                x2box.SelectedIndex = g.ColumnCount - 1;
                y1box.Text = "1";
                y2box.Text = "" + g.RowCount;
            };

            // Initial state: no keyword, no search position, no results.
            keyword = "";
            // -1 is the "start from the current cell" marker that findAction checks.
            findpos = -1;
            locs = null;

            // Finds text on the current sheet, or on every sheet, within range. With findpos at -1 it
            // takes the first match, or, when the current cell is selected (Find Next), the first
            // after it, wrapping, as the toolbar's search box steps; otherwise match number findpos.
            // The match is selected and scrolled to (at -1 it becomes the current cell), listed in
            // the next empty row of results, and that row is selected; keyword becomes text.
            findAction = delegate(String text, bool case1, bool entire1, bool sheet1, DataGridView results) {
                // found is rebuilt on each call, so Replace All always reads the matches from the
                // most recent findAction call. Empty text returns false and leaves found empty.
                found = new ArrayList();
                if (text.Length == 0) return false;
                for (int s = 0; s < grid.Length; s++)
                {
                    if (sheet1 && s != tabcontrol.SelectedIndex) continue;
                    // area is {col1, row1, col2, row2}. With a range, the start is taken as given
                    // and the end is clipped to this sheet. For example, range {0, 0, 20, 999} on
                    // a sheet of 10 columns and 100 rows becomes {0, 0, 9, 99}.
                    int[] area = new int[] { 0, 0, grid[s].ColumnCount - 1, grid[s].RowCount - 1 };
                    if (range != null)
                    {
                        area[0] = range[0];
                        area[1] = range[1];
                        area[2] = Math.Min(range[2], area[2]);
                        area[3] = Math.Min(range[3], area[3]);
                    }
                    // Each sheet's matches are appended in the order find returns them, after the
                    // matches of lower-numbered sheets. A null result adds nothing.
                    Location[] matches = find(s, text, area, case1, entire1);
                    if (matches != null) found.AddRange(matches);
                }
                int pos = findpos;
                DataGridViewCell current = grid[tabcontrol.SelectedIndex].CurrentCell;
                if (pos < 0)
                {
                    pos = 0;
                    // Matches are compared by sheet, then column, then row, so the scan runs down
                    // each column. With the current cell at column 2, row 5 on sheet 0, a match at
                    // (0, 2, 6) counts as later but (0, 1, 9) does not. When none is later, pos
                    // stays 0.
                    for (int i = 0; current != null && current.Selected && i < found.Count; i++)
                    {
                        Location f = (Location)found[i];
                        if (f.Sheet > tabcontrol.SelectedIndex || (f.Sheet == tabcontrol.SelectedIndex && 
                            (f.Column > current.ColumnIndex || (f.Column == current.ColumnIndex && f.Row > current.RowIndex))))
                        {
                            pos = i;
                            break;
                        }
                    }
                }
                // No match at pos means nothing is selected and no result row is written. This is
                // also how the Find All loop ends.
                if (pos >= found.Count) return false;

                Location loc = (Location)found[pos];
                keyword = text;
                // The tab is switched to the match's sheet before its grid is changed.
                tabcontrol.SelectedIndex = loc.Sheet;
                DataGridView sheet = grid[loc.Sheet];
                // A fresh search (findpos -1) replaces the selection and moves the current cell.
                // Later calls only add their cell to the selection, so after Find All every match
                // stays selected.
                if (findpos < 0)
                {
                    sheet.ClearSelection();
                    sheet.CurrentCell = sheet[loc.Column, loc.Row];
                }
                sheet[loc.Column, loc.Row].Selected = true;
                sheet.FirstDisplayedScrollingColumnIndex = loc.Column;
                sheet.FirstDisplayedScrollingRowIndex = loc.Row;

                int row = 0;
                while (row < results.RowCount && results[0, row].Value != null) row++;
                if (row == results.RowCount)
                {
                    results.Rows.Add();
                    results.Rows[row].HeaderCell.Value = "" + (row + 1);
                }
                results[0, row].Value = tabcontrol.TabPages[loc.Sheet].Text;
                results[1, row].Value = colnames[loc.Column];
                results[2, row].Value = loc.Row + 1;
                // Array.Resize on a null locs creates a new array. Slots for rows not yet written
                // stay 0.
                if (locs == null || locs.Length < results.RowCount) Array.Resize(ref locs, results.RowCount);
                // The row remembers which match it shows, so a later click can set findpos from
                // it.
                locs[row] = pos;
                results.ClearSelection();
                results.Rows[row].Selected = true;
                return true;
            };

            // Find Next starts a fresh search each time from the current cell and adds one more
            // line to the results.
            findnextbutton.Click += delegate(Object sender, EventArgs e) {
                DataGridView worksheet = grid[tabcontrol.SelectedIndex];
                worksheet.ClearSelection();
                range = null;
                worksheet.Invalidate();
                // Selecting the current cell again after ClearSelection lets findAction's scan
                // start after it rather than at the first match.
                worksheet.CurrentCell.Selected = true;
                if (cb_range.Checked == true)
                {
                    // The typed row numbers are one-based, so 1 is subtracted to get grid row
                    // indices.
                    range = makeRange(x1box.SelectedIndex, x2box.SelectedIndex, 
                                     Parse(y1box.Text) - 1, Parse(y2box.Text) - 1);
                }

                // -1 with the current cell selected makes findAction start after the current cell.
                findpos = -1;
                // With an empty find box nothing is searched, and the results and selection stay
                // cleared.
                if (findbox.Text != "")
                {
                    bool result = findAction(findbox.Text, cb_case.Checked, cb_entire.Checked, 
                                        cb_sheet.Checked, findgrid);
                    if (result == true)
                    {
                        findpos += locs[findgrid.SelectedRows[0].Index];
                        // Scrolls the results so that the line just written is visible.
                        findgrid.FirstDisplayedScrollingRowIndex = findgrid.SelectedRows[0].Index;
                    }

                    worksheet.Invalidate();
                }
            };

            // Find All lists every match in turn. Each call to findAction picks the next index in
            // found through findpos.
            findallbutton.Click += delegate(Object sender, EventArgs e) {
                DataGridView worksheet = grid[tabcontrol.SelectedIndex];
                worksheet.ClearSelection();
                range = null;
                if (cb_range.Checked == true)
                {
                    range = makeRange(x1box.SelectedIndex, x2box.SelectedIndex, 
                                     Parse(y1box.Text) - 1, Parse(y2box.Text) - 1);
                }

                findpos = -1;
                // Earlier results are removed, so numbering and locs start again from row 0.
                findgrid.Rows.Clear();
                // The grid is reset to 50 empty, numbered rows before each Find All.
                for (int i = 0; i < 50; i++)
                {
                    findgrid.Rows.Add();
                    findgrid.Rows[i].HeaderCell.Value = "" + (i + 1);
                }
                findgrid.RowHeadersWidth = 50;
                
                // k counts hits. Each multiple of 50 means the grid is full and needs 50 more
                // rows.
                int k = 0;
                while (findAction(findbox.Text, cb_case.Checked, cb_entire.Checked, 
                                  cb_sheet.Checked, findgrid) == true)
                {
                    // The next search starts one past the position stored for the selected result
                    // row, so each call finds a later match.
                    findpos = locs[findgrid.SelectedRows[0].Index] + 1;
                    k++;
                    // Every 50 hits the results grid grows by another 50 numbered rows; after 100
                    // hits it holds 150 rows numbered 1 to 150.
                    if (k % 50 == 0)
                    {
                        for (int i = 0; i < 50; i++)
                        {
                            findgrid.Rows.Add();
                            // When k reaches 50, the new rows at indices 50 to 99 get headers 51
                            // to 100. When k reaches 100, rows 100 to 149 get headers 101 to 150.
                            findgrid.Rows[i + 50 * (k/50)].HeaderCell.Value = "" + (i + 1 + 50 * (k/50));
                        }
                        findgrid.RowHeadersWidth = 50;
                    }
                }
                worksheet.Invalidate();
            };

            // Replace edits every matching cell inside the range at once. It does not use findpos,
            // range or found.
            replacebutton.Click += delegate(Object sender, EventArgs e) {
                DataGridView worksheet = grid[tabcontrol.SelectedIndex];
                worksheet.ClearSelection();
                keyword = findbox.Text;
                // Without Range ticked the range is the whole sheet.
                {
                    // The sheet's contents before any change, so logChange can record the edit as
                    // one undo step.
                    string[,] before = getData(worksheet);
                    int wx1 = x1box.SelectedIndex;
                    int wx2 = x2box.SelectedIndex;
                    int wy1 = Parse(y1box.Text) - 1;
                    int wy2 = Parse(y2box.Text) - 1;
                    if (cb_range.Checked == false)
                    {
                        wx1 = 0;
                        wx2 = worksheet.ColumnCount - 1;
                        wy1 = 0;
                        wy2 = worksheet.RowCount - 1;
                    }

                    bool check = false;

                    // Every cell is visited, and those outside the bounds are skipped. Each cell
                    // is tested alone, by calling find with a one-cell area {i, j, i, j}.
                    for (int i = 0; i < worksheet.ColumnCount; i++)
                    {
                        for (int j = 0; j < worksheet.RowCount; j++)
                        {
                            // Only cells whose column index lies in x1..x2 and row index in y1..y2
                            // are replaced; rows typed by the user are one-based, hence the minus
                            // one above.
                            if (wx1 <= i && i <= wx2 && wy1 <= j && j <= wy2)
                            {
                                // A cell matches as Find matches it, by Match Case and Entire Cell.
                                if (keyword != "" && find(tabcontrol.SelectedIndex, keyword, new int[] { i, j, i, j }, cb_case.Checked, cb_entire.Checked) != null)
                                {
                                    check = true;
                                    worksheet[i, j].Selected = true;
                                    // Regex.Escape makes the find text literal. Doubling each $
                                    // makes the replacement literal, so "$1" is inserted as is.
                                    // Every occurrence in the cell is replaced. IgnoreCase applies
                                    // when Match Case is off.
                                    worksheet[i, j].Value = Regex.Replace("" + worksheet[i, j].Value, Regex.Escape(keyword), replacebox.Text.Replace("$", "$$"), cb_case.Checked ? RegexOptions.None : RegexOptions.IgnoreCase);
                                }
                            }
                        }
                    }
                    // After a successful replace, keyword becomes the replacement text; a second
                    // press searches for the find box's text again.
                    if (check == true)
                    {
                        keyword = replacebox.Text;
                        // An undo step is logged only when at least one cell changed.
                        logChange(worksheet, before);
                        modified = true;
                    }
                    else
                    {
                        findbox.Text = keyword;
                        // The message body is the text that was searched for, and the caption says
                        // nothing was replaced.
                        MessageBox.Show(findbox.Text, "Find not perfomed.");
                    }
                }
                worksheet.Invalidate();
            };
            
            // Replace All lists the matches through Find All and then rewrites each listed cell
            // across all the sheets searched.
            replaceallbutton.Click += delegate(Object sender, EventArgs e) {
                // Find All sets findpos and range again from the same boxes, so these lines give
                // the same state it would build anyway.
                findpos = -1;
                DataGridView worksheet = grid[tabcontrol.SelectedIndex];
                worksheet.ClearSelection();
                range = null;
                if (cb_range.Checked == true)
                {
                    range = makeRange(x1box.SelectedIndex, x2box.SelectedIndex, 
                                     Parse(y1box.Text) - 1, Parse(y2box.Text) - 1);
                }

                // Find All runs first so the results grid lists the matches before their text is
                // replaced.
                findallbutton.PerformClick();

                // The matches Find All listed; each sheet changed is logged for undo.
                Hashtable logs = new Hashtable();
                for (int i = 0; i < found.Count; i++)
                {
                    // Each entry of found is a Location that gives the sheet, column and row of a
                    // hit.
                    Location tmp = (Location)found[i];
                    DataGridViewCell c = grid[tmp.Sheet][tmp.Column, tmp.Row];
                    // Case is matched only when Match Case is ticked, as Find All does.
                    if (("" + c.Value).IndexOf(keyword, cb_case.Checked ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase) >= 0)
                    {
                        // A sheet is copied only before its first change. Its logged state is
                        // therefore the one from before this Replace All.
                        if (!logs.ContainsKey(tmp.Sheet)) logs[tmp.Sheet] = getData(grid[tmp.Sheet]);
                        c.Selected = true;
                        c.Value = Regex.Replace("" + c.Value, Regex.Escape(keyword), replacebox.Text.Replace("$", "$$"), cb_case.Checked ? RegexOptions.None : RegexOptions.IgnoreCase);
                    }
                }
                // One undo step per sheet that changed.
                foreach (int sh in logs.Keys) logChange(grid[sh], (string[,])logs[sh]);
                if (logs.Count > 0) modified = true;
                // Keeps keyword in step with the text now in the cells, as Replace does.
                keyword = replacebox.Text;
                worksheet.Invalidate();
            };

            // A form shown with ShowDialog is hidden on Close rather than disposed. The next
            // showFindFrame call therefore reuses the same form and its captured state.
            cancelbutton.Click += delegate { findframe.Close(); };
        }
        findframe.ShowDialog();
    }
    
    /// <summary>
    /// Reads the function list from root + "Components\\functions.dat". A block such as
    /// "&lt;function&gt;", "SUM", "&lt;type&gt; range", "&lt;return&gt; number", "&lt;arguments&gt;
    /// range,int", "&lt;/function&gt;" yields a function SUM with type Range, return Number and two
    /// arguments, Range and Integer. Tags are found by substring anywhere in a line.
    /// </summary>
    private void loadFunctions()
    {
        // Each tag line of functions.dat sets a field on the current function; "<function>" takes
        // its name from the next line, and "</function>" stores a copy.
        String[] lines = File.ReadAllLines(root + "Components\\functions.dat");
        // The list is replaced, so calling this again discards functions loaded earlier.
        functions = new ArrayList();
        // A placeholder, so tag lines before the first "<function>" have an object to write to. It
        // is stored only if a "</function>" follows.
        Function function = new Function("");

        for (int i = 0; i < lines.Length; i++)
        {
            if (lines[i].IndexOf("<function>") >= 0)
            {
                // The name is the whole next line, spaces included. A "<function>" on the file's
                // last line throws IndexOutOfRangeException.
                function = new Function(lines[i + 1]);
            }
            else if (lines[i].IndexOf("<type>") >= 0)
            {
                // The first keyword found wins, so the order of these tests decides a line that
                // contains more than one.
                if (lines[i].IndexOf("range") >= 0)
                {
                    function.Type = Function.Range;
                }
                else if (lines[i].IndexOf("sheet") >= 0)
                {
                    function.Type = Function.Sheet;
                }
                else if (lines[i].IndexOf("value") >= 0)
                {
                    function.Type = Function.Value;
                }
                else if (lines[i].IndexOf("column") >= 0)
                {
                    function.Type = Function.Column;
                }
                else if (lines[i].IndexOf("row") >= 0)
                {
                    function.Type = Function.Row;
                }
            }
            else if (lines[i].IndexOf("<return>") >= 0)
            {
                // As with <type>, the first word found decides. "<return> int list" gives Integer,
                // because "int" is tested before "list".
                if (lines[i].IndexOf("action") >= 0)
                {
                    function.Return = Function.Action;
                }
                else if (lines[i].IndexOf("bool") >= 0)
                {
                    function.Return = Function.Bool;
                }
                else if (lines[i].IndexOf("datetime") >= 0)
                {
                    function.Return = Function.DateTime;
                }
                else if (lines[i].IndexOf("int") >= 0)
                {
                    function.Return = Function.Integer;
                }
                else if (lines[i].IndexOf("number") >= 0)
                {
                    function.Return = Function.Number;
                }
                else if (lines[i].IndexOf("string") >= 0)
                {
                    function.Return = Function.String;
                }
                else if (lines[i].IndexOf("list") >= 0)
                {
                    function.Return = Function.List;
                }
            }
            else if (lines[i].IndexOf("<arguments>") >= 0)
            {
                // Only the tag is removed, so spaces stay in each piece. The substring tests still
                // find the words. A bare "<arguments>" splits into one empty piece and so gives
                // one argument slot.
                String argsstr = lines[i].Replace("<arguments>", "");
                String[] argsarr = argsstr.Split(',');

                // Every comma-separated piece gets a slot; a piece with no known word keeps the
                // default 0.
                function.arguments = new int[argsarr.Length];

                for (int j = 0; j < argsarr.Length; j++)
                {
                    // Test order decides mixed pieces. "cell list" gives Cell, because "cell" is
                    // tested before "list".
                    if (argsarr[j].IndexOf("column") >= 0)
                    {
                        function.arguments[j] = Function.Column;
                    }
                    else if (argsarr[j].IndexOf("datetime") >= 0)
                    {
                        function.arguments[j] = Function.DateTime;
                    }
                    else if (argsarr[j].IndexOf("identifier") >= 0)
                    {
                        function.arguments[j] = Function.Identifier;
                    }
                    else if (argsarr[j].IndexOf("number") >= 0)
                    {
                        function.arguments[j] = Function.Number;
                    }
                    else if (argsarr[j].IndexOf("range") >= 0)
                    {
                        function.arguments[j] = Function.Range;
                    }
                    else if (argsarr[j].IndexOf("string") >= 0)
                    {
                        function.arguments[j] = Function.String;
                    }
                    else if (argsarr[j].IndexOf("int") >= 0)
                    {
                        function.arguments[j] = Function.Integer;
                    }
                    else if (argsarr[j].IndexOf("color") >= 0)
                    {
                        function.arguments[j] = Function.Color;
                    }
                    else if (argsarr[j].IndexOf("cell") >= 0)
                    {
                        function.arguments[j] = Function.Cell;
                    }
                    else if (argsarr[j].IndexOf("list") >= 0)
                    {
                        function.arguments[j] = Function.List;
                    }
                }
            }
            else if (lines[i].IndexOf("<options>") >= 0)
            {
                // Options are kept exactly as written, including any spaces after the commas.
                String argsstr = lines[i].Replace("<options>", "");
                String[] argsarr = argsstr.Split(',');

                function.options = argsarr;
            }
            else if (lines[i].IndexOf("<condition>") >= 0)
            {
                // This only sets the flag. Each "<function>" creates a new object, so the flag
                // applies to the current block.
                function.Condition = true;
            }
            else if (lines[i].IndexOf("<description>") >= 0)
            {
                // Only the tag is removed, so a description is the rest of this one line.
                function.Description = lines[i].Replace("<description>", "");
            }
            else if (lines[i].IndexOf("</function>") >= 0)
            {
                // A clone is stored, so later tag lines that reuse the same object do not change
                // entries already in the list.
                functions.Add(function.Clone());
            }
        }

        // Names are de-duplicated, so overloads that share a name appear once.
        ArrayList names = new ArrayList();
        // Names are kept in their first-seen order.
        foreach (Function f1 in functions)
        {
            if (!(names.Contains(f1.Name)))
            {
                names.Add(f1.Name);
            }
        }
        // Sized by the number of functions, not of names; with duplicates, the trailing slots stay
        // null.
        functionarr = new String[functions.Count];
        // functionarr receives the distinct names in file order. The sorting done later in
        // showScriptFrame does not change it.
        for (int i = 0; i < names.Count; i++)
        {
            functionarr[i] = (String) names[i];
        }
    }
    
    /// <summary>
    /// Opens the script editor. The left area is the editor, the right panel lists the functions,
    /// the bottom panel describes the function at the caret, and the status bar shows the caret's
    /// line. It needs functions filled, as loadFunctions does.
    /// </summary>
    private void showScriptFrame()
    {
        bool new1 = false;
        if (scriptframe == null)
        {
            new1 = true;
            scriptframe = new Form();
            scriptframe.Size = new Size(800, 600);
            scriptframe.Text = "Script";
            scriptframe.MinimumSize = new Size(600, 400);
            
            TextBox functionbox;

            // Toolbar strip across the top, holding the file buttons, the run button and
            // functionbox.
            Panel ss = new Panel();
            ss.SetBounds(0, 0, 800, 25);
            scriptframe.Controls.Add(ss);

            // functionbox shows the first word of the caret's line. Its TextChanged handler
            // highlights the matching function labels.
            functionbox = new TextBox();
            functionbox.SetBounds(600, 2, 150, 20);
            ss.Controls.Add(functionbox);

            RichTextBox textbox = new RichTextBox();
            textbox.SetBounds(0, 25, 600, 425);
            scriptframe.Controls.Add(textbox);

            Button saveb = new Button();
            Button loadb = new Button();
            Button saveasb = new Button();
            Button runb = new Button();

            // The run button sits apart from the three file buttons, at x = 109.
            saveb.SetBounds(5, 2, 22, 22);
            ss.Controls.Add(saveb);
            tooltip.SetToolTip(saveb, "Save");
            saveb.Image = img_save;
            saveb.ImageAlign = ContentAlignment.MiddleCenter;

            loadb.SetBounds(34, 2, 22, 22);
            ss.Controls.Add(loadb);
            tooltip.SetToolTip(loadb, "Load from a text file");
            loadb.Image = img_open;
            loadb.ImageAlign = ContentAlignment.MiddleCenter;

            saveasb.SetBounds(58, 2, 22, 22);
            ss.Controls.Add(saveasb);
            saveasb.Image = img_saveas;
            saveasb.ImageAlign = ContentAlignment.MiddleCenter;
            tooltip.SetToolTip(saveasb, "Save to a text file");

            runb.SetBounds(109, 2, 22, 22);
            ss.Controls.Add(runb);
            runb.Image = img_run;
            runb.ImageAlign = ContentAlignment.MiddleCenter;
            tooltip.SetToolTip(runb, "Run");

            // Scrollable list of function labels, one per function.
            Panel fpanel = new Panel();
            fpanel.BorderStyle = BorderStyle.Fixed3D;
            fpanel.AutoScroll = true;
            fpanel.SetBounds(600, 25, 195, 425);
            scriptframe.Controls.Add(fpanel);

            // Filled by addFunctionControls with the description of the function at the caret.
            Panel infopanel = new Panel();
            infopanel.BorderStyle = BorderStyle.Fixed3D;
            infopanel.AutoScroll = true;
            infopanel.SetBounds(0, 450, 795, 100);
            scriptframe.Controls.Add(infopanel);

            // sbp1 receives the one-based line number of the caret.
            StatusBar status = new StatusBar();
            StatusBarPanel sbp1 = new StatusBarPanel();
            StatusBarPanel sbp2 = new StatusBarPanel();
            StatusBarPanel sbp3 = new StatusBarPanel();

            sbp1.Width = 100;
            sbp2.Width = 100;
            sbp3.Width = 100;

            status.Panels.Add(sbp1);
            status.Panels.Add(sbp2);
            status.Panels.Add(sbp3);

            status.ShowPanels = true;

            scriptframe.Controls.Add(status);

            // Functions are sorted once when the dialog is built; the labels below are laid out in
            // that order and are matched by index.
            Function[] tlist = new Function[functions.Count];
            for (int i = 0; i < tlist.Length; i++)
            {
                tlist[i] = (Function) functions[i];
            }
            Array.Sort(tlist);
            
            functions = new ArrayList();
            
            foreach (Function f1 in tlist)
            {
                functions.Add(f1);
            }

            Font font0 = new Font(FontFamily.GenericMonospace, 10);
            Font functionf = new Font(FontFamily.GenericMonospace, 10, FontStyle.Regular);
            Font fontbold = new Font(FontFamily.GenericMonospace, 10, FontStyle.Bold);
            Font fontitalic = new Font(FontFamily.GenericMonospace, 10, FontStyle.Italic);
            
            Color col0 = Color.Black;
            Color functionc = Color.Red;
            Color quotec = Color.Blue;
            Color sheetc = Color.DarkMagenta;

            ArrayList words = new ArrayList();

            foreach (String str in colornames)
            {
                words.Add(str);
            }

            String[] s11 = { "topleft", "topcenter", "topright", "middleleft", "middlecenter", 
                         "middleright", "bottomright", "bottomcenter", "bottomleft", "reverse", 
                         "bold", "italic", "underline", "rowdel", "coldel", "time", "date", 
                         "fulltime", "full" };

            foreach (String str in s11)
            {
                words.Add(str);
            }

            string[] keywords = new string[words.Count];

            for (int i = 0; i < keywords.Length; i++)
            {
                keywords[i] = (String)words[i];
            }

            textbox.TabStop = false;

            // Labels are stacked 16 pixels apart from y = 3, so the fourth label sits at y = 51.
            // Their order matches functions, which the highlight code uses through
            // fpanel.Controls[i].
            for (int i = 0; i < functions.Count; i++)
            {
                Function f1 = (Function)functions[i];
                
                Label t1 = new Label();
                t1.SetBounds(3, 3 + i * 16, 180, 16);
                fpanel.Controls.Add(t1);

                // The label keeps its function's index in the sorted list.
                t1.Tag = i;

                // A function with two arguments is listed as, for example, "SUM   (2)". One with
                // no argument line is listed with "()".
                String argl = "()";
                if (f1.arguments != null)
                {
                    argl = "(" + f1.arguments.Length + ")";
                }
                t1.Text = f1.Name + "   " + argl;

                // Hover highlight. TextChanged later resets all labels to white on black text.
                t1.MouseEnter += delegate(Object sender, EventArgs e) {
                    Label l1 = (Label)sender;
                    l1.BackColor = Color.DarkBlue;
                    l1.ForeColor = Color.White;
                };
                t1.MouseLeave += delegate(Object sender, EventArgs e) {
                    Label l1 = (Label)sender;
                    l1.BackColor = Color.White;
                    l1.ForeColor = Color.Black;
                };

                // A click inserts the function's text at functionbox's caret, not into the script.
                t1.MouseDown += delegate(Object sender, MouseEventArgs e) {
                    functionbox.SelectedText += f1.getText();
                    // Steps the caret back one character, which for text ending in ')' puts it
                    // inside the parentheses.
                    functionbox.Select(functionbox.SelectionStart - 1, 0);
                    functionbox.Invalidate();
                };
            }
            
            // Every change resets all labels first, so only the current prefix stays highlighted.
            // Empty text leaves none highlighted.
            functionbox.TextChanged += delegate(Object sender, EventArgs e) { 
                foreach (Label l1 in fpanel.Controls)
                {
                    l1.BackColor = Color.White;
                    l1.ForeColor = Color.Black; 
                }
                String subs = "";
                String str = functionbox.Text;
                int j = 0;
                if (str.Length == 0)
                {
                    return;
                }
                // The name part is the text before the first '(', or the whole text when there is
                // none.
                for (; j < str.Length; j++)
                {
                    if (str[j] == '(')
                    {
                        break;
                    }
                }
                if (j == str.Length)
                {
                    subs = str;
                }
                else
                {
                    // For "SU(A1" the prefix is "SU". The IndexOf test is case-sensitive, so "su"
                    // highlights nothing when the names are upper case.
                    subs = str.Substring(0, j);
                }
                for (int i = 0; i < functions.Count; i++)
                {
                    Function f1 = (Function)functions[i];
                    // Functions whose names start with the typed prefix are highlighted; this
                    // relies on fpanel holding only the function labels, in list order.
                    if (f1.Name.IndexOf(subs) == 0)
                    {
                        ((Label)fpanel.Controls[i]).BackColor = Color.DarkRed;
                        ((Label)fpanel.Controls[i]).ForeColor = Color.White;
                    }
                }
            };

            // The function whose controls the info panel shows, and its argument count plus one.
            Function suggested = null;
            int src = 1;

            // Declared before textchanger so that the delegate can capture it. It is assigned
            // below, before any text change can fire.
            EventHandler cursorchanger = null;
            
            EventHandler textchanger = delegate {
                String str = textbox.Text;
                // The newline-free copy is used only to test whether the editor is empty.
                str = str.Replace("\n", "");
                if (str.Length > 0)
                {
                    // Finds the line with the smallest end offset at or after the caret, the line
                    // the caret is on.
                    int minln = 100000;
                    int line = 0;
                    int charcount = 0;
                    String[] lines = textbox.Lines;
                    for (int j = 0; j < textbox.Lines.Length; j++)
                    {
                        if (minln > charcount + lines[j].Length && charcount + lines[j].Length >= textbox.SelectionStart)
                        {
                            minln = charcount + lines[j].Length; 
                            line = j;
                        }
                        charcount += lines[j].Length + 1;
                    }
                    if (minln < 0)
                    {
                        textbox.Text = str;
                        textbox.Select(0, 0);
                        return;
                    }
                    String loc = lines[line];
                    loc = loc.Replace("\n", "");
                    sbp1.Text = "" + (line + 1);
                    // The first word ends at a space or a parenthesis. For a line "SUM(A1,B2)" the
                    // word is "SUM", and putting it in functionbox highlights that function.
                    int i = 0;
                    for (; i < loc.Length; i++)
                    {
                        if (loc[i] == ' ' || loc[i] == ')' || loc[i] == '(')
                        {
                            break;
                        }
                    }
                    functionbox.Text = loc.Substring(0, i);
                    if (i < loc.Length)
                    {
                        if (loc[i] == '(')
                        {
                            int j = 0;
                            // Counts the commas after the first character to tell how many
                            // arguments have been typed so far.
                            for (int k = 1; k < loc.Length; k++)
                            {
                                if (loc[k] == ',')
                                {
                                    j++;
                                }
                            }
                            // When fewer commas have been typed than there are suggestions, the
                            // function's info panel is drawn again (cursorchanger clears it first).
                            if (j < src)
                            {
                                cursorchanger.Invoke(textbox, null);
                            }
                        }
                    }
                }
                else
                {
                    infopanel.Controls.Clear();
                    functionbox.Text = "";
                    sbp1.Text = "1";
                }
            };

            // Rebuilds the info panel for the function whose "(" is the last one before the caret.
            // The panel stays empty when no listed name is found.
            cursorchanger = delegate {
                infopanel.Controls.Clear();
                
                suggested = findFunctionAtCaret(textbox);

                if (suggested != null)
                {
                    // For a function with two arguments, src becomes 3.
                    src = 1 + (suggested.arguments == null ? 0 : suggested.arguments.Length);
                    addFunctionControls(infopanel, suggested);
                }
            };

            textbox.TextChanged += textchanger;

            // Enter keeps the line's indent, Tab inserts spaces, and Shift+Tab removes one level
            // of indent.
            textbox.KeyDown += delegate(Object sender, KeyEventArgs e) {
                if (e.KeyCode == Keys.Enter)
                {
                    // The new line's indent copies the leading spaces and tabs of the line the
                    // caret was on.
                    int cpos = textbox.SelectionStart;
                    
                    // The caret's line is read before the insert, so sstr is the line being split.
                    int line = textbox.GetLineFromCharIndex(cpos);
                    String[] lines = textbox.Lines;
                    String sstr = lines[line];
                    int cnt = 0;
                    for (; cnt < sstr.Length; cnt++)
                    {
                        if (sstr[cnt] != ' ' && sstr[cnt] != '\t')
                        {
                            break;
                        }
                    }

                    // The line break and the indent are inserted at the caret in place of the key.
                    e.SuppressKeyPress = true;
                    textbox.SelectedText = "\n" + sstr.Substring(0, cnt);
                    // Mono redraws only the caret's line after the insertion, so the lines below it
                    // are drawn again.
                    textbox.Invalidate();
                    cnt = 0; 
                    for (; cnt < sstr.Length; cnt++)
                    {
                        if (sstr[cnt] != ' ' && sstr[cnt] != '\t')
                        {
                            break;
                        }
                    }
                    // The caret goes after the new line break and the copied indent. For a line "
                    // x" with the caret at 5, "\n    " is inserted and the caret lands at 10.
                    textbox.Select(cpos + 1 + cnt, 0);
                }
                else if (e.KeyCode == Keys.Tab)
                {
                    if (e.Shift == false)
                    {
                        // Suppressed so the box inserts four spaces instead of moving the focus.
                        e.SuppressKeyPress = true;
                        textbox.SelectedText = "    ";
                    }
                    else
                    {
                        e.SuppressKeyPress = true;
                        // cnt is the caret offset, and it is used below to step the caret back
                        // after the edit.
                        int cnt = textbox.SelectionStart;
                        int line = textbox.GetLineFromCharIndex(cnt);
                        String[] lines = textbox.Lines;
                        String sstr = lines[line];
                        int cnt1 = 0;
                        for (; cnt1 < sstr.Length; cnt1++)
                        {
                            if (sstr[cnt1] != ' ' && sstr[cnt1] != '\t')
                            {
                                break;
                            }
                        }
                        // Shift+Tab removes four characters from the start of the line only when
                        // it has at least four indent characters; the text is rebuilt line by line
                        // and the caret moves back four.
                        if (cnt1 >= 4)
                        {
                            // The first four characters are all spaces or tabs here, since cnt1 is
                            // at least 4. For example, "\t\t\t\tx" loses all four tabs.
                            lines[line] = lines[line].Substring(4);
                            textbox.Text = "";
                            // Rebuilding the whole text joins the lines with '\n'. Each AppendText
                            // also raises the editor's TextChanged.
                            for (int i = 0; i < lines.Length - 1; i++)
                            {
                                textbox.AppendText(lines[i] + '\n');
                            }
                            textbox.AppendText(lines[lines.Length - 1]);
                            textbox.Select(cnt - 4, 0);
                        }
                    }
                }
            };

            // A left click refreshes the info panel for the function around the caret.
            textbox.MouseDown += delegate(Object sender, MouseEventArgs e) {
                if (e.Button == MouseButtons.Left)
                {
                    // The suggestion refresh can move the selection, so it is saved here and
                    // restored afterwards.
                    int s1 = textbox.SelectionStart;
                    int s2 = textbox.SelectionLength;
                    
                    cursorchanger.Invoke(textbox, null);

                    textbox.Select(s1, s2);
                }
            };

            // Runs once on the empty editor. The text before the caret is "", no "(" is found, and
            // the info panel starts empty.
            cursorchanger.Invoke(this, null);

            
            saveb.Click += delegate(Object sender, EventArgs e) {
                // Tag holds the path of the last file loaded or saved-as; without one, Save asks
                // for a file name.
                if (textbox.Tag != null)
                {
                    // Overwrites the file in UTF-8.
                    StreamWriter sw = new StreamWriter((String)textbox.Tag, false, Encoding.UTF8);
                    sw.Write(textbox.Text);
                    sw.Close();
                }
                else
                {
                    // Saving through this dialog does not set Tag, so the next Save asks for a
                    // file name again.
                    SaveFileDialog sd = new SaveFileDialog();
                    sd.Filter = "Script (*.script)|*.script";
                    sd.DefaultExt = "script";
                    if (sd.ShowDialog() == DialogResult.OK)
                    {
                        String n1 = sd.FileName;
                        StreamWriter sw = new StreamWriter(n1, false, Encoding.UTF8);
                        sw.Write(textbox.Text);
                        sw.Close();
                    }
                }
            };
            // run() is called after script is set, so it executes the editor's current text.
            runb.Click += delegate {
                // The editor's text becomes the workbook's script, which is run from the top.
                script = textbox.Text;
                run();
            };
            loadb.Click += delegate(Object sender, EventArgs e) {
                OpenFileDialog fd = new OpenFileDialog();
                fd.Filter = "Script (*.script)|*.script";
                fd.DefaultExt = "script";
                if (fd.ShowDialog() == DialogResult.OK)
                {
                    String n1 = fd.FileName;
                    String text = System.IO.File.ReadAllText(n1);
                    textbox.Text = text;
                    // Later Save clicks write back to the file that was loaded.
                    textbox.Tag = n1;
                }
            };

            saveasb.Click += delegate(Object sender, EventArgs e) {
                SaveFileDialog sd = new SaveFileDialog();
                sd.Filter = "Script (*.script)|*.script";
                sd.DefaultExt = "script";
                if (sd.ShowDialog() == DialogResult.OK)
                {
                    String n1 = sd.FileName;
                    StreamWriter sw = new StreamWriter(n1, false, Encoding.UTF8);
                    sw.Write(textbox.Text);
                    sw.Close();
                    // Save As makes the chosen file the target of later Save clicks.
                    textbox.Tag = n1;
                }
            };

            // Both Shown handlers run on every show, in the order they were added. Setting
            // textbox.Text then raises textchanger.
            scriptframe.Shown += delegate { functionbox.Select(0, 0); };
            // The editor shows the workbook's script each time it opens.
            scriptframe.Shown += delegate { textbox.Text = script; };
            // Closing only hides the form, so the same instance is shown on the next call.
            scriptframe.Closing += delegate {
                scriptframe.Hide();
            };
        }

        // Modal, and because Closing hides the form, the same editor and its handlers are reused
        // on the next call.
        scriptframe.ShowDialog();
    }

    
    /// <summary>
    /// The function named just before the last '(' ahead of the caret, or null.
    /// </summary>
    private Function findFunctionAtCaret(RichTextBox textbox)
    {
        // Only the text before the caret is searched, so a "(" after the caret is ignored.
        String str = textbox.Text.Substring(0, textbox.SelectionStart);
        int end = str.LastIndexOf('(');
        if (end < 0) return null;
        // Walks back over letters and digits from the "(". For "x = SUM(A1, MAX(" this gives
        // "MAX". An underscore or dot ends the name. The name must match exactly, including case,
        // and the first match in list order is returned.
        int start = end;
        while (start > 0 && Char.IsLetterOrDigit(str[start - 1])) start--;
        String name = str.Substring(start, end - start);
        foreach (Function f1 in functions)
        {
            if (f1.Name.Equals(name)) return f1;
        }
        return null;
    }

    /// <summary>
    /// Lays out one function on the panel. A type icon at x = 2 and a return icon at x = 20 come
    /// first, then the name at x = 60 and argument icons from x = 180. An options line follows when
    /// there is one, and the description comes last.
    /// </summary>
    private void addFunctionControls(Panel panel, Function f1)
    {
        // Old controls are disposed before the panel is cleared, since Clear alone would leave
        // them undisposed.
        foreach (Control c1 in panel.Controls)
        {
            c1.Dispose();
        }
        panel.Controls.Clear();
        PictureBox sr = new PictureBox();
        PictureBox tr = new PictureBox();
        
        sr.SetBounds(2, 2, 16, 16);
        panel.Controls.Add(sr);

        // Only Sheet, Range, Value and Cell types get an icon. Other types, such as Column or Row,
        // leave this box blank.
        if (f1.Type == Function.Sheet)
        {
            sr.Image = img_sheet;
        }
        else if (f1.Type == Function.Range)
        {
            sr.Image = img_range;
        }
        else if (f1.Type == Function.Value)
        {
            sr.Image = img_value;
        }
        else if (f1.Type == Function.Cell)
        {
            sr.Image = img_cell;
        }

        tr.SetBounds(20, 2, 16, 16);
        panel.Controls.Add(tr);

        // A return kind not listed here leaves the icon blank.
        if (f1.Return == Function.Bool)
        {
            tr.Image = img_bool;
        }
        else if (f1.Return == Function.DateTime)
        {
            tr.Image = img_datetime;
        }
        else if (f1.Return == Function.Integer)
        {
            tr.Image = img_integer;
        }
        else if (f1.Return == Function.Action)
        {
            tr.Image = img_action;
        }
        else if (f1.Return == Function.Number)
        {
            tr.Image = img_number;
        }
        else if (f1.Return == Function.String)
        {
            tr.Image = img_string;
        }
        else if (f1.Return == Function.List)
        {
            tr.Image = img_list;
        }

        Label rl0 = new Label();
        rl0.Font = new Font(FontFamily.GenericSerif, 10, FontStyle.Bold);
        rl0.SetBounds(60, 2, 120, 20);
        rl0.Text = f1.Name;
        panel.Controls.Add(rl0);

        // A function without an argument line gets no argument icons. An argument kind not listed
        // leaves its box blank.
        if (f1.arguments != null)
        {
            PictureBox[] pb = new PictureBox[f1.arguments.Length];
            
            for (int i = 0; i < pb.Length; i++)
            {
                pb[i] = new PictureBox();
                // Argument icons are 18 pixels apart, starting at x = 180; the third sits at 216.
                pb[i].SetBounds(180 + i * 18, 2, 18, 18);

                if (f1.arguments[i] == Function.Column)
                {
                    pb[i].Image = img_column;
                }
                else if (f1.arguments[i] == Function.DateTime)
                {
                    pb[i].Image = img_datetime;
                }
                else if (f1.arguments[i] == Function.Identifier)
                {
                    pb[i].Image = img_identifier;
                }
                else if (f1.arguments[i] == Function.Integer)
                {
                    pb[i].Image = img_integer;
                }
                else if (f1.arguments[i] == Function.Number)
                {
                    pb[i].Image = img_number;
                }
                else if (f1.arguments[i] == Function.Range)
                {
                    pb[i].Image = img_range;
                }
                else if (f1.arguments[i] == Function.String)
                {
                    pb[i].Image = img_string;
                }
                else if (f1.arguments[i] == Function.Color)
                {
                    pb[i].Image = img_color;
                }
                else if (f1.arguments[i] == Function.Cell)
                {
                    pb[i].Image = img_cell;
                }
                else if (f1.arguments[i] == Function.List)
                {
                    pb[i].Image = img_list;
                }

                panel.Controls.Add(pb[i]);
            }
        }

        // Vertical offset below the header row; it moves down by 25 when an options line is shown.
        int count = 25;
        // The options line uses the identifier icon, and count moves the description down below
        // it.
        if (f1.options != null)
        {
            PictureBox pb0 = new PictureBox();
            pb0.SetBounds(2, count, 16, 16);
            pb0.Image = img_identifier;
            panel.Controls.Add(pb0);

            Label ll0 = new Label();
            ll0.SetBounds(20, count, panel.Width - 40, 20);

            String aaa = "";
            // Joins the options with ", " and no trailing separator, so {"a","b"} becomes "a, b".
            for (int i = 0; i < f1.options.Length - 1; i++)
            {
                aaa += f1.options[i] + ", ";
            }
            // With a single option the loop is skipped and only that option is shown.
            aaa += f1.options[f1.options.Length - 1];
            ll0.Text = aaa;

            ll0.ForeColor = Color.DarkRed;
            panel.Controls.Add(ll0);
            count += 25;
        }

        // The description label is 50 pixels high, and its text comes straight from the file's
        // line.
        Label l4 = new Label();
        l4.SetBounds(2, count, panel.Width - 40, 50);
        l4.Text = f1.Description;
        panel.Controls.Add(l4);
    }

    /// <summary>
    /// Shows the browser in a small window of its own until that window is closed.
    /// </summary>
    private void showWeb(WebBrowser browser)
    {
        Form webframe = new Form();
        webframe.Size = new Size(640, 480);
        webframe.Text = "Preview";
        // The browser fills the window while the window is open.
        browser.Dock = DockStyle.Fill;
        webframe.Controls.Add(browser);
        webframe.ShowDialog();
        // Taking the browser back out after the modal window closes leaves it free for the
        // caller's next Preview or Save.
        webframe.Controls.Remove(browser);
    }

    /// <summary>
    /// Trim runs first, so only outer whitespace is cut. The spaces between tags stay, and "
    /// &lt;td&gt;\n  x&lt;/td&gt; " becomes "&lt;td&gt;  x&lt;/td&gt;".
    /// </summary>
    private String htmlFormat(String str)
    {
        // Line breaks, tabs and carriage returns are dropped before entity decoding, so
        // "a\n&amp;b" becomes "a&b".
        str = str.Trim();
        str = str.Replace("\n" , "");
        str = str.Replace("\t", "");
        str = str.Replace("" + '\r', "");
        return HttpUtility.HtmlDecode(str);
    }

    /// <summary>
    /// Opens the HTML dialog. Load parses the page text and lists its tables with checkboxes,
    /// Preview shows the page in a browser, and Export writes each checked table's markup into row
    /// 1 of the chosen sheet. The dialog is built once and then reused.
    /// </summary>
    private void showHtmlFrame() 
    {
        if (htmlframe == null)
        {
            htmlframe = new Form();
            htmlframe.Size = new Size(500, 300);
            htmlframe.Text = "HTML";
            htmlframe.MinimumSize = new Size(500, 300);

            addLabel(htmlframe, new Rectangle(5, 5, 60, 20), "Page:");

            // Holds the HTML text itself. Open fills it with a file's contents, and Load, Import
            // and Preview all read from it.
            TextBox pagebox = new TextBox();
            pagebox.SetBounds(70, 5, 350, 20);
            htmlframe.Controls.Add(pagebox);

            Button openbutton = new Button();
            Button savebutton = new Button();
            
            // Running y position for the right-hand column of controls; each step adds that
            // control's height plus a gap.
            int co = 35;

            openbutton.SetBounds(430, 5, 25, 25);
            openbutton.Image = img_open;
            htmlframe.Controls.Add(openbutton);

            savebutton.SetBounds(460, 5, 25, 25);
            savebutton.Image = img_save;
            htmlframe.Controls.Add(savebutton);

            Label sheetl = new Label();
            sheetl.Bounds = new Rectangle(400, co, 80, 20);
            sheetl.Text = "Sheet:";
            htmlframe.Controls.Add(sheetl);

            co += 20;

            ComboBox sheetbox = new ComboBox();
            sheetbox.SetBounds(400, co, 80, 20);
            co += 30;
            
            // Sheet numbers are rebuilt on every show, since sheets may have been added or removed
            // while the dialog was hidden; the current sheet is preselected.
            htmlframe.Shown += delegate { 
                sheetbox.Items.Clear();
                for (int i = 0; i < grid.Length; i++)
                {
                    sheetbox.Items.Add("" + (i + 1));
                    if (tabcontrol.SelectedIndex == i)
                    {
                        sheetbox.SelectedIndex = i;
                    }
                }
            };

            htmlframe.Controls.Add(sheetbox);

            Button loadb = new Button();
            Button impb = new Button();
            Button expb = new Button();
            Button prev = new Button();

            loadb.Text = "Load";
            loadb.SetBounds(400, co, 60, 25);
            htmlframe.Controls.Add(loadb);
            // The 90-pixel step leaves a gap between Load and the Preview, Import and Export
            // group.
            co += 90;

            prev.Text = "Preview";
            prev.SetBounds(400, co, 60, 25);
            htmlframe.Controls.Add(prev);
            co += 30;

            impb.Text = "Import";
            impb.SetBounds(400, co, 60, 25);
            htmlframe.Controls.Add(impb);
            co += 30;

            expb.Text = "Export";
            expb.SetBounds(400, co, 60, 25);
            htmlframe.Controls.Add(expb);
            co += 30;

            // Rows of checkboxes and labels are added here by Load, 20 pixels apart.
            Panel infopanel = new Panel();
            infopanel.SetBounds(5, 40, 380, 210);
            htmlframe.Controls.Add(infopanel);

            infopanel.BorderStyle = BorderStyle.Fixed3D;
            infopanel.AutoScroll = true;

            // One entry per listed table. Each row has a checkbox, then the tag name (l1), the
            // child count (l2), the child names (l3) and a fixed label (l4).
            CheckBox[] checkboxes = null;
            Label[] l1 = null;
            Label[] l2 = null;
            Label[] l3 = null;
            Label[] l4 = null;

            // Preview, Save and Export use whichever browser instance this variable holds at the
            // time.
            WebBrowser controller = new WebBrowser();
            
            // Filled by Import. Export reads nodes[i] for checkbox i.
            HtmlNode[] nodes = null;

            openbutton.Click += delegate(Object sender, EventArgs e) {
                OpenFileDialog of = new OpenFileDialog();
                of.Filter = "Settings (*.hhtml)|*.hhtml";
                if (of.ShowDialog() == DialogResult.OK)
                {
                    String n1 = of.FileName;
                    String s1 = System.IO.File.ReadAllText(n1);
                    pagebox.Text = s1;
                }
            };

            savebutton.Click += delegate(Object sender, EventArgs e) {
                SaveFileDialog sd = new SaveFileDialog();
                sd.Filter = "Hosted HTML File (*.hhtml)|*.hhtml";

                // An empty page box stops the Save before the file dialog opens.
                if (pagebox.Text.Length == 0)
                {
                    MessageBox.Show("No URL Given!", "Error", MessageBoxButtons.OK);
                    return;
                }

                // Saving also refreshes the preview browser with the current markup when it
                // already holds a document.
                if (controller.Document != null)
                {
                    // OpenNew(false) clears the current document, and Write then puts in the
                    // decoded markup.
                    controller.Document.OpenNew(false);
                    controller.Document.Write(htmlFormat(pagebox.Text));
                }

                if (sd.ShowDialog() == DialogResult.OK)
                {
                    String n1 = sd.FileName;
                    String s1 = pagebox.Text;
                    System.IO.File.WriteAllText(n1, s1);
                }
            };
            

            loadb.Click += delegate(Object sender, EventArgs e) {
                // An empty page box only removes the rows built by the previous load and builds
                // nothing new.
                if (pagebox.Text.Length == 0)
                {
                    if (checkboxes != null)
                    {
                        foreach (CheckBox cb1 in checkboxes)
                        {
                            infopanel.Controls.Remove(cb1);
                        }
                    } 
                    if (l1 != null)
                    {
                        foreach (Label q1 in l1)
                        {
                            infopanel.Controls.Remove(q1);
                        }
                    }
                    if (l2 != null)
                    {
                        foreach (Label q1 in l2)
                        {
                            infopanel.Controls.Remove(q1);
                        }
                    }
                    if (l3 != null)
                    {
                        foreach (Label q1 in l3)
                        {
                            infopanel.Controls.Remove(q1);
                        }
                    }
                    if (l4 != null)
                    {
                        foreach (Label q1 in l4)
                        {
                            infopanel.Controls.Remove(q1);
                        }
                    }
                    return;
                }

                // Top offset for the rows, so row j is placed at y = 35 + 20j.
                int k = 35;

                // A fresh browser for each load; Preview and Export write into and read from this
                // instance.
                controller = new WebBrowser();
                nodes = null;

                // The sheet chosen at Load time is captured by the checkbox handlers below, even
                // if the box changes later.
                int index = sheetbox.SelectedIndex;

                // Without a chosen sheet nothing is parsed and the existing rows stay as they
                // were.
                if (index == -1)
                {
                    return;
                }

                HtmlAgilityPack.HtmlDocument doc = new HtmlAgilityPack.HtmlDocument();
                doc.LoadHtml(htmlFormat(pagebox.Text));
                ArrayList tables = new ArrayList();
                // Collects nodes through loadHtmlTables into the tables list.
                loadHtmlTables(doc.DocumentNode, ref tables);
                // The parsed document is cut down to the page's tables, each a top-level node.
                doc.DocumentNode.RemoveAllChildren();
                foreach (HtmlNode t in tables) doc.DocumentNode.AppendChild(t);
                
                // When rows exist from an earlier load, the panel is emptied in one step and the
                // arrays are replaced.
                if (checkboxes != null)
                {
                    checkboxes = new CheckBox[0];
                    infopanel.Controls.Clear();
                } 
                if (l1 != null)
                {
                    l1 = new Label[0];
                }
                if (l2 != null)
                {
                    l2 = new Label[0];
                }
                if (l3 != null)
                {
                    l3 = new Label[0];
                }
                if (l4 != null)
                {
                    l4 = new Label[0];
                }
                
                // One row of controls per top-level node of the parsed document, so the checkbox
                // index equals the child-node index.
                checkboxes = new CheckBox[doc.DocumentNode.ChildNodes.Count];
                l1 = new Label[doc.DocumentNode.ChildNodes.Count];
                l2 = new Label[doc.DocumentNode.ChildNodes.Count];
                l3 = new Label[doc.DocumentNode.ChildNodes.Count];
                l4 = new Label[doc.DocumentNode.ChildNodes.Count];

                // Each row is placed at the same height across its checkbox and its four labels.
                for (int j = 0; j < checkboxes.Length; j++)
                {
                    // Copied into a local so each CheckedChanged handler keeps its own row instead
                    // of the loop variable's final value.
                    int row = j;
                    checkboxes[j] = new CheckBox();
                    checkboxes[j].SetBounds(5, k + j * 20, 25, 20);

                    checkboxes[j].CheckedChanged += delegate(Object sender0, EventArgs e0) {
                        l1[row].Visible = checkboxes[row].Checked;
                        l2[row].Visible = checkboxes[row].Checked;
                        l3[row].Visible = checkboxes[row].Checked;
                        l4[row].Visible = checkboxes[row].Checked;
                        // Ticking row 2 selects columns 2 to 7 in the sheet's grid row 1, or fewer
                        // when the sheet is narrower.
                        if (checkboxes[row].Checked == true)
                        {
                            grid[index].ClearSelection();
                        }
                        // Runs whether the box was checked or cleared; a check clears the sheet
                        // selection first, so only the latest row's block stays selected.
                        for (int c = row; c <= row + 5 && c < grid[index].ColumnCount; c++)
                            grid[index][c, 1].Selected = true;
                        grid[index].Invalidate();
                    };

                    l1[j] = new Label();
                    l2[j] = new Label();
                    l3[j] = new Label();
                    l4[j] = new Label();

                    l1[j].SetBounds(35, k + j * 20, 25, 20);
                    l2[j].SetBounds(65, k + j * 20, 25, 20);
                    l3[j].SetBounds(95, k + j * 20, 150, 20);
                    l4[j].SetBounds(250, k + j * 20, 120, 20);

                    infopanel.Controls.Add(checkboxes[j]);
                }

                for (int j = 0; j < checkboxes.Length; j++)
                {
                    HtmlNode hdn1 = doc.DocumentNode.ChildNodes[j];
                    
                    l1[j].Text = hdn1.Name;
                    // Counts every child node, including text nodes that HtmlAgilityPack names
                    // "#text".
                    l2[j].Text = "" + hdn1.ChildNodes.Count;
                    
                    String s0 = "";
                    for (int l = 0; l < hdn1.ChildNodes.Count; l++)
                    {
                        HtmlNode hdn2 = hdn1.ChildNodes[l];
                        s0 += hdn2.Name;
                        if (l + 1 < hdn1.ChildNodes.Count)
                        {
                            s0 += ", ";
                        }
                    }

                    l3[j].Text = s0;
                    // The fourth label shows the same fixed text on every row.
                    l4[j].Text = "Construct Text";
                    infopanel.Controls.Add(l1[j]);
                    infopanel.Controls.Add(l2[j]);
                    infopanel.Controls.Add(l3[j]);
                    infopanel.Controls.Add(l4[j]);
                }
            };

            // Parses the current page text in the same way Load does and keeps the resulting
            // nodes. nodes[i] matches checkbox i as long as the page text has not changed since
            // Load.
            impb.Click += delegate(Object sender, EventArgs e) {

                HtmlAgilityPack.HtmlDocument doc = new HtmlAgilityPack.HtmlDocument();
                doc.LoadHtml(htmlFormat(pagebox.Text));
                ArrayList tables = new ArrayList();
                loadHtmlTables(doc.DocumentNode, ref tables);
                doc.DocumentNode.RemoveAllChildren();
                foreach (HtmlNode t in tables) doc.DocumentNode.AppendChild(t);

                nodes = new HtmlNode[doc.DocumentNode.ChildNodes.Count];
                for (int i = 0; i < nodes.Length; i++)
                {
                    nodes[i] = doc.DocumentNode.ChildNodes[i];
                }
            };

            prev.Click += delegate(Object sender, EventArgs e) {
                // Sets the browser's page from the decoded text and shows it in a modal window.
                controller.DocumentText = htmlFormat(pagebox.Text);

                showWeb(controller);
            };

            expb.Click += delegate(Object sender, EventArgs e) {
                // Before the first Load there are no rows, so Export does nothing.
                if (checkboxes == null) return;

                int index = sheetbox.SelectedIndex;

                // The tables are read as Import reads them when Import was not pressed.
                if (nodes == null)
                {
                    impb.PerformClick();
                }
                // Snapshot of the target sheet before export, for one undo step.
                string[,] before = getData(grid[index]);

                for (int i = 0; i < checkboxes.Length; i++)
                {
                    if (checkboxes[i].Checked == true)
                    {
                        // The table of checkbox i, as Import read it.
                        HtmlNode node = nodes[i];

                        String txt = node.Name.ToLower().Trim();

                        if (node != null)
                        {
                            // The node's inner HTML is decoded and wrapped in its lower-case tag
                            // again. A table node gives "<table>...</table>".
                            txt = "<" + txt + ">" + htmlFormat(node.InnerHtml) + "</" + txt + ">";
                        }
                        else
                        {
                            txt = "Not allocated properly.";
                        }

                        // The target cell for checkbox i is named by colnames[i] (row 1), so the number
                        // of exportable rows is bounded by the length of that array.
                        int[] cell = getCell("$" + colnames[i].ToLower() + "1");

                        grid[index][cell[0], cell[1]].Value = txt;
                    }
                }

                // An undo step is logged even when no box was checked.
                logChange(grid[index], before);
                modified = true;
                grid[index].Invalidate();
                // Switches to the sheet that received the tables.
                tabcontrol.SelectedIndex = index;

                // The browser is disposed here, yet the frame is kept for reuse; Load creates a
                // new browser before the next export.
                controller.Dispose();
                htmlframe.Close();
            };
        }

        // Modal, and each show rebuilds the sheet list through the Shown handler.
        htmlframe.ShowDialog();
    }
}
