/*
 * Builds the form's two-row tool panel and connects each control to the sheet currently shown.
 * Most handlers pick a sheet with grid[tabcontrol.SelectedIndex], so grid and the tab pages stay
 * index-aligned. The formula box, Check, Return and run() all route text through execute(). Before
 * each such pass they reset sheetdata, then read it back to record undo snapshots through
 * logChange. The img_* images and tooltip are read once, while loadToolBar runs, so they must be
 * ready before it is called.
 */
using System;

using System.Collections;
using System.Drawing;
using System.Drawing.Text;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Runtime.CompilerServices;

public partial class XSheet : Form
{
    /// <summary>
    /// Lays out the top row from left to right with a running x offset and fills the second row at
    /// fixed positions. It then attaches every handler as a closure over the local buttons and
    /// panels, which nothing else in the class can reach.
    /// </summary>
    private void loadToolBar()
    {
        //TOOLBAR
        toolpanel = new Panel();
        toolpanel.BackColor = Color.LightGray;

        Button b_new = new Button();
        Button b_open = new Button();
        Button b_save = new Button();
        Button b_print = new Button();
        Button b_cut = new Button();
        Button b_copy = new Button();
        Button b_paste = new Button();
        Button b_undo = new Button();
        Button b_redo = new Button();
        Button b_sum = new Button();
        Button b_sort = new Button();
        Button b_plot = new Button();
        Button b_script = new Button();
        Button b_run = new Button();

        // y1 only feeds the step size. Each icon button is 24 pixels square and sits 26 pixels
        // after the previous one, which leaves a 2-pixel gap.
        int x1 = 2, y1 = 25;
        int dif1 = y1 + 1;
        int cheight = 24;

        b_new.SetBounds(x1, 2, cheight, cheight);
        x1 += dif1;
        toolpanel.Controls.Add(b_new);

        b_open.SetBounds(x1, 2, cheight, cheight);
        x1 += dif1;
        toolpanel.Controls.Add(b_open);

        b_save.SetBounds(x1, 2, cheight, cheight);
        x1 += dif1;
        toolpanel.Controls.Add(b_save);

        b_print.SetBounds(x1, 2, cheight, cheight);
        // The last button of a group adds 5 extra pixels, and the separator is drawn in that gap
        // at x1 - 5. For example, b_print at 80 moves x1 to 111, so the separator goes at 106 and
        // b_cut starts at 111.
        x1 += dif1+5;
        toolpanel.Controls.Add(b_print);

        addSeparator(toolpanel, x1 - 5, 2, 25, false);

        b_cut.SetBounds(x1, 2, cheight, cheight);
        x1 += dif1;
        toolpanel.Controls.Add(b_cut);

        b_copy.SetBounds(x1, 2, cheight, cheight);
        x1 += dif1;
        toolpanel.Controls.Add(b_copy);

        b_paste.SetBounds(x1, 2, cheight, cheight);
        x1 += dif1+5;
        toolpanel.Controls.Add(b_paste);

        addSeparator(toolpanel, x1 - 5, 2, 25, false);

        b_undo.SetBounds(x1, 2, cheight, cheight);
        x1 += dif1;
        toolpanel.Controls.Add(b_undo);

        b_redo.SetBounds(x1, 2, cheight, cheight);
        x1 += dif1+5;
        toolpanel.Controls.Add(b_redo);

        addSeparator(toolpanel, x1 - 5, 2, 25, false);

        b_sum.SetBounds(x1, 2, cheight, cheight);
        x1 += dif1;
        toolpanel.Controls.Add(b_sum);

        b_sort.SetBounds(x1, 2, cheight, cheight);
        x1 += dif1;
        toolpanel.Controls.Add(b_sort);

        b_plot.SetBounds(x1, 2, cheight, cheight);
        x1 += dif1+5;
        toolpanel.Controls.Add(b_plot);

        addSeparator(toolpanel, x1 - 5, 2, 25, false);

        b_script.SetBounds(x1, 2, cheight, cheight);
        x1 += dif1;
        toolpanel.Controls.Add(b_script);

        b_run.SetBounds(x1, 2, cheight, cheight);
        x1 += dif1+5;
        toolpanel.Controls.Add(b_run);
        
        // This separator and stylesep are kept because toolpanelresizer later changes their
        // heights.
        Panel separator2 = addSeparator(toolpanel, x1 - 5, 2, 25, false);

        Button b_search = new Button();
        b_search.SetBounds(x1, 2, cheight, cheight);
        x1 += dif1;
        toolpanel.Controls.Add(b_search);

        // The search combo box takes 150 pixels plus a 5-pixel gap, and the check box beside it
        // takes 120 pixels including its gap.
        searchbox = new ComboBox();
        searchbox.SetBounds(x1, 3, 150, 20);
        x1 += 155;
        toolpanel.Controls.Add(searchbox);

        col_search = new CheckBox();
        col_search.SetBounds(x1, 3, 110, 20);
        col_search.Text = "Current Column";
        col_search.Checked = false;
        toolpanel.Controls.Add(col_search);

        x1 += 120;

        // This separator is 45 pixels tall, unlike the 25-pixel ones above. It spans both rows,
        // because the style controls to its right use both rows.
        Panel stylesep = addSeparator(toolpanel, x1 - 5, 2, 45, false);

        b_new.FlatStyle = FlatStyle.Popup;  //set the border style
        tooltip.SetToolTip(b_new, "New");
        b_open.FlatStyle = FlatStyle.Popup;
        tooltip.SetToolTip(b_open, "Open");
        b_save.FlatStyle = FlatStyle.Popup;
        tooltip.SetToolTip(b_save, "Save");
        b_print.FlatStyle = FlatStyle.Popup;
        tooltip.SetToolTip(b_print, "Print");
        b_cut.FlatStyle = FlatStyle.Popup;
        tooltip.SetToolTip(b_cut, "Cut");
        b_copy.FlatStyle = FlatStyle.Popup;
        tooltip.SetToolTip(b_copy, "Copy");
        b_paste.FlatStyle = FlatStyle.Popup;
        tooltip.SetToolTip(b_paste, "Paste");
        b_undo.FlatStyle = FlatStyle.Popup;
        tooltip.SetToolTip(b_undo, "Undo");
        b_redo.FlatStyle = FlatStyle.Popup;
        tooltip.SetToolTip(b_redo, "Redo");
        b_sum.FlatStyle = FlatStyle.Popup;
        tooltip.SetToolTip(b_sum, "Sum");
        b_sort.FlatStyle = FlatStyle.Popup;
        tooltip.SetToolTip(b_sort, "Sort");
        b_plot.FlatStyle = FlatStyle.Popup;
        tooltip.SetToolTip(b_plot, "Plot");
        b_script.FlatStyle = FlatStyle.Popup;
        tooltip.SetToolTip(b_script, "Script");
        b_run.FlatStyle = FlatStyle.Popup;
        tooltip.SetToolTip(b_run, "Run");

        // Each image field is assigned as it stands when loadToolBar runs. Changing a field later
        // does not update its button.
        b_new.Image  = img_new;
        b_new.ImageAlign = ContentAlignment.MiddleCenter;
        b_open.Image = img_open;
        b_open.ImageAlign = ContentAlignment.MiddleCenter;
        b_save.Image  = img_save;
        b_save.ImageAlign = ContentAlignment.MiddleCenter;
        b_print.Image = img_print;
        b_print.ImageAlign = ContentAlignment.MiddleCenter;
        b_cut.Image   = img_cut;
        b_cut.ImageAlign = ContentAlignment.MiddleCenter;
        b_copy.Image  = img_copy;
        b_copy.ImageAlign = ContentAlignment.MiddleCenter;
        b_paste.Image = img_paste;
        b_paste.ImageAlign = ContentAlignment.MiddleCenter;
        b_undo.Image  = img_undo;
        b_undo.ImageAlign = ContentAlignment.MiddleCenter;
        b_redo.Image  = img_redo;
        b_redo.ImageAlign = ContentAlignment.MiddleCenter;
        b_sum.Image   = img_sum;
        b_sum.ImageAlign = ContentAlignment.MiddleCenter;
        b_sort.Image  = img_sort;
        b_sort.ImageAlign = ContentAlignment.MiddleCenter;
        b_plot.Image  = img_plot;
        b_plot.ImageAlign = ContentAlignment.MiddleCenter;
        b_script.Image= img_script;
        b_script.ImageAlign = ContentAlignment.MiddleCenter;
        b_run.Image   = img_run;
        b_run.ImageAlign = ContentAlignment.MiddleCenter;
        b_search.Image= img_find;
        b_search.ImageAlign = ContentAlignment.MiddleCenter;

        // The font list and the size list share the same x. The font list is in the top row (y 3)
        // and the size list is beneath it (y 28).
        fontbox = new ComboBox();
        fontbox.SetBounds(x1, 3, 120, 20);
        InstalledFontCollection iCol = new InstalledFontCollection();
        for (int i = 0; i < iCol.Families.Length; i++)
        {
            fontbox.Items.Add(iCol.Families[i].Name);
        }
        toolpanel.Controls.Add(fontbox);
        // SelectedItem selects a matching entry only if that exact family name was added.
        // Otherwise the selection stays empty.
        fontbox.SelectedItem = "Arial";

        fontsizes = new ComboBox();
        fontsizes.SetBounds(x1, 28, 45, 20);
        int[] fontsizeArray = { 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24 };
        for (int i = 0; i < fontsizeArray.Length; i++) fontsizes.Items.Add(fontsizeArray[i]);
        toolpanel.Controls.Add(fontsizes);
        // The items are boxed ints, so the selection must be set with the int 10 and not the
        // string "10". fontsetter relies on this when it casts SelectedItem back to int.
        fontsizes.SelectedItem = 10;
        fontsizes.KeyUp += keepSelection;

        b_bold      = new Button();
        b_italic    = new Button();
        b_underline = new Button();
        b_bold.Text = "B";
        b_italic.Text = "I";
        b_underline.Text = "U";
        b_bold.Bounds = new Rectangle(x1 + 50, 26, 20, 25);
        b_italic.Bounds = new Rectangle(x1 + 75, 26, 20, 25);
        b_underline.Bounds = new Rectangle(x1 + 100, 26, 20, 25);
        b_bold.Font = new Font(FontFamily.GenericSerif, 12, FontStyle.Bold);
        b_italic.Font = new Font(FontFamily.GenericSerif, 12, FontStyle.Italic);
        b_underline.Font = new Font(FontFamily.GenericSerif, 12, FontStyle.Underline);
        toolpanel.Controls.Add(b_bold);
        toolpanel.Controls.Add(b_italic);
        toolpanel.Controls.Add(b_underline);

        x1 += 125;

        // A 3 by 3 grid of 15-pixel panels acts as the alignment picker. Tag holds the panel's
        // index, and pannelClick reads it back.
        alligns = new Panel[9];
        for (int i = 0; i < alligns.Length; i++)
        {
            alligns[i] = new Panel();
            alligns[i].Size = new Size(15, 15);
            alligns[i].BackColor = toolpanel.BackColor;
            alligns[i].BorderStyle = BorderStyle.FixedSingle;
            alligns[i].Tag = i;
            toolpanel.Controls.Add(alligns[i]);
        }
        // Indexes run row by row: 0 to 2 form the top row, 3 to 5 the middle and 6 to 8 the
        // bottom.
        alligns[0].Location = new Point(x1, 5);
        alligns[1].Location = new Point(x1 + 15, 5);
        alligns[2].Location = new Point(x1 + 30, 5);
        alligns[3].Location = new Point(x1, 20);
        alligns[4].Location = new Point(x1 + 15, 20);
        alligns[5].Location = new Point(x1 + 30, 20);
        alligns[6].Location = new Point(x1, 35);
        alligns[7].Location = new Point(x1 + 15, 35);
        alligns[8].Location = new Point(x1 + 30, 35);
        // Index 8, bottom right, starts highlighted. pannelClick moves the dark blue highlight to
        // whichever panel is clicked.
        alligns[8].BackColor = Color.DarkBlue;

        x1 += 50;

        textcolorbutton = new Button();
        fillcolorbutton = new Button();
        Label l_text = addLabel(toolpanel, new Rectangle(x1, 5, 30, 20), "Text:");
        Label l_fill = addLabel(toolpanel, new Rectangle(x1, 30, 30, 20), "Fill:");

        textcolorbutton.SetBounds(x1 + 40, 3, 50, 20);
        // Each color button's BackColor shows its current color. Black text and white fill are the
        // starting values.
        textcolorbutton.BackColor = Color.Black;
        fillcolorbutton.SetBounds(x1 + 40, 28, 50, 20);
        fillcolorbutton.BackColor = Color.White;

        toolpanel.Controls.Add(textcolorbutton);
        toolpanel.Controls.Add(fillcolorbutton);

        // The cell box, Check button and formula box sit in the second row from x 2. They start
        // left of the style controls, which begin further right.
        cellbox = new TextBox();
        cellbox.SetBounds(2, 28, 100, 20);
        toolpanel.Controls.Add(cellbox);

        Button b_check = new Button();
        b_check.SetBounds(105, 28, 23, 23);
        toolpanel.Controls.Add(b_check);
        b_check.Image = img_check;
        b_check.ImageAlign = ContentAlignment.MiddleCenter;

        formulabox = new TextBox();
        formulabox.SetBounds(132, 28, 545, 20);
        toolpanel.Controls.Add(formulabox);
        formulabox.Font = new Font(FontFamily.GenericMonospace, toolpanel.Font.Size, FontStyle.Bold);
        // Typing a lone "=" into an empty formula box puts getSelection(true) in front of it and
        // moves the caret to the end. The early return lets other edits pass through unchanged.
        formulabox.TextChanged += delegate(Object a, EventArgs e) {
            if (!formulabox.Text.Equals("=")) return;
            formulabox.Text = getSelection(true)+"=";
            formulabox.SelectionStart = formulabox.TextLength;
        };

        // The panel is 55 pixels tall and starts at y 24, just below the menu strip.
        toolpanel.SetBounds(0,24,screen.Width,55);
        this.Controls.Add(toolpanel);
        // Where the menu strip is taller than 24 pixels, the tool panel stays on top of it.
        toolpanel.BringToFront();
        // This handler is only stored here and not attached. Whoever invokes it stretches both
        // tall separators, widens the formula box to 8 pixels short of screen's width and resizes
        // every grid and the tab control to screen.
        toolpanelresizer = new EventHandler(delegate(object a, EventArgs e)//resizes toolpanel items to accomodate the screen
        {
            separator2.Size = new Size(separator2.Size.Width,screen.Height-70);
            stylesep.Size   = new Size(stylesep.Size.Width, screen.Height - 70);
            formulabox.Width = screen.Width - formulabox.Location.X - 8;
            for (int i = 0; i < grid.Length; i++)
            {
                grid[i].Width = screen.Width - 16;
                grid[i].Height = screen.Height - 130;
            }
            tabcontrol.Size = new Size(screen.Width - 16, screen.Height - 125);
        });

        b_new.Click += delegate(object a, EventArgs e)
        {
            showNewFrame();
        };
        b_save.Click += delegate(object a, EventArgs e)
        {
            showSaveFrame(false);
        };
        // In the filter string, each pair separated by | gives a label and its pattern, which
        // yields three choices.
        b_open.Click += delegate(object a, EventArgs e) {
            OpenFileDialog open = new OpenFileDialog();
            open.Filter = "XSheet files (*.xs)|*.xs|CSV files (*.csv)|*.csv|All files (*.*)|*.*";
            if (open.ShowDialog() == DialogResult.OK)
            {
                FileInfo f = new FileInfo(open.FileName);
                // The extension is compared in any case; files with other extensions are not
                // loaded, and filepath keeps the open workbook's path.
                if (f.Extension.ToLower() == ".xs") { filepath = open.FileName; loadFile(); }
                else if(f.Extension.ToLower()==".csv") { filepath = open.FileName; loadCSV(); }
            }
        };

        // Rebuilds one Font from the font list, the size list and the three toggle buttons. It
        // applies that single instance to every selected cell of the current sheet.
        EventHandler fontsetter = delegate(Object a, EventArgs e)
        {
            DataGridView selected = grid[tabcontrol.SelectedIndex];
            FontStyle style = FontStyle.Regular;
            bool bold = false, italic = false, underline = false;
            // A toggle counts as on when its BackColor is White. The toggle's visual state is the
            // only record of the style.
            if (b_bold.BackColor == Color.White) bold = true;
            if (b_italic.BackColor == Color.White) italic = true;
            if (b_underline.BackColor == Color.White) underline = true;
            if (bold) style |= FontStyle.Bold;
            if (italic) style |= FontStyle.Italic;
            if (underline) style |= FontStyle.Underline;

            // The cast runs outside the try block, so only failures from the Font constructor or
            // the cell loop reach the catch.
            int size = (int)fontsizes.SelectedItem;
            try
            {
                Font f = new Font((string)fontbox.SelectedItem, size, style);
                for (int i = 0; i < selected.SelectedCells.Count; i++)
                    selected.SelectedCells[i].Style.Font = f;
            }
            catch (Exception ex)
            {
                // On failure the message and stack trace go to the console and the cells keep
                // their old font.
                Console.WriteLine(ex.Message + "\n" + ex.StackTrace);
            }
        };
        EventHandler sbuttons = delegate(object sender, EventArgs e)
        {
            Button b = (Button)sender;
            if (b.BackColor == Color.LightGray) b.BackColor = Color.White;
            else b.BackColor = Color.LightGray;
            fontsetter(sender, e);
        };

        b_bold.Click += sbuttons;
        b_italic.Click += sbuttons;
        b_underline.Click += sbuttons;

        // Clears the highlight on all nine panels, then highlights the clicked one. setAlignment
        // turns its index into the alignment given to each selected cell.
        EventHandler pannelClick = delegate(object sender, EventArgs e) {
            DataGridView selected = grid[tabcontrol.SelectedIndex];
            int k = (int)((Panel)sender).Tag;
            for (int i = 0; i < alligns.Length; i++) alligns[i].BackColor = toolpanel.BackColor;
            alligns[k].BackColor = Color.DarkBlue;
            DataGridViewContentAlignment ct = setAlignment(k);
            for (int i = 0; i < selected.SelectedCells.Count; i++)
                selected.SelectedCells[i].Style.Alignment = ct;
        };
        for (int i = 0; i < alligns.Length; i++) alligns[i].Click += pannelClick;

        // One handler serves both color buttons. The button identity decides whether the chosen
        // color goes to ForeColor or BackColor.
        EventHandler colorButtonListner = delegate(Object sender, EventArgs e)
        {
            DataGridView selected = grid[tabcontrol.SelectedIndex];
            Button b = (Button)sender;
            ColorDialog cd = new ColorDialog();
            // If the dialog is cancelled, neither the button nor any cell changes.
            if (cd.ShowDialog() == DialogResult.OK)
            {
                b.BackColor = cd.Color;
                if (b == textcolorbutton)
                    for (int i = 0; i < selected.SelectedCells.Count; i++)
                        selected.SelectedCells[i].Style.ForeColor = cd.Color;
                else if (b == fillcolorbutton)
                    for (int i = 0; i < selected.SelectedCells.Count; i++)
                        selected.SelectedCells[i].Style.BackColor = cd.Color;
            }
        };

        textcolorbutton.Click += colorButtonListner;
        fillcolorbutton.Click += colorButtonListner;
        fontbox.SelectedIndexChanged += fontsetter;
        fontsizes.SelectedIndexChanged += fontsetter;

        b_check.Click += delegate(Object a, EventArgs e)
        {
            // Check runs the formula with the third argument false and sheetdata freshly emptied.
            // It shows whatever message execute returns, including a no-error message.
            sheetdata = new Hashtable();
            string error = execute(formulabox.Text,-1,false);
            System.Windows.Forms.MessageBox.Show(error, "Errors");
        };
        // Return runs the formula with the third argument true. Afterwards it records an undo
        // snapshot for each sheet index that execute stored in sheetdata.
        formulabox.KeyDown += delegate(Object sender, KeyEventArgs e) {//when enter is hit, refresh the sheet
            if (e.KeyCode == Keys.Return)
            {
                sheetdata = new Hashtable();
                string error = execute(formulabox.Text, -1, true);
                // Changes are logged for every sheet recorded, as Tools > Run does.
                if (sheetdata.Count > 0)
                    for (int i = 0; i < tabcontrol.TabPages.Count; i++)
                        if(sheetdata.ContainsKey(i))logChange(grid[i],(string[,])sheetdata[i]);
            }
        };
        b_cut.Click += delegate(Object a, EventArgs e)
        {
            cut(grid[tabcontrol.SelectedIndex]);
        };
        b_copy.Click += delegate(Object a, EventArgs e)
        {
            copy(grid[tabcontrol.SelectedIndex]);
        };
        b_paste.Click += delegate(Object a, EventArgs e)
        {
            paste(grid[tabcontrol.SelectedIndex]);
        };
        b_sort.Click += delegate(Object a, EventArgs e)
        {
            showSortFrame();
        };
        b_plot.Click += delegate(Object a, EventArgs e)
        {
            showChartFrame();
        };
        b_print.Click += delegate(Object a, EventArgs e)
        {
            showPrintFrame();
        };
        // Adds every cell in the selected rectangle and writes the total next to it. Text that
        // does not parse as a number counts as 0, because TryParse leaves numb at 0.
        b_sum.Click += delegate(Object a, EventArgs e)
        {
            DataGridView selected = grid[tabcontrol.SelectedIndex];
            // This snapshot is taken before the total is written, so logChange receives the sheet
            // as it was before the sum.
            string[,] log = getData(selected);
            // The indexer is [column, row], so sel holds the first column, first row, last column
            // and last row, all inclusive.
            int[] sel = getSelection(selected);
            double sum=0.0;
            for (int i = sel[0]; i <= sel[2]; i++)
            {
                for (int j = sel[1]; j <= sel[3]; j++)
                {
                    double numb = 0.0;
                    double.TryParse("" + selected[i, j].Value, out numb);
                    sum += numb;
                }
            }
            // A one-row selection puts the total to the right of its last column, and only falls
            // back to below if no column is free. Any taller selection tries below first. For
            // example, columns 0 to 2 of row 0 holding 1, 2 and "x" write "3" to column 3, row 0.
            // If neither neighbour fits, nothing is written.
            if (sel[1] == sel[3])
            {
                if (sel[2] < selected.ColumnCount - 1) selected[sel[2] + 1, sel[1]].Value = "" + sum;
                else if (sel[3] < selected.RowCount - 1) selected[sel[2], sel[3] + 1].Value = "" + sum;
            }
            else
            {
                if (sel[3] < selected.RowCount - 1) selected[sel[2], sel[3] + 1].Value = "" + sum;
                else if (sel[2] < selected.ColumnCount - 1) selected[sel[2] + 1, sel[1]].Value = "" + sum;
            }
            // The pre-change snapshot is logged even if no cell was written.
            logChange(selected, log);
        };

        // Return searches the current sheet and steps through the matches (search_KeyDown);
        // changing the text or leaving the search box resets the position.
        searchbox.KeyDown += delegate(Object a, KeyEventArgs e)
        {
            search_KeyDown(a, e);
        };
        searchbox.TextChanged += searchbox_TextChanged;
        searchbox.Leave += delegate(Object a, EventArgs e)
        {
            findpos = -1;
        };
        b_search.Click += delegate(Object a, EventArgs e)
        {
            showFindFrame();
        };
        b_script.Click += delegate(Object a, EventArgs e)
        {
            showScriptFrame();
        };
        b_undo.Click += delegate(Object a, EventArgs e)
        {
            DataGridView selected = grid[tabcontrol.SelectedIndex];
            ArrayList cells = undo(selected);
            // When undo returns null, the sheet is marked unmodified and no cells change.
            if (cells == null) { modified = false; return; }
            // Each DataCell gives a column, row and value to write back into the current sheet.
            foreach (DataCell c in cells)
            {
                selected[c.X, c.Y].Value = c.data;
            }
        };
        b_redo.Click += delegate(Object a, EventArgs e)
        {
            DataGridView selected = grid[tabcontrol.SelectedIndex];
            ArrayList cells = redo(selected);
            if (cells == null) return;
            foreach (DataCell c in cells)
            {
                selected[c.X, c.Y].Value = c.data;
            }
            // A successful redo always marks the workbook modified. A null result leaves the flag
            // as it was.
            modified = true;
        };
        b_run.Click += delegate(Object a, EventArgs e)
        {
            run();
        };
    }

    /// <summary>
    /// Strips comments from the stored script and runs each line in order with its 1-based line
    /// number. It stops at the first line whose message lacks "No errors" and shows that message.
    /// In either case it records undo snapshots for every sheet touched before stopping.
    /// </summary>
    private void run()
    {
        if (script == null||script.Length==0) return;
        int i2 = 0;
        StringBuilder str = new StringBuilder();
        // A ';' outside double quotes starts a comment that lasts until the next newline. For
        // example, x "a;b" ;c keeps x "a;b" and drops ;c.
        bool inString = false, comment = false;
        for (int i = 0; i < script.Length; i++)
        {
            if (script[i] == '"')
            {
                // A quote preceded by a backslash leaves the string open. Any other quote opens or
                // closes it.
                if (!inString) inString = true;
                else if (inString && i > 0 && script[i - 1] == '\\') inString = true;
                else if (inString) inString = false;
            }
            else if (script[i] == ';' && !inString) comment = true;
            else if (script[i] == '\n') comment = false;
            // A newline is checked before this append and has already ended the comment, so it is
            // kept and line numbers still match the script.
            if(!comment)str.Append(script[i]);
        }
        string[] commands = str.ToString().Split(new char[]{'\n'});
        // sheetdata is reset once for the whole script, so entries from every executed line build
        // up before the final logging.
        sheetdata = new Hashtable();
        for (i2 = 0; i2 < commands.Length; i2++)
        {
            string error = execute(commands[i2], i2 + 1, true);
            if (error.IndexOf("No errors")==-1)
            {
                System.Windows.Forms.MessageBox.Show(error);
                break;
            }
        }
        for (int i = 0; i < grid.Length; i++) 
            if (sheetdata.ContainsKey(i)) logChange(grid[i], (string[,])sheetdata[i]);
    }

    /// <summary>
    /// Returns the sheet index and cell indices of every cell in the inclusive range {first column,
    /// first row, last column, last row} whose text matches str. It scans column by column.
    /// </summary>
    private Location[] find(int idx,string str, int[] range, bool case1, bool entire1)
    {
        DataGridView selected = grid[idx];
        ArrayList locs = new ArrayList();
        // Without case matching, both the search text and each cell's text are lowercased before
        // comparing.
        if (!case1) str = str.ToLower();
        for (int i = range[0]; i <= range[2]; i++)
        {
            for (int j = range[1]; j <= range[3]; j++)
            {
                // An empty cell becomes "". With entire1 it matches only an empty search string.
                // Without entire1, an empty search string matches every cell, because IndexOf("")
                // is 0.
                string o = "" + selected[i, j].Value;
                if (!case1) o = o.ToLower();
                if (entire1 && o.Equals(str))
                    locs.Add(new Location(idx, i, j));
                else if (!entire1 && o.IndexOf(str) >= 0)
                    locs.Add(new Location(idx, i, j));
            }
        }
        // No matches give null rather than an empty array, so callers must check for null.
        if (locs.Count == 0) return null;
        else
        {
            Location[] locations = new Location[locs.Count];
            for (int i = 0; i < locs.Count; i++) locations[i] = (Location)locs[i];
            return locations;
        }
    }
}
