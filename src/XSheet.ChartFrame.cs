/*
 * Builds a modal chart window on top of the spreadsheet form and provides helpers that lay out pie
 * charts, pick axis tick values and write the sheets out as CSV. showChartFrame creates the window
 * once, stores it in the chartframe field and hands each control to a ChartDialog object. That
 * object's methods serve as the event handlers, so chart behaviour reads the controls through it
 * rather than through the local variables. The label and colour arrays are handed to it as
 * references, so both sides see the same entries. getPieBounds and getMarks compute only from
 * their arguments, while saveCSV reads the grid and filepath fields.
 */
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
using DotNetMatrix;
using LumenWorks.Framework.IO.Csv;

public partial class XSheet : Form
{

    /// <summary>
    /// Creates the chart window only when chartframe is null and shows it modally on every call. A
    /// form closed after ShowDialog is hidden rather than disposed, so later calls reopen the same
    /// controls with their last values.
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
        int w1, h1;
        String[] slabels;
        Color[] scolors;
        MouseEventHandler mouser;
        Font font1, font2, font3;
        // plotter starts as null and is assigned only once the Plot button's handler is built
        // further down.
        EventHandler styleadder, piestyleadder, plotter = null;

        if (chartframe == null)
        {
            // w1 and h1 first hold the starting window size. After the layout is built they are
            // overwritten with the form's real size, which then places the bottom-right buttons.
            w1 = 600;
            h1 = 400;
            chartframe = new Form();
            // The ChartDialog receives a reference to nearly every control built here, plus the
            // fonts, sizes and arrays. Its methods are attached as the event handlers.
            ChartDialog cd = new ChartDialog();
            cd.owner = this;
            chartframe.Size = new Size(w1, h1);
            chartframe.Text = "Plot";
            // The minimum size equals the starting size, so the window cannot shrink below the
            // fixed pixel layout built below.
            chartframe.MinimumSize = new Size(600, 400);
            chartframe.FormBorderStyle = FormBorderStyle.Sizable;
            TabControl tabchart = new TabControl();
            p1 = new TabPage("Setup");
            preview = new TabPage("Preview");
            // The tab control starts 50 pixels shorter than the form. The Shown handler later fits
            // it to the form's actual size.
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

            // bx is the running vertical position on the Setup page, and each block adds its row
            // height. It takes 5, 30 and 55, then 105 after the two-row range block, 130 for the
            // captions and 150 for the style panel.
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
            // The line graph is the preselected type, and ChartTypeChanged is run once further
            // down against this state.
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
            // The sheet selector and the saved-chart selector share one row, with Delete and Load
            // buttons beside the chart list.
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
            // Each range setting is a pair of boxes, the first value at bx and the second at bx +
            // 25. Labels sit 2 pixels lower to line up with the box text.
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

            // The range block took two rows, so bx advances by 50 instead of 25.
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
            // piebox has exactly the same bounds as xlabelbox and starts hidden, so the two
            // controls share one slot on the page.
            piebox = new TextBox();
            piebox.SetBounds(300, bx, 50, 20);
            p1.Controls.Add(piebox);
            piebox.Visible = false;

            bx += 25;
            addLabel(p1, new Rectangle(50, bx, 150, 20), "Labels:");
            addLabel(p1, new Rectangle(210, bx, 100, 20), "Colors:");
            bx += 20;
            // The style panel is fixed at 300 by 190 pixels and shows scroll bars once the entries
            // added to it outgrow that area.
            stylepanel = new Panel();
            stylepanel.BorderStyle = BorderStyle.Fixed3D;
            stylepanel.AutoScroll = true;
            stylepanel.SetBounds(5, bx, 300, 190);
            p1.Controls.Add(stylepanel);

            // Stepping back 20 puts the Title row level with the Labels and Colors captions, in a
            // column to the right of the style panel.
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

            // Series labels and colours live in fixed 700-slot arrays. The colorlist entries fill
            // the first slots in order and every later slot is black, so with 8 listed colours,
            // slots 0 to 7 take them and slots 8 to 699 are black.
            slabels = new String[700];
            scolors = new Color[700];
            for (int i = 0; i < colorlist.Count; i++)
                scolors[i] = (Color)colorlist[i];
            for (int i = colorlist.Count; i < scolors.Length; i++)
                scolors[i] = Color.Black;

            // Arrays and controls are reference types, so cd works on the same objects these
            // locals point to.
            cd.tabchart = tabchart;
            cd.preview = preview;
            cd.sbpanel1 = sbpanel1;
            cd.rb_line = rb_line;
            cd.rb_bar = rb_bar;
            cd.rb_pie = rb_pie;
            cd.tb_name = tb_name;
            cd.sheetbox = sheetbox;
            cd.col1box = col1box;
            cd.col2box = col2box;
            cd.namebox = namebox;
            cd.row1box = row1box;
            cd.row2box = row2box;
            cd.x1box = x1box;
            cd.x2box = x2box;
            cd.y1box = y1box;
            cd.y2box = y2box;
            cd.cb_domain = cb_domain;
            cd.domainbox = domainbox;
            cd.cb_xlabel = cb_xlabel;
            cd.xlabelbox = xlabelbox;
            cd.piebox = piebox;
            cd.stylepanel = stylepanel;
            cd.tb_title = tb_title;
            cd.tb_xlabel = tb_xlabel;
            cd.tb_ylabel = tb_ylabel;
            cd.cb_xaxis = cb_xaxis;
            cd.cb_yaxis = cb_yaxis;
            cd.cb_grid = cb_grid;
            cd.style1box = style1box;
            cd.style2box = style2box;
            cd.slabels = slabels;
            cd.scolors = scolors;
            // The same delegate is stored on cd and attached to the domain checkbox and both
            // column boxes. Any change to those three controls therefore calls cd.AddSeriesStyles.
            styleadder = cd.AddSeriesStyles;
            cd.styleadder = styleadder;
            cb_domain.CheckedChanged += styleadder;
            col1box.SelectedIndexChanged += styleadder;
            col2box.SelectedIndexChanged += styleadder;
            // The domain selection is forwarded through a wrapper delegate to cd.DomainChanged
            // with the same sender and arguments.
            domainbox.SelectedIndexChanged += new EventHandler(
                delegate(Object o, EventArgs e)
                {
                    cd.DomainChanged(o, e);
                }
            );
            // TextChanged fires on every edit, so each keystroke in either row box calls
            // cd.AddPieStyles.
            piestyleadder = cd.AddPieStyles;
            cd.piestyleadder = piestyleadder;
            row1box.TextChanged += piestyleadder;
            row2box.TextChanged += piestyleadder;
            EventHandler ehstyler;
            // ChartTypeChanged is invoked directly before it is attached to the radio buttons,
            // with this form as sender and null arguments. Its work therefore applies to the
            // preselected line graph without waiting for a click.
            ehstyler = cd.ChartTypeChanged;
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
            // The picture box is sized from this form's tabcontrol field, not from the chart
            // window. It sits 25 pixels down, below the Print and Save buttons on the Preview
            // page.
            plot.SetBounds(0, 25, tabcontrol.Width, tabcontrol.Height);
            buttonPrint.Click += cd.PrintChart;
            EventHandler printing = new EventHandler(
                delegate(Object o, EventArgs e)
                {
                    if (plot.Image == null) return;
                    PrintDocument pdoc = new PrintDocument();
                    pdoc.DocumentName = "image";
                    pdoc.PrintPage +=
                        delegate(object sender1, PrintPageEventArgs e1)
                        {
                            e1.Graphics.DrawImage(plot.Image, e1.MarginBounds);
                        };
                    PrintPreviewDialog dlg = new PrintPreviewDialog();
                    dlg.Document = pdoc;
                    dlg.ShowDialog();
                }
            );
            buttonSave.Click += cd.SaveChart;
            EventHandler saving = new EventHandler(
                delegate(Object o, EventArgs e)
                {
                    if (plot.Image == null) return;
                    SaveFileDialog fd = new SaveFileDialog();
                    fd.Title = "Save Image";
                    fd.FileName = tb_name.Text + ".png";
                    fd.Filter = "PNG file|*.png";
                    if (fd.ShowDialog() != DialogResult.OK) return;
                    if (fd.FileName.Length > 0)
                    {
                        plot.Image.Save(fd.FileName);
                    }
                }
            );
            preview.Controls.Add(plot);
            // From here w1 and h1 hold the form's actual size. The three action buttons sit 220,
            // 155 and 90 pixels left of the right edge and 120 above the bottom, so a 600 by 400
            // form puts them at x = 380, 445 and 510 and y = 280.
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
            // Reset is handled by cd.ResetStyles.
            reset.Click += cd.ResetStyles;
            EventHandler resetting = new EventHandler(
                delegate(Object o, EventArgs e)
                {
                    sheetbox.SelectedIndex = 0;
                    if (namebox.Items.Count > 0) namebox.SelectedIndex = 0;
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
                    cd.ChartTypeChanged(null, null);
                }
            );
            // Cancel only closes the window. Because it was opened with ShowDialog, the form and
            // its control values remain for the next call.
            cancel.Click += new EventHandler(
                delegate(Object a, EventArgs e)
                {
                    chartframe.Close();
                }
            );
            // mouser is handed to cd as null. Three serif fonts of sizes 8, 10 and 16 are created
            // once here and shared through cd.
            mouser = null;
            font1 = new Font(FontFamily.GenericSerif, 8);
            font2 = new Font(FontFamily.GenericSerif, 10);
            font3 = new Font(FontFamily.GenericSerif, 16);
            // w1 and h1 are ints, so cd gets copies of their current values and later changes to
            // these locals do not reach it.
            cd.plot = plot;
            cd.w1 = w1;
            cd.h1 = h1;
            cd.reset = reset;
            cd.cancel = cancel;
            cd.ok = ok;
            cd.mouser = mouser;
            cd.font1 = font1;
            cd.font2 = font2;
            cd.font3 = font3;
            // Loading and deleting saved charts go to cd.LoadChart and cd.DeleteChart.
            loadbutton.Click += new EventHandler(
                cd.LoadChart
            );
            delbutton.Click += cd.DeleteChart;
            EventHandler deleting = new EventHandler(
                delegate(Object o, EventArgs e)
                {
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
            // The Plot button draws through cd.DrawChart, and the same delegate is also stored on
            // cd as plotter.
            plotter = new EventHandler(
                cd.DrawChart
            );
            cd.plotter = plotter;
            ok.Click += plotter;
            // On each showing, the status bar reports the picture box size and the tab control is
            // stretched to 5 pixels narrower and 30 shorter than the form. styleadder is then
            // called directly with null arguments.
            chartframe.Shown += new EventHandler(
                delegate(Object o, EventArgs e)
                {
                    sbpanel1.Text = "Resolution: " + plot.Width + ", " + plot.Height;
                    tabchart.Width = chartframe.Width - 5;
                    tabchart.Height = chartframe.Height - 30;
                    styleadder(null, null);
                }
            );
            EventHandler resizing = new EventHandler(
                delegate(Object o, EventArgs e)
                {
                    int ww = chartframe.Width;
                    int hh = chartframe.Height;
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
                    w1 = tabcontrol.Width;
                    h1 = tabcontrol.Height;
                }
            );
            // Shown handlers run in the order they were added, so cd.RefreshChartDialog runs after
            // the inline Shown handler above. Resizing the window calls cd.ResizeChartDialog.
            chartframe.Shown += cd.RefreshChartDialog;
            chartframe.Resize += cd.ResizeChartDialog;
        }
        // This line runs whether the form was just built or reused, and it blocks until the window
        // is closed.
        chartframe.ShowDialog();
    }

    /// <summary>
    /// Returns one square per pie by tiling the w1 by h1 area into a grid whose shape depends on
    /// cnt. Each square is placed in its cell with a 15-pixel margin (bheight) and shifted by bx
    /// and by. For cnt 1 in 600 by 400, the side is 400 - 30 = 370, at x = (600 - 400 + 30) / 2 =
    /// 115 and y = 15, so the square spans 115 to 485 and is centred on 300.
    /// </summary>
    private Rectangle[] getPieBounds(int cnt, int w1, int h1, int bx, int by)
    {
        Point[] pts = new Point[cnt];
        int x, y;
        // bw is the shared side of every square. For cnt above 16 no branch runs, so bw stays 0
        // and every rectangle is empty at (bx, by). A cnt of 0 enters the under-10 branch, loops
        // zero times and yields an empty array.
        int bw = 0, bheight = 15;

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
            // Two pies halve the longer side into two cells, and the square fits the shorter cell
            // dimension. For 600 by 400 the cells are 300 by 400, giving side 270 at x = 15 and
            // 315 and y = (400 - 300 + 30) / 2 = 65.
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
            // Three or four pies use a 2 by 2 grid filled row by row. Indexes 1 and 3 move one
            // cell right and 2 and 3 move one cell down, so with three pies the bottom-right cell
            // stays empty.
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
            // Five or six pies use 3 columns by 2 rows when the area is wider than tall, otherwise
            // 2 columns by 3 rows. Indexes run left to right, then down, so in the wide case index
            // 4 sits in column 1, row 1.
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
            // Here the square side is computed once before the loop, from the smaller of the
            // halved width and the third of the height.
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
            // Ten to twelve pies use 4 columns by 3 rows when wider than tall, otherwise 3 columns
            // by 4 rows. The square side is set after the loop from the final cell size.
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
            // Thirteen to sixteen pies use a 4 by 4 grid. Here the square side is the smaller cell
            // dimension minus 10 rather than minus twice bheight, while positions still use the
            // 15-pixel bheight offsets.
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
        // Grid positions are relative to the area's top-left corner, so bx and by move every
        // square together.
        Rectangle[] rect = new Rectangle[cnt];
        for (int i = 0; i < cnt; i++)
            rect[i] = new Rectangle(pts[i].X + bx, pts[i].Y + by, bw, bw);
        return rect;
    }

    /// <summary>
    /// Picks axis tick values around min and max, spaced by a rounded step close to (max - min) /
    /// count, and returns them in ascending order. For min 0, max 97 and count 5, the raw step 19.4
    /// rounds to 20 and the marks are 0, 20, 40, 60 and 80.
    /// </summary>
    private double[] getMarks(double min, double max, int count)
    {
        double r = (max - min) / count;
        // p climbs from -30 while r exceeds 10^p, then steps back one, leaving 10^p below r and
        // 10^(p+1) at least r; for r = 19.4 that gives p = 1. The rounding assumes max is above
        // min and count is positive, so that r is positive.
        int p = -30;
        while (r > Math.Pow(10, (double)p))
        {
            p++;
        }
        p--;
        // r * 10 / 10^p keeps the first two significant digits as an integer, 19 for r = 19.4.
        // Dividing by 10 and taking the ceiling rounds the leading digit up into the range 1 to
        // 10, giving 2 here.
        int i1 = (int)(r * 10 / Math.Pow(10, (double)p));
        double d = (double)i1 / 10;
        i1 = (int)Math.Ceiling(d);
        // Leading digits 3, 4 and 6 become 5, and 7 to 10 become 1 at the next power of ten, so
        // the step is always 1, 2 or 5 times a power of ten. A raw 6.3 leads to 7 and then to a
        // step of 10.
        if (i1 == 3 || i1 == 4 || i1 == 6)
            i1 = 5;
        else if (i1 > 6)
        {
            i1 = 1;
            p++;
        }
        // The raw and rounded steps are written to the console.
        Console.WriteLine(r);
        r = Math.Pow(10, (double)p) * i1;
        Console.WriteLine(r);
        ArrayList list = new ArrayList();
        double d1;
        // When the range spans zero, the marks are anchored at 0 so that zero is always a tick.
        // Otherwise the anchor is the midpoint rounded to a multiple of the step, for example
        // round(48.5 / 20) * 20 = 40. Math.Round sends exact halves to the even neighbour.
        if ((min < 0) && (max > 0))
            d1 = 0;
        else
            d1 = Math.Round((min + max) / 2 / r) * r;
        d = d1;
        // Marks are added upward from the anchor while they stay at or below max, so the top mark
        // never exceeds max.
        while (d <= max)
        {
            list.Add(d);
            d += r;
        }
        d = d1;
        // The downward loop subtracts before adding, so its last mark can fall at or below min.
        // With min 5, max 97 and step 20, the anchor 60 gives 40, 20 and then 0.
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
        // The upward and downward loops add values out of order, so the array is sorted before it
        // is returned.
        Array.Sort(ap);
        return ap;
    }

    /// <summary>
    /// Writes every sheet in grid into the single file at filepath, one after another with no
    /// separator, after putting the file name in the window title and passing the path to addFile.
    /// Each sheet is cut to the bounding box of its non-null cells, so empty leading and trailing
    /// rows and columns are dropped.
    /// </summary>
    private void saveCSV()
    {
        FileInfo f = new FileInfo(filepath);
        this.Text = "XSheet - " + f.Name;
        addFile(filepath);
        StringBuilder sb = new StringBuilder();
        for (int k = 0; k < grid.Length; k++)
        {
            // The value -1 means no filled cell has been found yet. The first non-null cell sets
            // all four bounds and later cells widen them, so values at column 1 row 2 and column 3
            // row 0 give a 3 by 3 block of columns 1 to 3 and rows 0 to 2.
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
            // A sheet with no non-null cell leaves ci2 at -1 and adds nothing to the file.
            if (ci2 == -1)
                continue;
            for (int ri = ri1; ri <= ri2; ri++)
            {
                StringBuilder rbuilder = new StringBuilder();
                for (int ci = ci1; ci <= ci2; ci++)
                {
                    // Null cells inside the box become empty fields, because concatenating null
                    // with a string yields the string unchanged.
                    string s = "" + dgv[ci, ri].Value;
                    // Quotes are doubled first, then the field is wrapped in quotes if it holds a
                    // comma, a quote or a newline. The value He said "hi" is therefore written as
                    // "He said ""hi""".
                    s = s.Replace("\"", "\"\"");
                    if (s.IndexOf(",") >= 0 || s.IndexOf("\"") >= 0 || s.IndexOf("\n") >= 0)
                        s = "\"" + s + "\"";
                    rbuilder.Append(s + ",");
                }
                String rs = rbuilder.ToString();
                // Every field is followed by a comma, so the last character is cut off. The box is
                // always at least one column wide, so the string is never empty here.
                rs = rs.Substring(0, rs.Length - 1);
                // Rows end with a bare \n rather than the platform line break.
                sb.Append(rs + "\n");
            }
        }
        // The whole text replaces any existing file in one write, encoded as UTF-8 without a byte
        // order mark.
        File.WriteAllText(filepath, sb.ToString());
    }
}
