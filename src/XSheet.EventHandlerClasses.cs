/*
 * Nested helper classes that hold event handlers for XSheet's windows. Each keeps a reference to
 * its owner and calls back into it. ChartDialog refreshes its lists from the workbook, lays out
 * its controls on resize, records label and color edits, and converts mouse positions on the plot
 * into data coordinates. RecentFileOpener loads one remembered path. NewWorkbookDialog builds the
 * sheet-name boxes and checks the new workbook's size before calling loadGrid. GridEvents forwards
 * one grid's events to the owner.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;

public partial class XSheet : Form
    {

        private sealed partial class ChartDialog
        {
            public void RefreshChartDialog(object a, EventArgs e)
            {
                // The column names come from the first sheet's column count, so every column list
                // matches sheet 0 whichever sheet is selected.
                string[] colnames = new string[owner.grid[0].ColumnCount];
                for (int i = 0; i < colnames.Length; i++) colnames[i] = owner.colnames[i];

                col1box.Items.Clear();
                col2box.Items.Clear();
                domainbox.Items.Clear();
                xlabelbox.Items.Clear();

                col1box.Items.AddRange(colnames);
                col2box.Items.AddRange(colnames);
                // Both boxes are set to the first column, so the dialog needs at least one column.
                // A valid selection below replaces these defaults.
                col1box.SelectedIndex = 0;
                col2box.SelectedIndex = 0;

                domainbox.Items.AddRange(colnames);
                xlabelbox.Items.AddRange(colnames);
                sheetbox.Items.Clear();
                for (int i = 0; i < owner.tabcontrol.TabPages.Count; i++) sheetbox.Items.Add(owner.tabcontrol.TabPages[i].Text);
                // The sheet list follows the tab order, so its index equals the currently shown
                // tab's index.
                sheetbox.SelectedIndex = owner.tabcontrol.SelectedIndex;

                // A selection gives indices for col1, row1, col2 and row2. Rows are 0-based, so
                // they are shown plus 1. A selection past the first sheet's columns is not taken.
                int[] idx = owner.getSelection(owner.grid[owner.tabcontrol.SelectedIndex]);
                if (idx != null && idx[0] < colnames.Length && idx[2] < colnames.Length)
                {
                    col1box.SelectedIndex = idx[0];
                    row1box.Text = "" + (idx[1] + 1);
                    col2box.SelectedIndex = idx[2];
                    row2box.Text = "" + (idx[3] + 1);

                }

                namebox.Items.Clear();
                foreach (ChartArgs carg in owner.chartlist) namebox.Items.Add(carg.name);

            }

            public void ResizeChartDialog(object a, EventArgs e)
            {
                w1 = owner.chartframe.Width;
                h1 = owner.chartframe.Height;

                // Buttons are placed from the frame's bottom-right corner. For example, a 600 by
                // 500 frame puts reset at (380,380), cancel at (445,380) and ok at (510,380).
                reset.Location = new Point(w1 - 220, h1 - 120);
                cancel.Location = new Point(w1 - 155, h1 - 120);
                ok.Location = new Point(w1 - 90, h1 - 120);
                tabchart.Width = owner.chartframe.Width;
                tabchart.Height = owner.chartframe.Height - 50;
                stylepanel.Height = h1 - 210;

                // The plot is redrawn only when an image already exists and the preview tab is
                // showing.
                if (plot != null && plot.Image != null && tabchart.SelectedTab == preview) plotter(owner, null);
            }

            public void LabelChanged(object sender, EventArgs e)
            {
                TextBox sp = (TextBox)sender;
                // Text set from code also raises TextChanged. This check lets only the user's
                // typing reach slabels. The box's Tag holds its index into slabels.
                if (!sp.Focused) return;

                int j = (int)sp.Tag;
                slabels[j] = sp.Text;

            }

            public void ColorClicked(object sender, EventArgs e)
            {
                int j = (int)((Panel)sender).Tag;
                ColorDialog cd = new ColorDialog();
                cd.Color = scolors[j];

                // The dialog opens with the current color. A cancel leaves both scolors[j] and the
                // swatch unchanged, while OK updates them together.
                if (cd.ShowDialog() == DialogResult.OK)
                {
                    scolors[j] = cd.Color;
                    colorbox[j].BackColor = cd.Color;
                }
            }

            public void StyleLabelChanged(object sender, EventArgs e)
            {
                TextBox sp = (TextBox)sender;
                // As in LabelChanged, only edits made while the box has focus are stored.
                if (!sp.Focused) return;

                int j = (int)sp.Tag;
                slabels[j] = sp.Text;
            }

            public void StyleColorClicked(object sender, EventArgs e)
            {
                int j = (int)((Panel)sender).Tag;
                ColorDialog cd = new ColorDialog();
                cd.Color = scolors[j];

                if (cd.ShowDialog() == DialogResult.OK)
                {
                    scolors[j] = cd.Color;
                    colorbox[j].BackColor = cd.Color;
                }
            }

                /// <summary>
                /// Pixel margins of the plot area, taken from ShowCoordinates: left, right, top,
                /// bottom. The plot's width is img.Width - bx1 - bx2, and its height is img.Height
                /// - by1 - by2.
                /// </summary>
                public int bx1;
                public int bx2;
                public int by1;
                public int by2;

                public double d_xmin;
                public double d_ymax;
                public double d_xrange;
                public double d_yrange;
                public Image img;
                public string fstrx;
                public string fstry;

                /// <summary>
                /// Maps a mouse pixel to data values. For example, with width 500, bx1 50, bx2 50,
                /// xrange 10 and xmin 0, X = 250 gives x = 200 * 10 / 400 = 5. Y is flipped because
                /// pixel rows grow downward: with height 300, by1 20, by2 80, yrange 4 and ymax 2,
                /// Y = 120 gives y = 2 - 100 * 4 / 200 = 0.
                /// </summary>
                public void ShowCoordinates(object sender, MouseEventArgs e)
                {
                    double X = e.X;
                    double Y = e.Y;

                    double x = (X - bx1) * d_xrange / (img.Width - bx1 - bx2) + d_xmin;
                    double y = d_ymax - (Y - by1) * d_yrange / (img.Height - by1 - by2);

                    // fstrx and fstry are format strings applied with String.Format, so each needs
                    // a {0} placeholder.
                    sbpanel1.Text = (String.Format(fstrx, x) + "," + String.Format(fstry, y));

                }
        }

        /// <summary>
        /// Each instance holds one path and its owner. OpenFile returns without a message if the
        /// file no longer exists.
        /// </summary>
        private sealed class RecentFileOpener
        {
            public XSheet owner;
            public string path;

            public void OpenFile(object a, EventArgs e)
            {
                FileInfo fi1 = new FileInfo(path);
                if (!fi1.Exists) return;
                // The extension is compared in any case. Other extensions are ignored, and
                // filepath is set only for a file that is loaded.
                if (fi1.Extension.ToLower() == ".xs") { owner.filepath = path; owner.loadFile(); }
                else if (fi1.Extension.ToLower() == ".csv") { owner.filepath = path; owner.loadCSV(); }
            }
        }

        private sealed class NewWorkbookDialog
        {
            public ComboBox sheetbox;
            public TextBox colbox;
            public TextBox rowbox;
            public Panel namepanel;
            public string[] names;
            public TextBox[] sbox;
            public EventHandler textchanger;
            public XSheet owner;

            public void SheetCountChanged(object a, EventArgs e)
            {

                // Stores what was typed before the boxes are rebuilt, so names survive a change of
                // sheet count. names must have at least as many entries as the largest count
                // offered.
                if (sbox != null)
                    for (int i = 0; i < sbox.Length; i++) names[i] = sbox[i].Text;

                int n = sheetbox.SelectedIndex + 1;
                int top = 5;
                namepanel.Controls.Clear();

                sbox = new TextBox[n];
                // The left column takes indices 0 to n/2 and the right column takes the rest. For
                // example, n = 5 puts 1: to 3: on the left and 4: and 5: on the right. n = 2 puts
                // both boxes on the left.
                for (int i = 0; i <= n / 2; i++)
                {
                    owner.addLabel(namepanel, new Rectangle(5, top, 20, 20), "" + (i + 1) + ":");
                    sbox[i] = new TextBox();
                    sbox[i].SetBounds(25, top, 75, 20);
                    sbox[i].Text = names[i];

                    sbox[i].TextChanged += textchanger;
                    namepanel.Controls.Add(sbox[i]);
                    // Tag holds the box's index, which textchanger can read from the sender.
                    sbox[i].Tag = i;
                    top += 25;
                }
                top = 5;
                for (int i = n / 2 + 1; i < n; i++)
                {
                    owner.addLabel(namepanel, new Rectangle(105, top, 20, 20), "" + (i + 1) + ":");
                    sbox[i] = new TextBox();
                    sbox[i].SetBounds(130, top, 75, 20);
                    sbox[i].Text = names[i];

                    sbox[i].TextChanged += textchanger;
                    namepanel.Controls.Add(sbox[i]);
                    sbox[i].Tag = i;
                    top += 25;
                }
            }

            public void CreateClicked(object a, EventArgs e)
            {
                int cols = -1;
                int rows = -1;
                // Only the first failed check shows a message, and nothing is created. Both limits
                // are inclusive: 10 to 100 columns and 100 to 10,000 rows.
                if (!Int32.TryParse(colbox.Text, out cols))
                    MessageBox.Show("Column number is invalid!", "Error");

                else if (cols < 10 || cols > 100)
                    MessageBox.Show("Column number should be between 10 and 100!", "Error");
                else if (!Int32.TryParse(rowbox.Text, out rows))
                    MessageBox.Show("Row number is invalid!", "Error");
                else if (rows < 100 || rows > 10000)
                    MessageBox.Show("Row number should be between 100 and 10,000!", "Error");
                else
                {
                    // Every pair of boxes is compared exactly, so letter case matters. For
                    // example, "A", "B", "A" reports "1: and 3:" and stops before anything is
                    // created.
                    for (int i = 0; i < sbox.Length; i++)
                    {
                        for (int j = i + 1; j < sbox.Length; j++)
                            if (sbox[i].Text.Equals(sbox[j].Text))
                            {
                                MessageBox.Show("" + (i + 1) + ": and " + (j + 1) + ": have the same names!");
                                return;
                            }
                    }

                    if (sbox != null)
                        for (int i = 0; i < sbox.Length; i++) names[i] = sbox[i].Text;

                    // The sheet count is the selected index plus 1. After loading, the dialog
                    // closes and the document properties reset to new defaults.
                    owner.loadGrid(sheetbox.SelectedIndex + 1, cols, rows, names);
                    owner.newframe.Close();
                    owner.filesettings = new FileSettings();
                }
            }
        }

        /// <summary>
        /// One instance serves one grid, so the owner's methods receive the grid that raised the
        /// event.
        /// </summary>
        private sealed class GridEvents
        {
            public DataGridView grid1;
            public XSheet owner;

            public void SelectionChanged(object a, EventArgs e)
            {
                owner.scroll(grid1);
            }

            public void ColumnHeaderClicked(object sender, DataGridViewCellMouseEventArgs e)
            {
                // Any click on a column header switches the grid to column selection, while only a
                // right click opens the owner's column handling. RowHeaderClicked does the same
                // for rows.
                grid1.SelectionMode = DataGridViewSelectionMode.ColumnHeaderSelect;
                if (e.Button == MouseButtons.Right)
                    owner.columnClick(grid1, e);
            }

            public void RowHeaderClicked(object sender, DataGridViewCellMouseEventArgs e)
            {
                grid1.SelectionMode = DataGridViewSelectionMode.RowHeaderSelect;
                if (e.Button == MouseButtons.Right)
                    owner.rowClick(grid1, e);
            }

            public void CellValueChanged(object sender, DataGridViewCellEventArgs e)
            {
                // Passes the column first, then the row, in the order cellChanged takes them.
                owner.cellChanged(grid1, e.ColumnIndex, e.RowIndex);
            }
        }
    }
