/*
 * Runs the spreadsheet form's user-interface handlers. A help viewer maps the selected tree node
 * to a document name and swaps a browser or rich-text box into the split container's right panel.
 * Row, column and sheet menu actions convert a click or a menu item's Tag into cell ranges or
 * sheet indexes and forward them to the grid operations. The toolbar is laid out in one of two
 * arrangements by form width, and a search cycles through matches using the shared findpos and
 * keyword state. A properties pane is filled from the file, the grids and style0, and statchanger
 * then fills one statistic per sheet into labels that updateSheetProperties has just rebuilt.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;


public partial class XSheet : Form
{
    /// <summary>
    /// Help topic tree; each named node below is compared by reference in tree_AfterSelect to
    /// choose a document.
    /// </summary>
    System.Windows.Forms.TreeView tree;
    System.Windows.Forms.TreeNode 
        n_xss, 
        n_xss_intro, 
        n_xss_running, 
        n_xss_structure, 
        n_xss_rightside, 
        n_xss_datatypes, 
        n_xss_operators, 
        n_xss_cells, 
        n_xss_functions, 
        n_xss_rfunctions, 
        n_xss_ranges, 
        n_xss_conditions, 
        n_xss_examples,
        n_xss_reference;

    /// <summary>
    /// Only one of docbox and browser sits in split.Panel2 at a time; help swaps them according to
    /// the document type.
    /// </summary>
    System.Windows.Forms.RichTextBox docbox;
    System.Windows.Forms.WebBrowser browser;
    System.Windows.Forms.SplitContainer split;

    /// <summary>
    /// Chooses the viewer from the name: any name containing ".html" goes to the browser, otherwise
    /// any containing ".rtf" goes to the rich-text box. The HTML test runs first, so it wins if
    /// both appear. An empty name matches neither branch and leaves the panel unchanged. Both paths
    /// resolve the file under root + Components\XSS\.
    /// </summary>
    private void help(string textdocument)
    {
        if (textdocument.IndexOf(".html") >= 0)
        {
            // Swap only when the browser is not already shown, so repeated HTML selections keep
            // the same control and just change its Url.
            if (!split.Panel2.Controls.Contains(browser))
            {
                if (split.Panel2.Controls.Contains(docbox)) split.Panel2.Controls.Remove(docbox);

                split.Panel2.Controls.Add(browser);
            }

            browser.Url = new Uri(root + @"Components\XSS\" + textdocument);
        }
        else if (textdocument.IndexOf(".rtf") >= 0)
        {
            if (!split.Panel2.Controls.Contains(docbox))
            {
                if (split.Panel2.Controls.Contains(browser)) split.Panel2.Controls.Remove(browser);

                split.Panel2.Controls.Add(docbox);
            }

            docbox.LoadFile(root + @"Components\XSS\" + textdocument);
        }
    }
    /// <summary>
    /// Nodes without an explicit mapping default to their caption plus ".html". The top node and
    /// the reference node map to an empty name, which help ignores, so selecting them keeps the
    /// current page.
    /// </summary>
    private void tree_AfterSelect(object sender, TreeViewEventArgs e)
    {
        TreeNode t = tree.SelectedNode;
        string textdocument = t.Text + ".html";

        if (t == n_xss || t == n_xss_reference) textdocument = "";
        else if (t == n_xss_intro) textdocument = "Introduction.rtf";
        else if (t == n_xss_running) textdocument = "Running XSS.rtf";
        else if (t == n_xss_structure) textdocument = "Structure.rtf";
        else if (t == n_xss_rightside) textdocument = "Right-Side.rtf";
        else if (t == n_xss_datatypes) textdocument = "Data Types.rtf";
        else if (t == n_xss_operators) textdocument = "Binary Operators.rtf";
        else if (t == n_xss_cells) textdocument = "Cell References.rtf";
        else if (t == n_xss_functions) textdocument = "Functions.rtf";
        else if (t == n_xss_rfunctions) textdocument = "Range Functions.rtf";
        else if (t == n_xss_ranges) textdocument = "Ranges.rtf";
        else if (t == n_xss_conditions) textdocument = "Conditions.rtf";
        else if (t == n_xss_examples) textdocument = "Examples.rtf";

        help(textdocument);
    }
    /// <summary>
    /// Caps the tree pane at 200 pixels, then resizes the viewers to fill the rest. Example: a
    /// helpframe 800 wide with the splitter at 200 gives a browser 570 wide and a docbox 575 wide.
    /// </summary>
    private void split_SplitterMoved(object sender, SplitterEventArgs e)
    {
        if (split.SplitterDistance > 200) split.SplitterDistance = 200;

        browser.Width = helpframe.Width - split.SplitterDistance - 30;
        docbox.Width = browser.Width + 5;
    }
    /// <summary>
    /// Keeps the split and both viewers sized to the help frame. Example: a frame of 800 by 600
    /// with the splitter at 150 gives a browser of 625 by 570 and a docbox of 620 by 570.
    /// </summary>
    private void helpframe_Resize(object sender, EventArgs e)
    {
        split.Width = helpframe.Width - 25;
        split.Height = helpframe.Height - 30;
        tree.Height = helpframe.Height - 30;

        browser.Size = new Size((helpframe.Width - split.SplitterDistance - 25), (helpframe.Height - 30));
        docbox.Size = new Size((helpframe.Width - split.SplitterDistance - 30), (helpframe.Height - 30));
    }

    /// <summary>
    /// The sender must be a ToolStripItem whose Tag holds a boxed int sheet index; any other Tag
    /// makes the cast throw.
    /// </summary>
    private void moveSheetTo(int idx, object sender)
    {
        moveSheetAfter(idx, (int)((ToolStripItem)sender).Tag);
    }

    private void copySheetTo(int idx, object sender)
    {
        // Passes the tagged sheet's grid first and sheet idx's grid second, using the grid-to-grid
        // overload of copy.
        copy(grid[(int)((ToolStripItem)sender).Tag], grid[idx], true);
    }

    private void swapSheetWith(int idx, object sender)
    {
        swapSheet(idx, (int)((ToolStripItem)sender).Tag);
    }

    /// <summary>
    /// Row handlers span from column 0 to the last column on the clicked row; arguments follow the
    /// order column, row, column, row.
    /// </summary>
    private void rowMenuCut(DataGridView grd, DataGridViewCellMouseEventArgs e)
    {
        cut(grd, 0, e.RowIndex, grd.ColumnCount - 1, e.RowIndex);
    }

    private void rowMenuCopy(DataGridView grd, DataGridViewCellMouseEventArgs e)
    {
        copy(grd, 0, e.RowIndex, grd.ColumnCount - 1, e.RowIndex);
    }

    private void rowMenuPaste(DataGridView grd, DataGridViewCellMouseEventArgs e)
    {
        // A pasted row is anchored at column 0 of the clicked row.
        paste(grd, 0, e.RowIndex);
    }

    private void rowMenuInsert(DataGridView grd, DataGridViewCellMouseEventArgs e)
    {
        rowInsert(grd, e.RowIndex);
    }

    private void rowMenuDelete(DataGridView grd, DataGridViewCellMouseEventArgs e)
    {
        rowDelete(grd, e.RowIndex, 1);
    }

    private void rowMenuClear(DataGridView grd, DataGridViewCellMouseEventArgs e)
    {
        clear(grd, 0, e.RowIndex, grd.ColumnCount - 1, e.RowIndex);
    }

    /// <summary>
    /// Column handlers span from row 0 to the last row in the clicked column.
    /// </summary>
    private void columnMenuCut(DataGridView grd, DataGridViewCellMouseEventArgs e)
    {
        cut(grd, e.ColumnIndex, 0, e.ColumnIndex, grd.RowCount - 1);
    }

    private void columnMenuCopy(DataGridView grd, DataGridViewCellMouseEventArgs e)
    {
        copy(grd, e.ColumnIndex, 0, e.ColumnIndex, grd.RowCount - 1);
    }

    private void columnMenuPaste(DataGridView grd, DataGridViewCellMouseEventArgs e)
    {
        paste(grd, e.ColumnIndex, 0);
    }

    private void columnMenuInsert(DataGridView grd, DataGridViewCellMouseEventArgs e)
    {
        columnInsert(grd, e.ColumnIndex);
    }

    private void columnMenuDelete(DataGridView grd, DataGridViewCellMouseEventArgs e)
    {
        columnDelete(grd, e.ColumnIndex, 1);
    }

    private void columnMenuClear(DataGridView grd, DataGridViewCellMouseEventArgs e)
    {
        clear(grd, e.ColumnIndex, 0, e.ColumnIndex, grd.RowCount - 1);
    }

    Button b_search, b_check;
    ComboBox searchbox;
    CheckBox col_search;
    /// <summary>
    /// x1 is a running x position reused by layoutToolBar; dif1 is the gap between the search
    /// button and the search box.
    /// </summary>
    int x1, dif1;
    Panel sep2, stylesep;
    Label l_text, l_fill;
    EventHandler fontsetter;

    /// <summary>
    /// Has two fixed layouts. Above 960 pixels the search controls share the top line with the
    /// other tools and the panel is 55 high. Otherwise they drop to the second line, the cell box
    /// and formula box drop to the third, and the panel is 80 high. The style block starts at 687
    /// or 390 respectively and is placed with the same offsets in both.
    /// </summary>
    private void layoutToolBar(object sender, EventArgs e)
    {
        if (this.Width > 960)
        {
            x1 = 391;

            toolpanel.SetBounds(0, 24, this.Width, 55);
            sep2.Visible = true;

            b_search.Location = new Point(x1, 3);
            x1 += dif1;
            searchbox.Location = new Point(x1, 3);
            x1 += 155;
            col_search.Location = new Point(x1, 3);
            x1 += 120;

            x1 = 687;
            stylesep.Location = new Point(x1, 3);
            x1 += 5;
            fontbox.Location = new Point(x1, 3);
            fontsizes.Location = new Point(x1, 28);
            b_bold.Location = new Point(x1 + 50, 26);
            b_italic.Location = new Point(x1 + 75, 26);
            b_underline.Location = new Point(x1 + 100, 26);
            x1 += 125;
            // The nine alignment buttons form a 3 by 3 block with 15 pixels between columns and
            // rows.
            alligns[0].Location = new Point(x1, 5);
            alligns[1].Location = new Point(x1 + 15, 5);
            alligns[2].Location = new Point(x1 + 30, 5);
            alligns[3].Location = new Point(x1, 20);
            alligns[4].Location = new Point(x1 + 15, 20);
            alligns[5].Location = new Point(x1 + 30, 20);
            alligns[6].Location = new Point(x1, 35);
            alligns[7].Location = new Point(x1 + 15, 35);
            alligns[8].Location = new Point(x1 + 30, 35);


            x1 += 50;
            l_text.Location = new Point(x1, 5);
            l_fill.Location = new Point(x1, 30);
            textcolorbutton.Location = new Point(x1 + 40, 3);
            fillcolorbutton.Location = new Point(x1 + 40, 28);

            cellbox.Location = new Point(2, 28);
            b_check.Location = new Point(105, 28);
            formulabox.Location = new Point(132, 28);
        }
        else
        {
            x1 = 2;

            toolpanel.SetBounds(0, 24, this.Width, 80);
            sep2.Visible = false;

            b_search.Location = new Point(x1, 28);
            x1 += dif1;
            searchbox.Location = new Point(x1, 28);
            x1 += 155;
            col_search.Location = new Point(x1, 28);
            x1 += 120;

            x1 = 390;
            stylesep.Location = new Point(x1, 3);
            x1 += 5;
            fontbox.Location = new Point(x1, 3);
            fontsizes.Location = new Point(x1, 28);
            b_bold.Location = new Point(x1 + 50, 26);
            b_italic.Location = new Point(x1 + 75, 26);
            b_underline.Location = new Point(x1 + 100, 26);
            x1 += 125;
            alligns[0].Location = new Point(x1, 5);
            alligns[1].Location = new Point(x1 + 15, 5);
            alligns[2].Location = new Point(x1 + 30, 5);
            alligns[3].Location = new Point(x1, 20);
            alligns[4].Location = new Point(x1 + 15, 20);
            alligns[5].Location = new Point(x1 + 30, 20);
            alligns[6].Location = new Point(x1, 35);
            alligns[7].Location = new Point(x1 + 15, 35);
            alligns[8].Location = new Point(x1 + 30, 35);
            x1 += 50;
            l_text.Location = new Point(x1, 5);
            l_fill.Location = new Point(x1, 30);
            textcolorbutton.Location = new Point(x1 + 40, 3);
            fillcolorbutton.Location = new Point(x1 + 40, 28);

            cellbox.Location = new Point(2, 53);
            b_check.Location = new Point(105, 53);
            formulabox.Location = new Point(132, 53);
        }

        // The tab control starts just below the toolbar: 24 + 55 + 1 = 80 in the wide layout, 24 +
        // 80 + 1 = 105 in the narrow one. Because toolpanel was just given the form's width, this
        // test normally matches the branch above.
        if (toolpanel.Width > 960) tabcontrol.SetBounds(0, 80, this.Width, this.Height - 100);
        else tabcontrol.SetBounds(0, 105, this.Width, this.Height - 125);

        // The layout can run before any sheets exist, so grid is checked for null before resizing
        // each sheet to the tab area.
        if (grid != null)
        {
            for (int i = 0; i < grid.Length; i++)
                grid[i].Size = new Size(tabcontrol.Width - 15, tabcontrol.Height - 35);
        }
    }

    /// <summary>
    /// On Return, only writes the box's text to the console.
    /// </summary>
    private void searchbox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Return) System.Console.WriteLine(searchbox.Text);
    }

    /// <summary>
    /// Index of the current match within the last result of find; -1 means no match has been shown
    /// for the current text.
    /// </summary>
    private int findpos = -1;
    private string keyword = "";

    /// <summary>
    /// Return searches the active sheet. Repeating the same keyword advances to the next match and
    /// wraps to the first after the last. Example: with 3 matches, successive presses select
    /// matches 0, 1, 2 and then 0 again. A new keyword restarts at match 0 and is added to the
    /// dropdown and to searchlist once.
    /// </summary>
    private void search_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Return)
        {
            DataGridView temp = grid[tabcontrol.SelectedIndex];

            // Default search range is the whole sheet, given as column 0, row 0, last column, last
            // row.
            int[] selection = new int[4];
            selection[2] = temp.ColumnCount - 1;
            selection[3] = temp.RowCount - 1;

            Location[] found = null;

            // Column search keeps the columns returned by getSelection but widens the rows to
            // cover the whole sheet.
            if (col_search.Checked)
            {
                selection = getSelection(temp);
                selection[1] = 0;
                selection[3] = temp.RowCount - 1;
            }

            // find is called again on every press rather than cached, so edits to the sheet
            // between presses are reflected in the match list.
            if (searchbox.Text.Equals(keyword))
            {
                findpos++;
                found = find(tabcontrol.SelectedIndex, keyword, selection, false, true);
            }
            else
            {
                keyword = searchbox.Text;
                findpos = 0;
                found = find(tabcontrol.SelectedIndex, keyword, selection, false, true);

                if (!searchbox.Items.Contains(keyword))
                {
                    searchbox.Items.Add(keyword);
                    searchlist.Add(keyword);
                }
            }

            if (found != null)
            {
                // Wraps the index when it runs past the list, which also covers a shorter list
                // after the sheet changed.
                if (findpos >= found.Length) findpos = 0;

                temp.ClearSelection();
                temp[found[findpos].Column, found[findpos].Row].Selected = true;
                // Scrolls so the matched cell becomes the first visible column and row.
                temp.FirstDisplayedScrollingColumnIndex = found[findpos].Column;
                temp.FirstDisplayedScrollingRowIndex = found[findpos].Row;
            }
        }
    }

    /// <summary>
    /// Resetting to -1 means that, if the text is changed and then restored to the same keyword,
    /// the next Return increments findpos to 0 and starts again from the first match.
    /// </summary>
    private void searchbox_TextChanged(object a, EventArgs e)
    {
        findpos = -1;
    }

    /// <summary>
    /// The button's back colour is used as a two-state toggle between white and the toolbar colour.
    /// fontsetter is invoked with null event args only after the toggle, so it sees the new state.
    /// </summary>
    private void textcolorbutton_Click(object sender, EventArgs e)
    {
        if (textcolorbutton.BackColor == System.Drawing.Color.White) textcolorbutton.BackColor = toolpanel.BackColor;
        else textcolorbutton.BackColor = System.Drawing.Color.White;

        fontsetter(this, null);
    }

    private void fillcolorbutton_Click(object sender, EventArgs e)
    {
        if (fillcolorbutton.BackColor == System.Drawing.Color.White) fillcolorbutton.BackColor = toolpanel.BackColor;
        else fillcolorbutton.BackColor = System.Drawing.Color.White;

        fontsetter(this, null);
    }

    Label l_file, l_type, l_size, l_location, l_datacells, l_created, l_characters, l_modified, l_accessed;
    TextBox t_title, t_subject, t_author, t_company, t_category, t_keywords, t_comments, t_cols, t_rows;
    TextBox textR, textG, textB; Panel textP;
    TextBox cellR, cellG, cellB; Panel cellP;
    ComboBox fontnamebox, fontsizebox, fontstylebox;
    RadioButton[] rb_align;
    ComboBox propbox;
    Panel propanel;

    Label[] l_sheets;
    Label[] l_stats;

    /// <summary>
    /// Fills the properties pane. File details are shown only when filepath is set, and the type
    /// label is written only for .csv and .xs extensions, so other types keep the previous text.
    /// Label rows are then rebuilt for every sheet, and statchanger runs last because it writes
    /// into l_stats.
    /// </summary>
    private void updateSheetProperties()
    {

        System.IO.FileInfo fi;

        if (filepath != null)
        {
            fi = new FileInfo(filepath);

            l_file.Text = fi.Name;
            if (fi.Extension.ToLower().Equals(".csv")) l_type.Text = "Comma Separated Values file (CSV)";
            else if (fi.Extension.ToLower().Equals(".xs")) l_type.Text = "XSheet File (XS)";
            // Formats the length with group separators, for example 12345 becomes 12,345 under an
            // English culture.
            l_size.Text = String.Format("{0:0,0.###############}", fi.Length) + " bytes";
            l_location.Text = fi.DirectoryName;
            l_location.Text = wrapLabelText(l_location);

            l_created.Text = fi.CreationTime + "";
            l_modified.Text = fi.LastWriteTime + "";
            l_accessed.Text = fi.LastAccessTime + "";
        }

        int count = 0;
        int count2 = 0;

        // Counts non-empty cells and their total characters across all sheets. A null cell value
        // concatenates to an empty string and is skipped, and the checked additions throw
        // OverflowException rather than wrapping.
        foreach (DataGridView grdl in grid)
        {
            for (int j = 0; j < grdl.ColumnCount; j = checked(j + 1))
            {
                for (int k = 0; k < grdl.RowCount; k = checked(k + 1))
                {
                    String text = "" + grdl[j, k].Value;

                    if (!text.Equals(""))
                    {
                        count = checked(count + 1);
                        count2 = checked(count2 + text.Length);
                    }
                }
            }
        }

        l_datacells.Text = "" + count;
        l_characters.Text = "" + count2;

        if (filesettings != null)
        {
            t_author.Text = filesettings.Author;
            t_category.Text = filesettings.Category;
            t_comments.Text = filesettings.Comments;
            t_company.Text = filesettings.Company;
            t_keywords.Text = filesettings.Keywords;
            t_subject.Text = filesettings.Subject;
            t_title.Text = filesettings.Title;
        }

        // Column and row counts are read from the first sheet only, and the row figure is one less
        // than its RowCount.
        t_cols.Text = "" + (grid[0].ColumnCount);
        t_rows.Text = "" + (grid[0].RowCount - 1);

        textR.Text = "" + style0.ForeColor.R;
        textG.Text = "" + style0.ForeColor.G;
        textB.Text = "" + style0.ForeColor.B;
        textP.BackColor = style0.ForeColor;
        cellR.Text = "" + style0.BackColor.R;
        cellG.Text = "" + style0.BackColor.G;
        cellB.Text = "" + style0.BackColor.B;
        cellP.BackColor = style0.BackColor;

        if (fontnamebox.Items.Contains(style0.Font.FontFamily.Name))
            fontnamebox.SelectedIndex = fontnamebox.Items.IndexOf(style0.Font.FontFamily.Name);
        else fontnamebox.SelectedItem = "Arial";

        // The size is truncated to an int, so for example 9.75 is shown as 9.
        fontsizebox.SelectedItem = (int) style0.Font.Size;

        int pos = 0;

        // Only exact single styles are recognised. Combinations such as bold italic fall through
        // to index 0, the same as regular.
        if (style0.Font.Style == FontStyle.Regular) pos = 0;
        else if (style0.Font.Style == FontStyle.Italic) pos = 1;
        else if (style0.Font.Style == FontStyle.Bold) pos = 2;
        else if (style0.Font.Style == FontStyle.Underline) pos = 3;

        fontstylebox.SelectedIndex = pos;

        rb_align[getAlignment(style0.Alignment)].Checked = true;

        // Both label arrays and the panel's controls are rebuilt on each call, so the row count
        // always matches the current number of sheets.
        l_sheets = new Label[grid.Length];
        l_stats = new Label[grid.Length];

        propanel.Controls.Clear();

        for (int i = 0; i < l_sheets.Length; i = checked(i + 1))
        {
            l_sheets[i] = new System.Windows.Forms.Label();
            l_stats[i] = new System.Windows.Forms.Label();

            // Rows are 20 pixels apart starting at y = 10; for example the third sheet's labels
            // sit at y = 50.
            l_sheets[i].SetBounds(5, 10 + i * 20, 150, 18);
            propanel.Controls.Add(l_sheets[i]);

            l_stats[i].SetBounds(160, 10 + i * 20, 80, 18);
            propanel.Controls.Add(l_stats[i]);

            l_sheets[i].Text = tabcontrol.TabPages[i].Text;
        }

        statchanger(this, null);
    }

    private void textP_MouseEnter(object sender, EventArgs e)
    {
        textP.Cursor = Cursors.Hand;
    }

    private void textP_MouseLeave(object sender, EventArgs e)
    {
        textP.Cursor = Cursors.Default;
    }

    /// <summary>
    /// Seeds the dialog with the current preview colour. The RGB boxes and the preview are updated
    /// only when the user confirms with OK.
    /// </summary>
    private void textP_MouseDown(object sender, EventArgs e)
    {
        ColorDialog d = new ColorDialog();
        d.Color = textP.BackColor;

        if (d.ShowDialog() == DialogResult.OK)
        {
            textR.Text = "" + d.Color.R;
            textG.Text = "" + d.Color.G;
            textB.Text = "" + d.Color.B;

            textP.BackColor = d.Color;
        }
    }

    /// <summary>
    /// Updates the preview only when all three boxes hold integers from 0 to 255. Any other input,
    /// such as "300" or an empty box, returns early and leaves the previous colour in place.
    /// </summary>
    private void textColorChanger(object a, EventArgs e)
    {
        int _r = -1;
        int _g = -1;
        int _b = -1;

        // The || evaluation stops at the first box that fails to parse, so later boxes are not
        // read.
        if (!int.TryParse(textR.Text, out _r) || !int.TryParse(textG.Text, out _g) || !int.TryParse(textB.Text, out _b)) return;

        if (_r < 0 || _r > 255 || _g < 0 || _g > 255 || _b < 0 || _b > 255) return;

        textP.BackColor = Color.FromArgb(_r, _g, _b);
    }

    private void cellP_MouseEnter(object a, EventArgs e)
    {
        cellP.Cursor = Cursors.Hand;
    }

    private void cellP_MouseLeave(object a, EventArgs e)
    {
        cellP.Cursor = Cursors.Default;
    }

    private void cellP_MouseDown(object a, EventArgs e)
    {
        ColorDialog d = new ColorDialog();
        d.Color = cellP.BackColor;

        if (d.ShowDialog() == DialogResult.OK)
        {
            cellR.Text = "" + d.Color.R;
            cellG.Text = "" + d.Color.G;
            cellB.Text = "" + d.Color.B;

            cellP.BackColor = d.Color;
        }
    }

    /// <summary>
    /// Applies the same validation as textColorChanger to the cell-colour boxes and the cellP
    /// preview.
    /// </summary>
    private void cellColorChanger(object a, EventArgs e)
    {
        int _r = -1;
        int _g = -1;
        int _b = -1;

        if (!int.TryParse(cellR.Text, out _r) || !int.TryParse(cellG.Text, out _g) || !int.TryParse(cellB.Text, out _b)) return;

        if (_r < 0 || _r > 255 || _g < 0 || _g > 255 || _b < 0 || _b > 255) return;

        cellP.BackColor = Color.FromArgb(_r, _g, _b);
    }

    /// <summary>
    /// Fills one statistic per sheet into l_stats, chosen by propbox. Index 0 counts non-empty
    /// cells, 1 cells that parse as a double, 2 total characters, 3 ASCII letters and 4 ASCII
    /// digits. Any other index, including -1 for no selection, leaves the labels unchanged. l_stats
    /// must already hold at least grid.Length labels, as updateSheetProperties ensures.
    /// </summary>
    private void statchanger(object a, EventArgs e)
    {
        if (propbox.SelectedIndex == 0)
        {
            for (int i = 0; i < grid.Length; i++)
            {
                int m = 0;
                for (int j = 0; j < grid[i].ColumnCount; j++)
                {
                    for (int k = 0; k < grid[i].RowCount; k++)
                    {
                        string t = "" + grid[i][j, k].Value;
                        if (t.Length > 0) m = checked(m + 1);
                    }
                }

                l_stats[i].Text = m + "";
            }
        }
        else if (propbox.SelectedIndex == 1)
        {
            for (int i = 0; i < grid.Length; i++)
            {
                int m = 0;
                for (int j = 0; j < grid[i].ColumnCount; j++)
                {
                    for (int k = 0; k < grid[i].RowCount; k++)
                    {
                        double number = -1;
                        // Parsing uses the current culture, and an empty cell does not parse, so
                        // blank cells are never counted as numbers.
                        if (double.TryParse("" + grid[i][j, k].Value, out number)) m = checked(m + 1);
                    }
                }

                l_stats[i].Text = m + "";
            }
        }
        else if (propbox.SelectedIndex == 2)
        {
            for (int i = 0; i < grid.Length; i++)
            {
                int m = 0;
                for (int j = 0; j < grid[i].ColumnCount; j++)
                {
                    for (int k = 0; k < grid[i].RowCount; k++)
                    {
                        string t = "" + grid[i][j, k].Value;
                        // This total uses plain addition, unlike the other branches, so an
                        // overflow here would wrap instead of throwing.
                        m += t.Length;
                    }
                }

                l_stats[i].Text = m + "";
            }
        }
        else if (propbox.SelectedIndex == 3)
        {
            for (int i = 0; i < grid.Length; i++)
            {
                int m = 0;
                for (int j = 0; j < grid[i].ColumnCount; j++)
                {
                    for (int k = 0; k < grid[i].RowCount; k++)
                    {
                        string s = "" + grid[i][j, k].Value;
                        if (s.Length == 0) continue;

                        // Only the ranges a to z and A to Z are tested, so accented letters are
                        // not counted. Example: "Ab1é" counts 2 letters here and 1 digit in the
                        // next branch.
                        for (int t = 0; t < s.Length; t++)
                            if (s[t] >= 'a' && s[t] <= 'z' || s[t] >= 'A' && s[t] <= 'Z')
                                m = checked(m + 1);
                    }
                }

                l_stats[i].Text = m + "";
            }
        }
        else if (propbox.SelectedIndex == 4)
        {
            for (int i = 0; i < grid.Length; i++)
            {
                int m = 0;
                for (int j = 0; j < grid[i].ColumnCount; j++)
                {
                    for (int k = 0; k < grid[i].RowCount; k++)
                    {
                        string s = "" + grid[i][j, k].Value;
                        if (s.Length == 0) continue;

                        for (int t = 0; t < s.Length; t++)
                            if (s[t] >= '0' && s[t] <= '9')
                                m = checked(m + 1);
                    }
                }

                l_stats[i].Text = m + "";
            }
        }
    }

    /// <summary>
    /// Toggles the about frame between 300 and 600 pixels wide, using the button caption as the
    /// state. The license file is read on the first expansion and kept in ltext, so later
    /// expansions reuse the cached text.
    /// </summary>
    private void license_Click(object a, EventArgs e)
    {
        if (license.Text.Equals("License"))
        {
            aboutframe.Width = 600;

            if (ltext.Equals("")) ltext = System.IO.File.ReadAllText(root + @"Components\lgpl.txt");
            lbox.Text = ltext;
            license.Text = "License <<";
        }
        else
        {
            aboutframe.Width = 300;
            license.Text = "License";
        }
    }
    Button license;
    RichTextBox lbox;
    string ltext = "";
}
