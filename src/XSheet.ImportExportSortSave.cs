/*
 * Handles four sheet tasks: it exports every sheet to one HTML page with CSS classes, imports
 * cells from a file, a URL or the clipboard into a sheet, sorts a row range of a sheet by one
 * column, and runs the save dialog. The import, sort and save dialogs are each built once, on
 * first use, and kept in importframe, sortframe and saveframe. Later calls reuse them, so values
 * captured by their handlers (the loaded text and filedata, the chosen delimiters) last between
 * openings. Import and sort take a getData snapshot before writing and pass it to logChange, then
 * set modified. Saving reads and updates filepath and savemode.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections;
using System.IO;
using System.Text;
using System.Web;
using System.Net;
using System.Data;
using HtmlAgilityPack;
using ExcelDataReader;
using LumenWorks.Framework.IO.Csv;

public partial class XSheet : Form
{
	/// <summary>
	/// Builds the tables first, one per sheet that holds any text, then builds the document head.
	/// The head's CSS rules can only be written once the cell walk has collected every distinct
	/// style value. Writes the page to path and returns the same text.
	/// </summary>
	string exportHtml(string path)
	{
		StringBuilder html = new StringBuilder();
		// Each list gives a distinct style value a class number equal to its index. For example,
		// the first red fill becomes fill0 and a later blue fill becomes fill1. Any further red
		// cell reuses fill0, and the rule .fill0 is written later from index 0.
		ArrayList colors = new ArrayList();
		ArrayList ftcolors = new ArrayList();
		ArrayList fontsizes = new ArrayList();
		ArrayList fontstyles = new ArrayList();
		ArrayList fonts = new ArrayList();
		ArrayList aligns = new ArrayList();
		
		// grid[s] is taken to be the grid shown on tab page s.
		for(int s = 0;s < tabcontrol.TabPages.Count;s++)
		{
			DataGridView gt = grid[s];
			// A bound stays -1 while no cell holding text has been found in that direction.
			int rmin = -1,rmax = -1,cmin = -1,cmax = -1;
			// find left bound
			int i,j;
			bool flag;
			// The left bound is the first column with text in any row. Adding "" turns a null
			// Value into "", so an empty cell and a null cell both count as blank.
			for(i = 0;i < gt.ColumnCount;i++)
			{
				flag = true;
				for(j = 0;j < gt.RowCount;j++)
				{
					if (gt[i,j].Value + "" != "")
					{
						cmin = i;
						flag = false;
						break;
					}
				}
				if (!flag) break;
			}
			// A sheet with no text at all writes no table.
			if (cmin == -1) continue;
			for(j = 0;j < gt.RowCount;j++)
			{
				flag = true;
				for(i = 0;i < gt.ColumnCount;i++)
				{
					if (gt[i,j].Value + "" != "")
					{
						rmin = j;
						flag = false;
						break;
					}
				}
				if (!flag) break;
			}
			if (rmin == -1) continue;
			for(i = gt.ColumnCount - 1;i >= cmin;i--)
			{
				flag = true;
				for(j = 0;j < gt.RowCount;j++)
				{
					// A column counts as non-empty if any row holds text; the last non-empty
					// column ends the exported block, so blank columns inside it are kept.
					if (gt[i,j].Value + "" != "")
					{
						flag = false;
						break;
					}
				}
				if (!flag)
				{
					cmax = i;
					break;
				}
			}
			// Column cmin holds text, so the scan above always sets cmax.
			if (cmax == -1) cmax = gt.ColumnCount - 1;
			// The bottom bound is found by scanning up from the last row to rmin. With the other
			// three bounds, it gives the smallest rectangle that holds every non-empty cell.
			for(j = gt.RowCount - 1;j >= rmin;j--)
			{
				flag = true;
				for(i = 0;i < gt.ColumnCount;i++)
				{
					if (gt[i,j].Value + "" != "")
					{
						flag = false;
						break;
					}
				}
				if (!flag)
				{
					rmax = j;
					break;
				}
			}
			// Row rmin holds text, so the scan above always sets rmax.
			if (rmax == -1) rmax = gt.RowCount - 1;
			// Each sheet becomes its own table, with the tab's text as the table's id.
			html.Append("<table border=\"1\" id=\"" + tabcontrol.TabPages[s].Text + "\">\n");
			
			// Only the bounding rectangle is written, including any blank cells inside it. For
			// example, with text only in B2 and D5, cmin=1, cmax=3, rmin=1 and rmax=4, so 4 rows
			// of 3 cells are written.
			for(j = rmin;j <= rmax;j++)
			{
				html.Append("<tr>\n");
				for(i = cmin;i <= cmax;i++)
				{
					html.Append("<td");
					DataGridViewCellStyle style = gt[i,j].Style;
					// Only cells whose style differs from the default style0 get a class attribute;
					// default cells rely on the td rule written below.
					if (!style.Equals(style0))
					{
						html.Append(" class=\"");
						if (!style0.BackColor.Equals(style.BackColor))
						{
							if (!colors.Contains(style.BackColor))
							{
								// One class attribute lists a class per differing property.
								html.Append("fill" + colors.Count + " ");
								colors.Add(style.BackColor);
							}
							else html.Append("fill" + colors.IndexOf(style.BackColor) + " ");
						}
						if (!style0.ForeColor.Equals(style.ForeColor))
						{
							if (!ftcolors.Contains(style.ForeColor))
							{
								html.Append("text" + ftcolors.Count + " ");
								ftcolors.Add(style.ForeColor);
							}
							else html.Append("text" + ftcolors.IndexOf(style.ForeColor) + " ");
						}
						// Font size is a float, and the list holds it boxed. Contains and IndexOf
						// match equal boxed values, so 12pt always maps to the same fontsize
						// class.
						if (style0.Font.Size != style.Font.Size)
						{
							if (!fontsizes.Contains(style.Font.Size))
							{
								html.Append("fontsize" + fontsizes.Count + " ");
								fontsizes.Add(style.Font.Size);
							}
							else html.Append("fontsize" + fontsizes.IndexOf(style.Font.Size) + " ");
						}
						// FontStyle is a set of flags, so Bold|Italic counts as one distinct value
						// with its own class number.
						if (!style0.Font.Style.Equals(style.Font.Style))
						{
							if (!fontstyles.Contains(style.Font.Style))
							{
								html.Append("fontstyle" + fontstyles.Count + " ");
								fontstyles.Add(style.Font.Style);
							}
							else html.Append("fontstyle" + fontstyles.IndexOf(style.Font.Style) + " ");
						}
						if (!style0.Font.FontFamily.Equals(style.Font.FontFamily))
						{
							if (!fonts.Contains(style.Font.FontFamily))
							{
								html.Append("font" + fonts.Count + " ");
								fonts.Add(style.Font.FontFamily);
							}
							else html.Append("font" + fonts.IndexOf(style.Font.FontFamily) + " ");
						}
						if (!style0.Alignment.Equals(style.Alignment))
						{
							if (!aligns.Contains(style.Alignment))
							{
								html.Append("align" + aligns.Count + " ");
								aligns.Add(style.Alignment);
							}
							else html.Append("align" + aligns.IndexOf(style.Alignment) + " ");
						}
						html.Append("\"");
					}
					// The cell text is HTML-encoded, so characters such as < and & show as text. A
					// null value becomes an empty cell.
					html.Append(">" + HttpUtility.HtmlEncode(gt[i,j].Value + "") + "</td>\n");
				}
				html.Append("</tr>\n");
			}
			html.Append("</table>\n");
		}
		
		// The finished tables are held as a string while html is reused for the whole document,
		// which puts them after the style block.
		string table = html.ToString();
		html = new StringBuilder();
		// The page title is the file name without its directory.
		FileInfo f = new FileInfo(path);
		html.Append("<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\"\n");
		html.Append("http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\">\n");
		html.Append("<html xmlns=\"http://www.w3.org/1999/xhtml\">\n<head>\n<title>" + f.Name + "</title>\n");
		html.Append("<meta http-equiv=\"content-type\" content=\"text/html; charset=utf-8\" />\n");
		html.Append("</head>\n<style type=\"text/css\">\n");
		
		// base styles
		html.Append("td{ \ncolor:rgb(" + style0.ForeColor.R + "," + style0.ForeColor.G + "," + style0.ForeColor.B + ");\n");
		// The td rule carries the default style0 colours, font, weight and size. Cells without a
		// class attribute look like a default cell.
		html.Append("background-color:rgb(" + style0.BackColor.R + "," + style0.BackColor.G + "," + style0.BackColor.B + ");\n");
		html.Append("font-family: \"" + style0.Font.FontFamily.Name + "\" ,\"Arial\",Serif;\n");
		html.Append("font-weight: " + (style0.Font.Bold ? "bold" : "normal") + ";\n");
		html.Append("font-size: " + style0.Font.Size + "pt;\n");
		if (style0.Font.Italic) html.Append("font-style: italic;\n");
		// Of the nine alignments, the three Left ones map to left and the three Right ones to
		// right. The Center ones leave align empty, so no text-align is written.
		string align = "";
		if (style0.Alignment.Equals(DataGridViewContentAlignment.BottomLeft) ||
		style0.Alignment.Equals(DataGridViewContentAlignment.MiddleLeft) ||
		style0.Alignment.Equals(DataGridViewContentAlignment.TopLeft)) align = "left";
		else if (style0.Alignment.Equals(DataGridViewContentAlignment.BottomRight) ||
		style0.Alignment.Equals(DataGridViewContentAlignment.MiddleRight) ||
		style0.Alignment.Equals(DataGridViewContentAlignment.TopRight)) align = "right";
		
		if (!align.Equals("")) html.Append("text-align: " + align + ";\n");
		html.Append("}\n");
		
		// background colors
		for(int i = 0;i < colors.Count;i++)
		{
			// The loop index matches the number given to the colour during the cell walk, so .fill
			// i is the rule for the colour at index i.
			Color c = (Color)colors[i];
			html.Append(".fill" + i + "{ background-color:rgb(" + c.R + "," + c.G + "," + c.B + ");}\n");
		}
		
		// text colors
		for(int i = 0;i < ftcolors.Count;i++)
		{
			Color c = (Color)ftcolors[i];
			html.Append(".text" + i + "{ color:rgb(" + c.R + "," + c.G + "," + c.B + ");}\n");
		}
		
		// font styles
		for(int i = 0;i < fontstyles.Count;i++)
		{
			FontStyle fs = (FontStyle) fontstyles[i];
			// Only exactly Bold or exactly Italic gets its own property. Any other value,
			// including Regular and combinations such as Bold|Italic, writes font-weight: normal.
			if (fs == FontStyle.Bold) html.Append(".fontstyle" + i + "{ font-weight: bold;}\n");
			else if (fs == FontStyle.Italic) html.Append(".fontstyle" + i + "{ font-style: italic;}\n");
			else html.Append(".fontstyle" + i + "{ font-weight: normal;}\n");
		}
		
		// fontsizes
		for(int i = 0;i < fontsizes.Count;i++)
		{
			// The size was stored as a boxed float, so it must be unboxed as float.
			float fz = (float)fontsizes[i];
			html.Append(".fontsize" + i + "{ font-size: " + fz + "pt;}\n");
		}
		
		// fonts
		for(int i = 0;i < fonts.Count;i++)
		{
			FontFamily ff = (FontFamily)fonts[i];
			html.Append(".font" + i + "{ font-family: \"" + ff.Name + "\" ,\"Arial\",Serif;}\n");
		}
		
		// aligns
		for(int i = 0;i < aligns.Count;i++)
		{
			// The getAlignment results 0, 3 and 6 map to left, and 2, 5 and 8 to right. Any other
			// result writes no rule, so cells with that class keep the td alignment.
			int cai = getAlignment((DataGridViewContentAlignment)aligns[i]);
			string ca = "";
			if (cai == 0 || cai == 3 || cai == 6) ca = "left";
			else if (cai == 2 || cai == 5 || cai == 8) ca = "right";
			
			if (!ca.Equals("")) html.Append(".align" + i + "{ text-align: " + ca + ";}\n");
		}
		
		html.Append("</style>\n</head>\n<body>\n");
		html.Append(table);
		html.Append("</body>\n</html>\n");
		
		// WriteAllText replaces any existing file at path.
		File.WriteAllText(path,html.ToString());
		return html.ToString();
	}
	
	/// <summary>
	/// Returns every table element in the page, or null if the path can be read neither as a file
	/// nor as a URL. An empty list means the page was read but holds no tables.
	/// </summary>
	ArrayList getHtmlTables(string path)
	{
		HtmlAgilityPack.HtmlDocument doc = new HtmlAgilityPack.HtmlDocument();
		ArrayList nodes = new ArrayList();
		bool loadFailed = false;
		try
		{
			doc.Load(path,true);
		}
		catch(Exception e)
		{
			loadFailed = true;
		}
		// When loading as a local file fails, the path is opened as a URL and the page is read
		// from it; only a failure there returns null.
		if (loadFailed)
		{
			try
			{
				// WebClient.OpenRead accepts a URL, so an http address typed into the file box can
				// be read here.
				WebClient wc = new WebClient();
				Stream page = wc.OpenRead(path);
				doc.Load(page,true);
				page.Close();
			}
			catch(Exception e1)
			{
				return null;
			}
		}
		
		// loadHtmlTables checks the children of the node it is given, so each top-level node is
		// passed in for its children to be checked.
		foreach(HtmlNode n in doc.DocumentNode.ChildNodes)
		{
			loadHtmlTables(n,ref nodes);
		}
		
		return nodes;
	}
	
	/// <summary>
	/// Walks depth first and adds a table before recursing into it. Tables therefore come in
	/// document order, each before any table nested inside it, and every table is appended to the
	/// shared nodes list.
	/// </summary>
	void loadHtmlTables(HtmlNode root,ref ArrayList nodes)
	{
		foreach(HtmlNode n in root.ChildNodes)
		{
			if (n.Name.Equals("table")) nodes.Add(n);
			loadHtmlTables(n,ref nodes);
		}
	}
	
	/// <summary>
	/// The dialog and all its handlers are created only on the first call. Every call then shows it
	/// modally. The handlers share text and filedata: Load fills them, and Preview and Import read
	/// them.
	/// </summary>
	void showImportFrame()
	{
		if (importframe == null)
		{
			importframe = new Form();
			importframe.Size = new Size(500,350);
			importframe.Text = "Import";
			importframe.MaximizeBox = false;
			importframe.FormBorderStyle = FormBorderStyle.FixedDialog;

			RadioButton rb_file = new RadioButton();
			RadioButton rb_clip = new RadioButton();
			rb_file.Checked = true;
			rb_file.Text = "Text file:";
			rb_file.SetBounds(5,5,100,20);
			importframe.Controls.Add(rb_file);

			rb_clip.Text = "Clipboard";
			rb_clip.SetBounds(5,30,100,20);
			importframe.Controls.Add(rb_clip);

			TextBox filebox = new TextBox();
			filebox.SetBounds(110,5,350,20);
			importframe.Controls.Add(filebox);

			Button file_open = new Button();
			file_open.SetBounds(465,5,22,22);
			importframe.Controls.Add(file_open);

			file_open.Image = img_open;
			file_open.ImageAlign = ContentAlignment.MiddleCenter;
			
			addLabel(importframe,new Rectangle(160,33,50,20),"Sheet:");
			
			ComboBox sheetbox = new ComboBox();
			sheetbox.SetBounds(210,30,100,20);
			
			// The sheet list is rebuilt each time the dialog is shown, because sheets may have
			// been added or renamed since the last opening.
			importframe.Shown += delegate(object s0, EventArgs e0)
			{
				sheetbox.Text = "";
				sheetbox.Items.Clear();
				for(int i = 0;i < grid.Length;i++)
				{
					sheetbox.Items.Add(tabcontrol.TabPages[i].Text);
				}
				// Setting Text to an item's string selects that item, so SelectedIndex becomes 0,
				// the first sheet. The Load checks below rely on this.
				sheetbox.Text = (string)sheetbox.Items[0];
			};
			importframe.Controls.Add(sheetbox);
			
			addLabel(importframe,new Rectangle(320,33,30,20),"Cell:");
			
			TextBox cellbox = new TextBox();
			cellbox.SetBounds(350,30,50,20);
			importframe.Controls.Add(cellbox);
			cellbox.Text = "A1";
			
			addLabel(importframe,new Rectangle(30,58,100,20),"Delimiters:");
			
			Button loadbtn = new Button();
			loadbtn.Text = "Load";
			loadbtn.SetBounds(427,30,60,25);
			importframe.Controls.Add(loadbtn);
			
			ListBox list = new ListBox();
			ListBox itembox = new ListBox();
			list.SetBounds(10,80,100,100);
			importframe.Controls.Add(list);
			itembox.SetBounds(210,80,100,100);
			importframe.Controls.Add(itembox);
			
			Button add = new Button();
			Button remove = new Button();
			add.SetBounds(125,80,70,25);
			add.Text = "Add";
			importframe.Controls.Add(add);
			remove.SetBounds(125,110,70,25);
			remove.Text = "Remove";
			importframe.Controls.Add(remove);
			
			
			
			// The choices are TAB, SPACE and the printable ASCII characters 33 to 126, stored as
			// char. Only TAB and SPACE are stored as strings.
			list.Items.Add("TAB");
			list.Items.Add("SPACE");
			for(int i = 33;i <= 126;i++) list.Items.Add((char)i);
			
			// Copies the selected choices into the active list, skipping any already there. The
			// active list keeps the order in which entries were added.
			add.Click += delegate(object s0, EventArgs e0)
			{
				itembox.SelectedIndices.Clear();
				foreach(int i0 in list.SelectedIndices)
				{
					if (!itembox.Items.Contains(list.Items[i0]))
						itembox.Items.Add(list.Items[i0]);
				}
			};
			
			remove.Click += delegate(object s0, EventArgs e0)
			{
				// Selected indexes are sorted and removed from the highest down, so each removal
				// leaves the lower indexes still valid. For example, removing 1 and 3 removes 3
				// first, then 1.
				ArrayList all = new ArrayList();
				foreach(int i0 in itembox.SelectedIndices) all.Add(i0);
				all.Sort();
				for(int i0 = all.Count - 1;i0 >= 0;i0--) itembox.Items.RemoveAt((int)all[i0]);
			};
			
			CheckBox delim = new CheckBox();
			delim.SetBounds(210,58,300,20);
			importframe.Controls.Add(delim);
			delim.Text = "Treat Consecutive delimeters as one";
			delim.Checked = true;
			
			addLabel(importframe,new Rectangle(10,190,100,20),"Preview:");
			
			DataGridView table = new DataGridView();
			table.SetBounds(10,210,400,105);
			table.RowHeadersWidth = 50;
			table.EditMode = DataGridViewEditMode.EditProgrammatically;
			table.AutoSize = false;
			importframe.Controls.Add(table);
			
			Button previewbtn = new Button();
			Button importbtn = new Button();
			Button cancel = new Button();
			int ytpos = 230;
			previewbtn.Text = "Preview";
			previewbtn.SetBounds(420,ytpos,65,25);
			importframe.Controls.Add(previewbtn);
			ytpos += 30;
			
			importbtn.Text = "Import";
			importbtn.SetBounds(420,ytpos,65,25);
			importframe.Controls.Add(importbtn);
			ytpos += 30;
			
			cancel.Text = "Cancel";
			cancel.SetBounds(420,ytpos,65,25);
			importframe.Controls.Add(cancel);
			ytpos += 30;
			
			
			// Holds raw text from a plain text file or the clipboard, split later by the
			// delimiters. For an .html file it holds the first table's inner HTML, but filedata is
			// used in its place.
			string text = "";
			// The cells Load reads from a .csv, .xml, .xls, .xlsx or .html file; Preview and Import
			// take them in place of text split by the delimiters.
			string[,] filedata = null;
			
			file_open.Click += delegate(object s0, EventArgs e0)
			{
				OpenFileDialog ofd = new OpenFileDialog();
				if (ofd.ShowDialog() != DialogResult.OK) return;
				filebox.Text = ofd.FileName;
			};
			
			// load button
			loadbtn.Click += delegate(object s0, EventArgs e0)
			{
				// Both are cleared first, so data from an earlier Load cannot carry into this one.
				text = "";
				filedata = null;
				if (rb_file.Checked)
				{
					FileInfo f = new FileInfo(filebox.Text);
					if (!f.Exists) return;
					string ext = f.Extension.ToLower();
					ArrayList rows = new ArrayList();
					switch(ext)
					{
						case ".csv":
							if ((int)sheetbox.SelectedIndex < 0) return;
							// The false argument tells the reader there are no headers, so the
							// first line is read as a data row.
							CsvReader csv = new CsvReader(new StreamReader(filebox.Text),false);
							while(csv.ReadNextRecord())
							{
								string[] arr = new string[csv.FieldCount];
								for(int i = 0;i < arr.Length;i++) arr[i] = csv[i];
								rows.Add(arr);
							}
							csv.Dispose();
							filedata = rowsToTable(rows);
							break;
						case ".xml":
							if ((int)sheetbox.SelectedIndex < 0) return;
							DataSet ds = new DataSet();
							// Only the first table of the DataSet is imported. Each value is
							// turned into a string, with a null value becoming "".
							ds.ReadXml(filebox.Text);
							DataTable dt = ds.Tables[0];
							// The column names come first, as a header row.
							string[] names = new string[dt.Columns.Count];
							for(int i = 0;i < names.Length;i++) names[i] = dt.Columns[i].ColumnName;
							rows.Add(names);
							foreach(DataRow dr in dt.Rows) rows.Add(Array.ConvertAll(dr.ItemArray,v => v + ""));
							filedata = rowsToTable(rows);
							break;
						case ".xls":
						case ".xlsx":
							if ((int)sheetbox.SelectedIndex < 0) return;
							// The first worksheet is read.
							Stream st = File.Open(filebox.Text,FileMode.Open,FileAccess.Read);
							// The reader factory opens both .xls and .xlsx from the same stream.
							// Each Read call moves to the next row, and a null cell becomes "".
							IExcelDataReader xr = ExcelReaderFactory.CreateReader(st);
							while(xr.Read())
							{
								string[] arr = new string[xr.FieldCount];
								for(int i = 0;i < arr.Length;i++) arr[i] = xr.GetValue(i) + "";
								rows.Add(arr);
							}
							xr.Close();
							st.Close();
							filedata = rowsToTable(rows);
							break;
						case ".xs":
							// A workbook file is opened as File > Open opens it.
							filepath = filebox.Text;
							loadFile();
							importframe.Close();
							return;
						// Uses the first table found. Descendants also yields rows of tables
						// nested inside it. Each row keeps only its direct td and th children,
						// passed through htmlFormat.
						case ".html":
							if ((int)sheetbox.SelectedIndex < 0) return;
							ArrayList nodes = getHtmlTables(filebox.Text);
							if (nodes == null) return;
							if ((int)nodes.Count == 0)
							{
								MessageBox.Show("No tables found!");
								return;
							}
							else
							{
								HtmlNode h = (HtmlNode)nodes[0];
								text = h.InnerHtml;
								foreach(HtmlNode tr in h.Descendants("tr"))
								{
									ArrayList cells = new ArrayList();
									foreach(HtmlNode td in tr.ChildNodes)
										if (td.Name.Equals("td") || td.Name.Equals("th")) cells.Add(htmlFormat(td.InnerText));
									rows.Add((string[])cells.ToArray(typeof(string)));
								}
							}
							filedata = rowsToTable(rows);
							break;
						default:
							if ((int)sheetbox.SelectedIndex < 0) return;
							// Any other extension is read as plain text, to be split by the
							// delimiters. The true argument lets the reader detect the encoding
							// from byte order marks.
							StreamReader sr = new StreamReader(filebox.Text,true);
							text = sr.ReadToEnd();
							sr.Close();
							break;
					}
				}
				else
				{
					text = Clipboard.GetText();
				}
				// The preview always has six columns, A to F, so only the first six columns of the
				// data are shown.
				table.Columns.Clear();
				table.Rows.Clear();
				for(int i = 0;i < 6;i++) table.Columns.Add("Column" + i,"Column " + (char)(65 + i));
				table.Columns[0].Width = 40;
				// Entries other than TAB and SPACE are boxed chars, and the cast unboxes them. If
				// the conversion fails, Load stops without a message.
				char[] delims = new char[itembox.Items.Count];
				try
				{
					for(int i = 0;i < itembox.Items.Count;i++)
					{
						// TAB and SPACE are stored as their names.
						delims[i] = itembox.Items[i].Equals("TAB") ? '\t' : itembox.Items[i].Equals("SPACE") ? ' ' : (char)itembox.Items[i];
					}
				}
				catch(Exception e)
				{
					return;
				}
				// getCell receives the cell name with "$" added and in lower case. Its two numbers
				// are used as column then row. An unreadable name falls back to the top-left cell.
				int[] startcell = getCell("$" + cellbox.Text.ToLower());
				if (startcell == null) startcell = new int[]{0,0};
				
				DataGridView gr = grid[sheetbox.SelectedIndex];
				
				// Load grows the target sheet until the start cell exists. New columns take their
				// names from colnames, and every new cell gets its own clone of style0.
				while(startcell[0] >= gr.ColumnCount)
				{
					gr.Columns.Add(colnames[gr.ColumnCount],colnames[gr.ColumnCount]);
					for(int j = 0;j < gr.RowCount;j++) gr[gr.ColumnCount - 1,j].Style = style0.Clone();
				}
				while(startcell[1] >= gr.RowCount)
				{
					int nr = gr.Rows.Add();
					for(int i = 0;i < gr.ColumnCount;i++) gr[i,nr].Style = style0.Clone();
				}
				if (startcell[0] < 0) startcell[0] = 0;
				if (startcell[1] < 0) startcell[1] = 0;
				
				// Nothing was loaded.
				if (text.Length == 0 && filedata == null)
				{
				}
				else
				{
					// The text is split here even when filedata will replace the result.
					string[,] data = getTableData(text,delims,delim.Checked);
					if (filedata != null) data = filedata;
					for(int i = 0;i < 6;i++)
					{
						if (!table.Columns[i].HeaderText.Contains("Column")) continue;
						char cur = (char)(65 + i);
						// When the data fits inside the sheet, a header shows the name of the
						// target column.
						if (startcell[1] + data.GetLength(1) - 1 < gr.RowCount &&
							startcell[0] + i < gr.ColumnCount)
								table.Columns[i].HeaderText = gr.Columns[startcell[0] + i].HeaderText;
						else table.Columns[i].HeaderText =  "Column " + cur;
					}
					// data is indexed [column, row], so GetLength(1) is the row count. Rows with
					// fewer than six columns are padded with "".
					for(int i = 0;i < data.GetLength(1);i++)
					{
						string[] row = new string[6];
						for(int j = 0;j < 6;j++)
						{
							if (j >= data.GetLength(0)) row[j] = "";
							else row[j] = data[j,i];
						}
						table.Rows.Add(row);
					}
				}
				// An empty preview still gets one row, so there is a row header to show the start
				// row.
				if (table.Rows.Count == 0) table.Rows.Add(1);
				// Rows are labelled as the sheet numbers them, from one.
				table.Rows[0].HeaderCell.Value = "Row " + (startcell[1] + 1);
				for(int i = 1;i < table.Rows.Count;i++) table.Rows[i].HeaderCell.Value = "Row " + (startcell[1] + i + 1);
			};
			
			// preview button
			previewbtn.Click += delegate(object s0, EventArgs e0)
			{
				// Preview re-splits the loaded text with the delimiters chosen now. Delimiters
				// changed after Load therefore take effect here, though file data still overrides
				// the split text.
				if (itembox.Items.Count == 0)
				{
					MessageBox.Show("No delimiters specified!");
					return;
				}
				char[] delims = new char[itembox.Items.Count];
				try
				{
					for(int i = 0;i < itembox.Items.Count;i++)
					{
						delims[i] = itembox.Items[i].Equals("TAB") ? '\t' : itembox.Items[i].Equals("SPACE") ? ' ' : (char)itembox.Items[i];
					}
				}
				catch(Exception e)
				{
					MessageBox.Show("Please select valid delimiters!");
					return;
				}
				table.Rows.Clear();
				string[,] data = getTableData(text,delims,delim.Checked);
				if (filedata != null) data = filedata;
				int[] startcell = getCell("$" + cellbox.Text.ToLower());
				if (startcell == null) startcell = new int[]{0,0};
				for(int i = 0;i < 6;i++)
				{
					char cur = (char)(65 + i);
					DataGridView gr = grid[sheetbox.SelectedIndex];
					if (startcell[1] + data.GetLength(1) - 1 < gr.RowCount &&
						startcell[0] + i < gr.ColumnCount)
							table.Columns[i].HeaderText = gr.Columns[startcell[0] + i].HeaderText;
					else table.Columns[i].HeaderText = "Column " + cur;
				}
				for(int i = 0;i < data.GetLength(1);i++)
				{
					string[] row = new string[6];
					for(int j = 0;j < 6;j++)
					{
						if (j >= data.GetLength(0)) row[j] = "";
						else row[j] = data[j,i];
					}
					table.Rows.Add(row);
				}
				for(int i = 0;i < table.Rows.Count;i++) table.Rows[i].HeaderCell.Value = "Row " + (startcell[1] + i + 1);
			};
			
			// import button
			importbtn.Click += delegate(object s0, EventArgs e0)
			{
				// With nothing loaded, Import does nothing and the dialog stays open.
				if (text.Length == 0 && filedata == null)
				{
				}
				else
				{
					char[] delims = new char[itembox.Items.Count];
					try
					{
						for(int i = 0;i < itembox.Items.Count;i++)
						{
							delims[i] = itembox.Items[i].Equals("TAB") ? '\t' : itembox.Items[i].Equals("SPACE") ? ' ' : (char)itembox.Items[i];
						}
					}
					catch(Exception e)
					{
						MessageBox.Show("Please select valid delimiters!");
						return;
					}
					
					// load sheets
					int sheetint = sheetbox.SelectedIndex;

					// load area
					int[] startcell = getCell("$" + cellbox.Text.ToLower());
					if (startcell == null) startcell = new int[]{0,0};

					// get data
					string[,] data = getTableData(text,delims,delim.Checked);
					if (filedata != null) data = filedata;

					// insert data
					DataGridView sheet = grid[sheetint];
					// The snapshot must be taken before any cell is written, because logChange
					// receives the sheet's contents from before the import.
					string[,] before = getData(sheet);
					for(int i = 0;i < data.GetLength(1);i++)
					{
						int rowpos = i + startcell[1];
						// Data beyond the sheet's rows or columns is cut off, measured from the
						// start cell; empty values leave the target cell unchanged.
						if (rowpos >= sheet.RowCount) break;
						for(int j = 0;j < data.GetLength(0);j++)
						{
							int colpos = j + startcell[0];
							if (colpos >= sheet.ColumnCount) break;
							if (data[j,i].Length < 1) continue;
							sheet[colpos,rowpos].Value = data[j,i];
						}
					}
					logChange(sheet,before);
					modified = true;
					importframe.Close();
				}
			};
			cancel.Click += delegate(object s0, EventArgs e0)
			{
				importframe.Close();
			};
		}
		importframe.ShowDialog();
	}
	
	/// <summary>
	/// Splits text into lines on '\n' and each line on the delimiters; the result is indexed
	/// [column, row] and padded with "" to the widest line. A trailing '\r' is dropped from each
	/// line. With merge set, runs of delimiters act as one and leading or trailing
	/// delimiters add no empty field.
	/// </summary>
	string[,] getTableData(string text,char[] delims,bool merge)
	{
		ArrayList table = new ArrayList();
		// A trailing '\n' leaves a last, empty line, which still counts as a row of the result.
		string[] rows = text.Split(new char[]{'\n'});
		int maxcol = 0;
		for(int i = 0;i < rows.Length;i++)
		{
			rows[i] = rows[i].TrimEnd('\r');
			// An empty delims array makes Split break on white space. For example, "a,,b" split on
			// ',' gives a, "", b, or only a and b with merge set.
			string[] row = rows[i].Split(delims,merge ? StringSplitOptions.RemoveEmptyEntries : StringSplitOptions.None);
			if (row.Length > maxcol) maxcol = row.Length;
			
			ArrayList all = new ArrayList();
			foreach(string s in row) all.Add(s);
			table.Add(all);
		}
		// Example: "a,,b\r\nc" on ',' without merge gives rows of 3 and 1 fields. The result is
		// [3,2], with "c" in row 1 followed by two "".
		string[,] longtable = new string[maxcol,rows.Length];
		for(int r = 0;r < table.Count;r++)
		{
			ArrayList srow = (ArrayList)table[r];
			for(int c = 0;c < maxcol;c++)
			{
				if (c < srow.Count) longtable[c,r] = (string)srow[c];
				else longtable[c,r] = "";
			}
		}
		return longtable;
	}
	
	/// <summary>
	/// The rows the Import dialog's Load reads from a file, each a string[], as getTableData gives
	/// its result: indexed [column, row] and padded with "" to the widest row.
	/// </summary>
	string[,] rowsToTable(ArrayList rows)
	{
		int maxcol = 0;
		// No rows gives maxcol 0 and a [0,0] result, which adds nothing to the preview or the
		// sheet.
		foreach(string[] row in rows) if (row.Length > maxcol) maxcol = row.Length;
		string[,] data = new string[maxcol,rows.Count];
		for(int r = 0;r < rows.Count;r++)
			for(int c = 0;c < maxcol;c++)
				data[c,r] = c < ((string[])rows[r]).Length ? ((string[])rows[r])[c] : "";
		return data;
	}
	
	/// <summary>
	/// The dialog is built on first use and shown modally each time. OK sorts rows upper to lower
	/// of the chosen sheet by the sort column, then rewrites only the columns between the left and
	/// right choices.
	/// </summary>
	void showSortFrame()
	{
		if (sortframe == null)
		{
			sortframe = new Form();
			sortframe.Size = new Size(200,270);
			sortframe.Text = "Sort";
			sortframe.MaximizeBox = false;
			sortframe.FormBorderStyle = FormBorderStyle.FixedDialog;

			addLabel(sortframe,new Rectangle(5,5,80,20),"Sheet:");
			
			ComboBox sheetbox = new ComboBox();
			ComboBox leftcol = new ComboBox();
			ComboBox rightcol = new ComboBox();
			ComboBox sortcol = new ComboBox();
			TextBox upperrow = new TextBox();
			TextBox lowerrow = new TextBox();
			
			sheetbox.SetBounds(90,5,80,20);
			sortframe.Controls.Add(sheetbox);
			
			addLabel(sortframe,new Rectangle(5,30,80,20),"Left Column:");
			
			leftcol.SetBounds(90,30,80,20);
			sortframe.Controls.Add(leftcol);
			
			addLabel(sortframe,new Rectangle(5,55,80,20),"Right Column:");
			
			rightcol.SetBounds(90,55,80,20);
			sortframe.Controls.Add(rightcol);
			
			addLabel(sortframe,new Rectangle(5,80,80,20),"Upper Row:");
			
			
			upperrow.SetBounds(90,80,80,20);
			sortframe.Controls.Add(upperrow);
			
			addLabel(sortframe,new Rectangle(5,105,80,20),"Upper Column:");
			
			
			lowerrow.SetBounds(90,105,80,20);
			sortframe.Controls.Add(lowerrow);
			
			addLabel(sortframe,new Rectangle(5,130,80,20),"Sort Column:");
			
			
			sortcol.SetBounds(90,130,80,20);
			sortframe.Controls.Add(sortcol);
			
			CheckBox cb_asc = new CheckBox();
			CheckBox cb_num = new CheckBox();
			cb_asc.Text = "Sort Ascending";
			cb_asc.SetBounds(5,155,150,20);
			sortframe.Controls.Add(cb_asc);
			
			cb_num.Text = "Numeric Sort";
			cb_num.SetBounds(5,180,150,20);
			sortframe.Controls.Add(cb_num);
			
			cb_asc.Checked = true;
			cb_num.Checked = true;
			
			// ok and cancel button
			Button ok = new Button();
			Button cancel = new Button();
			ok.SetBounds(70,210,55,25);
			ok.Text = "OK";
			sortframe.Controls.Add(ok);
			
			cancel.SetBounds(130,210,55,25);
			cancel.Text = "Cancel";
			sortframe.Controls.Add(cancel);
			
			sortframe.Shown += delegate(object s0, EventArgs e0)
			{
				sheetbox.Items.Clear();
				sheetbox.Text = "";
				leftcol.Items.Clear();
				leftcol.Text = "";
				rightcol.Items.Clear();
				rightcol.Text = "";
				sortcol.Items.Clear();
				sortcol.Text = "";
				
				upperrow.Text = "";
				lowerrow.Text = "";
				
				// The sheet box starts on the active tab. The column lists come from the active
				// tab's sheet when the dialog is shown, and picking another sheet does not rebuild
				// them.
				for(int i = 0;i < tabcontrol.TabPages.Count;i++)
				{
					sheetbox.Items.Add(tabcontrol.TabPages[i].Text);
				}
				sheetbox.Text = (string)sheetbox.Items[tabcontrol.SelectedIndex];
				
				DataGridView sheet = grid[tabcontrol.SelectedIndex];
				for(int i = 0;i < sheet.ColumnCount;i++)
				{
					leftcol.Items.Add("Column " + colnames[i]);
					rightcol.Items.Add("Column " + colnames[i]);
					sortcol.Items.Add("Column " + colnames[i]);
				}
			};
			
			ok.Click += delegate(object s0, EventArgs e0)
			{
				if (leftcol.SelectedIndex < 0) { MessageBox.Show("Please select the left column"); return; }
				if (rightcol.SelectedIndex < 0) { MessageBox.Show("Please select the right column"); return; }
				if (sortcol.SelectedIndex < 0) { MessageBox.Show("Please select the sort column"); return; }
				if (upperrow.Text.Length == 0) { MessageBox.Show("No upper row specified!"); return; }
				if (lowerrow.Text.Length == 0) { MessageBox.Show("No lower row specified!"); return; }
				
				int l,r;
				try
				{
					// The lists hold one entry per column, so the index is the column.
					int cl = leftcol.SelectedIndex;
					int cr = rightcol.SelectedIndex;
					l = Math.Min(cl,cr);
					r = Math.Max(cl,cr);
				}
				catch(Exception)
				{
					MessageBox.Show("Invalid column selection");
					return;
				}
				
				// Both rows are taken from the text boxes and put in order, so the range is the
				// same whichever bound is larger. Zero or a negative number ends the click with no
				// message.
				int row1,row2;
				try
				{
					// Rows are given as the row headers number them, from 1.
					row1 = Int32.Parse(upperrow.Text) - 1;
					row2 = Int32.Parse(lowerrow.Text) - 1;
					if (row1 < 0 || row2 < 0) return;
					int top = Math.Min(row1,row2);
					row2 = Math.Max(row1,row2);
					row1 = top;
				}
				catch(Exception e1)
				{
					MessageBox.Show("Invalid row selection");
					return;
				}
				int scol = sortcol.SelectedIndex;
				// SORT NOW
				DataGridView sheet = grid[sheetbox.SelectedIndex];
				// Snapshot for logChange, taken before the sort writes anything.
				string[,] before = getData(sheet);
				
				// backup sheet
				ArrayList backup = new ArrayList();
				// Every cell is copied as a string, with a null value becoming "". The sort then
				// only permutes row numbers and reads values back from this copy.
				for(int i = 0;i < sheet.RowCount;i++)
				{
					string[] row = new string[sheet.ColumnCount];
					for(int j = 0;j < sheet.ColumnCount;j++)
					{
						row[j] = (string)sheet[j,i].Value + "";
					}
					backup.Add(row);
				}
				
				// col holds the sort keys. idlist holds each row's original index as a string and
				// is swapped in step with col, so afterwards idlist[i] names the row that belongs
				// at position i.
				string[] col = new string[sheet.RowCount];
				for(int i = 0;i < sheet.RowCount;i++) col[i] = (string)sheet[scol,i].Value;
				ArrayList idlist = new ArrayList();
				for(int i = 0;i < col.Length;i++) idlist.Add(i + "");
				if (cb_num.Checked)
				{
					// Bubble sort limited to the range. A pass runs for each i in row1..row2, each
					// comparing pairs (j, j+1) with row1 <= j < row2. For example, with rows 2..4
					// it compares (2,3) and (3,4) in three passes, enough to order three rows.
					for(int i = 0; i < col.Length - 1;i++)
					{
						// Only the rows inside row1..row2 take part in the bubble sort.
						if (i < row1 || i > row2) continue;
						for(int j = 0;j < col.Length - 1;j++)
						{
							if (j < row1 || j >= row2) continue;
							// An empty or non-numeric cell counts as the largest number.
							double x,y;
							if (!Double.TryParse(col[j],out x)) x = Double.MaxValue;
							if (!Double.TryParse(col[j + 1],out y)) y = Double.MaxValue;
							if (cb_asc.Checked)
							{
								// Only a strictly greater key swaps, so rows with equal keys keep
								// their order. Non-numeric cells, all equal to Double.MaxValue,
								// stay in their original order at the end.
								if (x > y)
								{
									string t = (string)col[j];
									col[j] = col[j + 1];
									col[j + 1] = t;
									
									t = (string)idlist[j];
									idlist[j] = idlist[j + 1];
									idlist[j + 1] = t;
								}
							}
							else
							{
								if (x < y)
								{
									string t = (string)col[j];
									col[j] = col[j + 1];
									col[j + 1] = t;
									
									t = (string)idlist[j];
									idlist[j] = idlist[j + 1];
									idlist[j + 1] = t;
								}
							}
						}
					}
				}
				else
				{
					for(int i = 0; i < col.Length - 1;i++)
					{
						if (i < row1 || i > row2) continue;
						for(int j = 0;j < col.Length - 1;j++)
						{
							if (j < row1 || j >= row2) continue;
							string x = (string)col[j];
							string y = (string)col[j + 1];
							if (cb_asc.Checked)
							{
								// String.Compare is culture-aware, and a null key sorts before any
								// string.
								if (String.Compare(x,y) > 0)
								{
									string t = (string)col[j];
									col[j] = col[j + 1];
									col[j + 1] = t;
									
									t = (string)idlist[j];
									idlist[j] = idlist[j + 1];
									idlist[j + 1] = t;
								}
							}
							else
							{
								if (String.Compare(x,y) < 0)
								{
									string t = (string)col[j];
									col[j] = col[j + 1];
									col[j + 1] = t;
									
									t = (string)idlist[j];
									idlist[j] = idlist[j + 1];
									idlist[j + 1] = t;
								}
							}
						}
					}
				}
				
				// write the sorted rows back
				for(int i = 0;i < idlist.Count;i++)
				{
					// Only the rows of row1..row2 are rewritten.
					if (i < row1 || i > row2) continue;
					// Position i takes the whole backed-up row idlist[i], but only columns l..r
					// are written. Cells outside those columns stay where they were. For example,
					// with columns B to C chosen, column A does not move.
					string[] row = (string[])backup[Int32.Parse((string)idlist[i])];
					for(int j = l;j <= r;j++)
					{
						sheet[j,i].Value = row[j];
					}
				}
				
				// logChange receives the snapshot taken before the rewrite.
				logChange(sheet,before);
				modified = true;
				
				
				
				sortframe.Close();
			};
			cancel.Click += delegate(object s0, EventArgs e0)
			{
				sortframe.Close();
			};
		}
		sortframe.ShowDialog();
	}
	
	/// <summary>
	/// saveas selects Save As. When a save mode is already set and this is a plain save, the file
	/// is written at once without the dialog.
	/// </summary>
	void showSaveFrame(bool saveas)
	{
		
		if (saveframe == null)
		{
			saveframe = new Form();
			saveframe.Size = new Size(220,225);
			saveframe.Text = "Save Workbook";
			saveframe.MaximizeBox = false;
			saveframe.FormBorderStyle = FormBorderStyle.FixedDialog;
			
			RadioButton rb_csv = new RadioButton();
			RadioButton rb_xsheet = new RadioButton();
			RadioButton rb_style1 = new RadioButton();
			RadioButton rb_style2 = new RadioButton();
			RadioButton rb_style3 = new RadioButton();
			
			
			rb_csv.SetBounds(5,5,100,20);
			rb_csv.Text = "Save as CSV";
			saveframe.Controls.Add(rb_csv);
			
			rb_xsheet.SetBounds(5,30,190,20);
			rb_xsheet.Text = "Save as XSheet file";
			saveframe.Controls.Add(rb_xsheet);
			
			rb_xsheet.Checked = true;
			
			Panel stylep = new Panel();
			stylep.SetBounds(15,55,190,70);
			saveframe.Controls.Add(stylep);
			
			rb_style1.SetBounds(0,0,190,20);
			rb_style1.Text = "Save style";
			stylep.Controls.Add(rb_style1);
			
			rb_style1.Checked = true;
			
			rb_style2.SetBounds(0,25,190,20);
			rb_style2.Text = "Save style for non-empty cells";
			stylep.Controls.Add(rb_style2);
			
			rb_style3.SetBounds(0,50,190,20);
			rb_style3.Text = "Do not save style";
			stylep.Controls.Add(rb_style3);
			
			CheckBox cb = new CheckBox();
			cb.SetBounds(5,130,190,20);
			cb.Text = "Apply every time";
			saveframe.Controls.Add(cb);
			
			Button ok = new Button();
			Button cancel = new Button();
			ok.SetBounds(70,150,60,25);
			ok.Text = "OK";
			saveframe.Controls.Add(ok);
			
			cancel.SetBounds(135,150,60,25);
			cancel.Text = "Cancel";
			saveframe.Controls.Add(cancel);
			
			cancel.Click += delegate(object s0, EventArgs e0)
			{
				saveframe.Close();
			};
			
			ok.Click += delegate(object s0, EventArgs e0)
			{
				// The dialog is built once, so the call's saveas comes through Tag.
				saveas = (bool)saveframe.Tag;
				// A file name is asked for Save As and for a workbook that has none yet.
				if (saveas || filepath == null)
				{
					SaveFileDialog sd = new SaveFileDialog();
					// The CSV choice also offers HTML; a chosen .html name is exported as an HTML
					// page instead.
					sd.Filter = rb_csv.Checked ? "CSV files (*.csv)|*.csv|HTML files (*.html)|*.html" : "XSheet files (*.xs)|*.xs";
					if (sd.ShowDialog() != DialogResult.OK) return;
					filepath = sd.FileName;
				}
				if (rb_csv.Checked)
				{
					if (filepath.ToLower().EndsWith(".html")) exportHtml(filepath);
					else saveCSV();
					modified = false;
					saveframe.Close();
				}
				else
				{
					// Save As writes with the chosen mode; a plain save also records it, and later
					// saves apply it without the dialog.
					if (saveas)
					{
						int sm = 0;
						// Mode 1 saves all styles, 2 styles for non-empty cells, and 3 no style.
						if (rb_style1.Checked) sm = 1;
						else if (rb_style2.Checked) sm = 2;
						else if (rb_style3.Checked) sm = 3;
						saveFile(sm,false);
					}
					else
					{
						int sm = savemode;
						if (rb_style1.Checked) sm = 1;
						else if (rb_style2.Checked) sm = 2;
						else if (rb_style3.Checked) sm = 3;
						savemode = sm;
						saveFile(savemode,true);
					}
					modified = false;
					// With the box checked, a line style=<savemode> is written to xsheet.ini in
					// the executable's directory, replacing any earlier contents.
					if (cb.Checked)
					{
						FileInfo f = new FileInfo(Application.ExecutablePath);
						string inipath = f.Directory.FullName;
						inipath += "\\xsheet.ini";
						StreamWriter sw = new StreamWriter(inipath);
						sw.WriteLine("style="+savemode);
						sw.Close();
					}
					saveframe.Close();
				}
					
			};
		}
		// Set on every call before showing, because the OK handler was bound on the first call and
		// reads this call's saveas from Tag.
		saveframe.Tag = saveas;
		// The dialog appears for Save As or while no mode has been chosen (savemode 0). Otherwise
		// the file is saved by its extension: .xs through saveFile, .html as an HTML export, and
		// any other extension as CSV. Extensions are compared case-sensitively.
		if (savemode == 0 || saveas) saveframe.ShowDialog();
		else
		{
			FileInfo f = new FileInfo(filepath);
			if (f.Extension == ".xs") saveFile(savemode,true);
			else if (f.Extension == ".html") exportHtml(filepath);
			else saveCSV();
			modified = false;
		}
	}
}
