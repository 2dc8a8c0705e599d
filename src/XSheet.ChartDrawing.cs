/*
 * Validates the chart dialog's settings, reads a block of cells from the selected sheet and
 * renders a line, bar or pie chart into a new bitmap shown in the plot control. For line and bar
 * charts, each selected column is a series over a domain taken from another column or from the row
 * numbers. The rows are sorted by that domain, padded data ranges are set up, and everything is
 * drawn against the frame fixed by the margins bx1, bx2, by1 and by2. For pie charts, each column
 * is one pie and its rows are the slices. When a name is given, the settings are stored as a
 * ChartArgs in owner.chartlist, replacing any entry with the same name.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Design;
using System.Drawing.Printing;
using System.Collections;
using System.Windows.Forms;
using Microsoft.Win32;
using HtmlAgilityPack;
using LumenWorks.Framework.IO.Csv;

public partial class XSheet : Form
{
    // Chart command form //
    private sealed partial class ChartDialog
    {
    /// <summary>
    /// Each bad input shows a message box and returns before anything is drawn or saved. The margin
    /// fields hold left (bx1), right (bx2), top (by1) and bottom (by2) widths in pixels. The right
    /// margin leaves room for the legend, and the bottom one holds the vertical x labels.
    /// </summary>
    public void DrawChart(object sender, EventArgs e)
    {
        if (sheetbox.SelectedIndex == - 1)
        {
            MessageBox.Show("Sheet is not selected!", "Error");
            return;
        }
        DataGridView grid = owner.grid[sheetbox.SelectedIndex];
        int row1=-1;
        int row2=-1;
        int col1=-1;
        int col2=-1;
        double xmin=-1;
        double xmax=-1;
        double ymin=-1;
        double ymax=-1;
        bool isxmin=true;
        bool isxmax=true;
        bool isymin=true;
        bool isymax=true;
        double[,] indata=null;
        double[] outdata=null;
        // The margins are reset on every call because the pie branch narrows bx1 and by2.
        bx1 = 20;
        bx2 = 150;
        by1 = 25;
        by2 = 100;
        if (rb_line.Checked || rb_bar.Checked)
        {
        if (col1box.SelectedIndex == - 1) 
        {
            MessageBox.Show("First data column is not selected!", "Error");
            return;
        }
        if (col2box.SelectedIndex == - 1) 
        {
            MessageBox.Show("Last data column is not selected!", "Error");
            return;
        }
        // The combo indices are used directly as grid column indices. A reversed selection is
        // swapped, so col1 <= col2 from here on.
        col1 = col1box.SelectedIndex;
        col2 = col2box.SelectedIndex;
        if (col1 > col2)
        {
            int t = col1;
            col1 = col2;
            col2 = t;
        }
        // A domain column is only used for line charts; bar charts always use the row numbers, so
        // domaincol stays -1 for them.
        int domaincol=-1;
        if (cb_domain.Checked && rb_line.Checked)
        {
            if (domainbox.SelectedIndex == - 1) 
            {
                MessageBox.Show("Domain column is not selected!", "Error");
                return;
            }
            domaincol = domainbox.SelectedIndex;
        }
        if (! int.TryParse(row1box.Text, out row1))
        {
            MessageBox.Show("First data row must be an integer!", "Error");
            return;
        }
        if (! int.TryParse(row2box.Text, out row2))
        {
            MessageBox.Show("Last data row must be an integer!", "Error");
            return;
        }
        // The row boxes are 1-based, as shown to the user; decrementing gives grid row indices
        // that are then bounds-checked against RowCount.
        row1 --;
        row2 --;
        if ((row1 < 0) || (row1 >= grid.RowCount))
        {
            MessageBox.Show("Invalid first row specified!", "Error");
            return;
        }
        if ((row2 < 0) || (row2 >= grid.RowCount))
        {
            MessageBox.Show("Invalid last row specified!", "Error");
            return;
        }
        if (row1 > row2)
        {
            int t = row1;
            row1 = row2;
            row2 = t;
        }
        // A blank limit box means "derive this limit from the data". Bar charts ignore both Y
        // limit boxes and take their Y range from the data.
        if ((x1box.Text == null) || (x1box.Text.Length == 0)) isxmin = false;
        if ((x2box.Text == null) || (x2box.Text.Length == 0)) isxmax = false;
        if (rb_bar.Checked || (y1box.Text == null) || (y1box.Text.Length == 0)) isymin = false;
        if (rb_bar.Checked || (y2box.Text == null) || (y2box.Text.Length == 0)) isymax = false;
        if (isxmin && (! double.TryParse(x1box.Text, out xmin)))
        {
            MessageBox.Show("X min must be a number!", "Error");
            return;
        }
        if (isxmax && (! double.TryParse(x2box.Text, out xmax)))
        {
            MessageBox.Show("X max must be a number!", "Error");
            return;
        }
        if (isymin && (! double.TryParse(y1box.Text, out ymin)))
        {
            MessageBox.Show("Y min must be a number!", "Error");
            return;
        }
        if (isymax && (! double.TryParse(y2box.Text, out ymax)))
        {
            MessageBox.Show("Y max must be a number!", "Error");
            return;
        }
        if (isxmin && isxmax && (xmin > xmax))
        {
            MessageBox.Show("X min must be less than X max!", "Error");
            return;
        }
        if (isymin && isymax && (ymin > ymax))
        {
            MessageBox.Show("Y min must be less than Y max!", "Error");
            return;
        }
        // indata is indexed [column offset, row offset]. Example: columns 2..4 and rows 5..9 give
        // a 3 x 5 array, with cell (3,7) at [1,2].
        indata = new double[col2 - col1 + 1, row2 - row1 + 1];
        outdata = new double[row2 - row1 + 1];
        for (int i = col1; i <= col2; i ++)
            for (int j = row1; j <= row2; j ++)
            {
                double val = -1;
                // Concatenating with "" turns a null cell into an empty string, which fails to
                // parse and is stored as 0, like any other non-numeric cell.
                if (double.TryParse("" + grid[i, j].Value, out val))
                    indata[i - col1, j - row1] = val;
                else
                    indata[i - col1, j - row1] = 0;
            }
        if (domaincol >= 0)
        {
            for (int j = row1; j <= row2; j ++)
            {
                double val = -1;
                if (double.TryParse("" + grid[domaincol, j].Value, out val))
                    outdata[j-row1] = val;
                else
                    outdata[j-row1] = 0;
            }
        }
        else
        {
            // Without a domain column, the x value of each row is its 1-based row number, so rows
            // 5..9 plot at x = 5..9.
            for (int j = row1; j <= row2; j ++)
                outdata[j-row1] = j + 1;
        }
        // The domain column becomes an offset within indata, so the loops can skip it by comparing
        // with i. When there is no domain column, or it lies outside col1..col2, the value matches
        // no offset and nothing is skipped.
        domaincol -= col1;
        // d_xmin and d_ymax are fields while d_xmax and d_ymin are locals. Starting each at the
        // opposite extreme lets the first compared value replace it.
        d_xmin = double.MaxValue;
        double d_xmax = double.MinValue;
        double d_ymin = double.MaxValue;
        d_ymax = double.MinValue;
        for (int i = 0; i < col2 - col1 + 1; i ++)
            for (int j = 0; j < row2 - row1 + 1; j ++)
                if (domaincol != i)
                {
                    if (indata[i, j] < d_ymin) d_ymin = indata[i, j];
                    if (indata[i, j] > d_ymax) d_ymax = indata[i, j];
                }
        for (int j = 0; j < row2 - row1 + 1; j ++)
        {
            if (outdata[j] < d_xmin) d_xmin = outdata[j];
            if (outdata[j] > d_xmax) d_xmax = outdata[j];
        }
        string[] outdata1 = null;
        // Here the label column supplies one text per data row, drawn under the x axis in place of
        // numeric tick values.
        if (cb_xlabel.Checked)
        {
            if (xlabelbox.SelectedIndex == - 1) 
            {
                MessageBox.Show("Label column is not selected!", "Error");
                return;
            }
            int labelcol = xlabelbox.SelectedIndex;
            outdata1 = new string[outdata.Length];
            for (int i = 0; i < outdata1.Length; i ++)
                outdata1[i] = "" + grid[labelcol, i + row1].Value;
        }
        // sort the domain
        double[,] indata1 = new double[col2 - col1 + 1, row2 - row1 + 1];
        int[] map = new int[row2 - row1 + 1];
        for (int i = 0; i < map.Length; i ++) map[i] = i;
        // Sorting the domain values carries the row order along in map, so each data column can be
        // reordered to match; lines are then drawn left to right instead of zigzagging back along
        // x. The labels of a label column are sorted along with a copy of the domain values.
        if (outdata1 != null) Array.Sort((double[])outdata.Clone(), outdata1);
        // Sorting outdata with map as the items array leaves map[j] holding the original row
        // offset of the j-th smallest domain value. Example: outdata {3,1,2} becomes {1,2,3} with
        // map {1,2,0}.
        Array.Sort(outdata, map);
        for (int i = 0; i <= col2 - col1; i ++)
            for (int j = 0; j <= row2 - row1; j ++)
            {
                // The columns are copied into a new array because reordering indata in place would
                // overwrite values still to be read.
                indata1[i, j] = indata[i, map[j]];
            }
        indata = indata1;

        // Example: x data 1..10 gives d_xrange 9. A line chart pads 10% on each side, giving
        // 0.1..10.9. A bar chart pads 5% on the left and 20% on the right, giving 0.55..11.8. The
        // extra space on the right is for the bars drawn to the right of each x position.
        d_xrange = d_xmax - d_xmin;
        d_yrange = d_ymax - d_ymin;
        d_ymin -= 0.1 * d_yrange;
        d_ymax += 0.1 * d_yrange;
        if (rb_line.Checked)
        {
            d_xmin -= 0.1 * d_xrange;
            d_xmax += 0.1 * d_xrange;
        }
        else
        {
            d_xmax += 0.2 * d_xrange;
            d_xmin -= 0.05 * d_xrange;
        }
        // User limits replace the padded values, not the raw data extremes.
        if (isxmin) d_xmin = xmin;
        if (isxmax) d_xmax = xmax;
        if (isymin) d_ymin = ymin;
        if (isymax) d_ymax = ymax;
        // Bars rise from the zero baseline, so the bar Y range always includes 0 when all data is
        // positive.
        if (rb_bar.Checked && (d_ymin > 0)) d_ymin = 0;
        // The ranges are recomputed because the padding and overrides moved the limits. A zero
        // range would make every later pixel formula divide by zero, so the check follows
        // immediately.
        d_xrange = d_xmax - d_xmin;
        d_yrange = d_ymax - d_ymin;
        if ((d_xmin == d_xmax) || (d_ymin == d_ymax))
        {
            MessageBox.Show("The data is singular! Check the data set", "Error");
            return;
        }
        // Saving happens before drawing, so the settings are stored even if a later step returns
        // early.
        if ((tb_name.Text != null) && (tb_name.Text.Length > 0))
        {
            ChartArgs v = new ChartArgs();
            if (rb_line.Checked) v.type = ChartArgs.Line; else v.type = ChartArgs.Bar;
            v.name = tb_name.Text;
            v.col1 = col1;
            v.row1 = row1;
            v.col2 = col2;
            v.row2 = row2;
            v.sheet = sheetbox.SelectedIndex;
            // Only limits the user typed are stored, so a reload derives the others from the data
            // again.
            if (isxmin) {v.isxmin = true; v.xmin = d_xmin;}
            if (isxmax) {v.isxmax = true; v.xmax = d_xmax;}
            if (isymin) {v.isymin = true; v.ymin = d_ymin;}
            if (isymax) {v.isymax = true; v.ymax = d_ymax;}
            // Adding col1 back restores the absolute column index, or -1 when no domain column was
            // chosen.
            v.domaincol = domaincol + col1;
            if (outdata1 != null) v.labelcol = xlabelbox.SelectedIndex;
            v.title = tb_title.Text;
            v.xlabel = tb_xlabel.Text;
            v.ylabel = tb_ylabel.Text;
            v.xaxis = cb_xaxis.Checked;
            v.yaxis = cb_yaxis.Checked;
            v.grid = cb_grid.Checked;
            v.style1 = "" + style1box.SelectedItem; v.style1idx = style1box.SelectedIndex;
            v.style2 = "" + style2box.SelectedItem; v.style2idx = style2box.SelectedIndex;
            v.colors = new Color[scolors.Length];
            for (int i = 0; i < scolors.Length; i ++) v.colors[i] = scolors[i];
            v.labels = new string[slabels.Length];
            for (int i = 0; i < slabels.Length; i ++) v.labels[i] = "" + slabels[i];
            // A new name is appended to both the chart list and the name combo. An existing name
            // overwrites the first list entry with that name, matched against tb_name.Text, with a
            // clone of the new settings.
            if (! namebox.Items.Contains(v.name))
            {
                owner.chartlist.Add(v);
                namebox.Items.Add(v.name);
                namebox.SelectedItem = v.name;
            }
            else
            {
                int idx = -1;
                for (int i = 0; i < owner.chartlist.Count; i ++)
                {
                    ChartArgs v1 = (ChartArgs)owner.chartlist[i];
                    if (v1.name.Equals(tb_name.Text)) {idx = i; break;}
                }
                if (idx >= 0)
                    owner.chartlist[idx] = v.Clone();
            }
        }
        plot.Size = owner.chartframe.Size;
        // The bitmap is smaller than the chart frame by fixed amounts on each axis. All later
        // pixel positions are computed from this image's size.
        plot.Image = new Bitmap(owner.chartframe.Width-10, owner.chartframe.Height-75);
        img = plot.Image;
        Graphics g1 = Graphics.FromImage(img);
        g1.Clear(Color.White);
        // The frame spans x from bx1 to Width-bx2 and y from by1 to Height-by2. Every data
        // position below maps into this box.
        g1.DrawRectangle(new Pen(Color.Black), bx1, by1, img.Width - bx1 - bx2,
            img.Height - by1 - by2);
        // The format strings depend on the final ranges: no decimals above 1000, three decimals
        // above 1, and the default formatting otherwise. They are kept in fields after this call
        // returns.
        fstrx = "{0}";
        fstry = "{0}";
        if (d_xrange > 1000) fstrx = "{0:0.}";
        else if (d_xrange > 1) fstrx = "{0:0.000}";
        if (d_yrange > 1000) fstry = "{0:0.}";
        else if (d_yrange > 1) fstry = "{0:0.000}";
        // The previous handler is detached before a new one is attached, so redrawing never stacks
        // several ShowCoordinates handlers on the plot.
        plot.MouseMove -= mouser;
        mouser = new MouseEventHandler(ShowCoordinates);
        plot.MouseMove += mouser;
        Pen aPen = new Pen(Color.Black);
        Brush fBrush = new SolidBrush(Color.Black);
        // One tick mark is requested for roughly every 30 pixels of plot width or height.
        int xcnt = (img.Width - bx1 - bx2)/30;
        int ycnt = (img.Height - by1 - by2)/30;
        double[] xmarks = owner.getMarks(d_xmin, d_xmax, xcnt);
        double[] ymarks = owner.getMarks(d_ymin, d_ymax, ycnt);
        // ruled lines
        if (cb_grid.Checked)
        {
            Pen gPen = new Pen(Color.FromArgb(190, 190, 126));
            for (int i = 0; i < xmarks.Length; i ++)
            {
                // The x mapping is (x - d_xmin)/d_xrange * plotWidth + bx1. Example: d_xmin 0,
                // d_xrange 10, plotWidth 300 and bx1 20 put x = 5 at pixel 170.
                double xpx = (xmarks[i] - d_xmin)/d_xrange * (img.Width - bx1 - bx2)+bx1;
                g1.DrawLine(gPen, (float)xpx, by1, (float)xpx, img.Height-by2);
            }
            for (int i = 0; i < ymarks.Length; i ++)
            {
                // Y is inverted: d_ymax maps to by1 at the top of the frame and d_ymin to the
                // bottom edge.
                double ypx = (d_ymax - ymarks[i])/d_yrange * (img.Height - by1 - by2)+by1;
                g1.DrawLine(gPen, bx1, (float)ypx, img.Width-bx2, (float)ypx);
            }
        }
        // Y axis
        if (cb_yaxis.Checked)
        {
            // An axis is drawn only where zero falls strictly inside the frame; otherwise it is
            // left out.
            double xpx = (0 - d_xmin)/d_xrange * (img.Width - bx1 - bx2)+bx1;
            if ((xpx > bx1) && (xpx < img.Width - bx2)) 
                g1.DrawLine(aPen, (int)xpx, by1, (int)xpx, img.Height-by2);
        }
        // X axis
        if (cb_xaxis.Checked)
        {
            double ypx = (d_ymax - 0)/d_yrange * (img.Height - by1 - by2)+by1;
            if ((ypx > by1) && (ypx < img.Height - by2)) 
                g1.DrawLine(aPen, bx1, (int)ypx, img.Width-bx2, (int)ypx);
        }
        int style1 = -1;
        int style2 = -1;
        int lastx = -1;
        int lasty = -1;
        bool dr = false;
        if (rb_line.Checked)
        {
            // Style names map to small codes. A name that matches none leaves the code at -1,
            // which draws no markers (style2) or no connecting lines (style1).
            if (style2box.SelectedItem.Equals("Circle")) style2 = 0;
            else if (style2box.SelectedItem.Equals("Filled Circle")) style2 = 1;
            else if (style2box.SelectedItem.Equals("Square")) style2 = 2;
            else if (style2box.SelectedItem.Equals("Filled Square")) style2 = 3;
            else if (style2box.SelectedItem.Equals("Triangle")) style2 = 4;
            else if (style2box.SelectedItem.Equals("Filled Triangle")) style2 = 5;
            if (style1box.SelectedItem.Equals("Solid Line")) style1 = 0;
            else if (style1box.SelectedItem.Equals("Dashed Line")) style1 = 1;
            // plot the data
            float[] Pattern = new float[] { 5, 4 };
            for (int i = 0; i <= col2 - col1; i ++)
            {
                // The domain column supplies the x values, so it is not plotted as a series
                // itself.
                if (i == domaincol) continue;
                // dr is cleared for each series so that its first point is not joined to the last
                // point of the previous series through lastx and lasty.
                dr = false;
                for (int j = 0; j <= row2 - row1; j ++)
                {
                    double data = indata[i, j];
                    double xpx = (outdata[j] - d_xmin)/d_xrange * 
                        (img.Width - bx1 - bx2)+bx1;
                    double ypx = (d_ymax - data)/d_yrange * 
                        (img.Height - by1 - by2)+by1;
                    if (! dr) dr = true; 
                    else if (style1 >= 0)
                    {
                        // Series colors are indexed by absolute column, so scolors and slabels
                        // follow the sheet's columns, not the selection.
                        Pen dPen = new Pen(scolors[i + col1]);
                        if (style1 == 1)
                        {
                            dPen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                            dPen.DashPattern = Pattern;
                        }
                        g1.DrawLine(dPen, lastx, lasty, (int)xpx, (int)ypx);
                    }
                    if (style2 == 0) g1.DrawEllipse(new Pen(scolors[i + col1]), (int)xpx - 2, 
                        (int)ypx - 2, 4, 4);
                    else if (style2 == 1) g1.FillEllipse(new SolidBrush(scolors[i + col1]), (int)xpx - 2, 
                        (int)ypx - 2, 4, 4);
                    else if (style2 == 2) g1.DrawRectangle(new Pen(scolors[i + col1]), (int)xpx - 2, 
                        (int)ypx - 2, 4, 4);
                    else if (style2 == 3) g1.FillRectangle(new SolidBrush(scolors[i + col1]), (int)xpx - 2, 
                        (int)ypx - 2, 4, 4);
                    else if (style2 == 4 || style2 == 5)
                    {
                        // A small triangle is built around the point, with its apex 4 pixels above
                        // the point and its base corners 2 pixels below.
                        Point[] points = {new Point((int)xpx - 3, (int)ypx + 2), 
                                          new Point((int)xpx, (int)ypx - 4),
                                          new Point((int)xpx + 4, (int)ypx + 2)};
                        if (style2 == 4) g1.DrawPolygon(new Pen(scolors[i + col1]), points);
                        else g1.FillPolygon(new SolidBrush(scolors[i + col1]), points);
                    }
                    lastx = (int)xpx;
                    lasty = (int)ypx;
                }
            }
        }
        // Bar plot
        else
        {
            if (style1box.SelectedItem.Equals("Filled")) style1 = 0;
            else if (style1box.SelectedItem.Equals("Outline")) style1 = 1;
            else if (style1box.SelectedItem.Equals("Etched")) style1 = 2;
            else if (style1box.SelectedItem.Equals("Fade In")) style1 = 3;
            else if (style1box.SelectedItem.Equals("Fade Out")) style1 = 4;
            else if (style1box.SelectedItem.Equals("Lines")) style1 = 5;
            // base line
            double zero = Math.Round(d_ymax/d_yrange * (img.Height - by1 - by2)+by1);
            // single-bar width
            double width = 0.8 * ((img.Width - bx1 - bx2)/(col2 - col1+1)/(row2 - row1+1));
            if (width < 1) width = 1;
            LinearGradientBrush brush = null;
            for (int i = 0; i <= col2 - col1; i ++)
            {
                for (int j = 0; j <= row2 - row1; j ++)
                {
                    double data = indata[i, j];
                    // Each column's bar is shifted right by (width+1) times its offset, so the
                    // bars for one x value sit side by side.
                    double xpx = Math.Round((outdata[j] - d_xmin)/d_xrange * 
                        (img.Width - bx1 - bx2)+bx1 + (width+1) * i);
                    double ypx1 = Math.Round((d_ymax - data)/d_yrange * 
                        (img.Height - by1 - by2)+by1);
                    double ypx2 = zero;
                    // For negative values the bar hangs below the baseline. Swapping keeps ypx1 as
                    // the top so the rectangle height stays positive.
                    if (data < 0)
                    {
                        double t = ypx1;
                        ypx1 = ypx2;
                        ypx2 = t;
                    }
                    // A bar of zero height, such as a value of 0, draws nothing.
                    if (ypx1 == ypx2) continue;
                    Rectangle rect = 
                        new Rectangle((int)xpx,(int)ypx1,(int)width,(int)(ypx2-ypx1));
                    if (style1 == 0) 
                        g1.FillRectangle(new SolidBrush(scolors[i + col1]),rect);
                    else if (style1 == 2) 
                        g1.FillRectangle(new System.Drawing.Drawing2D.HatchBrush(System.Drawing.Drawing2D.HatchStyle.ForwardDiagonal, 
                            scolors[i + col1], Color.White),rect);
                    else if (style1 == 3)  
                    {
                        // Fade In puts the series color at the bar's value end and white at the
                        // baseline. The negative case swaps the points to keep that, because ypx1
                        // and ypx2 were swapped above.
                        Point p1 = new Point((int)xpx, (int)ypx1);
                        Point p2 = new Point((int)xpx, (int)ypx2);
                        if (data < 0)
                        {
                            p1 = new Point((int)xpx, (int)ypx2);
                            p2 = new Point((int)xpx, (int)ypx1);
                        }
                        brush = new LinearGradientBrush(p1, p2, scolors[i + col1], Color.White);
                        g1.FillRectangle(brush,rect);
                    }
                    else if (style1 == 4)  
                    {
                        // Fade Out is the reverse: white at the value end and the color at the
                        // baseline.
                        Point p1 = new Point((int)xpx, (int)ypx1);
                        Point p2 = new Point((int)xpx + 1, (int)ypx2);
                        if (data < 0)
                        {
                            p1 = new Point((int)xpx, (int)ypx2);
                            p2 = new Point((int)xpx + 1, (int)ypx1);
                        }
                        brush = new LinearGradientBrush(p1, p2, Color.White, scolors[i + col1]);
                        g1.FillRectangle(brush,rect);
                    }
                    else if (style1 == 5)
                    {
                        g1.DrawLine(new Pen(scolors[i + col1]), (int)xpx, (int)ypx1, (int)xpx, (int)ypx2);
                    }
                    // Outline bars and the hatched Etched bars both get a colored border.
                    if ((style1 == 1) || (style1 == 2)) 
                        g1.DrawRectangle(new Pen(scolors[i + col1]),rect);
                }
            }
            // For bar charts, the zero baseline is drawn whatever the X axis checkbox says, again
            // only when it lies inside the frame.
            double zeropx = (d_ymax - 0)/d_yrange * (img.Height - by1 - by2)+by1;
            if ((zeropx > by1) && (zeropx < img.Height - by2)) 
                g1.DrawLine(aPen, bx1, (int)zeropx, img.Width-bx2, (int)zeropx);
        }
        // scales
        for (int i = 0; i < ymarks.Length; i ++)
        {
            // Shifting up 6 pixels roughly centers the label text on its tick, which is drawn just
            // inside the left frame edge.
            double ypx = (d_ymax - ymarks[i])/d_yrange * (img.Height - by1 - by2)+by1-6;
            g1.DrawString(string.Format("{0:G5}", ymarks[i]), 
                font1, fBrush, bx1+2, (float)ypx);
        }
        // These four rectangles whiten the margins and hide any lines, markers or bars that ran
        // outside the frame because of user limits or bar offsets. The +1 on the bottom and right
        // ones keeps the frame's own border lines visible. Because of this order, everything meant
        // for the margins is drawn after the fill.
        Rectangle[] wrect = 
            {new Rectangle(0, 0, img.Width, by1), 
             new Rectangle(0, 0, bx1, img.Height),
             new Rectangle(0, img.Height - by2 + 1, img.Width, by2),
             new Rectangle(img.Width - bx2 + 1, 0, bx2, img.Height)};
        g1.FillRectangles(new SolidBrush(Color.White), wrect);
        StringFormat sf = new StringFormat(StringFormatFlags.DirectionVertical);
        // Without a label column the x ticks get numeric labels. With one, each data row's label
        // is written at its sorted domain position, read vertically in the bottom margin.
        if (outdata1 == null)
        {
            for (int i = 0; i < xmarks.Length; i ++)
            {
                double xpx = (xmarks[i] - d_xmin)/d_xrange * 
                    (img.Width - bx1 - bx2)+bx1-7;
                if ((xpx > bx1) && (xpx < img.Width - bx2)) 
                    g1.DrawString(string.Format("{0:G5}", xmarks[i]), font1, fBrush, (float)xpx, 
                        img.Height - by2, sf);
            }
        }
        else
        {
            for (int i = 0; i < outdata1.Length; i ++)
            {
                double xpx = (outdata[i] - d_xmin) / d_xrange * 
                        (img.Width - bx1 - bx2)+bx1;
                if ((xpx > bx1) && (xpx < img.Width - bx2)) 
                    g1.DrawString(outdata1[i], font2, fBrush, (float)xpx, 
                        img.Height - by2, sf);
            }
        }
        // The Y label is written vertically in the left margin, starting at the top of the frame.
        g1.DrawString(tb_ylabel.Text, font2, fBrush, 2, by1, sf);
        // The title is centered over the frame's width, not the whole image, by measuring it in
        // font3.
        SizeF sz2 = g1.MeasureString(tb_title.Text, font3);
        int len = (int)sz2.Width;
        g1.DrawString(tb_title.Text, font3, fBrush,
            (img.Width - bx1 - bx2 - len)/2+bx1,3);
        sz2 = g1.MeasureString(tb_xlabel.Text, font2);
        len = (int)sz2.Width;
        g1.DrawString(tb_xlabel.Text, font2, fBrush,
            img.Width - bx2 - len - 5, img.Height - by2 - 15);
        // The legend stacks a 10 x 10 color swatch and its label in the right margin, 12 pixels
        // per entry, one for each selected column.
        for (int i = 0; i <= col2 - col1; i ++)
        {
            g1.FillRectangle(new SolidBrush(scolors[i + col1]), 
                img.Width - bx2 + 5, by1 + i * 12, 10, 10);
            g1.DrawString(slabels[i + col1], font1, fBrush, 
                img.Width - bx2 + 17, by1 + i * 12 - 2);
        }
        // This selects the dialog's second tab page, showing the new chart.
        tabchart.SelectedIndex = 1;
        }
        else if (rb_pie.Checked)                      // pie chart
        {
        // Pies use narrower left and bottom margins; the top and right margins stay at the values
        // set above for the title and legend.
        bx1 = 5;
        by2 = 5;
        if (col1box.SelectedIndex == - 1) 
        {
            MessageBox.Show("First data column is not selected!", "Error");
            return;
        }
        if (col2box.SelectedIndex == - 1) 
        {
            MessageBox.Show("Last data column is not selected!", "Error");
            return;
        }
        col1 = col1box.SelectedIndex;
        col2 = col2box.SelectedIndex;
        if (col1 > col2)
        {
            int t = col1;
            col1 = col2;
            col2 = t;
        }
        if (! int.TryParse(row1box.Text, out row1))
        {
            MessageBox.Show("First data row must be an integer!", "Error");
            return;
        }
        if (! int.TryParse(row2box.Text, out row2))
        {
            MessageBox.Show("Last data row must be an integer!", "Error");
            return;
        }
        row1 --;
        row2 --;
        if ((row1 < 0) || (row1 >= grid.RowCount))
        {
            MessageBox.Show("Invalid first row specified!", "Error");
            return;
        }
        if ((row2 < 0) || (row2 >= grid.RowCount))
        {
            MessageBox.Show("Invalid last row specified!", "Error");
            return;
        }
        if (row1 > row2)
        {
            int t = row1;
            row1 = row2;
            row2 = t;
        }
        int labelrow = -1;
        if (cb_xlabel.Checked) 
        {
        // The label row box is 1-based, as for the data rows. When labels are off, labelrow goes
        // from -1 to -2, so xlabels stays null.
        if (! int.TryParse(piebox.Text, out labelrow))
        {
            MessageBox.Show("Label row must be an integer!", "Error");
            return;
        }
        }
        labelrow --;
        if (cb_xlabel.Checked && ((labelrow < 0) || (labelrow >= grid.RowCount)))
        {
            MessageBox.Show("Label row is invalid!", "Error");
            return;
        }
        string[] xlabels = null;
        if (labelrow >= 0)
        {
            xlabels = new string[col2-col1+1];
            // Each pie's title text comes from its column's cell in the label row.
            for (int i = col1; i <= col2; i ++) xlabels[i-col1] = "" + grid[i, labelrow].Value;
        }
        if ((tb_name.Text != null) && (tb_name.Text.Length > 0))
        {
            ChartArgs v = new ChartArgs();
            v.type = ChartArgs.Pie;
            v.name = tb_name.Text;
            v.col1 = col1;
            v.row1 = row1;
            v.col2 = col2;
            v.row2 = row2;
            v.sheet = sheetbox.SelectedIndex;
            // Pie charts have no axis limits, so the local limit flags are cleared.
            isxmin = false;
            isymin = false;
            isxmax = false;
            isymax = false;
            v.domaincol = -1;
            if (xlabels != null) v.labelrow = labelrow;
            v.title = tb_title.Text;
            v.xlabel = tb_xlabel.Text;
            v.ylabel = tb_ylabel.Text;
            v.style1 = "" + style1box.SelectedItem; v.style1idx = style1box.SelectedIndex;
            v.style2 = "" + style2box.SelectedItem; v.style2idx = style2box.SelectedIndex;
            v.colors = new Color[scolors.Length];
            for (int i = 0; i < scolors.Length; i ++) v.colors[i] = scolors[i];
            v.labels = new string[slabels.Length];
            for (int i = 0; i < slabels.Length; i ++) v.labels[i] = "" + slabels[i];
            if (! namebox.Items.Contains(v.name))
            {
                owner.chartlist.Add(v);
                namebox.Items.Add(v.name);
                namebox.SelectedItem = v.name;
            }
            else
            {
                // An existing name is replaced by the new settings object itself. Every match is
                // checked, so the last entry with that name is the one overwritten.
                int idx1 = -1;
                for (int i = 0; i < owner.chartlist.Count; i ++)
                    if (((ChartArgs)owner.chartlist[i]).name.Equals(v.name)) idx1 = i;
                if (idx1 >= 0)
                    owner.chartlist[idx1] = v;
            }
        }
        Pen aPen = new Pen(Color.Black);
        plot.Size = owner.chartframe.Size;
        plot.Image = new Bitmap(owner.chartframe.Width-15, owner.chartframe.Height-98);
        Image img1 = plot.Image;
        Graphics g1 = Graphics.FromImage(img1);
        g1.Clear(Color.White);
        g1.DrawRectangle(aPen, bx1, by1, img1.Width - bx1 - bx2,
            img1.Height - by1 - by2);
        // The pie count limit is checked after saving and after the blank frame is drawn.
        int cnt = col2-col1+1;
        if (cnt > 16) 
        {
            MessageBox.Show("Number of columns for a pie chart must not be greater than 16!", "Error");
            return;
        }
        // getPieBounds gets the pie count and the frame's size and origin, and returns an array
        // indexed by pie. The radius comes from the first rectangle's width and is used for every
        // pie.
        Rectangle[] rects = owner.getPieBounds(cnt, 
            img1.Width - bx1 - bx2,
            img1.Height - by1 - by2,bx1,by1);
        double[,] data = new double[col2-col1+1, row2-row1+1];
        int rad = rects[0].Width/2;
        Brush fBrush = new SolidBrush(Color.Black);
        for (int i=col1; i<=col2; i ++)
        {
            double sum =0;
            for (int j=row1; j<=row2; j ++)
            {
                double val = -1;
                // Unparseable cells count as 0 and add nothing to the pie's total.
                if (! double.TryParse("" + grid[i, j].Value, out val)) val = 0;
                data[i-col1, j-row1] = val;
                sum += val;
            }
            int x1 = rects[i-col1].X + rad;
            int y1 = rects[i-col1].Y + rad;
            // A column whose values add up to 0 is shown as an empty circle, because the slice
            // angles would divide by zero.
            if (sum == 0) 
            {
                g1.DrawEllipse(aPen, rects[i-col1]);
                continue;
            }
            double angle = 0;
            if (xlabels != null)
            {
                int w = (int)g1.MeasureString(xlabels[i-col1], font2).Width;
                g1.DrawString(xlabels[i-col1], font2, fBrush, x1-w/2, y1-rad-16);
            }
            int style1 = 0;
            if (style1box.SelectedItem.Equals("Etched")) style1 = 1;
            else if (style1box.SelectedItem.Equals("Fade In")) style1 = 2;
            else if (style1box.SelectedItem.Equals("Fade Out")) style1 = 3;
            for (int j=0; j<=row2-row1; j ++)
            {
                // Each slice's angle is its share of the column total. Example: values 1, 1 and 2
                // (sum 4) give π/2, π/2 and π.
                double ang = 2 * Math.PI * data[i-col1, j]/sum;
                // Slice colors follow the row offset j, not the column, so the same row has the
                // same color in every pie.
                Brush brush = new SolidBrush(scolors[j]);
                if (style1 == 1) 
                    brush = 
                        new System.Drawing.Drawing2D.HatchBrush(System.Drawing.Drawing2D.HatchStyle.DarkDownwardDiagonal, 
                        scolors[j], Color.White);
                else if ((style1 == 2) || (style1 == 3))
                {
                    // Fade styles run the gradient from the pie center to the midpoint of the
                    // slice's arc.
                    Point p1 = new Point(x1,y1);
                    Point p2 = new Point((int)(Math.Cos(angle+ang/2)* rad + x1), 
                        (int)(-Math.Sin(angle+ang/2)* rad + y1));
                    if (style1 == 3) 
                        brush = new LinearGradientBrush(p1, p2, scolors[j], Color.White);
                    else 
                        brush = new LinearGradientBrush(p1, p2, Color.White, scolors[j]);
                }
                // The slice is drawn as a polygon: the center, arc points every 0.03 radians, then
                // the exact end point so that adjacent slices meet. Y subtracts the sine because
                // screen y grows downward, so slices run counterclockwise from three o'clock.
                ArrayList points = new ArrayList();
                points.Add(new Point(x1, y1));
                for (double r = angle; r < angle+ang; r+=0.03)
                {
                    points.Add(new Point(x1 +  (int)(rad * Math.Cos(r)), 
                        y1 - (int)(rad * Math.Sin(r))));
                }
                points.Add(new Point(x1 +  (int)(rad * Math.Cos(angle+ang)), 
                    y1 - (int)(rad * Math.Sin(angle+ang))));
                Point[] pnts = new Point[points.Count];
                for (int q=0; q < pnts.Length; q ++)
                    pnts[q] = (Point)points[q];
                g1.FillPolygon(brush, pnts); 
                g1.DrawPolygon(new Pen(scolors[j]), pnts);
                // angle adds up the angles of the drawn slices, so the next slice starts where
                // this one ended.
                angle += ang;
            }
            // A second pass writes each value at 80% of the radius on its slice's middle angle, so
            // the text is drawn over all the filled slices.
            angle = 0;
            for (int j=0; j<=row2-row1; j ++)
            {
                double ang = 2 * Math.PI * data[i-col1, j]/sum;
                g1.DrawString(string.Format("{0:G5}", data[i-col1, j]), font1, fBrush, 
                    (float)(Math.Cos(angle+ang/2) * rad * 0.8 + x1), 
                    (float)(-Math.Sin(angle+ang/2) * rad * 0.8 + y1));
                angle+=ang;
            }
            // The legend, indexed by row, and the title are redrawn at the same places for every
            // pie.
            for (int j=0; j<=row2-row1; j ++)
            {
                g1.FillRectangle(new SolidBrush(scolors[j]), 
                    img1.Width - bx2 + 5, by1 + j * 12, 10, 10);
                g1.DrawString(slabels[j], font1, fBrush, 
                    img1.Width - bx2 + 17, by1 + j * 12 - 2);
            }
            SizeF sz2 = g1.MeasureString(tb_title.Text, font3);
            int len = (int)sz2.Width;
            g1.DrawString(tb_title.Text, font3, fBrush,
                (img1.Width - bx1 - bx2 - len)/2+bx1,3);
        }
        // This selects the chart tab after all pies are drawn; a return above leaves the tab
        // unchanged.
        tabchart.SelectedIndex = 1;
        }
    }
    }
}
