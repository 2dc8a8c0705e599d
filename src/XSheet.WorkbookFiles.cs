/*
 * Saves and restores workbooks. saveFile writes each grid, the default cell style, file
 * properties, script and charts as a line-based text format in which every tag line is followed by
 * its value line. loadFile reads the same lines back by matching each line against the tag names.
 * loadCSV imports a CSV file into the first sheet instead. saveFile and both loaders first set the
 * window title and register filepath in the recent-files menu through addFile, and they share
 * filepath, grid, style0, filesettings, script and chartlist with the rest of the form.
 * showNewFrame builds a cached New workbook dialog, and small helpers add labels and separators to
 * controls.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using LumenWorks.Framework.IO.Csv;
using System.Data;
using System.Diagnostics;
using System.Data.OleDb;
using Microsoft.Win32;
using HtmlAgilityPack;

public partial class XSheet : Form
{
    /// <summary>
    /// Writes the workbook to filepath, with mode choosing how cells are written. Mode 1 writes
    /// each non-empty cell and each cell whose style differs from style0, and styled cells carry
    /// their style lines. Mode 2 writes only non-empty cells, adding style lines where the style
    /// differs. Mode 3 writes non-empty cells without style. Any other mode writes sheet names and
    /// widths but no cells. The savemode entry is stored only when apply is true, and the text is
    /// built in memory and written in one call.
    /// </summary>
    private void saveFile(int mode, bool apply)
    {
        FileInfo fi = new FileInfo(filepath);
        this.Text = "XSheet - " + fi.Name;
        addFile(filepath);

        // Each entry is a tag line followed by one value line; loadFile relies on this by reading
        // arr[i + 1] after each tag it recognises.
        StringBuilder sb = new StringBuilder();
        sb.Append("<xsheet>\n");
        sb.Append("<sheets>\n" + tabcontrol.TabPages.Count + "\n");
        sb.Append("<columns>\n" + grid[0].ColumnCount + "\n");
        // RowCount includes the grid's new-row line, so one less is stored; loadFile passes this
        // count to loadGrid.
        sb.Append("<rows>\n" + (grid[0].RowCount - 1) + "\n");
        // The default style is stored as an alignment code, R,G,B colours and a family,size,style
        // font. Alpha is not kept, so loadFile rebuilds the colours as opaque through
        // Color.FromArgb(r, g, b).
        int align = getAlignment(style0.Alignment);
        Color backcolor = style0.BackColor;
        Color forecolor = style0.ForeColor;
        Font font = style0.Font;
        sb.Append("<alignment>\n" + align + "\n");
        sb.Append("<backcolor>\n" + backcolor.R + "," + backcolor.G + "," + backcolor.B + "\n");
        sb.Append("<forecolor>\n" + forecolor.R + "," + forecolor.G + "," + forecolor.B + "\n");
        sb.Append("<font>\n" + font.FontFamily.Name + "," + font.Size + "," + font.Style + "\n");
        if (apply) sb.Append("<savemode>\n" + mode + "\n");

        // A fresh FileSettings supplies the defaults, and each property is written only when it
        // differs from them. An untouched property is therefore absent from the file, and loadFile
        // leaves that field as it already was.
        FileSettings default_fs = new FileSettings();

        // '>' becomes "#tag#" so that an escaped value line cannot equal a tag line such as
        // "<grid>"; loadFile turns it back into '>'.
        if (!filesettings.Author.Equals(default_fs.Author)) sb.Append("<author>\n" + filesettings.Author.Replace(">", "#tag#") + "\n");
        if (!filesettings.Category.Equals(default_fs.Category)) sb.Append("<category>\n" + filesettings.Category.Replace(">", "#tag#") + "\n");
        if (!filesettings.Comments.Equals(default_fs.Comments)) sb.Append("<comments>\n" + filesettings.Comments.Replace(">", "#tag#") + "\n");
        if (!filesettings.Company.Equals(default_fs.Company)) sb.Append("<company>\n" + filesettings.Company.Replace(">", "#tag#") + "\n");
        if (!filesettings.Keywords.Equals(default_fs.Keywords)) sb.Append("<keywords>\n" + filesettings.Keywords.Replace(">", "#tag#") + "\n");
        if (!filesettings.Subject.Equals(default_fs.Subject)) sb.Append("<subject>\n" + filesettings.Subject.Replace(">", "#tag#") + "\n");
        if (!filesettings.Title.Equals(default_fs.Title)) sb.Append("<title>\n" + filesettings.Title.Replace(">", "#tag#") + "\n");

        for (int k = 0; k < grid.Length; k++)
        {
            DataGridView dgv = grid[k];
            // The sheet name comes from the tab page with the same index as the grid.
            sb.Append("<grid>\n<name>\n" + tabcontrol.TabPages[k].Text + "\n");
            sb.Append("<colwidth>\n");
            // Widths are joined with commas, for example 80,80,120 for three columns. The last
            // width is written separately, so the grid needs at least one column.
            for (int i = 0; i < dgv.ColumnCount - 1; i++) sb.Append(dgv.Columns[i].Width + ",");
            sb.Append(dgv.Columns[dgv.ColumnCount - 1].Width + "\n");

            // A cell record is <cell>, the value, then col,row, optionally followed by four style
            // lines (alignment, back colour, fore colour, font), then </cell>. loadFile tells the
            // two forms apart by whether the line after col,row is </cell>.
            if (mode == 1)
            {
                for (int i = 0; i < dgv.ColumnCount; i++)
                {
                    for (int j = 0; j < dgv.RowCount; j++)
                    {
                        DataGridViewCell c = dgv[i, j];
                        // The grid's new-row line is not part of the sheet (<rows> leaves it out).
                        if (dgv.Rows[j].IsNewRow) continue;
                        String val = "" + c.Value;
                        val = val.Replace(">", "#tag#");
                        // A cell whose style differs from style0 is written with its style even
                        // when it is empty, so the formatting of blank cells is kept in this mode.
                        if (!c.Style.Equals(style0))
                        {
                            DataGridViewCellStyle cs = c.Style;
                            Font f = cs.Font;
                            sb.Append("<cell>\n" + val + "\n" + i + "," + j + "\n" + getAlignment(cs.Alignment) + "\n" + cs.BackColor.R + "," + cs.BackColor.G + "," + cs.BackColor.B + "\n" + cs.ForeColor.R + "," + cs.ForeColor.G + "," + cs.ForeColor.B + "\n" + f.FontFamily.Name + "," + f.Size + "," + f.Style + "\n</cell>\n");
                        }
                        else if (val.Length > 0) sb.Append("<cell>\n" + c.Value + "\n" + i + "," + j + "\n</cell>\n");
                    }
                }
            }
            else if (mode == 2)
            {
                for (int i = 0; i < dgv.ColumnCount; i++)
                {
                    for (int j = 0; j < dgv.RowCount; j++)
                    {
                        DataGridViewCell c = dgv[i, j];
                        String val = "" + c.Value;
                        val = val.Replace(">", "#tag#");
                        // Only non-empty cells are written here, so a styled empty cell loses its
                        // style in this mode.
                        if (val.Length > 0)
                        {
                            DataGridViewCellStyle cs = c.Style;
                            Font f = cs.Font;
                            sb.Append("<cell>\n" + val + "\n" + i + "," + j + "\n");
                            if (!c.Style.Equals(style0)) sb.Append("" + getAlignment(cs.Alignment) + "\n" + cs.BackColor.R + "," + cs.BackColor.G + "," + cs.BackColor.B + "\n" + cs.ForeColor.R + "," + cs.ForeColor.G + "," + cs.ForeColor.B + "\n" + f.FontFamily.Name + "," + f.Size + "," + f.Style + "\n</cell>\n");
                            else sb.Append("</cell>\n");
                        }
                    }
                }
            }
            else if (mode == 3)
            {
                for (int i = 0; i < dgv.ColumnCount; i++)
                {
                    for (int j = 0; j < dgv.RowCount; j++)
                    {
                        DataGridViewCell c = dgv[i, j];
                        String val = "" + c.Value;
                        val = val.Replace(">", "#tag#");
                        // Values only; on load each of these cells gets a copy of style0.
                        if (val.Length > 0) sb.Append("<cell>\n" + c.Value + "\n" + i + "," + j + "\n</cell>\n");
                    }
                }
            }
            sb.Append("</grid>\n");
        }
        // The script is written as one block and keeps its own line breaks. loadFile gathers lines
        // until the one holding </script>.
        if (script.Length > 0)
        {
            sb.Append("<script>\n" + script.Replace(">", "#tag#") + "\n</script>\n");
        }
        // Each chart sits between <chart> and </chart>. loadFile fills a ChartArgs from the tags
        // in between and stores a clone of it at </chart>.
        foreach (ChartArgs a in chartlist)
        {
            sb.Append("<chart>\n");
            sb.Append("<ch:name>\n" + a.name + "\n");
            sb.Append("<ch:sheet>\n" + a.sheet + "\n");
            sb.Append("<ch:type>\n" + a.type + "\n");
            // The range is stored as col1,row1,col2,row2, for example 0,0,2,9.
            sb.Append("<ch:range>\n" + a.col1 + "," + a.row1 + "," + a.col2 + "," + a.row2 + "\n");
            // The axis bounds are written only when their flag is set; loadFile sets the flag
            // again for each bound it reads.
            if (a.isxmin) sb.Append("<ch:xmin>\n" + a.xmin + "\n");
            if (a.isxmax) sb.Append("<ch:xmax>\n" + a.xmax + "\n");
            if (a.isymin) sb.Append("<ch:ymin>\n" + a.ymin + "\n");
            if (a.isymax) sb.Append("<ch:ymax>\n" + a.ymax + "\n");
            sb.Append("<ch:domaincol>\n" + a.domaincol + "\n");
            sb.Append("<ch:labelcol>\n" + a.labelcol + "\n");
            sb.Append("<ch:labelrow>\n" + a.labelrow + "\n");
            sb.Append("<ch:style1idx>\n" + a.style1idx + "\n");
            sb.Append("<ch:style1>\n" + a.style1 + "\n");
            sb.Append("<ch:style2idx>\n" + a.style2idx + "\n");
            sb.Append("<ch:style2>\n" + a.style2 + "\n");
            sb.Append("<ch:title>\n" + a.title + "\n");
            sb.Append("<ch:xlabel>\n" + a.xlabel + "\n");
            sb.Append("<ch:ylabel>\n" + a.ylabel + "\n");
            sb.Append("<ch:xaxis>\n" + a.xaxis + "\n");
            sb.Append("<ch:yaxis>\n" + a.yaxis + "\n");
            sb.Append("<ch:grid>\n" + a.grid + "\n");
            sb.Append("<ch:labels>\n");
            // Only non-empty labels are stored, each as index:text (for example 3:Total). loadFile
            // starts from 700 empty labels and fills only the listed slots.
            for (int i = 0; i < a.labels.Length; i++)
                if (a.labels[i] != null && a.labels[i].Length > 0) sb.Append(i + ":" + a.labels[i] + "\n");
            sb.Append("</ch:labels>\n<ch:colors>\n");
            // A colour is stored as index:R,G,B only where it differs from palette entry
            // colorlist[i]. loadFile takes that palette as the starting value for every slot.
            for (int i = 0; i < a.colors.Length; i++)
                if (!a.colors[i].Equals(colorlist[i])) sb.Append(i + ":" + a.colors[i].R + "," + a.colors[i].G + "," + a.colors[i].B + "\n");
            sb.Append("</ch:colors>\n");
            sb.Append("</chart>\n");
        }
        // WriteAllText creates or overwrites the file. An I/O exception is not caught here and
        // goes to the caller, after the title and recent-files menu have already been updated.
        File.WriteAllText(filepath, sb.ToString());
    }

    /// <summary>
    /// Adds path to the recent-files menu once; a path that is already listed is left alone and
    /// does not mark settings as modified.
    /// The item opens an .xs or a .csv file as loadSettings' items do.
    /// </summary>
    private void addFile(String path)
    {
        foreach (ToolStripMenuItem a in m1_recent.DropDownItems)
            if (a.Text.Equals(path)) return;
        settings.modified = true;
        ToolStripMenuItem mi = new ToolStripMenuItem(path);
        m1_recent.DropDownItems.Add(mi);
        mi.Click += delegate(Object sender1, EventArgs e1)
        {
            // The closure captures path, so each menu item reopens its own file. Afterwards the
            // first sheet's DataLog gets an empty action list and index -1, discarding any actions
            // the load put there.
            new RecentFileOpener { owner = this, path = path }.OpenFile(sender1, e1);
            DataLog dl = (DataLog)grid[0].Tag;
            dl.index = -1;
            dl.acts = new ArrayList();
        };
    }

    /// <summary>
    /// Loads a CSV file into the first sheet, with no header row. More than 500 columns or more
    /// than 10000 records is refused before the grid is touched; a refused or unreadable file
    /// leaves no filepath, so that Save asks for a name instead of writing over it.
    /// </summary>
    private void loadCSV()
    {
        FileInfo fi0 = new FileInfo(filepath);
        this.Text = "XSheet - " + fi0.Name;
        addFile(filepath);
        ArrayList list = new ArrayList();
        try
        {
            // FieldCount is taken from the first record, and every record is copied as exactly
            // that many fields.
            CsvReader csv = new CsvReader(new StreamReader(filepath), false);
            int cols = csv.FieldCount;
            if (cols > 500)
            {
                MessageBox.Show("The record is too large!", "Error");
                filepath = null;
                return;
            }

            // All records are read into memory before the count check, so the 10000 limit only
            // decides whether the grid gets filled.
            ArrayList data = new ArrayList();
            while (csv.ReadNextRecord())
            {
                string[] arr = new string[cols];
                for (int i = 0; i < cols; i++) arr[i] = csv[i];
                data.Add(arr);
            }
            csv.Dispose();
            if (data.Count > 10000)
            {
                MessageBox.Show("The record is too large!", "Error");
                filepath = null;
                return;
            }
            int col, row;
            // When the data fits inside the current first sheet, the existing grids are kept,
            // unbound, renamed and emptied of the earlier workbook's values and styles. Otherwise
            // a single sheet is rebuilt with at least 10 columns and 100 rows; 12 columns by 40
            // records gives 12 x 100.
            if (cols < grid[0].ColumnCount && data.Count < grid[0].RowCount)
            {
                for (int i = 0; i < grid.Length; i++)
                {
                    grid[i].DataSource = null;
                    page[i].Text = "Sheet " + (i + 1);
                    foreach (DataGridViewRow r in grid[i].Rows)
                        foreach (DataGridViewCell c in r.Cells) { c.Value = null; c.Style = style0.Clone(); }
                }
            }
            else
            {
                col = 10; row = 100;
                if (cols > col) col = cols;
                if (data.Count > row) row = data.Count;
                loadGrid(1, col, row, null);
            }
            // Each value goes into the first sheet and is also recorded as a DataCell. The
            // finished list becomes the first sheet's only DataLog action, with index 0.
            for (int j = 0; j < data.Count; j++)
            {
                string[] arr = (string[])data[j];
                for (int i = 0; i < cols; i++)
                {
                    grid[0][i, j].Value = "" + arr[i];
                    list.Add(new DataCell(i, j, arr[i]));
                }
            }
            tabcontrol.SelectedIndex = 0;
            DataLog _dl = (DataLog)grid[0].Tag;
            _dl.acts = new ArrayList();
            _dl.index = 0;
            _dl.acts.Add(list);
        }
        catch (Exception e)
        {
            // Any failure, including one raised by CsvReader or loadGrid, shows one message and
            // clears filepath. Values copied before the failure stay in the grid.
            MessageBox.Show("Error loading file!", "Error");
            filepath = null;
            Console.WriteLine(e.Message + "\n" + e.StackTrace);
        }
    }

    /// <summary>
    /// Reads a workbook written by saveFile. Charts and script are cleared before reading. The file
    /// is read whole and scanned line by line, and each recognised tag takes its value from the
    /// following line or lines. A file whose first line is not &lt;xsheet&gt; loads nothing but
    /// still clears modified. On an exception a message is shown, whatever was loaded so far stays,
    /// and modified is left unchanged.
    /// </summary>
    private void loadFile()
    {
        FileInfo fi = new FileInfo(filepath);
        this.Text = "XSheet - " + fi.Name;
        addFile(filepath);
        chartlist.Clear();
        script = "";

        try
        {
            string[] arr = File.ReadAllLines(filepath);
            Console.WriteLine(filepath);
            ChartArgs ch = null;
            if (arr[0].Equals("<xsheet>"))
            {
                int sheets = 0;
                int cols = 0;
                int rows = 0;
                // s is the index of the sheet being filled; it starts at -1 so the first <grid>
                // makes it 0.
                int s = -1;
                // style0 is rebuilt from the file's default entries. Cells read later copy it, so
                // those entries must come before the first <cell>, which is the order saveFile
                // writes them in.
                style0 = new DataGridViewCellStyle();
                ArrayList list = null;
                for (int i = 0; i < arr.Length; i++)
                {
                    String tag = arr[i];
                    if (tag.Equals("<sheets>")) sheets = int.Parse(arr[i + 1]);
                    else if (tag.Equals("<columns>")) cols = int.Parse(arr[i + 1]);
                    else if (tag.Equals("<rows>")) rows = int.Parse(arr[i + 1]);
                    else if (tag.Equals("<alignment>")) style0.Alignment = setAlignment(int.Parse(arr[i + 1]));
                    else if (tag.Equals("<backcolor>"))
                    {
                        String[] colors = arr[i + 1].Split(',');
                        style0.BackColor = Color.FromArgb(int.Parse(colors[0]), int.Parse(colors[1]), int.Parse(colors[2]));
                    }
                    else if (tag.Equals("<forecolor>"))
                    {
                        String[] colors = arr[i + 1].Split(',');
                        style0.ForeColor = Color.FromArgb(int.Parse(colors[0]), int.Parse(colors[1]), int.Parse(colors[2]));
                    }
                    else if (tag.Equals("<font>"))
                    {
                        String[] fonts = arr[i + 1].Split(',');
                        // Only the names Bold, Underline and Italic are recognised; any other
                        // style text gives Regular.
                        FontStyle fs = FontStyle.Regular;
                        if (fonts[2] == "Bold") fs = FontStyle.Bold;
                        else if (fonts[2] == "Underline") fs = FontStyle.Underline;
                        else if (fonts[2] == "Italic") fs = FontStyle.Italic;
                        style0.Font = new Font(fonts[0], float.Parse(fonts[1]), fs);
                    }
                    else if (tag.Equals("<savemode>")) savemode = int.Parse(arr[i + 1]);
                    else if (tag.Equals("<title>")) filesettings.Title = arr[i + 1].Replace("#tag#", ">");
                    else if (tag.Equals("<author>")) filesettings.Author = arr[i + 1].Replace("#tag#", ">");
                    else if (tag.Equals("<category>")) filesettings.Category = arr[i + 1].Replace("#tag#", ">");
                    else if (tag.Equals("<comments>")) filesettings.Comments = arr[i + 1].Replace("#tag#", ">");
                    else if (tag.Equals("<company>")) filesettings.Company = arr[i + 1].Replace("#tag#", ">");
                    else if (tag.Equals("<keywords>")) filesettings.Keywords = arr[i + 1].Replace("#tag#", ">");
                    else if (tag.Equals("<subject>")) filesettings.Subject = arr[i + 1].Replace("#tag#", ">");
                    else if (tag.Equals("<grid>"))
                    {
                        s++;
                        // The grids are built once, at the first <grid>, from the sheet, column
                        // and row counts read so far. These header entries must therefore appear
                        // before it.
                        if (s == 0) loadGrid(sheets, cols, rows, null);
                        DataLog dl = (DataLog)grid[s].Tag;
                        // Cells read for this sheet are appended to the first entry of its DataLog
                        // actions.
                        list = (ArrayList)dl.acts[0];
                    }
                    else if (tag.Equals("<name>")) tabcontrol.TabPages[s].Text = arr[i + 1];
                    else if (tag.Equals("<colwidth>"))
                    {
                        String[] vals = arr[i + 1].Split(',');
                        // Widths are applied by position. A file listing more widths than the grid
                        // has columns throws here, which ends the load.
                        for (int j = 0; j < vals.Length; j++) grid[s].Columns[j].Width = int.Parse(vals[j]);
                    }
                    else if (tag.Equals("<cell>"))
                    {
                        String val = arr[i + 1];
                        String[] temp = arr[i + 2].Split(',');
                        int colnum = int.Parse(temp[0]);
                        int rownum = int.Parse(temp[1]);
                        val = val.Replace("#tag#", ">");
                        grid[s][colnum, rownum].Value = val;
                        // Each loaded cell starts from its own copy of style0, so later edits to a
                        // cell's style do not touch the shared default.
                        grid[s][colnum, rownum].Style = style0.Clone();
                        // A line other than </cell> after col,row means the cell carries style
                        // lines, which are read from the next four lines.
                        if (!arr[i + 3].Equals("</cell>"))
                        {
                            DataGridViewCell c = grid[s][colnum, rownum];
                            c.Style.Alignment = setAlignment(int.Parse(arr[i + 3]));
                            String[] colors = arr[i + 4].Split(',');
                            c.Style.BackColor = Color.FromArgb(int.Parse(colors[0]), int.Parse(colors[1]), int.Parse(colors[2]));
                            String[] colors2 = arr[i + 5].Split(',');
                            c.Style.ForeColor = Color.FromArgb(int.Parse(colors2[0]), int.Parse(colors2[1]), int.Parse(colors2[2]));
                            String[] fonts = arr[i + 6].Split(',');
                            FontStyle fs = FontStyle.Regular;
                            if (fonts[2] == "Bold") fs = FontStyle.Bold;
                            else if (fonts[2] == "Underline") fs = FontStyle.Underline;
                            else if (fonts[2] == "Italic")    fs = FontStyle.Italic;
                            c.Style.Font = new Font(fonts[0], float.Parse(fonts[1]), fs);
                        }
                        list.Add(new DataCell(colnum, rownum, val));
                    }
                    else if (tag.Equals("<script>"))
                    {
                        StringBuilder sb = new StringBuilder();
                        // Lines are collected up to the first one containing "</script>", each
                        // with '\n' added back; the last '\n' is the one saveFile put before
                        // </script>. "#tag#" is turned back into '>'.
                        for (int k = i + 1; arr[k].IndexOf("</script>") == -1; k++)
                        {
                            sb.Append(arr[k] + "\n");
                        }
                        // Drops the final '\n'; for example, the lines "a" and "b" give "a\nb".
                        if (sb.Length > 0) sb.Length--;
                        script = sb.ToString();
                        script = script.Replace("#tag#", ">");
                    }
                    else if (tag.Equals("<chart>")) ch = new ChartArgs();
                    else if (tag.Equals("</chart>")) chartlist.Add(ch.Clone());
                    else if (tag.Equals("<ch:name>")) ch.name = arr[i + 1];
                    else if (tag.Equals("<ch:sheet>")) ch.sheet = int.Parse(arr[i + 1]);
                    else if (tag.Equals("<ch:type>")) ch.type = int.Parse(arr[i + 1]);
                    else if (tag.Equals("<ch:range>"))
                    {
                        String[] temp = arr[i + 1].Split(',');
                        ch.col1 = int.Parse(temp[0]);
                        ch.row1 = int.Parse(temp[1]);
                        ch.col2 = int.Parse(temp[2]);
                        ch.row2 = int.Parse(temp[3]);
                    }
                    else if (tag.Equals("<ch:xmin>")) ch.xmin = double.Parse(arr[i + 1]);
                    else if (tag.Equals("<ch:xmax>")) ch.xmax = double.Parse(arr[i + 1]);
                    else if (tag.Equals("<ch:ymin>")) ch.ymin = double.Parse(arr[i + 1]);
                    else if (tag.Equals("<ch:ymax>")) ch.ymax = double.Parse(arr[i + 1]);
                    else if (tag.Equals("<ch:domaincol>")) ch.domaincol = int.Parse(arr[i + 1]);
                    else if (tag.Equals("<ch:labelcol>")) ch.labelcol = int.Parse(arr[i + 1]);
                    else if (tag.Equals("<ch:labelrow>")) ch.labelrow = int.Parse(arr[i + 1]);
                    else if (tag.Equals("<ch:style1>")) ch.style1 = arr[i + 1];
                    else if (tag.Equals("<ch:style1idx>")) ch.style1idx = int.Parse(arr[i + 1]);
                    else if (tag.Equals("<ch:style2>")) ch.style2 = arr[i + 1];
                    else if (tag.Equals("<ch:style2idx>")) ch.style2idx = int.Parse(arr[i + 1]);
                    else if (tag.Equals("<ch:title>")) ch.title = arr[i + 1];
                    else if (tag.Equals("<ch:xlabel>")) ch.xlabel = arr[i + 1];
                    else if (tag.Equals("<ch:ylabel>")) ch.ylabel = arr[i + 1];
                    else if (tag.Equals("<ch:xaxis>")) ch.xaxis = Boolean.Parse(arr[i + 1]);
                    else if (tag.Equals("<ch:yaxis>")) ch.yaxis = Boolean.Parse(arr[i + 1]);
                    else if (tag.Equals("<ch:grid>")) ch.grid = Boolean.Parse(arr[i + 1]);
                    else if (tag.Equals("<ch:colors>"))
                    {
                        // The 700 slots are filled with colorlist's colours first and black after
                        // that. Each listed index:R,G,B line then overrides one slot; for example,
                        // 2:255,0,0 sets slot 2 to (255,0,0).
                        ch.colors = new Color[700];
                        for (int t = 0; t < colorlist.Count; t++) ch.colors[t] = (Color)colorlist[t];
                        for (int t = colorlist.Count; t < 700; t++) ch.colors[t] = Color.Black;
                        for (int k = i + 1; !arr[k].Equals("</ch:colors>"); k++)
                        {
                            String[] temp = arr[k].Split(':', ',');
                            ch.colors[int.Parse(temp[0])] = Color.FromArgb(int.Parse(temp[1]), int.Parse(temp[2]), int.Parse(temp[3]));
                        }
                    }
                    else if (tag.Equals("<ch:labels>"))
                    {
                        ch.labels = new String[700];
                        for (int t = 0; t < ch.labels.Length; t++) ch.labels[t] = "";
                        for (int k = i + 1; !arr[k].Equals("</ch:labels>"); k++)
                        {
                            // The line is split at the first ':' only, so label text may contain
                            // colons; for example, 4:a:b sets slot 4 to "a:b".
                            int p = arr[k].IndexOf(":");
                            ch.labels[int.Parse(arr[k].Substring(0, p))] = arr[k].Substring(p + 1, arr[k].Length - p - 1);
                        }
                    }
                    // A bound is in the file only when its flag was set.
                    if (tag.Equals("<ch:xmin>")) ch.isxmin = true;
                    if (tag.Equals("<ch:xmax>")) ch.isxmax = true;
                    if (tag.Equals("<ch:ymin>")) ch.isymin = true;
                    if (tag.Equals("<ch:ymax>")) ch.isymax = true;
                }
            }
        }
        catch (Exception e)
        {
            MessageBox.Show("Error opening file!", "Error");
            Console.WriteLine(e.Message + "\n" + e.StackTrace);
            return;
        }
        // Reached only when no exception was thrown.
        modified = false;
    }

    /// <summary>
    /// Shows the New workbook dialog modally. The dialog is built on the first call and kept in
    /// newframe. A form shown with ShowDialog is hidden rather than disposed on Close, so later
    /// calls show the same controls with the values left in them.
    /// </summary>
    private void showNewFrame()
    {
        if (newframe == null)
        {
            newframe = new Form();
            newframe.Size = new Size(250, 330);
            newframe.Text = "New workbook";
            newframe.MaximizeBox = false;
            newframe.FormBorderStyle = FormBorderStyle.FixedDialog;
            addLabel(newframe, new Rectangle(5, 5, 60, 20), "Sheets:");
            ComboBox sheetbox = new ComboBox();
            sheetbox.SetBounds(70, 5, 50, 20);
            newframe.Controls.Add(sheetbox);
            // The sheet choices are 1 to 32, so the selected index settings.sheets - 1 expects
            // settings.sheets to be in that range.
            Object[] o = new Object[32];
            for (int i = 0; i < 32; i++) o[i] = i + 1;
            sheetbox.Items.AddRange(o);
            sheetbox.SelectedIndex = settings.sheets - 1;
            sheetbox.KeyUp += keepSelection;
            addLabel(newframe, new Rectangle(5, 30, 60, 20), "Columns:");
            TextBox colbox = new TextBox();
            colbox.SetBounds(70, 30, 40, 20);
            newframe.Controls.Add(colbox);
            colbox.Text = "" + settings.columns;
            addLabel(newframe, new Rectangle(120, 30, 40, 20), "Rows:");
            TextBox rowbox = new TextBox();
            rowbox.SetBounds(170, 30, 40, 20);
            newframe.Controls.Add(rowbox);
            rowbox.Text = "" + settings.rows;
            Panel namepanel = new Panel();
            namepanel.SetBounds(5, 55, 230, 200);
            namepanel.BorderStyle = BorderStyle.Fixed3D;
            namepanel.AutoScroll = true;
            newframe.Controls.Add(namepanel);
            String[] names = new string[32];
            for (int i = 0; i < names.Length; i++) names[i] = settings.sheetnames[i];
            TextBox[] sbox = null;
            // Keeps only ASCII letters, digits and spaces; for example, "Q1-x!" becomes "Q1x". The
            // caret moves to the end only when something was removed.
            EventHandler textchanger = delegate(Object sender1, EventArgs e1)
            {
                TextBox tb = (TextBox)sender1;
                String text = tb.Text, n = "";
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == ' ') n += c;
                }
                tb.Text = n;
                if (!text.Equals(n)) tb.SelectionStart = n.Length;
            };
            EventHandler a1 = delegate(Object sender1, EventArgs e)
            {
                int val = sheetbox.SelectedIndex + 1;
                if (sbox != null)
                {
                    for (int i = 0; i < sbox.Length; i++)
                    {
                        names[i] = sbox[i].Text;
                        if (names[i].Length == 0) names[i] = "Sheet " + (i + 1);
                    }
                    for (int i = 0; i < sbox.Length; i++)
                        namepanel.Controls.Remove(sbox[i]);
                }
                sbox = new TextBox[val];
                for (int i = 0; i < val; i++)
                {
                    sbox[i] = new TextBox();
                    sbox[i].SetBounds(5, i * 22 + 5, 200, 20);
                    namepanel.Controls.Add(sbox[i]);
                    if (settings.sheetnames[i].Equals("Sheet " + (i + 1))) sbox[i].Text = " Sheet " + (i + 1);
                    else sbox[i].Text = names[i];
                    sbox[i].TextChanged += textchanger;
                }
                sbox[0].Select();
            };
            // The dialog's object lays out the name boxes and builds the workbook in place.
            NewWorkbookDialog nd = new NewWorkbookDialog();
            nd.owner = this;
            nd.sheetbox = sheetbox;
            nd.colbox = colbox;
            nd.rowbox = rowbox;
            nd.namepanel = namepanel;
            nd.names = names;
            nd.textchanger = textchanger;
            // The handler is hooked to sheet-count changes and also called once now, so the name
            // boxes exist before the dialog first shows.
            sheetbox.SelectedIndexChanged += nd.SheetCountChanged;
            nd.SheetCountChanged(this, null);
            Button b1 = new Button();
            Button b2 = new Button();
            b1.SetBounds(105, 270, 60, 25);
            b1.Text = "OK";
            newframe.Controls.Add(b1);
            b2.SetBounds(175, 270, 60, 25);
            b2.Text = "Cancel";
            newframe.Controls.Add(b2);
            // Cancel only closes the dialog; the hidden dialog keeps its entries for the next
            // call.
            b2.Click += delegate(Object sender1, EventArgs e1)
            {
                newframe.Close();
            };
            // OK hands the work to the dialog object, which reads the boxes it was given above.
            b1.Click += nd.CreateClicked;
        }
        newframe.ShowDialog();
    }

    /// <summary>
    /// Adds a sunken 4-pixel bar to comp, starting at (x1, y1) and running len1 pixels horizontally
    /// or vertically, and returns it so the caller can adjust it.
    /// </summary>
    private Panel addSeparator(Control comp, int x1, int y1, int len1, bool horizontal)
    {
        Panel panel = new Panel();
        if (horizontal == true) panel.SetBounds(x1, y1, len1, 4);
        else panel.SetBounds(x1, y1, 4, len1);
        panel.BorderStyle = BorderStyle.Fixed3D;
        comp.Controls.Add(panel);
        return panel;
    }

    /// <summary>
    /// Adds a label with the given text and bounds to comp and returns it.
    /// </summary>
    private Label addLabel(Control comp, Rectangle bounds, String text)
    {
        Label label = new Label();
        label.Text = text;
        label.Bounds = bounds;
        comp.Controls.Add(label);
        return label;
    }

    /// <summary>
    /// Runs the toolpanelresizer handler, when one is set, on toolpanel with no event arguments.
    /// </summary>
    private void resizeComponents()
    {
        if (toolpanelresizer != null) toolpanelresizer(toolpanel, null);
    }

}
