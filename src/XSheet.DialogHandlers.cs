/*
 * Event handlers and shared state for the dialogs nested in the XSheet form. The options dialog
 * edits a Settings object through color swatches, RGB boxes and other controls, validates
 * everything on apply, and hands the form a clone of it. The properties dialog stores document
 * properties, restyles cells that still carry the old default style, and resizes every worksheet
 * grid. The print dialog walks checked sheets page by page using a cursor (idx, x1, y1, range)
 * kept in fields, and both preview and printing read and move that cursor. Each dialog reaches its
 * controls and the form through public fields, which must be set before any handler runs.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;

/// <summary>
/// Main application for XSheet -- a multi-sheet spreadsheet.
/// </summary>
public partial class XSheet : Form
{
    /// <summary>
    /// Settings setup dialog.
    /// </summary>
    private class OptionsDialog
    {
        /// <summary>
        /// Does nothing itself, so every control field below is null until assigned, and each
        /// handler depends on those assignments.
        /// </summary>
        public OptionsDialog()
        { }

        /// <summary>
        /// Shows a hand cursor over the text color swatch as a hint that clicking it opens a color
        /// picker.
        /// </summary>
        public void TextColorMouseEnter(object a, System.EventArgs e)
        {
            textP.Cursor = System.Windows.Forms.Cursors.Hand;
        }

        /// <summary>
        /// Puts back the normal cursor once the pointer leaves the swatch.
        /// </summary>
        public void TextColorMouseLeave(object a, System.EventArgs e)
        {
            textP.Cursor = System.Windows.Forms.Cursors.Default;
        }

        /// <summary>
        /// Opens the picker seeded with set0.textcolor. On Cancel nothing changes. On OK the R, G
        /// and B boxes get the picked values and set0 is updated. The swatch's BackColor is not set
        /// here, and ApplySettings later takes the text color from that BackColor rather than from
        /// set0.
        /// </summary>
        public void TextColorClick(object a, System.EventArgs e)
        {
            // If user clicks on the text color box, the color selection
            // dialog will appear, showing the current color scheme used
            ColorDialog c = new ColorDialog();
            c.Color = set0.textcolor;
			System.Windows.Forms.DialogResult dlg = c.ShowDialog();
            if (dlg == System.Windows.Forms.DialogResult.OK)
            {
                textR.Text = "" + c.Color.R;
                textG.Text = "" + c.Color.G;
                textB.Text = "" + c.Color.B;
                set0.textcolor = c.Color;
            }
        }

        /// <summary>
        /// Recolors the swatch only when all three boxes hold whole numbers from 0 to 255. Any
        /// other input returns at once and leaves the swatch and set0 as they were. Typing "2",
        /// "25", "256" into R updates the color for 2 and 25, then stops at 256, so the color for
        /// 25 stays.
        /// </summary>
        public void TextColorChanged(object a, System.EventArgs e)
        {
            // Alter the color of the text color box according to RGB values entered
            int r = -1;
            int g = -1;
            int b = -1;
            if (!int.TryParse(textR.Text, out r))
                return;
            if (!int.TryParse(textG.Text, out g))
                return;
            if (!int.TryParse(textB.Text, out b))
                return;
            // Color.FromArgb throws for components outside 0 to 255, so the range check has to
            // come before it.
            if (r < 0 || r > 255 || g < 0 || g > 255 || b < 0 || b > 255)
                return;
            textP.BackColor = System.Drawing.Color.FromArgb(r, g, b);
            // Keeps set0 in step with the swatch, so both hold the same color after every accepted
            // edit.
            set0.textcolor = textP.BackColor;
        }

        /// <summary>
        /// Same hand-cursor hint as the text swatch, for the cell background swatch.
        /// </summary>
        public void CellColorMouseEnter(object a, System.EventArgs e)
        {
            cellP.Cursor = System.Windows.Forms.Cursors.Hand;
        }

        public void CellColorMouseLeave(object a, System.EventArgs e)
        {
            cellP.Cursor = System.Windows.Forms.Cursors.Default;
        }

        /// <summary>
        /// Cell background counterpart of TextColorClick: seeded from set0.cellcolor and, on OK
        /// only, fills cellR, cellG and cellB and stores the color in set0.
        /// </summary>
        public void CellColorClick(object a, System.EventArgs e)
        {
            // If user clicks on the cell color box, the color selection
            // dialog will appear, showing the current color scheme used
            ColorDialog c = new ColorDialog();
            c.Color = set0.cellcolor;
			System.Windows.Forms.DialogResult dlg = c.ShowDialog();
			if (dlg == System.Windows.Forms.DialogResult.OK)
            {
                cellR.Text = "" + c.Color.R;
                cellG.Text = "" + c.Color.G;
                cellB.Text = "" + c.Color.B;
                set0.cellcolor = c.Color;
            }
        }

        /// <summary>
        /// Same parse and 0 to 255 check as TextColorChanged, but for the cell boxes. ApplySettings
        /// reads cellP.BackColor, so only an accepted value here reaches the applied settings.
        /// </summary>
        public void CellColorChanged(object a, System.EventArgs e)
        {
            // Alter the color of the cell color box according to RGB values entered
            int r = -1;
            int g = -1;
            int b = -1;
            if (!int.TryParse(cellR.Text, out r))
                return;
            if (!int.TryParse(cellG.Text, out g))
                return;
            if (!int.TryParse(cellB.Text, out b))
                return;
            if (r < 0 || r > 255 || g < 0 || g > 255 || b < 0 || b > 255)
                return;
            cellP.BackColor = System.Drawing.Color.FromArgb(r, g, b);
            set0.cellcolor = cellP.BackColor;
        }

        /// <summary>
        /// Checks, in order, columns, rows, all 32 sheet names, column width and row height. The
        /// first failure shows a message and returns before anything is copied to the form, and the
        /// dialog stays open. Only when every check passes are the values written into set0 and the
        /// dialog closed.
        /// </summary>
        public void ApplySettings(object a, System.EventArgs e)
        {
            int cols = -1;
            int rows = -1;
            int colw = -1;
            int rowh = -1;

            // Check if the input is valid:
            if (!int.TryParse(colbox.Text, out cols))
            {
                System.Windows.Forms.MessageBox.Show("Illegal number of columns specified!", "Error");
                return;
            }
            // Columns must be 10 to 256 inclusive: 10 and 256 pass, while 9 or 257 show the
            // message.
            if (cols < 10 || cols > 256)
            {
                System.Windows.Forms.MessageBox.Show("Number of columns in a worksheet must be between 10 and 256!", "Error");
                return;
            }
            if (!int.TryParse(rowbox.Text, out rows))
            {
                System.Windows.Forms.MessageBox.Show("Illegal number of rows specified!", "Error");
                return;
            }
            // Rows must be 100 to 10,000 inclusive. This count does not include the grid's new-row
            // line.
            if (rows < 100 || rows > 10000)
            {
                System.Windows.Forms.MessageBox.Show("Number of rows in a worksheet must be between 100 and 10,000!", "Error");
                return;
            }
            int i = 0;
            // All 32 name boxes are checked, however many sheets are selected, so names must hold
            // at least 32 boxes. A bad name is reported before any duplicate involving it.
            // Duplicates are found from the lower index first: if sheets 3 and 7 match, the
            // message reads "Worksheet #3 has the same name as worksheet #7". The comparison is
            // case-sensitive, so "Data" and "data" count as different.
            for (i = 0; i < 32; i++)
            {
                if (!sheet0.validSheetName(names[i].Text))
                {
                    System.Windows.Forms.MessageBox.Show("Worksheet #" + (i + 1) + " has illegal name specified!", "Error");
                    return;
                }
                // Each pair is compared twice (i against j and j against i), but the first hit
                // returns, so only one message appears.
                for (int j = 0; j < 32; j++)
                    if (j != i)
                    {
                        if (names[i].Text.Equals(names[j].Text))
                        {
                            System.Windows.Forms.MessageBox.Show("Worksheet #" + (i + 1)
                                + " has the same name as worksheet #" + (j + 1) + "!", "Error");
                            return;
                        }
                    }
            }
            if (!int.TryParse(t_colwidth.Text, out colw))
            {
                System.Windows.Forms.MessageBox.Show("Illegal column width specified!", "Error");
                return;
            }
            // Width 10 to 1000 and, below, height 10 to 100 are inclusive bounds, applied before
            // either value is stored.
            if (colw < 10 || colw > 1000)
            {
                System.Windows.Forms.MessageBox.Show("Column width must be between 10 and 1000!", "Error");
                return;
            }
            if (!int.TryParse(t_rowheight.Text, out rowh))
            {
                System.Windows.Forms.MessageBox.Show("Illegal row height specified!", "Error");
                return;
            }
            if (rowh < 10 || rowh > 100)
            {
                System.Windows.Forms.MessageBox.Show("Row height must be between 10 and 100!", "Error");
                return;
            }

            // Save to the current settings object:
            set0.sheets = sheetbox.SelectedIndex + 1;
            set0.columns = cols;
            set0.rows = rows;
            // Copies all 32 names, including those of sheets beyond the selected count.
            for (i = 0; i < 32; i++)
                set0.sheetnames[i] = names[i].Text;
            set0.colwidth = colw;
            set0.rowheight = rowh;
            // Colors come from the swatches, which the Changed handlers update only for valid RGB
            // input.
            set0.textcolor = textP.BackColor;
            set0.cellcolor = cellP.BackColor;
            // With no font chosen (the saved one not installed) the saved font stays.
            if (fontbox.SelectedItem != null)
                set0.font = "" + fontbox.SelectedItem;
            // The unboxing cast requires fontsizebox items to be int values. Items of another type
            // would throw InvalidCastException here, after some of set0 has already been written.
            set0.fontsize = (int)fontsizebox.SelectedItem;
            // Only one style can be chosen. Any item other than the three named ones leaves
            // Regular.
            set0.fontstyle = System.Drawing.FontStyle.Regular;
            if (fontstylebox.SelectedItem == "Italic")
                set0.fontstyle = System.Drawing.FontStyle.Italic;
            else if (fontstylebox.SelectedItem == "Bold")
                set0.fontstyle = System.Drawing.FontStyle.Bold;
            else if (fontstylebox.SelectedItem == "Underline")
                set0.fontstyle = System.Drawing.FontStyle.Underline;
            // Takes the first checked of the nine alignment buttons, giving 0 to 8. If none is
            // checked, set0.alignment keeps its earlier value.
            for (i = 0; i < 9; i++)
                if (rb_align[i].Checked)
                {
                    set0.alignment = i;
                    break;
                }

            // The form gets the object returned by Clone rather than set0 itself. The modified
            // flag is set on that object, not on set0.
            sheet0.settings = set0.Clone();
            sheet0.settings.modified = true;
            sheet0.optionsframe.Close();
        }

        /// <summary>
        /// Working settings that the color handlers and ApplySettings write into before it is
        /// cloned to the form.
        /// </summary>
        public Settings set0;
        public TextBox colbox;
        public TextBox rowbox;
        public ComboBox sheetbox;
        /// <summary>
        /// Holds at least 32 name boxes, since ApplySettings indexes 0 to 31.
        /// </summary>
        public TextBox[] names;
        public TextBox t_colwidth;
        public TextBox t_rowheight;
        public TextBox textR;
        public TextBox textG;
        public TextBox textB;
        public Panel textP;
        public TextBox cellR;
        public TextBox cellG;
        public TextBox cellB;
        public Panel cellP;
        public ComboBox fontbox;
        public ComboBox fontsizebox;
        public ComboBox fontstylebox;
        /// <summary>
        /// Holds at least nine radio buttons, indexed 0 to 8 as alignment codes.
        /// </summary>
        public RadioButton[] rb_align;
        /// <summary>
        /// Owning form: validSheetName, the settings target and optionsframe are all reached
        /// through it.
        /// </summary>
        public XSheet sheet0;
    }

    /// <summary>
    /// File properties setup dialog.
    /// </summary>
    private class PropertiesDialog
    {
        /// <summary>
        /// The seven text properties are stored before rows and columns are validated. A later
        /// failure therefore keeps them, while style and size changes are not made and the dialog
        /// stays open.
        /// </summary>
        public void ApplyProperties(object a, System.EventArgs e)
        {
            // Save the updated data
            fb.filesettings.Author = fb.t_author.Text;
            fb.filesettings.Category = fb.t_category.Text;
            fb.filesettings.Comments = fb.t_comments.Text;
            fb.filesettings.Company = fb.t_company.Text;
            fb.filesettings.Keywords = fb.t_keywords.Text;
            fb.filesettings.Subject = fb.t_subject.Text;
            fb.filesettings.Title = fb.t_title.Text;
            int rows = -1;
            int cols = -1;
            // A fresh style built from the dialog controls; it is compared against fb.style0, the
            // current default style.
            DataGridViewCellStyle dcs = new DataGridViewCellStyle();
            if (!int.TryParse(fb.t_rows.Text, out rows))
            {
                MessageBox.Show("Style: Invalid number of rows specified!", "Error");
                return;
            }
            // Same 100 to 10,000 row bound as the options dialog, checked on the user-facing
            // count.
            if (rows < 100 || rows > 10000)
            {
                MessageBox.Show("Style: The number of rows must be between 100 and 10,000!", "Error");
                return;
            }
            if (!int.TryParse(fb.t_cols.Text, out cols))
            {
                MessageBox.Show("Style: Invalid number of columns specified!", "Error");
                return;
            }
            // Same 10 to 256 column bound as the options dialog.
            if (cols < 10 || cols > 256)
            {
                MessageBox.Show("Style: The number of columns must be between 10 and 256!", "Error");
                return;
            }
            // From here rows includes the grid's new-row line. For example, 100 entered becomes
            // 101, which is the RowCount compared and assigned below.
            rows++;
            int i;
            // Stays -1 when no alignment button is checked, and that value is passed to
            // setAlignment as is.
            int align = -1;

            // Determine the selected alignment:
            for (i = 0; i < 9; i++)
            {
                if (fb.rb_align[i].Checked)
                {
                    align = i;
                    break;
                }
            }
            dcs.Alignment = fb.setAlignment(align);
            dcs.BackColor = fb.cellP.BackColor;
            dcs.ForeColor = fb.textP.BackColor;
            System.Drawing.FontStyle style = FontStyle.Regular;
            // Style is chosen by position here (1 Italic, 2 Bold, 3 Underline). Index 0, or no
            // selection (-1), gives Regular.
            if (fb.fontstylebox.SelectedIndex == 1)
                style = System.Drawing.FontStyle.Italic;
            else if (fb.fontstylebox.SelectedIndex == 2)
                style = System.Drawing.FontStyle.Bold;
            else if (fb.fontstylebox.SelectedIndex == 3)
                style = System.Drawing.FontStyle.Underline;
            // Both float.Parse and the Font constructor can throw: for example, an empty size
            // selection gives a FormatException. Every failure lands in the one message and
            // returns, before any cell or size change.
            try
            {
                dcs.Font = new System.Drawing.Font("" + fb.fontnamebox.SelectedItem, float.Parse("" + fb.fontsizebox.SelectedItem), style);
            }
            catch (Exception)
            {
                MessageBox.Show("Style: Selected font is not supported!", "Error");
                return;
            }

            // Update the style of all cells in all worksheets:
            if (!dcs.Equals(fb.style0))
            {	// Update only if any property changed
                // For each cell in every grid, each of the four properties is replaced only if it
                // still equals the old default, so individual formatting survives. For example, a
                // cell with its own red background but the default font gets the new font and
                // alignment yet stays red. Each cell gets its own Font clone rather than sharing
                // dcs.Font.
                foreach (DataGridView tbl in fb.grid)
                {
                    for (int j = 0; j < tbl.ColumnCount; j++)
                        for (int k = 0; k < tbl.RowCount; k++)
                        {
                            DataGridViewCellStyle s = tbl[j, k].Style;
                            if (s.Alignment.Equals(fb.style0.Alignment))
                                s.Alignment = dcs.Alignment;
                            if (s.BackColor.Equals(fb.style0.BackColor))
                                s.BackColor = dcs.BackColor;
                            if (s.ForeColor.Equals(fb.style0.ForeColor))
                                s.ForeColor = dcs.ForeColor;
                            if (fb.style0.Font.Equals(s.Font))
                                s.Font = (System.Drawing.Font) dcs.Font.Clone();
                        }
                }
                // The new style becomes the baseline that the next apply compares cells against,
                // and that new rows and columns are given below.
                fb.style0 = dcs.Clone();
            }

            // Update worksheet dimensions:
            if (rows != fb.grid[0].RowCount || cols != fb.grid[0].ColumnCount)
            {
                // The old sizes are taken before the loop, because the loop resizes grid[0] first
                // and later sheets must still see which columns and rows are new. RowCount counts
                // the new-row line, which becomes the first added row.
                int i0 = fb.grid[0].ColumnCount;
                // Example: 100 sheet rows give RowCount 101, so j0 = 100. Growing to 200 rows
                // (rows = 201) makes the row loop label rows 101 to 201, including the new-row
                // line.
                int j0 = fb.grid[0].RowCount - 1;
                for (int k = 0; k < fb.grid.Length; k++)
                {
                    // Lowering ColumnCount or RowCount removes trailing columns or rows together
                    // with their contents.
                    fb.grid[k].ColumnCount = cols;
                    fb.grid[k].RowCount = rows;
                    // Only columns beyond the old count are set up: header text from colnames
                    // (which must reach index cols - 1), width from the settings, and the default
                    // style on every row.
                    if (cols > i0)
                        for (i = i0; i < cols; i++)
                        {
                            fb.grid[k].Columns[i].HeaderText = fb.colnames[i];
                            fb.grid[k].Columns[i].Width = fb.settings.colwidth;
                            for (int j = 0; j < rows; j++)
                                fb.grid[k][i, j].Style = fb.style0.Clone();
                        }
                    // When rows shrink, j0 is not below rows and nothing is restyled.
                    if (rows > j0)
                        for (int j = j0; j < rows; j++)
                        {
                            fb.grid[k].Rows[j].HeaderCell.Value = "" + (j + 1);
                            fb.grid[k].Rows[j].Height = fb.settings.rowheight;
                            // Each new row is styled across all current columns, including columns
                            // just added above.
                            for (i = 0; i < cols; i++)
                                fb.grid[k][i, j].Style = fb.style0.Clone();
                        }
                }
            }

            // Close the dialog:
            fb.propframe.Close();
        }

        /// <summary>
        /// Owning form: the text boxes, controls, grids, styles and the properties frame all hang
        /// off it.
        /// </summary>
        public XSheet fb;
    }

    /// <summary>
    /// Print preview dialog.
    /// </summary>
    private class SheetPrintDialog
    {
        /// <summary>
        /// Leaves all fields unset; sheetc and select must be sized to the sheet count before
        /// BuildSheetList runs.
        /// </summary>
        public SheetPrintDialog()
        { }

        /// <summary>
        /// Clears the panel and adds, for every worksheet, a sheet checkbox and a "Print selection"
        /// checkbox in a row 22 px below the previous one. Their initial states come from sheetc
        /// and select, so choices survive a rebuild.
        /// </summary>
        public void BuildSheetList(object a, System.EventArgs e)
        {
            // Create the selection of worksheets
            sheetpanel.Controls.Clear();
            cb_sheet = new CheckBox[sheet0.grid.Length];
            cb_selection = new CheckBox[sheet0.grid.Length];
            for (int i = 0; i < sheet0.grid.Length; i++)
            {
                cb_sheet[i] = new CheckBox();
                cb_sheet[i].SetBounds(5, 5 + i * 22, 140, 20);
                cb_sheet[i].Text = sheet0.tabcontrol.TabPages[i].Text;
                sheetpanel.Controls.Add(cb_sheet[i]);
                cb_selection[i] = new CheckBox();
                cb_selection[i].SetBounds(150, 5 + i * 22, 100, 20);
                cb_selection[i].Text = "Print selection";
                sheetpanel.Controls.Add(cb_selection[i]);
                // The Tag carries the sheet index so the shared handlers can find which array
                // entry to update.
                cb_sheet[i].Tag = i;
                cb_selection[i].Tag = i;
                cb_sheet[i].Checked = sheetc[i];
                cb_selection[i].Checked = select[i];
                // Handlers are attached after Checked is set, so the initial assignment does not
                // write back into sheetc or select.
                cb_sheet[i].CheckedChanged += delegate(object sender, System.EventArgs f)
                {
                    CheckBox cb = (CheckBox)sender;
                    sheetc[(int)cb.Tag] = cb.Checked;
                };
                cb_selection[i].CheckedChanged += delegate(object sender, System.EventArgs f)
                {
                    CheckBox cb = (CheckBox)sender;
                    select[(int)cb.Tag] = cb.Checked;
                };
            }
        }

        /// <summary>
        /// Renders preview page number pagenum by replaying the layout from the first checked
        /// sheet. It walks pages 0 to pagenum, moving the cursor (idx, x1, y1, range) on each, but
        /// draws only when cp equals pagenum. Earlier pages cost layout time but no drawing. It
        /// sets morepages to false when no page follows.
        /// </summary>
        public void DrawPreviewPage(object a, System.EventArgs e)
        {
            // Lay out preview pages using the PrintPage event handler
            int cp = 0;
            // Resetting the cursor makes every call start over from the first page rather than
            // continue from the last call.
            idx = -1;
            x1 = -1;
            y1 = -1;
            range = null;
            for (int i = 0; i < sheet0.grid.Length; i++)
                if (cb_sheet[i].Checked)
                {
                    idx = i;
                    break;
                }
            // With no sheet checked, nothing is drawn and pagebox keeps whatever image it had.
            if (idx == -1)
            {
                morepages = false;
                return;
            }
            string prc = "" + scalebox.SelectedItem;
            // The scale item is read as text with its last character dropped, so "75%" gives 75.
            // The header font size is then (10 * 75) / 100 = 7 in integer arithmetic.
            scale = int.Parse(prc.Substring(0, prc.Length - 1));
            Font fScr = new System.Drawing.Font("Arial", (10 * scale) / 100, FontStyle.Regular);
            Pen tblColor = new Pen(Color.Black);
            Brush fontColor = new SolidBrush(Color.Black);
            Brush headerColor = new SolidBrush(Color.LightGray);

            // Draw each pages as necessary:
            while (cp <= pagenum)
            {
                Graphics g = null;
                // Only the target page gets a bitmap. On skipped pages g stays null, which is why
                // each drawing call below is guarded by cp == pagenum.
                if (cp == pagenum)
                {
                    pagebox.Size = new Size(pagewidth, pageheight);
                    // Centers the page horizontally on the screen width, or pins it left when the
                    // page is wider.
                    if (pagewidth > sheet0.screen.Width)
                        pagebox.Left = 0;
                    else
                        pagebox.Left = (sheet0.screen.Width - pagewidth) / 2;
                    pagebox.Top = 0;
                    pagebox.Image = new Bitmap(pagewidth, pageheight);
                    g = Graphics.FromImage(pagebox.Image);
                    g.Clear(Color.White);
                }
                // The margin is 8% of the page width on every side; a page 850 px wide gives 68
                // px.
                int margin = (int)(0.08 * pagewidth);
                int x2 = -1;
                int y2 = -1;
                int x3 = -1;
                int y3 = -1;

                // If no range has been determined, determine it from
                //   the selection
                if (range == null)
                {
                    // The default range covers the whole sheet as first column, first row, last
                    // column, last row; a selection or trimming replaces it.
                    // The grid's last row is its new-row line, which is not part of the sheet.
                    range = new int[] { 0, 0, sheet0.grid[idx].ColumnCount - 1, sheet0.grid[idx].RowCount - 2 };
                    // The range is [first column, first row, last column, last row], inclusive. A
                    // selection is used only when "Print selection" is checked for that sheet, and
                    // a null selection falls back to the whole sheet. Trimming may then narrow it,
                    // and a -1 start marks it empty.
                    if (select[idx])
                        range = sheet0.getSelection(sheet0.grid[idx]) ?? range;
                    if (cb_trim.Checked)
                        range = sheet0.trim(sheet0.grid[idx], range);
                    x1 = range[0];
                    y1 = range[1];
                }
                // Draw the sheet name at the top of the page
                if (cp == pagenum)
                {
                    g.DrawString(sheet0.tabcontrol.TabPages[idx].Text, fScr, new SolidBrush(Color.Black), pagewidth / 4, 20);
                    pnum.Text = "Page " + (pagenum + 1);
                }
                // An empty range moves to the next checked sheet and continues without increasing
                // cp, so an empty sheet takes up no preview page. With no later checked sheet, the
                // preview stops there.
                if (range[0] == -1 || range[1] == -1)
                {
                    int it = idx;
                    for (int i = idx + 1; i < sheet0.grid.Length; i++)
                        if (idx < sheet0.grid.Length && cb_sheet[i].Checked)
                        { idx = i; break; }
                    if (idx == it)
                    {
                        morepages = false;
                        return;
                    }
                    range = null;
                    continue;
                }

                // Draw the column and row headers if requested
                if (cp == pagenum && cb_headers.Checked)
                {
                    // Column headers run from x1 until one passes the right margin. The
                    // overflowing header is still drawn, matching the cell loop below.
                    x3 = margin + sheet0.grid[idx].RowHeadersWidth * scale / 100;
                    int i = x1;
                    for (; i <= range[2]; i++)
                    {
                        var rec = new System.Drawing.Rectangle(x3, margin,
                            sheet0.grid[idx].Columns[i].Width * scale / 100, sheet0.grid[idx].ColumnHeadersHeight * scale / 100);
                        if (cp == pagenum)
                        {
                            g.FillRectangle(headerColor, rec);
                            g.DrawRectangle(tblColor, rec);
                            g.DrawString(sheet0.colnames[i], fScr, fontColor, x3 + 5, margin + 2);
                        }
                        x3 += sheet0.grid[idx].Columns[i].Width * scale / 100;
                        if (x3 > pagewidth - margin)
                        {
                            break;
                        }
                    }
                    // Row headers start below the column header band and follow the same margin
                    // rule downward.
                    y3 = margin + sheet0.grid[idx].ColumnHeadersHeight * scale / 100;
                    for (int j = y1; j <= range[3]; j++)
                    {
                        var rec = new System.Drawing.Rectangle(margin, y3,
                            sheet0.grid[idx].RowHeadersWidth * scale / 100, sheet0.grid[idx].Rows[j].Height * scale / 100);
                        if (cp == pagenum)
                        {
                            g.FillRectangle(headerColor, rec);
                            g.DrawRectangle(tblColor, rec);
                            g.DrawString("" + (j + 1), fScr, fontColor, margin + 10, y3 + 2);
                        }
                        y3 += sheet0.grid[idx].Rows[j].Height * scale / 100;
                        if (y3 > pageheight - margin)
                        {
                            break;
                        }
                    }
                }
                // Determine the locations of the top left corner
                //   to draw the cells
                x3 = margin;
                y3 = margin;
                if (cb_headers.Checked)
                {
                    x3 += sheet0.grid[idx].RowHeadersWidth * scale / 100;
                    y3 += sheet0.grid[idx].ColumnHeadersHeight * scale / 100;
                }
                // Draw the cells starting at the given point
                for (int i = x1; i <= range[2]; i++)
                {
                    int w = sheet0.grid[idx].Columns[i].Width * scale / 100;
                    int y4 = y3;
                    for (int j = y1; j <= range[3]; j++)
                    {
                        int h = sheet0.grid[idx].Rows[j].Height * scale / 100;
                        var dc = sheet0.grid[idx][i, j];
                        if (cp == pagenum)
                        {
                            g.FillRectangle(new SolidBrush(sheet0.grid[idx][i, j].Style.BackColor),
                                new Rectangle(x3, y4, w, h));
                            g.DrawRectangle(tblColor, new Rectangle(x3, y4, w, h));
                            // The cell's own font is rescaled by the same percentage as the grid
                            // sizes.
                            Font fnt1 = new Font(dc.Style.Font.FontFamily, dc.Style.Font.Size * scale / 100, dc.Style.Font.Style);
                            // Empty cells get only fill and border. Text is clipped to the cell
                            // inset by 1 px.
                            if (dc.Value != null)
                                g.DrawString("" + dc.Value, fnt1, new SolidBrush(dc.Style.ForeColor),
                                    new RectangleF(x3 + 1, y4 + 1, w - 2, h - 2));
                        }
                        y4 += h;
                        // The first row going past the bottom margin is still drawn; y2 is the row
                        // the next page starts on, if the range has one.
                        if (y4 > pageheight - margin && j < range[3])
                        {
                            y2 = j + 1;
                            break;
                        }
                    }
                    x3 += w;
                    // Likewise, the column going past the right margin is drawn and x2 marks where
                    // the next page starts, if the range goes on.
                    if (x3 > pagewidth - margin && i < range[2])
                    {
                        x2 = i + 1;
                        break;
                    }
                }
                // Pages go down first, then across. While rows overflow, the next page keeps x1
                // and starts at row y2. Only once a column strip fits vertically does x1 jump to
                // x2 and y1 return to the range's first row. For example, if rows 0 to 49 fit, the
                // next page starts at row 50 in the same columns.
                if (x2 != -1 && y2 == -1) { x1 = x2; y1 = range[1]; }
                if (y2 != -1) y1 = y2;
                // Move to the next worksheet if desired
                if (x2 == -1 && y2 == -1)
                {
                    int it = idx;
                    for (int i = idx + 1; i < sheet0.grid.Length; i++)
                        if (idx < sheet0.grid.Length && cb_sheet[i].Checked)
                        { idx = i; break; }
                    if (idx == it)
                        morepages = false;
                    range = null;
                }

                // When not zoomed, the page is fitted to the panel: tall pages fill the panel
                // height, wide pages its width. For example, an 850 x 1100 page in a 600 px tall
                // panel gets h = 600 and w = 850 * 600 / 1100 = 463, centered by dx. When zoomed,
                // the full-size bitmap stays and w and h remain -1.
                if (cp == pagenum)
                {
                    // Scale the page if necessary
                    int w = -1;
                    int h = -1;
                    int dx = -1;
                    int dy = -1;
                    if (!zoom)
                    {
                        if (pageheight > pagewidth)
                        {
                            h = pagepanel.Height;
                            w = (pagewidth * h) / pageheight;
                            dx = (pagepanel.Width - w) / 2;
                            dy = 0;
                        }
                        else
                        {
                            w = pagepanel.Width;
                            h = (pageheight * w) / pagewidth;
                            dx = 0;
                            dy = (pagepanel.Height - h) / 2;
                        }
                        // Builds a resampled copy at the fitted size and replaces the full-size
                        // image with it.
                        pagebox.Image = new Bitmap(pagebox.Image, w, h);
                        pagebox.Size = new Size(w, h);
                        pagebox.Location = new Point(dx, dy);
                    }
                    Console.WriteLine(w + "," + h);
                    // The method returns once the target page is drawn. The loop has no other
                    // normal exit, since cp is only increased on pages before the target.
                    return;
                }
                cp++;
            }

        }

        /// <summary>
        /// Opens the preview window modally, so this call returns only when it closes.
        /// </summary>
        public void ShowPreview(object a, System.EventArgs e)
        {
            // Print preview
            previewframe.ShowDialog();
        }

        /// <summary>
        /// Resets to page 0 and runs the stored previewer handler. Next is then enabled from the
        /// morepages value the redraw leaves behind.
        /// </summary>
        public void ShowFirstPage(object a, System.EventArgs e)
        {
            // Jump to the first page
            pagenum = 0;
            morepages = true;
            previewer.Invoke(sheet0, null);
            nextpage.Enabled = morepages;
        }

        /// <summary>
        /// morepages is set true before the redraw so that only the redraw can clear it. Previous
        /// is enabled because pagenum is at least 1 afterward.
        /// </summary>
        public void ShowNextPage(object a, System.EventArgs e)
        {
            // Jump to the next page
            morepages = true;
            pagenum++;
            previewer.Invoke(sheet0, null);
            if (!morepages)
                nextpage.Enabled = false;
            prevpage.Enabled = true;
        }

        /// <summary>
        /// At page 0 this only disables Previous. Otherwise stepping back always leaves a later
        /// page, so Next is re-enabled before the redraw.
        /// </summary>
        public void ShowPreviousPage(object a, System.EventArgs e)
        {
            // Jump to the previous page
            if (pagenum == 0)
            {
                prevpage.Enabled = false;
                return;
            }
            nextpage.Enabled = true;
            pagenum--;
            previewer.Invoke(sheet0, null);
        }

        /// <summary>
        /// The cursor shows what the next click will do: while zoomed, the zoom-out cursor. The
        /// redraw then shows the page either at full size or fitted to the panel.
        /// </summary>
        public void ToggleZoom(object a, System.EventArgs e)
        {
            // Switch zoom in and zoom out
            zoom = !zoom;
            if (zoom)
                pagebox.Cursor = sheet0.cur_zoomout;
            else
                pagebox.Cursor = sheet0.cur_zoomin;
            previewer.Invoke(sheet0, null);
        }

        /// <summary>
        /// Called once per physical page by the PrintDocument. Each call draws the page at the
        /// cursor Print prepared, moves the cursor, and sets HasMorePages so printing continues.
        /// Coordinates come from pagewidth and pageheight, not from the printer's page bounds.
        /// </summary>
        public void PrintPage(object sender, PrintPageEventArgs e)
        {
            // Lay out pages for printing using the PrintPage event handler
            Graphics g = e.Graphics;
            Font fScr = new System.Drawing.Font("Arial", (10 * scale) / 100, FontStyle.Regular);
            Pen tblColor = new Pen(Color.Black);
            Brush fontColor = new SolidBrush(Color.Black);
            Brush headerColor = new SolidBrush(Color.LightGray);
            int margin = (int)(0.08 * pagewidth);
            int x2 = -1;
            int y2 = -1;
            int x3 = -1;
            int y3 = -1;

            // If no range has been determined, determine it from
            //   the selection
            if (range == null)
            {
                // Same range rules as the preview: whole sheet minus the new-row line, optionally
                // the selection, optionally trimmed.
                range = new int[] { 0, 0, sheet0.grid[idx].ColumnCount - 1, sheet0.grid[idx].RowCount - 2 };
                if (select[idx])
                    range = sheet0.getSelection(sheet0.grid[idx]) ?? range;
                if (cb_trim.Checked)
                    range = sheet0.trim(sheet0.grid[idx], range);
                x1 = range[0];
                y1 = range[1];
            }
            // Draw the sheet name at the top of the page
            g.DrawString(sheet0.tabcontrol.TabPages[idx].Text, fScr, new SolidBrush(Color.Black), pagewidth / 4, 20);
            // Unlike the preview, the sheet name is already drawn before this check. An empty
            // sheet therefore still uses a printed page holding just its name, and printing
            // continues on the next page.
            if (range[0] == -1 || range[1] == -1)
            {
                int it = idx;
                for (int i = idx + 1; i < sheet0.grid.Length; i++)
                    if (idx < sheet0.grid.Length && cb_sheet[i].Checked)
                    { idx = i; break; }
                if (idx == it)
                {
                    e.HasMorePages = false;
                    return;
                }
                range = null;
                e.HasMorePages = true;
                return;
            }

            // Draw the column and row headers if requested
            if (cb_headers.Checked)
            {
                // r holds the last column of the range. Header drawing stops after the first
                // header that passes the right margin.
                x3 = margin + sheet0.grid[idx].RowHeadersWidth * scale / 100;
                int i = x1;
                var r = range[2];
                for (; i <= r; i++)
                {
                    var rec = new System.Drawing.Rectangle(x3, margin,
                        sheet0.grid[idx].Columns[i].Width * scale / 100, sheet0.grid[idx].ColumnHeadersHeight * scale / 100);
                    g.FillRectangle(headerColor, rec);
                    g.DrawRectangle(tblColor, rec);
                    g.DrawString(sheet0.colnames[i], fScr, fontColor, x3 + 5, margin + 2);
                    x3 += sheet0.grid[idx].Columns[i].Width * scale / 100;
                    if (x3 > pagewidth - margin)
                    {
                        break;
                    }
                }
                y3 = margin + sheet0.grid[idx].ColumnHeadersHeight * scale / 100;
                for (int j = y1; j <= range[3]; j++)
                {
                    var rec = new System.Drawing.Rectangle(margin, y3,
                        sheet0.grid[idx].RowHeadersWidth * scale / 100, sheet0.grid[idx].Rows[j].Height * scale / 100);
                    g.FillRectangle(headerColor, rec);
                    g.DrawRectangle(tblColor, rec);
                    g.DrawString("" + (j + 1), fScr, fontColor, margin + 10, y3 + 2);
                    y3 += sheet0.grid[idx].Rows[j].Height * scale / 100;
                    if (y3 > pageheight - margin)
                    {
                        break;
                    }
                }
            }
            // Determine the locations of the top left corner
            //   to draw the cells
            x3 = margin;
            y3 = margin;
            if (cb_headers.Checked)
            {
                x3 += sheet0.grid[idx].RowHeadersWidth * scale / 100;
                y3 += sheet0.grid[idx].ColumnHeadersHeight * scale / 100;
            }
            // Draw the cells starting at the given point
            for (int i = x1; i <= range[2]; i++)
            {
                int w = sheet0.grid[idx].Columns[i].Width * scale / 100;
                int y4 = y3;
                for (int j = y1; j <= range[3]; j++)
                {
                    int h = sheet0.grid[idx].Rows[j].Height * scale / 100;
                    var dc = sheet0.grid[idx][i, j];
                    g.FillRectangle(new SolidBrush(sheet0.grid[idx][i, j].Style.BackColor),
                        new Rectangle(x3, y4, w, h));
                    g.DrawRectangle(tblColor, new Rectangle(x3, y4, w, h));
                    Font fnt1 = new Font(dc.Style.Font.FontFamily, dc.Style.Font.Size * scale / 100, dc.Style.Font.Style);
                    if (dc.Value != null)
                        g.DrawString("" + dc.Value, fnt1, new SolidBrush(dc.Style.ForeColor),
                            new RectangleF(x3 + 1, y4 + 1, w - 2, h - 2));
                    y4 += h;
                    if (y4 > pageheight - margin && j < range[3])
                    {
                        y2 = j + 1;
                        break;
                    }
                }
                x3 += w;
                if (x3 > pagewidth - margin && i < range[2])
                {
                    x2 = i + 1;
                    break;
                }
            }
            // Advances the cursor down first, then across, exactly as in the preview.
            if (x2 != -1 && y2 == -1) { x1 = x2; y1 = range[1]; }
            if (y2 != -1) y1 = y2;
            // Move to the next worksheet if desired
            if (x2 == -1 && y2 == -1)
            {
                int it = idx;
                for (int i = idx + 1; i < sheet0.grid.Length; i++)
                    if (idx < sheet0.grid.Length && cb_sheet[i].Checked)
                    { idx = i; break; }
                // HasMorePages becomes false only when no later sheet is checked.
                if (idx == it)
                    e.HasMorePages = false;
                else
                {
                    range = null;
                    e.HasMorePages = true;
                }
            }
            else
                e.HasMorePages = true;
        }

        /// <summary>
        /// Resets the cursor to the first checked sheet and re-reads the scale, since printing may
        /// start without a preview. With no sheet checked, it returns before any print dialog
        /// appears. A new PrintDocument is made on each call, so the printer handler is attached to
        /// it once. Pages are printed only if the dialog returns OK.
        /// </summary>
        public void Print(object a, System.EventArgs e)
        {
            // Do the printing
            PrintDialog dialog1 = new PrintDialog();
            var doc = new PrintDocument();

            // Get the first page:
            idx = -1;
            x1 = -1;
            y1 = -1;
            range = null;
            for (int i = 0; i < sheet0.grid.Length; i++)
                if (cb_sheet[i].Checked)
                {
                    idx = i;
                    break;
                }
            if (idx == -1)
                return;
            string prc = "" + scalebox.SelectedItem;
            scale = int.Parse(prc.Substring(0, prc.Length - 1));

            doc.PrintPage += printer;
            dialog1.Document = doc;
            if (dialog1.ShowDialog() == DialogResult.OK)
            {
                doc.Print();
            }
        }

        /// <summary>
        /// Same mapping as the anonymous handler in BuildSheetList; the sender's Tag must hold an
        /// int sheet index.
        /// </summary>
        public void SheetCheckedChanged(object sender, System.EventArgs e)
        {
            CheckBox cb = (CheckBox)sender;
            sheetc[(int)cb.Tag] = cb.Checked;
        }

        /// <summary>
        /// Selection counterpart of SheetCheckedChanged, writing into select.
        /// </summary>
        public void SelectionCheckedChanged(object sender, System.EventArgs e)
        {
            CheckBox cb = (CheckBox)sender;
            select[(int)cb.Tag] = cb.Checked;
        }

        public CheckBox cb_headers;
        public CheckBox cb_trim;
        public ComboBox scalebox;
        public CheckBox[] cb_sheet;
        public CheckBox[] cb_selection;
        /// <summary>
        /// Zero-based first row of the next page to lay out; x1 is the matching first column.
        /// </summary>
        public int y1;
        public Panel sheetpanel;
        /// <summary>
        /// Per-sheet flags for "print this sheet" and "print only the selection", indexed like the
        /// grids.
        /// </summary>
        public bool[] sheetc;
        public bool[] select;
        public Form previewframe;
        public Button nextpage;
        public Button prevpage;
        public Panel pagepanel;
        public PictureBox pagebox;
        public Label pnum;
        /// <summary>
        /// Page size in pixels, used both for the preview bitmap and as print coordinates.
        /// </summary>
        public int pagewidth;
        public int pageheight;
        /// <summary>
        /// Index of the sheet at the cursor, or -1 when no sheet is checked.
        /// </summary>
        public int idx;
        public int x1;
        /// <summary>
        /// Percentage applied to every size and font, parsed from scalebox.
        /// </summary>
        public int scale;
        /// <summary>
        /// Inclusive [first column, first row, last column, last row] of the sheet at the cursor;
        /// null means it is recomputed on the next page.
        /// </summary>
        public int[] range;
        /// <summary>
        /// Zero-based number of the preview page to draw.
        /// </summary>
        public int pagenum;
        public bool morepages;
        public bool zoom;
        public EventHandler previewer;
        public PrintPageEventHandler printer;
        public XSheet sheet0;
    }

    /// <summary>
    /// Holds a grid, label, combo box, radio button, a bool array, a recalc handler and the owning
    /// form. It defines no methods besides its empty constructor.
    /// </summary>
    private class CurrencyDialog
    {
        public CurrencyDialog()
        { }

        public DataGridView table;
        public bool[] ascend;
        public Label tlabel;
        public ComboBox currbox;
        public RadioButton rb_perbase;
        public EventHandler recalc;
        public XSheet sheet0;
    }
}
