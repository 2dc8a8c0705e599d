using System;
using System.Text;
using System.Data;
using System.IO;
using System.Drawing;
using System.Drawing.Printing;
using System.Drawing.Drawing2D;
using System.Collections;
using System.Windows.Forms;
using System.Xml.Serialization;
using HtmlAgilityPack;
using GeneralMatrix;
using LumenWorks.Framework.IO.Csv;

public partial class XSheet : Form
{
    private DataGridView[] grid;
    private TabControl tabcontrol;
    private Form chartframe;
    private String filepath;
    private ArrayList colorlist;

    /// <summary>
    /// Builds the chart dialog on the first call only and keeps it in chartframe, so every later
    /// call just shows the same form again with its settings intact. All controls are locals
    /// captured by the handlers below, so they live as long as the form does.
    /// </summary>
    private void showChartFrame()
    {
        TabPage p1, preview;
        StatusBarPanel sbpanel1;
        int bx;
        RadioButton rb_line, rb_bar, rb_pie;
        TextBox tb_name, tb_title, tb_xlabel, tb_ylabel;
        Button ok, cancel, reset;
        CheckBox cb_xaxis, cb_yaxis, cb_grid, cb_domain, cb_xlabel;
        ComboBox sheetbox, col1box, col2box, domainbox, xlabelbox, namebox, style1box, style2box;
        TextBox row1box, row2box, x1box, x2box, y1box, y2box, piebox;
        Panel stylepanel;
        PictureBox plot;
        StatusBar sb;
        // w1 and h1 start as the form size, but the resize handler later sets them to the sheet
        // tab control's size. All plot geometry reads whichever values were set last.
        int w1, h1;
        String[] slabels;
        Color[] scolors;
        PictureMouser mouser;
        Font font1, font2, font3;
        // plotter starts as null because the load handler uses it before it is assigned. The
        // handler reads the captured variable only when clicked, after the assignment near the end
        // of setup.
        EventHandler styleadder, piestyleadder, plotter = null;

        if (chartframe == null)
        {
            w1 = 600;
            h1 = 400;
            chartframe = new Form();
            chartframe.Size = new Size(w1, h1);
            chartframe.Text = "Plot";
            chartframe.MinimumSize = new Size(600, 400);
            chartframe.FormBorderStyle = FormBorderStyle.Sizable;
            TabControl tabchart = new TabControl();
            p1 = new TabPage("Setup");
            preview = new TabPage("Preview");
            tabchart.Size = new Size(600, 350);
            tabchart.Controls.Add(p1);
            tabchart.Controls.Add(preview);
            chartframe.Controls.Add(tabchart);

            sb = new StatusBar();
            sbpanel1 = new StatusBarPanel();
            sbpanel1.Width = 200;
            sb.Panels.Add(sbpanel1);
            chartframe.Controls.Add(sb);
            sb.ShowPanels = true;

            bx = 5;
            rb_line = new RadioButton();
            rb_bar = new RadioButton();
            rb_pie = new RadioButton();
            rb_line.Text = "Line Graph";
            rb_line.SetBounds(5, bx, 100, 20);
            p1.Controls.Add(rb_line);
            rb_bar.Text = "Bar Graph";
            rb_bar.SetBounds(120, bx, 100, 20);
            p1.Controls.Add(rb_bar);
            rb_pie.Text = "Pie Chart";
            rb_pie.SetBounds(235, bx, 100, 20);
            p1.Controls.Add(rb_pie);
            rb_line.Checked = true;
            addLabel(p1, new Rectangle(350, bx, 80, 20), "Chart name:");
            tb_name = new TextBox();
            tb_name.SetBounds(440, bx, 120, 20);
            p1.Controls.Add(tb_name);

            bx += 25;
            sheetbox = new ComboBox();
            col1box = new ComboBox();
            col2box = new ComboBox();
            namebox = new ComboBox();
            row1box = new TextBox();
            row2box = new TextBox();
            x1box = new TextBox();
            x2box = new TextBox();
            y1box = new TextBox();
            y2box = new TextBox();
            addLabel(p1, new Rectangle(5, bx, 70, 20), "Sheet:");
            sheetbox.SetBounds(80, bx, 150, 20);
            p1.Controls.Add(sheetbox);
            addLabel(p1, new Rectangle(255, bx, 45, 20), "Charts:");
            namebox.SetBounds(300, bx, 120, 20);
            p1.Controls.Add(namebox);
            Button delbutton = new Button();
            Button loadbutton = new Button();
            delbutton.SetBounds(425, bx, 50, 20);
            delbutton.Text = "Delete";
            p1.Controls.Add(delbutton);
            loadbutton.SetBounds(480, bx, 50, 20);
            loadbutton.Text = "Load";
            p1.Controls.Add(loadbutton);

            bx += 25;
            addLabel(p1, new Rectangle(5, bx + 2, 75, 20), "First Column:");
            col1box.SetBounds(80, bx, 50, 20);
            p1.Controls.Add(col1box);
            addLabel(p1, new Rectangle(5, bx + 27, 75, 20), "Last Column:");
            col2box.SetBounds(80, bx + 25, 50, 20);
            p1.Controls.Add(col2box);
            addLabel(p1, new Rectangle(140, bx + 2, 65, 20), "First Row:");
            row1box.SetBounds(205, bx, 50, 20);
            p1.Controls.Add(row1box);
            addLabel(p1, new Rectangle(140, bx + 27, 65, 20), "Last Row:");
            row2box.SetBounds(205, bx + 25, 50, 20);
            p1.Controls.Add(row2box);
            addLabel(p1, new Rectangle(260, bx + 2, 40, 20), "X min:");
            x1box.SetBounds(300, bx, 50, 20);
            p1.Controls.Add(x1box);
            addLabel(p1, new Rectangle(260, bx + 27, 40, 20), "X max:");
            x2box.SetBounds(300, bx + 25, 50, 20);
            p1.Controls.Add(x2box);
            addLabel(p1, new Rectangle(360, bx + 2, 40, 20), "Y min:");
            y1box.SetBounds(400, bx, 50, 20);
            p1.Controls.Add(y1box);
            addLabel(p1, new Rectangle(360, bx + 27, 40, 20), "Y max:");
            y2box.SetBounds(400, bx + 25, 50, 20);
            p1.Controls.Add(y2box);

            bx += 50;
            cb_domain = new CheckBox();
            cb_domain.Text = "Domain Column:";
            cb_domain.SetBounds(5, bx, 120, 20);
            p1.Controls.Add(cb_domain);
            domainbox = new ComboBox();
            domainbox.SetBounds(130, bx, 50, 20);
            p1.Controls.Add(domainbox);
            cb_xlabel = new CheckBox();
            cb_xlabel.Text = "Label Column:";
            cb_xlabel.SetBounds(200, bx, 100, 20);
            p1.Controls.Add(cb_xlabel);
            xlabelbox = new ComboBox();
            xlabelbox.SetBounds(300, bx, 50, 20);
            p1.Controls.Add(xlabelbox);
            piebox = new TextBox();
            // piebox sits at the same bounds as xlabelbox and starts hidden, so only one of the
            // two shows in that slot.
            piebox.SetBounds(300, bx, 50, 20);
            p1.Controls.Add(piebox);
            piebox.Visible = false;

            bx += 25;
            addLabel(p1, new Rectangle(50, bx, 150, 20), "Labels:");
            addLabel(p1, new Rectangle(210, bx, 100, 20), "Colors:");
            bx += 20;
            stylepanel = new Panel();
            stylepanel.BorderStyle = BorderStyle.Fixed3D;
            stylepanel.AutoScroll = true;
            stylepanel.SetBounds(5, bx, 300, 190);
            p1.Controls.Add(stylepanel);

            // Steps back up 20 pixels so the title fields line up with the "Labels:" header row,
            // to the right of the style panel.
            bx -= 20;
            tb_title = new TextBox();
            tb_xlabel = new TextBox();
            tb_ylabel = new TextBox();
            addLabel(p1, new Rectangle(320, bx, 60, 20), "Title:");
            tb_title.SetBounds(380, bx, 150, 20);
            p1.Controls.Add(tb_title);
            bx += 25;
            addLabel(p1, new Rectangle(320, bx, 60, 20), "X Label:");
            tb_xlabel.SetBounds(380, bx, 150, 20);
            p1.Controls.Add(tb_xlabel);
            bx += 25;
            addLabel(p1, new Rectangle(320, bx, 60, 20), "Y Label:");
            tb_ylabel.SetBounds(380, bx, 150, 20);
            p1.Controls.Add(tb_ylabel);
            bx += 25;
            cb_xaxis = new CheckBox();
            cb_yaxis = new CheckBox();
            cb_grid = new CheckBox();
            cb_xaxis.Text = "X Axis";
            cb_xaxis.SetBounds(320, bx, 70, 20);
            p1.Controls.Add(cb_xaxis);
            cb_yaxis.Text = "Y Axis";
            cb_yaxis.SetBounds(390, bx, 70, 20);
            p1.Controls.Add(cb_yaxis);
            cb_grid.Text = "Grid";
            cb_grid.SetBounds(460, bx, 70, 20);
            p1.Controls.Add(cb_grid);

            bx += 25;
            style1box = new ComboBox();
            style2box = new ComboBox();
            style1box.SetBounds(320, bx, 100, 20);
            p1.Controls.Add(style1box);
            style2box.SetBounds(430, bx, 100, 20);
            p1.Controls.Add(style2box);

            // 700 label and color slots are kept whatever the sheet width. Colors come from
            // colorlist first, and any slot past its end is black.
            slabels = new String[700];
            scolors = new Color[700];
            for (int i = 0; i < colorlist.Count; i++)
                scolors[i] = (Color)colorlist[i];
            for (int i = colorlist.Count; i < scolors.Length; i++)
                scolors[i] = Color.Black;

            styleadder = new EventHandler(addstyle);
            cb_domain.CheckedChanged += styleadder;
            col1box.SelectedIndexChanged += styleadder;
            col2box.SelectedIndexChanged += styleadder;
            // Changing the domain column only re-reads the styles and does not rebuild the style
            // list the way the column boxes do.
            domainbox.SelectedIndexChanged += new EventHandler(
                delegate(Object o, EventArgs e)
                {
                    getstyles();
                }
            );
            piestyleadder = new EventHandler(addpiestyle);
            row1box.TextChanged += piestyleadder;
            row2box.TextChanged += piestyleadder;
            EventHandler ehstyler;
            ehstyler = new EventHandler(stylelist);
            // Called once before any radio button handler is attached, so the style list matches
            // the default line-graph choice.
            ehstyler.Invoke(this, null);
            rb_line.CheckedChanged += ehstyler;
            rb_bar.CheckedChanged += ehstyler;
            rb_pie.CheckedChanged += ehstyler;
            plot = new PictureBox();
            Button buttonPrint = new Button();
            Button buttonSave = new Button();
            buttonPrint.Text = "Print";
            buttonPrint.SetBounds(5, 2, 60, 20);
            preview.Controls.Add(buttonPrint);
            buttonSave.Text = "Save";
            buttonSave.SetBounds(70, 2, 60, 20);
            preview.Controls.Add(buttonSave);
            // The plot is sized from the sheet tab control, not from the chart form. It sits 25
            // pixels down to leave room for the Print and Save buttons.
            plot.SetBounds(0, 25, tabcontrol.Width, tabcontrol.Height);
            buttonPrint.Click += new EventHandler(
                delegate(Object o, EventArgs e)
                {
                    PrintDocument pdoc = new PrintDocument();
                    pdoc.DocumentName = "image";
                    pdoc.PrintPage +=
                        delegate(object sender1, PrintPageEventArgs e1)
                        {
                            // The current plot image is scaled to fill the page margins, so its
                            // aspect ratio follows the paper, not the image.
                            e1.Graphics.DrawImage(plot.Image, e1.MarginBounds);
                        };
                    PrintPreviewDialog dlg = new PrintPreviewDialog();
                    dlg.Document = pdoc;
                    dlg.ShowDialog();
                }
            );
            buttonSave.Click += new EventHandler(
                delegate(Object o, EventArgs e)
                {
                    SaveFileDialog fd = new SaveFileDialog();
                    fd.Title = "Save Image";
                    // The chart name plus ".png" is filled in as the default file name.
                    fd.FileName = tb_name.Text + ".png";
                    fd.Filter = "PNG file|*.png";
                    fd.ShowDialog();
                    if (fd.FileName.Length > 0)
                    {
                        plot.Image.Save(fd.FileName);
                    }
                }
            );
            preview.Controls.Add(plot);
            // Button positions are taken from the form size so they hug the bottom-right corner.
            // The resize handler moves them with the same offsets.
            w1 = chartframe.Width;
            h1 = chartframe.Height;

            reset = new Button();
            cancel = new Button();
            ok = new Button();
            reset.Text = "Reset";
            reset.SetBounds(w1 - 220, h1 - 120, 60, 25);
            p1.Controls.Add(reset);
            cancel.Text = "Cancel";
            cancel.SetBounds(w1 - 155, h1 - 120, 60, 25);
            p1.Controls.Add(cancel);
            ok.Text = "Plot";
            ok.SetBounds(w1 - 90, h1 - 120, 60, 25);
            p1.Controls.Add(ok);
            reset.Click += new EventHandler(
                delegate(Object o, EventArgs e)
                {
                    // Reset restores the control defaults and rebuilds the color table from
                    // colorlist exactly as at setup. stylelist runs last so the style panel
                    // matches the restored choices.
                    sheetbox.SelectedIndex = 0;
                    namebox.SelectedIndex = 0;
                    scolors = new Color[700];
                    for (int i = 0; i < colorlist.Count; i++)
                        scolors[i] = (Color)colorlist[i];
                    for (int i = colorlist.Count; i < scolors.Length; i++)
                        scolors[i] = Color.Black;
                    col1box.SelectedIndex = 0;
                    col2box.SelectedIndex = 0;
                    row1box.Text = "-100";
                    row2box.Text = "-100";
                    x1box.Text = "0";
                    x2box.Text = "0";
                    y1box.Text = "0";
                    y2box.Text = "0";
                    cb_domain.Checked = false;
                    domainbox.SelectedIndex = 0;
                    cb_xlabel.Checked = false;
                    xlabelbox.SelectedIndex = 0;
                    piebox.Text = "";
                    tb_title.Text = "";
                    tb_xlabel.Text = "";
                    tb_ylabel.Text = "";
                    cb_xaxis.Checked = false;
                    cb_yaxis.Checked = false;
                    cb_grid.Checked = false;
                    style1box.SelectedIndex = 0;
                    style2box.SelectedIndex = 0;
                    stylelist(null, null);
                }
            );
            cancel.Click += new EventHandler(
                delegate(Object a, EventArgs e)
                {
                    chartframe.Close();
                }
            );
            // The fonts are small, medium and large serif for tick labels, legend text and the
            // title.
            mouser = null;
            font1 = new Font(FontFamily.GenericSerif, 8);
            font2 = new Font(FontFamily.GenericSerif, 10);
            font3 = new Font(FontFamily.GenericSerif, 16);
            loadbutton.Click += new EventHandler(
                delegate(Object o, EventArgs e)
                {
                    int j, k;
                    DataGridView outgrid = null;
                    Char[] c;
                    String s;
                    ArrayList slist;

                    // Loads a saved chart from "charts\<name>.plt" under the current directory.
                    // Each line is a tag and value read with getTag and getValue, and unknown tags
                    // are ignored.
                    if (namebox.SelectedIndex >= 0)
                    {
                        String fn;
                        if (Directory.Exists(Directory.GetCurrentDirectory() + @"\charts"))
                        {
                            fn = Directory.GetCurrentDirectory() + @"\charts\" + namebox.Text + ".plt";
                            if (File.Exists(fn))
                            {
                                StreamReader sr = new StreamReader(fn);
                                s = "";
                                while (s != null)
                                {
                                    s = sr.ReadLine();
                                    if (s != null)
                                    {
                                        c = s.ToCharArray();
                                        k = 0;
                                        for (j = 0; j < c.Length; j++)
                                            if (c[j] != ' ')
                                                k++;
                                        // A line made only of spaces, or an empty line, ends the
                                        // read. Anything after it in the file is never applied.
                                        if (k == 0)
                                            break;
                                        switch (getTag(s))
                                        {
                                            case "sheet":
                                                // Sheet, name and style values are applied only when
                                                // the text matches an existing combo entry. A
                                                // missing entry leaves the current choice in place.
                                                j = findInString(sheetbox, getValue(s));
                                                if (j >= 0)
                                                    sheetbox.SelectedIndex = j;
                                                break;
                                            case "name":
                                                j = findInString(namebox, getValue(s));
                                                if (j >= 0)
                                                    namebox.SelectedIndex = j;
                                                break;
                                            case "x1":
                                                x1box.Text = getValue(s);
                                                break;
                                            case "x2":
                                                x2box.Text = getValue(s);
                                                break;
                                            case "y1":
                                                y1box.Text = getValue(s);
                                                break;
                                            case "y2":
                                                y2box.Text = getValue(s);
                                                break;
                                            case "xlabel":
                                                tb_xlabel.Text = getValue(s);
                                                break;
                                            case "ylabel":
                                                tb_ylabel.Text = getValue(s);
                                                break;
                                            case "title":
                                                tb_title.Text = getValue(s);
                                                break;
                                            case "xaxis":
                                                // Only the exact text "True" checks a box. Any other
                                                // value clears it.
                                                if (getValue(s) == "True")
                                                    cb_xaxis.Checked = true;
                                                else
                                                    cb_xaxis.Checked = false;
                                                break;
                                            case "yaxis":
                                                if (getValue(s) == "True")
                                                    cb_yaxis.Checked = true;
                                                else
                                                    cb_yaxis.Checked = false;
                                                break;
                                            case "grid":
                                                if (getValue(s) == "True")
                                                    cb_grid.Checked = true;
                                                else
                                                    cb_grid.Checked = false;
                                                break;
                                            case "style1":
                                                j = findInString(style1box, getValue(s));
                                                if (j >= 0)
                                                    style1box.SelectedIndex = j;
                                                break;
                                            case "style2":
                                                j = findInString(style2box, getValue(s));
                                                if (j >= 0)
                                                    style2box.SelectedIndex = j;
                                                break;
                                            case "type":
                                                // The type value is compared with all three names,
                                                // so an unknown value leaves the current chart type
                                                // as it is.
                                                if (getValue(s) == "line")
                                                    rb_line.Checked = true;
                                                if (getValue(s) == "bar")
                                                    rb_bar.Checked = true;
                                                if (getValue(s) == "pie")
                                                    rb_pie.Checked = true;
                                                break;
                                            case "data":
                                                // Finds the sheet named in sheetbox. When it is the
                                                // active tab, that grid is used as it stands.
                                                // Otherwise its contents are copied into the active
                                                // tab's grid, which is hidden during the copy to
                                                // avoid redrawing each cell.
                                                for (j = 0; j < grid.Length; j++)
                                                    if (grid[j].Site.Name == sheetbox.Text)
                                                    {
                                                        if (j == tabcontrol.SelectedIndex)
                                                            outgrid = grid[j];
                                                        else
                                                        {
                                                            int i1, i2, i3;
                                                            outgrid = grid[tabcontrol.SelectedIndex];
                                                            outgrid.Visible = false;
                                                            outgrid.ColumnCount = grid[j].ColumnCount;
                                                            outgrid.RowCount = grid[j].RowCount;
                                                            for (i1 = 0; i1 < grid[j].ColumnCount; i1++)
                                                            {
                                                                outgrid.Columns[i1].Width = grid[j].Columns[i1].Width;
                                                                for (i2 = 0; i2 < grid[j].RowCount; i2++)
                                                                {
                                                                    // The data value is a per-column mask. A '0' at
                                                                    // column i keeps that column's values, and any other
                                                                    // character blanks it. The mask is indexed by
                                                                    // column, so it must be at least as long as the
                                                                    // sheet's column count.
                                                                    c = getValue(s).ToCharArray();
                                                                    if (c[i1] == '0')
                                                                    {
                                                                        outgrid[i1, i2].Value = grid[j][i1, i2].Value;
                                                                        // For a kept column, any cell that is empty in the
                                                                        // source also clears the rest of its row and column
                                                                        // in the copy.
                                                                        for (i3 = 0; i3 < grid[j].ColumnCount; i3++)
                                                                            if (grid[j][i3, i2].Value == null)
                                                                                outgrid[i3, i2].Value = null;
                                                                        for (i3 = 0; i3 < grid[j].RowCount; i3++)
                                                                            if (grid[j][i1, i3].Value == null)
                                                                                outgrid[i1, i3].Value = null;
                                                                    }
                                                                    else
                                                                        outgrid[i1, i2].Value = null;
                                                                }
                                                            }
                                                            outgrid.Visible = true;
                                                        }
                                                    }
                                                break;
                                            case "domain":
                                                if ((domainbox.Items.Count == 0) || (sheetbox.SelectedIndex == 0))
                                                    domainbox.SelectedIndex = 0;
                                                break;
                                            case "stylelist":
                                                // stylelist needs outgrid, which only a preceding
                                                // data line sets, so data must come before stylelist
                                                // in the file.
                                                j = outgrid.Rows[0].Cells.Count;
                                                string s2 = getValue(s);
                                                slist = new ArrayList();
                                                // Labels are separated by ';' and every label,
                                                // including the last, must end with one. For example
                                                // "A;B;" gives the labels A and B.
                                                while (s2.Length > 0)
                                                {
                                                    k = findChar(s2, ';');
                                                    slist.Add(s2.Substring(0, k));
                                                    s2 = s2.Substring(k + 1);
                                                }
                                                // The label and color arrays are resized to the
                                                // width of outgrid's first row. A cell that holds a
                                                // value takes the colorlist entry at the same index,
                                                // and an empty cell takes black.
                                                slabels = new String[j];
                                                scolors = new Color[j];
                                                slist.CopyTo(slabels);
                                                for (j = 0; j < outgrid.Rows[0].Cells.Count; j++)
                                                {
                                                    if (outgrid.Rows[0].Cells[j].Value != null)
                                                    {
                                                        scolors[j] = (Color)colorlist[j];
                                                    }
                                                    else
                                                        scolors[j] = Color.Black;
                                                }
                                                break;
                                        }
                                    }
                                }
                                sr.Close();
                                // After loading, the second style copies the first, and the chart
                                // is plotted right away through plotter.
                                style2box.Text = style1box.Text;
                                plotter(null, null);
                            }
                            else
                            {
                                MessageBox.Show("This chart doesn't exist.");
                            }
                        }
                        else
                            MessageBox.Show("Found no charts.");
                    }
                }
            );
            delbutton.Click += new EventHandler(
                delegate(Object o, EventArgs e)
                {
                    // Deletes the selected chart file if it is there. If no .plt files remain, the
                    // chart list is emptied. Otherwise the entry is removed and the first
                    // remaining one is selected.
                    if (namebox.SelectedIndex >= 0)
                    {
                        String fn;
                        fn = Directory.GetCurrentDirectory() + @"\charts\" + namebox.Text + ".plt";
                        if (File.Exists(fn))
                            File.Delete(fn);
                        if (Directory.GetFiles(Directory.GetCurrentDirectory() + @"\charts\", "*.plt").Length == 0)
                        {
                            namebox.Items.Clear();
                            namebox.Text = "";
                        }
                        else
                        {
                            namebox.Items.RemoveAt(namebox.SelectedIndex);
                            namebox.SelectedIndex = 0;
                        }
                    }
                }
            );
            plotter = new EventHandler(
                delegate(Object o, EventArgs e)
                {
                    // Draws the chart described by the setup tab. Drawing goes through a Graphics
                    // from the sheet tab control, and the result lands in plot.Image or
                    // plot.BackgroundImage.
                    int nc, nr;
                    int i, j, k, l;
                    int px, by, bw, bh;
                    DataGridView pgrid = null;
                    DataGridView xgrid = null;
                    ArrayList list, xlist;
                    double n, nn;
                    double x, y;
                    int vb;
                    double d, bxR, byR;
                    String s = "";
                    Graphics g;

                    g = tabcontrol.CreateGraphics();
                    nc = 0;
                    bxR = 1d;
                    byR = 1d;
                    // With axes or a grid on, the plot height is scaled by byR to leave room for
                    // tick labels. For example, h1 = 400 gives byR = 301 / 330 ≈ 0.912.
                    if (cb_grid.Checked || cb_xaxis.Checked || cb_yaxis.Checked)
                    {
                        nc = 80;
                        byR = (double)(h1 - 99) / (double)(h1 - 70);
                    }
                    nr = 0;
                    // nc and nr are overwritten here by the column and row counts of the chosen
                    // sheet's DataTable. The 80 set above never survives this step.
                    using (System.Data.DataTable dtab = (System.Data.DataTable)grid[sheetbox.SelectedIndex].DataSource)
                    {
                        nc = dtab.Columns.Count;
                        nr = dtab.Rows.Count;
                    }
                    // vb is the extra width a pie chart gets for its labels: 140 pixels below 64
                    // rows, 240 at 64 or more. Later it is reused to hold slice sizes.
                    if (nr < 64)
                        vb = 140;
                    else
                        vb = 240;
                    plot.BackColor = Color.White;
                    // The top margin by is 60 when there is a title and 45 without one, so the
                    // title row at y = 25 stays clear.
                    if (tb_title.Text.Length > 0)
                        by = 60;
                    else
                        by = 45;
                    switch (rb_pie.Checked)
                    {
                        case false:
                            if (cb_xaxis.Checked)
                            {
                                // Line and bar charts use the full width less 80 pixels and start
                                // 65 pixels in. An x axis takes 25 pixels of height instead of 10.
                                bw = w1 - 80;
                                bh = (int)((double)(h1 - 70 - by - 25) * byR);
                            }
                            else
                            {
                                bw = w1 - 80;
                                bh = (int)((double)(h1 - 70 - by - 10) * byR);
                            }
                            px = 65;
                            break;
                        default:
                            // A pie chart is square in area. On a form wider than its height plus
                            // 40, bw is the height plus vb; otherwise it is the form width. px
                            // centers the box horizontally within w1.
                            if (chartframe.Width > chartframe.Height + 40)
                                bw = chartframe.Height + vb;
                            else
                                bw = chartframe.Width;
                            bh = bw - vb;
                            if (tb_title.Text.Length > 0)
                                by = 60;
                            else
                                by = 45;
                            px = (w1 - bw) / 2;
                            break;
                    }
                    list = new ArrayList();
                    xlist = new ArrayList();
                    if (grid.Length > 0)
                    {
                        {
                            // Without a domain column, only the header of the first selected
                            // column becomes the series name and x label. Column 0 gets a "column
                            // " prefix.
                            if (!cb_domain.Checked)
                            {
                                for (i = 0; i < grid.Length; i++)
                                    if (grid[i].Site.Name == sheetbox.Text)
                                    {
                                        pgrid = grid[i];

                                        list.Add(pgrid[col1box.SelectedIndex, 0].Value.ToString());
                                        if (col1box.SelectedIndex == 0)
                                            list[list.Count - 1] = "column " + list[list.Count - 1];

                                        xlist.Add(pgrid[col1box.SelectedIndex, 0].Value.ToString());
                                        if (col1box.SelectedIndex == 0)
                                            xlist[xlist.Count - 1] = "column " + xlist[xlist.Count - 1];
                                        break;
                                    }
                            }
                            else if (!cb_xlabel.Checked)
                            {
                                for (i = 0; i < grid.Length; i++)
                                    if (grid[i].Site.Name == sheetbox.Text)
                                    {
                                        pgrid = grid[i];
                                        s = domainbox.Text;
                                        j = col1box.SelectedIndex;
                                        xgrid = pgrid;
                                        // Domain index 1 uses just the first column's header.
                                        // "Index" names every column after the first through the
                                        // last. Any other value is looked up as a header name, and
                                        // a new grid is built from the first column's data.
                                        if (domainbox.SelectedIndex == 1)
                                        {
                                            list.Add(pgrid[col1box.SelectedIndex, 0].Value.ToString());
                                            if (col1box.SelectedIndex == 0)
                                                list[list.Count - 1] = "column " + list[list.Count - 1];
                                        }
                                        else
                                        {
                                            column c1 = new column(col1box.SelectedIndex, pgrid);
                                            if (s == "Index")
                                            {
                                                for (j = col1box.SelectedIndex + 1; j <= col2box.SelectedIndex; j++)
                                                {
                                                    list.Add(pgrid[j, 0].Value.ToString());
                                                    if (col1box.SelectedIndex == 0)
                                                        list[list.Count - 1] = "column " + list[list.Count - 1];
                                                }
                                            }
                                            else
                                            {
                                                for (j = 0; j < grid[i].ColumnCount; j++)
                                                    if (s == pgrid[j, 0].Value.ToString())
                                                        break;
                                                xgrid = pgrid;
                                                pgrid = new DataGridView();
                                                column c2 = new column(j, xgrid);
                                                int h = Math.Min(c1.data.Length, c2.data.Length);
                                                // Fewer than two shared rows raises error 20, and
                                                // the row count is then forced to 2 so the grid
                                                // still has something to draw.
                                                if (h < 2)
                                                {
                                                    jerror e1 = new jerror(20);
                                                    h = 2;
                                                }
                                                pgrid.ColumnCount = col2box.SelectedIndex - col1box.SelectedIndex + 1;
                                                pgrid.RowCount = h;
                                                k = 0;
                                                while (k < pgrid.RowCount)
                                                {
                                                    pgrid[0, k].Value = c1.data[k];
                                                    l = 1;
                                                    while (l <= col2box.SelectedIndex - col1box.SelectedIndex)
                                                    {
                                                        pgrid[l, k].Value = c1.data[l - 1];
                                                        l++;
                                                    }
                                                    k++;
                                                }
                                                for (j = col1box.SelectedIndex + 1; j <= col2box.SelectedIndex; j++)
                                                {
                                                    list.Add(xgrid[j, 0].Value.ToString());
                                                    if (j == 0)
                                                        list[list.Count - 1] = "column " + list[list.Count - 1];
                                                }
                                            }
                                        }
                                    }
                            }
                            else
                            {
                                for (i = 0; i < grid.Length; i++)
                                    if (grid[i].Site.Name == sheetbox.Text)
                                    {
                                        pgrid = grid[i];
                                        s = domainbox.Text;
                                        j = col1box.SelectedIndex;
                                        xgrid = pgrid;
                                        if (domainbox.SelectedIndex == 1)
                                        {
                                            list.Add(pgrid[col1box.SelectedIndex, 0].Value.ToString());
                                            if (col1box.SelectedIndex == 0)
                                                list[list.Count - 1] = "column " + list[list.Count - 1];
                                        }
                                        else
                                        {
                                            column c1 = new column(col1box.SelectedIndex, pgrid);
                                            if (s == "Index")
                                            {
                                                for (j = col1box.SelectedIndex + 1; j <= col2box.SelectedIndex; j++)
                                                {
                                                    list.Add(pgrid[j, 0].Value.ToString());
                                                    if (col1box.SelectedIndex == 0)
                                                        list[list.Count - 1] = "column " + list[list.Count - 1];
                                                }
                                            }
                                            else
                                            {
                                                for (j = 0; j < grid[i].ColumnCount; j++)
                                                    if (s == pgrid[j, 0].Value.ToString())
                                                        break;
                                                xgrid = pgrid;
                                                pgrid = new DataGridView();
                                                column c2 = new column(j, c1.data.Length, xgrid);
                                                int h = Math.Min(c1.data.Length, c2.data.Length);
                                                if (h < 2)
                                                {
                                                    jerror e1 = new jerror(20);
                                                    h = 2;
                                                }
                                                pgrid.ColumnCount = col2box.SelectedIndex - col1box.SelectedIndex + 1;
                                                pgrid.RowCount = h;
                                                bool b = true;
                                                k = 0;
                                                while (k < pgrid.RowCount)
                                                {
                                                    pgrid[0, k].Value = c1.data[k];
                                                    l = 0;
                                                    while (l <= col2box.SelectedIndex - col1box.SelectedIndex)
                                                    {
                                                        if (domainbox.Text == "Index")
                                                        {
                                                            if (b)
                                                            {
                                                                pgrid[l, k].Value = c1.data[0];
                                                                b = false;
                                                            }
                                                            else
                                                                pgrid[l, k].Value = c1.data[l];
                                                        }
                                                        else
                                                            pgrid[l, k].Value = c1.data[l - 1];
                                                        l++;
                                                    }
                                                    k++;
                                                }
                                                for (j = col1box.SelectedIndex + 1; j <= col2box.SelectedIndex; j++)
                                                {
                                                    list.Add(xgrid[j, 0].Value.ToString());
                                                    if (j == 0)
                                                        list[list.Count - 1] = "column " + list[list.Count - 1];
                                                }
                                            }
                                        }
                                        // The label column is always searched in the sheet chosen
                                        // in sheetbox, whatever grid the domain step left in
                                        // xgrid.
                                        for (i = 0; i < grid.Length; i++)
                                            if (grid[i].Site.Name == sheetbox.Text)
                                            {
                                                xgrid = grid[i];
                                                break;
                                            }
                                        s = xlabelbox.Text;
                                        j = col1box.SelectedIndex;
                                        if (xlabelbox.SelectedIndex == 1)
                                            xlist.Add(xgrid[col1box.SelectedIndex, 0].Value.ToString());
                                        else
                                        {
                                            column c1 = new column(col1box.SelectedIndex, xgrid);
                                            if (s == "Index")
                                            {
                                                for (j = col1box.SelectedIndex + 1; j <= col2box.SelectedIndex; j++)
                                                {
                                                    xlist.Add(xgrid[j, 0].Value.ToString());
                                                    if (col1box.SelectedIndex == 0)
                                                        xlist[xlist.Count - 1] = "column " + xlist[xlist.Count - 1];
                                                }
                                            }
                                            else
                                            {
                                                for (j = 0; j < grid[i].ColumnCount; j++)
                                                    if (s == xgrid[j, 0].Value.ToString())
                                                        break;
                                                column c2 = new column(j, c1.data.Length, xgrid);
                                                k = Math.Min(c1.data.Length, c2.data.Length);
                                                // The same two-row minimum and error 20 apply to the
                                                // label column.
                                                if (k < 2)
                                                {
                                                    jerror e1 = new jerror(20);
                                                    k = 2;
                                                }
                                                pgrid.ColumnCount = col2box.SelectedIndex - col1box.SelectedIndex + 1;
                                                pgrid.RowCount = k;
                                                bool b = true;
                                                k = 0;
                                                while (k < pgrid.RowCount)
                                                {
                                                    pgrid[0, k].Value = c1.data[k];
                                                    l = 0;
                                                    while (l <= col2box.SelectedIndex - col1box.SelectedIndex)
                                                    {
                                                        if (xlabelbox.Text == "Index")
                                                        {
                                                            if (b)
                                                            {
                                                                pgrid[l, k].Value = c1.data[0];
                                                                b = false;
                                                            }
                                                            else
                                                                pgrid[l, k].Value = c1.data[l];
                                                        }
                                                        else
                                                            pgrid[l, k].Value = c1.data[l - 1];
                                                        l++;
                                                    }
                                                    k++;
                                                }
                                                for (j = col1box.SelectedIndex + 1; j <= col2box.SelectedIndex; j++)
                                                {
                                                    xlist.Add(xgrid[j, 0].Value.ToString());
                                                    if (j == 0)
                                                        xlist[xlist.Count - 1] = "column " + xlist[xlist.Count - 1];
                                                }
                                            }
                                        }
                                    }
                            }
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            // The whole w1 × h1 area is cleared to white before the title and
                            // chart are drawn.
                            g.FillRectangle(new SolidBrush(Color.White), 0, 0, w1, h1);
                            if (tb_title.Text.Length > 0)
                                RotatableClass.tester.drawString(g, tb_title.Text, new Rectangle(0, 25, w1, 20), font3, new SolidBrush(Color.Black), StringAlignment.Center, 0);
                            switch (rb_bar.Checked)
                            {
                                case false:
                                    switch (rb_pie.Checked)
                                    {
                                        case false:
                                            if (!cb_xlabel.Checked)
                                            {
                                                // Without a label column, the x labels come from
                                                // xlist and the domain flag is whether the first
                                                // domain entry is chosen. With a label column, the x
                                                // labels come from the grid in xgrid.
                                                plot.Image = graphLine(g, px, by, (int)((double)(bw) * bxR), bh, pgrid, slabels, scolors,
                                                    cb_xaxis.Checked, cb_yaxis.Checked, cb_grid.Checked, xlist.ToArray(), domainbox.SelectedIndex == 0, tb_xlabel.Text, tb_ylabel.Text);
                                            }
                                            else
                                            {
                                                plot.Image = graphLine(g, px, by, (int)((double)(bw) * bxR), bh, pgrid, slabels, scolors,
                                                    cb_xaxis.Checked, cb_yaxis.Checked, cb_grid.Checked, xgrid, tb_xlabel.Text, tb_ylabel.Text);
                                            }
                                            break;
                                        case true:
                                            s = "";
                                            x = 1;
                                            y = 0;
                                            for (i = 0; i < grid.Length; i++)
                                                if (grid[i].Site.Name == sheetbox.Text)
                                                {
                                                    pgrid = grid[i];
                                                    break;
                                                }
                                            // The pie total is the sum of the labels of the
                                            // selected columns. Each label must parse as a number,
                                            // and there must be as many labels as selected
                                            // columns.
                                            for (i = 0; i < col2box.SelectedIndex - col1box.SelectedIndex + 1; i++)
                                            {
                                                y += Convert.ToDouble(slabels[i]);
                                            }
                                            RotatableClass.tester.graphPie(g,
                                                px + 30, by + 30, bw - 60, bw - 60,
                                                1, pgrid, col2box.SelectedIndex - col1box.SelectedIndex + 1,
                                                x1box.Text, x2box.Text, y1box.Text, y2box.Text,
                                                null, font1, font2,
                                                scolors, slabels, paddit(y.ToString(), 10, true),
                                                tb_title.Text, tb_xlabel.Text, tb_ylabel.Text,
                                                cb_xaxis.Checked, cb_yaxis.Checked, cb_grid.Checked);
                                            plot.BackgroundImage = (Image)tabcontrol.BackgroundImage.Clone();
                                            break;
                                    }
                                    break;
                                case true:
                                    // For a bar chart, a two-row grid is built with one column per
                                    // value from the first selected column. Row 0 holds headers
                                    // and row 1 values. Column 0 of both rows holds the domain
                                    // index as text.
                                    j = 0;
                                    s = domainbox.SelectedIndex.ToString();
                                    for (i = 0; i < grid.Length; i++)
                                        if (grid[i].Site.Name == sheetbox.Text)
                                        {
                                            pgrid = new DataGridView();
                                            outcolumn opcol = new outcolumn(col1box.SelectedIndex, grid[i]);
                                            pgrid.ColumnCount = opcol.data.Length + 1;
                                            pgrid.RowCount = 2;
                                            pgrid[0, 0].Value = s;
                                            pgrid[0, 1].Value = s;
                                            for (j = 1; j <= opcol.data.Length; j++)
                                            {
                                                pgrid[j, 1].Value = opcol.data[j - 1];
                                                pgrid[j, 0].Value = grid[i][j + col1box.SelectedIndex - 1, 0].Value;
                                            }
                                        }
                                    RotatableClass.tester.graphBar(g,
                                        px, by, bw, bh,
                                        1, pgrid, col2box.SelectedIndex - col1box.SelectedIndex,
                                        x1box.Text, x2box.Text, y1box.Text, y2box.Text,
                                        null, font1, font2,
                                        scolors, slabels,
                                        tb_title.Text, tb_xlabel.Text, tb_ylabel.Text,
                                        cb_xaxis.Checked, cb_yaxis.Checked, cb_grid.Checked);
                                    xgrid = pgrid;
                                    break;
                            }
                            plot.BackgroundImage = (Image)tabcontrol.BackgroundImage.Clone();
                            switch (rb_pie.Checked)
                            {
                                case true:
                                    // Pie labels are placed only when the domain index is 0. x
                                    // counts the cells in row 1 plus one, and y starts from the "Y
                                    // max" text plus the row-1 values of the first sheet.
                                    if (s == "0")
                                    {
                                        x = 1;
                                        y = y2box.Text.ConvertDouble();
                                        for (i = 0; i < pgrid.Rows[1].Cells.Count; i++)
                                        {
                                            y += grid[0][i, 1].Value.ToString().ConvertDouble();
                                            x += 1;
                                        }
                                        xgrid = grid[this.tabcontrol.SelectedIndex];

                                        numberLabel[] lbl = new numberLabel[20];
                                        // One square is laid out per selected column, using
                                        // getPieBounds.
                                        Rectangle[] rect = getPieBounds(col2box.SelectedIndex - col1box.SelectedIndex + 1, w1, h1, px, by);
                                        double ym;
                                        Font fnt;
                                        if (tb_title.Name.Length > 0)
                                            ym = 254 - by;
                                        else
                                            ym = 240;
                                        for (i = 1; i <= col2box.SelectedIndex - col1box.SelectedIndex; i++)
                                        {
                                            lbl[i] = new numberLabel();
                                        }
                                        for (i = 0; i <= col2box.SelectedIndex - col1box.SelectedIndex; i++)
                                        {
                                            nn = grid[0][col1box.SelectedIndex + i, 1].Value.ToString().ConvertDouble() * y;
                                            for (j = 0; j <= col2box.SelectedIndex - col1box.SelectedIndex; j++)
                                            {
                                                n = RotatableClass.tester.mlog((grid[0][col1box.SelectedIndex + i, 1].Value.ToString().ConvertDouble() * y) / (x - 1) + 1, 2);
                                                fnt = new Font(FontFamily.GenericSerif, font1.Size + (float)n);
                                                switch ((int)(x - 1))
                                                {
                                                    case 1:
                                                        d = (double)lbl[i + 1].gwidth(xgrid[col1box.SelectedIndex + i, 0].Value.ToString(), fnt, g) + 15;
                                                        break;
                                                    case 2:
                                                        d = (double)lbl[i + 1].gwidth(xgrid[col1box.SelectedIndex + i, 0].Value.ToString(), fnt, g) + 15;
                                                        break;
                                                    case 3:
                                                        d = (double)lbl[i + 1].gwidth(xgrid[col1box.SelectedIndex + i, 0].Value.ToString(), fnt, g) + 15;
                                                        break;
                                                    default:
                                                        d = (double)lbl[i + 1].gwidth(xgrid[col1box.SelectedIndex + i, 0].Value.ToString(), fnt, g, (int)Math.Ceiling((double)(x - 1) / (8 - grid[0].ColumnCount))) + 15;
                                                        break;
                                                }
                                                // A slice worth less than 0.01 of the average, or a
                                                // negative one, counts as 0. Otherwise vb is the
                                                // slice's share scaled to 360.
                                                if (((grid[0][col1box.SelectedIndex + i, 1].Value.ToString().ConvertDouble()) * y) / (x - 1) < 0.01)
                                                    vb = 0;
                                                else
                                                    vb = (int)((grid[0][col1box.SelectedIndex + i, 1].Value.ToString().ConvertDouble()) * y * 360 / (x - 1));
                                                if (vb < 0)
                                                    vb = 0;
                                                // A label is drawn only when 2π times its width plus
                                                // 15 pixels is greater than vb. Otherwise the label
                                                // is cleared.
                                                if (3.14159265 * 2 * d > vb)
                                                {
                                                    lbl[i + 1].plotLabel(g, xgrid[col1box.SelectedIndex + i, 0].Value.ToString(), (int)((double)rect[i].X + (double)rect[i].Y / 2d), (int)((double)rect[i].Y / 2d + rect[i].Y), (double)vb, fnt, 0, paddit(grid[0][col1box.SelectedIndex + i, 1].Value.ToString(), 10, true));
                                                }
                                                else
                                                    lbl[i + 1].clear();
                                            }
                                        }
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    else
                    {
                        // Error 11 is raised when there are no sheets at all.
                        jerror e1 = new jerror(11);
                    }
                }
            );
            ok.Click += plotter;
            chartframe.Shown += new EventHandler(
                delegate(Object o, EventArgs e)
                {
                    // Sizing is done once the form is shown, so the tab and status text use the
                    // real form size. styleadder runs once so the style panel fills for the
                    // default columns.
                    sbpanel1.Text = "Resolution: " + plot.Width + ", " + plot.Height;
                    tabchart.Width = chartframe.Width - 5;
                    tabchart.Height = chartframe.Height - 30;
                    styleadder(null, null);
                    tb_name.Text = "(New Chart)";
                    namebox.Text = tb_name.Text;
                }
            );
            EventHandler resizing = new EventHandler(
                delegate(Object o, EventArgs e)
                {
                    int ww = chartframe.Width;
                    int hh = chartframe.Height;
                    // On a form wider than w1 + 10, the tab control width is taken from the height
                    // (hh − hh/5 − 30). Otherwise it is three quarters of the width minus 10. The
                    // plot is then sized to match.
                    if (ww > w1 + 10)
                    {
                        tabcontrol.Width = hh - hh / 5 - 30;
                    }
                    else
                    {
                        tabcontrol.Width = ww * 3 / 4 - 10;
                    }
                    tabcontrol.Height = hh - tabcontrol.Top - 30;
                    plot.Width = tabcontrol.Width;
                    plot.Height = tabcontrol.Height;
                    sbpanel1.Text = "Resolution: " + plot.Width + ", " + plot.Height;
                    stylepanel.Width = 300;
                    tabchart.Width = chartframe.Width - 5;
                    tabchart.Height = chartframe.Height - 30;
                    reset.Location = new Point(chartframe.Width - 220, chartframe.Height - 120);
                    cancel.Location = new Point(chartframe.Width - 155, chartframe.Height - 120);
                    ok.Location = new Point(chartframe.Width - 90, chartframe.Height - 120);
                    // w1 and h1 become the tab control size here, so the next plot uses the
                    // resized area.
                    w1 = tabcontrol.Width;
                    h1 = tabcontrol.Height;
                }
            );
            chartframe.Resize += resizing;
        }
        chartframe.ShowDialog();
    }

    /// <summary>
    /// Returns cnt squares of side bw, offset by (bx, by). The squares are arranged in a grid
    /// chosen by cnt: 1, 2 side by side or stacked, 2×2, 3×2 or 2×3, three rows, 4×3 or 3×4, and
    /// 4×4. Within the grid, index i fills each row from left to right.
    /// </summary>
    private Rectangle[] getPieBounds(int cnt, int w1, int h1, int bx, int by)
    {
        Point[] pts = new Point[cnt];
        int x, y;
        // bheight is the margin, in pixels, kept around each square.
        int bw = 0, bheight = 15;

        // A single pie is centered along the longer side. For example, 600 × 400 gives a square at
        // (115, 15) with side 370.
        if (cnt == 1)
        {
            if (w1 > h1)
            {
                pts[0] = new Point((w1 - h1 + bheight * 2) / 2, bheight);
                bw = h1 - bheight * 2;
            }
            else
            {
                pts[0] = new Point(bheight, (h1 - w1 + bheight * 2) / 2);
                bw = w1 - bheight * 2;
            }
        }
        else if (cnt == 2)
        {
            // Two pies go side by side on a wide area and stacked on a tall one, each in a half
            // cell sized by that half's shorter side.
            if (w1 > h1)
            {
                w1 /= 2;
                if (h1 > w1)
                {
                    bw = w1 - bheight * 2;
                    pts[0] = new Point(bheight, (h1 - w1 + bheight * 2) / 2);
                    pts[1] = new Point(bheight + w1, (h1 - w1 + bheight * 2) / 2);
                }
                else
                {
                    bw = h1 - bheight * 2;
                    pts[0] = new Point((w1 - h1 + bheight * 2) / 2, bheight);
                    pts[1] = new Point((w1 - h1 + bheight * 2) / 2 + w1, bheight);
                }
            }
            else
            {
                h1 /= 2;
                if (h1 > w1)
                {
                    bw = w1 - bheight * 2;
                    pts[0] = new Point(bheight, (h1 - w1 + bheight * 2) / 2);
                    pts[1] = new Point(bheight, (h1 - w1 + bheight * 2) / 2 + h1);
                }
                else
                {
                    bw = h1 - bheight * 2;
                    pts[0] = new Point((w1 - h1 + bheight * 2) / 2, bheight);
                    pts[1] = new Point((w1 - h1 + bheight * 2) / 2, bheight + h1);
                }
            }
        }
        else if (cnt == 3 || cnt == 4)
        {
            w1 /= 2;
            h1 /= 2;
            for (int i = 0; i < cnt; i++)
            {
                x = 0;
                y = 0;
                if (i == 1 || i == 3)
                    x = w1;
                if (i == 2 || i == 3)
                    y = h1;
                if (w1 > h1)
                {
                    pts[i] = new Point((w1 - h1 + bheight * 2) / 2 + x, bheight + y);
                    bw = h1 - bheight * 2;
                }
                else
                {
                    pts[i] = new Point(bheight + x, (h1 - w1 + bheight * 2) / 2 + y);
                    bw = w1 - bheight * 2;
                }
            }
        }
        else if (cnt == 5 || cnt == 6)
        {
            if (w1 > h1)
            {
                w1 /= 3;
                h1 /= 2;
                for (int i = 0; i < cnt; i++)
                {
                    x = 0;
                    y = 0;
                    if (i == 1 || i == 4)
                        x = w1;
                    else if (i == 2 || i == 5)
                        x = w1 * 2;
                    if (i > 2)
                        y = h1;
                    if (w1 > h1)
                    {
                        pts[i] = new Point((w1 - h1 + bheight * 2) / 2 + x, bheight + y);
                        bw = h1 - bheight * 2;
                    }
                    else
                    {
                        pts[i] = new Point(bheight + x, (h1 - w1 + bheight * 2) / 2 + y);
                        bw = w1 - bheight * 2;
                    }
                }
            }
            else
            {
                w1 /= 2;
                h1 /= 3;
                for (int i = 0; i < cnt; i++)
                {
                    x = 0;
                    y = 0;
                    if (i == 1 || i == 3 || i == 5)
                        x = w1;
                    if (i == 2 || i == 3)
                        y = h1;
                    else if (i > 3)
                        y = h1 * 2;
                    if (w1 > h1)
                    {
                        pts[i] = new Point((w1 - h1 + bheight * 2) / 2 + x, bheight + y);
                        bw = h1 - bheight * 2;
                    }
                    else
                    {
                        pts[i] = new Point(bheight + x, (h1 - w1 + bheight * 2) / 2 + y);
                        bw = w1 - bheight * 2;
                    }
                }
            }
        }
        else if (cnt < 10)
        {
            w1 /= 2;
            h1 /= 3;
            if (w1 > h1)
                bw = h1 - bheight * 2;
            else
                bw = w1 - bheight * 2;
            for (int i = 0; i < cnt; i++)
            {
                x = 0;
                y = 0;
                if (i == 1 || i == 4 || i == 7)
                    x = w1;
                if (i == 2 || i == 5 || i == 8)
                    x = 2 * w1;
                if (i == 3 || i == 4 || i == 5)
                    y = h1;
                else if (i > 5)
                    y = h1 * 2;
                if (w1 > h1)
                    pts[i] = new Point((w1 - h1 + bheight * 2) / 2 + x, bheight + y);
                else
                    pts[i] = new Point(bheight + x, (h1 - w1 + bheight * 2) / 2 + y);
            }
        }
        else if (cnt < 13)
        {
            if (w1 > h1)
            {
                w1 /= 4;
                h1 /= 3;
                for (int i = 0; i < cnt; i++)
                {
                    x = 0;
                    y = 0;
                    if (i == 1 || i == 5 || i == 9)
                        x = w1;
                    else if (i == 2 || i == 6 || i == 10)
                        x = 2 * w1;
                    else if (i == 3 || i == 7 || i == 11)
                        x = 3 * w1;
                    if (i >= 4 && i <= 7)
                        y = h1;
                    else if (i > 7)
                        y = h1 * 2;
                    if (w1 > h1)
                        pts[i] = new Point((w1 - h1 + bheight * 2) / 2 + x, bheight + y);
                    else
                        pts[i] = new Point(bheight + x, (h1 - w1 + bheight * 2) / 2 + y);
                }
            }
            else
            {
                w1 /= 3;
                h1 /= 4;
                for (int i = 0; i < cnt; i++)
                {
                    x = 0;
                    y = 0;
                    if (i > 2 && i < 6)
                        y = h1;
                    else if (i > 5 && i < 9)
                        y = h1 * 2;
                    else if (i > 8)
                        y = h1 * 3;
                    if (i == 1 || i == 4 || i == 7 || i == 10)
                        x = w1;
                    else if (i == 2 || i == 5 || i == 8 || i == 11)
                        x = 2 * w1;
                    if (w1 > h1)
                        pts[i] = new Point((w1 - h1 + bheight * 2) / 2 + x, bheight + y);
                    else
                        pts[i] = new Point(bheight + x, (h1 - w1 + bheight * 2) / 2 + y);
                }
            }
            if (w1 > h1)
                bw = h1 - bheight * 2;
            else
                bw = w1 - bheight * 2;
        }
        else if (cnt > 12 && cnt < 17)
        {
            w1 /= 4;
            h1 /= 4;
            if (w1 > h1)
                bw = h1 - 10;
            else
                bw = w1 - 10;
            for (int i = 0; i < cnt; i++)
            {
                x = 0;
                y = 0;
                if (i == 1 || i == 5 || i == 9 || i == 13)
                    x = w1;
                else if (i == 2 || i == 6 || i == 10 || i == 14)
                    x = 2 * w1;
                else if (i == 3 || i == 7 || i == 11 || i == 15)
                    x = 3 * w1;
                if (i >= 4 && i < 8)
                    y = h1;
                else if (i >= 8 && i < 12)
                    y = 2 * h1;
                else if (i >= 12)
                    y = 3 * h1;
                if (w1 > h1)
                    pts[i] = new Point((w1 - h1 + bheight * 2) / 2 + x, bheight + y);
                else
                    pts[i] = new Point(bheight + x, (h1 - w1 + bheight * 2) / 2 + y);
            }
        }
        // For cnt of 17 or more, nothing above sets the points or size, so every rectangle sits at
        // (bx, by) with zero width and height. cnt 0 returns an empty array.
        Rectangle[] rect = new Rectangle[cnt];
        for (int i = 0; i < cnt; i++)
            rect[i] = new Rectangle(pts[i].X + bx, pts[i].Y + by, bw, bw);
        return rect;
    }

    /// <summary>
    /// Picks tick values from min to max with a step near (max − min) / count, rounded to 1, 2, 5
    /// or 10 times a power of ten. The result is sorted in ascending order.
    /// </summary>
    private double[] getMarks(double min, double max, int count)
    {
        double r = (max - min) / count;
        // Finds the smallest p, starting at −30, with 10^p ≥ r. The decrement below then gives
        // 10^p < r ≤ 10^(p+1).
        int p = -30;
        while (r > Math.Pow(10, (double)p))
        {
            p++;
        }
        p--;
        // Takes the first two significant digits, divides by 10 and rounds up, giving a leading
        // digit from 1 to 10. For example, r = 14.28 gives p = 1, then 14, then 1.4, then 2.
        int i1 = (int)(r * 10 / Math.Pow(10, (double)p));
        double d = (double)i1 / 10;
        i1 = (int)Math.Ceiling(d);
        // Leading digits 3, 4 and 6 become 5. Anything above 6 becomes 1 at the next power of ten.
        // For example, 7 × 10^p becomes 10^(p+1).
        if (i1 == 3 || i1 == 4 || i1 == 6)
            i1 = 5;
        else if (i1 > 6)
        {
            i1 = 1;
            p++;
        }
        Console.WriteLine(r);
        r = Math.Pow(10, (double)p) * i1;
        Console.WriteLine(r);
        ArrayList list = new ArrayList();
        double d1;
        // When the range spans zero, the ticks are anchored at 0. Otherwise they are anchored at
        // the midpoint rounded to the step, using Math.Round's round-half-to-even. For example,
        // 0..100 with a step of 20 anchors at 2 × 20 = 40.
        if ((min < 0) && (max > 0))
            d1 = 0;
        else
            d1 = Math.Round((min + max) / 2 / r) * r;
        d = d1;
        // Counts upward from the anchor while the tick is ≤ max, so the top tick never exceeds
        // max.
        while (d <= max)
        {
            list.Add(d);
            d += r;
        }
        d = d1;
        // Counts downward while the previous tick is above min. The lowest tick can therefore be
        // up to one step below min; for example, min 5 with a step of 20 yields 0.
        while (d > min)
        {
            d -= r;
            list.Add(d);
        }
        double[] ap = new double[list.Count];
        for (int i = 0; i < ap.Length; i++)
        {
            ap[i] = (double)list[i];
        }
        Array.Sort(ap);
        return ap;
    }

    /// <summary>
    /// Writes every sheet to filepath as CSV, one after another with no separator. The window title
    /// and the file list are updated before the write.
    /// </summary>
    private void saveCSV()
    {
        FileInfo f = new FileInfo(filepath);
        this.Text = "XSheet - " + f.Name;
        addFile(filepath);
        StringBuilder sb = new StringBuilder();
        // Each sheet is trimmed to the bounding box of its non-null cells. A sheet with no values
        // is skipped, and empty cells inside the box become empty fields.
        for (int k = 0; k < grid.Length; k++)
        {
            int ci1 = -1, ri1 = -1;
            int ci2 = -1, ri2 = -1;
            DataGridView dgv = grid[k];
            for (int ci = 0; ci < dgv.ColumnCount; ci++)
            {
                for (int ri = 0; ri < dgv.RowCount; ri++)
                {
                    if (dgv[ci, ri].Value != null)
                    {
                        if (ci1 == -1)
                        {
                            ci1 = ci;
                            ri1 = ri;
                            ci2 = ci;
                            ri2 = ri;
                        }
                        else
                        {
                            if (ci < ci1)
                                ci1 = ci;
                            if (ri < ri1)
                                ri1 = ri;
                            if (ci > ci2)
                                ci2 = ci;
                            if (ri > ri2)
                                ri2 = ri;
                        }
                    }
                }
            }
            if (ci2 == -1)
                continue;
            for (int ri = ri1; ri <= ri2; ri++)
            {
                StringBuilder rbuilder = new StringBuilder();
                for (int ci = ci1; ci <= ci2; ci++)
                {
                    string s = "" + dgv[ci, ri].Value;
                    // Quotes are doubled first. The field is wrapped in quotes only if it holds a
                    // comma, a quote or a newline. For example, a"b becomes "a""b".
                    s = s.Replace("\"", "\"\"");
                    if (s.IndexOf(",") >= 0 || s.IndexOf("\"") >= 0 || s.IndexOf("\n") >= 0)
                        s = "\"" + s + "\"";
                    rbuilder.Append(s + ",");
                }
                String rs = rbuilder.ToString();
                // Drops the trailing comma. Rows end with "\n" only.
                rs = rs.Substring(0, rs.Length - 1);
                sb.Append(rs + "\n");
            }
        }
        File.WriteAllText(filepath, sb.ToString());
    }
}
