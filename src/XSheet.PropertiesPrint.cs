using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Printing;
using System.ComponentModel;
using System.Timers;
public partial class XSheet : Form {

	#region Properties

	void showPropertiesFrame() {

		// The dialog is built only once and reused. Closing it with ShowDialog hides it without
		// disposing it, so the same form is shown again later.
		if (propframe == null) {

		propframe = new Form();
		propframe.Size = new Size(300, 380);
		propframe.MaximizeBox = false;
		propframe.Text = "Properties";
		propframe.FormBorderStyle = FormBorderStyle.FixedDialog;

		TabControl mm = new TabControl();
		TabPage t1 = new TabPage("General");
		TabPage t4 = new TabPage("Style");
		TabPage t2 = new TabPage("Summary");
		TabPage t3 = new TabPage("Statistics");
		mm.SetBounds(5, 5, 280, 300);
		propframe.Controls.Add(mm);
		mm.TabPages.Add(t1);
		mm.TabPages.Add(t2);
		mm.TabPages.Add(t4);
		mm.TabPages.Add(t3);

		int y1 = 10;

		l_file = addLabel(t1, new Rectangle(5, y1, 250, 20), "");
		y1 += 30;
		l_file.Font = new Font(t1.Font.FontFamily, 12, FontStyle.Bold);
		addLabel(t1, new Rectangle(5, y1, 75, 20), "Type:"); y1 += 25;
		addLabel(t1, new Rectangle(5, y1, 75, 20), "Size:"); y1 += 25;
		addLabel(t1, new Rectangle(5, y1, 75, 45), "Location:"); y1 += 50;
		addLabel(t1, new Rectangle(5, y1, 75, 20), "Data cells:"); y1 += 25;
		addLabel(t1, new Rectangle(5, y1, 75, 20), "Characters:"); y1 += 30;
		addLabel(t1, new Rectangle(5, y1, 75, 20), "Created:"); y1 += 25;
		addLabel(t1, new Rectangle(5, y1, 75, 20), "Modified:"); y1 += 25;
		addLabel(t1, new Rectangle(5, y1, 75, 20), "Accessed:"); y1 += 25;

		y1 = 40;

		l_type = new Label(); l_size = new Label(); l_location = new Label(); l_datacells = new Label();
		l_created = new Label(); l_characters = new Label(); l_modified = new Label(); l_accessed = new Label();
		l_type.SetBounds(80, y1, 180, 20); t1.Controls.Add(l_type); y1 += 25;
		l_size.SetBounds(80, y1, 180, 20); t1.Controls.Add(l_size); y1 += 25;
		l_location.SetBounds(80, y1, 180, 45); t1.Controls.Add(l_location); y1 += 50;
		l_datacells.SetBounds(80, y1, 180, 20); t1.Controls.Add(l_datacells); y1 += 25;
		l_characters.SetBounds(80, y1, 180, 20); t1.Controls.Add(l_characters); y1 += 30;
		l_created.SetBounds(80, y1, 180, 20); t1.Controls.Add(l_created); y1 += 25;
		l_modified.SetBounds(80, y1, 180, 20); t1.Controls.Add(l_modified); y1 += 25;
		l_accessed.SetBounds(80, y1, 180, 20); t1.Controls.Add(l_accessed); y1 += 25;

		y1 = 10;

		t_title = new TextBox(); t_subject = new TextBox();
		t_author = new TextBox(); t_company = new TextBox();
		t_category = new TextBox(); t_keywords = new TextBox();
		t_comments = new TextBox();
		addLabel(t2, new Rectangle(5, y1, 60, 20), "Title:");
		t_title.SetBounds(70, y1, 190, 20); t2.Controls.Add(t_title); y1 += 25;
		addLabel(t2, new Rectangle(5, y1, 60, 20), "Subject:");
		t_subject.SetBounds(70, y1, 190, 20); t2.Controls.Add(t_subject); y1 += 25;
		addLabel(t2, new Rectangle(5, y1, 60, 20), "Author:");
		t_author.SetBounds(70, y1, 190, 20); t2.Controls.Add(t_author); y1 += 25;
		addLabel(t2, new Rectangle(5, y1, 60, 20), "Company:");
		t_company.SetBounds(70, y1, 190, 20); t2.Controls.Add(t_company); y1 += 25;
		addLabel(t2, new Rectangle(5, y1, 60, 20), "Category:");
		t_category.SetBounds(70, y1, 190, 20); t2.Controls.Add(t_category); y1 += 25;
		addLabel(t2, new Rectangle(5, y1, 60, 20), "Keywords:");
		t_keywords.SetBounds(70, y1, 190, 20); t2.Controls.Add(t_keywords); y1 += 25;
		addLabel(t2, new Rectangle(5, y1, 65, 20), "Comments:");
		t_comments.SetBounds(70, y1, 190, 70); t2.Controls.Add(t_comments); t_comments.Multiline = true;

		t_cols = new TextBox(); t_rows = new TextBox();
		addLabel(t4, new Rectangle(5, 17, 80, 20), "Columns:"); t_cols.SetBounds(85, 15, 35, 20); t4.Controls.Add(t_cols);
		addLabel(t4, new Rectangle(130, 17, 70, 20), "Rows:"); t_rows.SetBounds(205, 15, 35, 20); t4.Controls.Add(t_rows);

		textR = new TextBox(); textG = new TextBox(); textB = new TextBox();
		addLabel(t4, new Rectangle(5, 67, 70, 20), "Text Color:");
		addLabel(t4, new Rectangle(80, 47, 40, 17), "Red"); addLabel(t4, new Rectangle(120, 47, 40, 17), "Green"); addLabel(t4, new Rectangle(160, 47, 40, 17), "Blue");
		textR.SetBounds(80, 65, 30, 20); t4.Controls.Add(textR); textG.SetBounds(120, 65, 30, 20); t4.Controls.Add(textG); textB.SetBounds(160, 65, 30, 20); t4.Controls.Add(textB);
		textP = new Panel();
		textP.SetBounds(200, 55, 40, 30); t4.Controls.Add(textP);
		textP.MouseEnter += delegate(object a, EventArgs e) { textP.Cursor = cur_zoomin; };
		textP.MouseLeave += delegate(object a, EventArgs e) { textP.Cursor = Cursors.Default; };
		textP.Click += delegate(object a, EventArgs e) {
			ColorDialog cd = new ColorDialog();
			cd.Color = textP.BackColor;
			DialogResult dr = cd.ShowDialog();
			if (dr == DialogResult.OK) {
				textR.Text = cd.Color.R + "";
				textG.Text = cd.Color.G + "";
				textB.Text = cd.Color.B + "";
			}
		};
		EventHandler textlistener = delegate(object a, EventArgs e) {
			// The swatch turns white until all three channel boxes have text in them.
			if (textR.Text.Equals("") || textG.Text.Equals("") || textB.Text.Equals("")) {
				textP.BackColor = Color.White;
			} else {
				textColorChanger(a, e);
			}
		};
		textR.TextChanged += textlistener;
		textG.TextChanged += textlistener;
		textB.TextChanged += textlistener;

		cellR = new TextBox(); cellG = new TextBox(); cellB = new TextBox();
		addLabel(t4, new Rectangle(5, 117, 70, 20), "Cell Color:");
		addLabel(t4, new Rectangle(80, 97, 40, 17), "Red"); addLabel(t4, new Rectangle(120, 97, 40, 17), "Green"); addLabel(t4, new Rectangle(160, 97, 40, 17), "Blue");
		cellR.SetBounds(80, 115, 30, 20); t4.Controls.Add(cellR); cellG.SetBounds(120, 115, 30, 20); t4.Controls.Add(cellG); cellB.SetBounds(160, 115, 30, 20); t4.Controls.Add(cellB);
		cellP = new Panel();
		cellP.SetBounds(200, 105, 40, 30); t4.Controls.Add(cellP);
		cellP.MouseEnter += delegate(object a, EventArgs e) { cellP.Cursor = cur_zoomin; };
		cellP.MouseLeave += delegate(object a, EventArgs e) { cellP.Cursor = Cursors.Default; };
		cellP.Click += delegate(object a, EventArgs e) {
			ColorDialog cd = new ColorDialog();
			cd.Color = cellP.BackColor;
			DialogResult dr = cd.ShowDialog();
			if (dr == DialogResult.OK) {
				cellR.Text = cd.Color.R + "";
				cellG.Text = cd.Color.G + "";
				cellB.Text = cd.Color.B + "";
			}
		};
		EventHandler celllistener = delegate(object a, EventArgs e) {
			if (cellR.Text.Equals("") || cellG.Text.Equals("") || cellB.Text.Equals("")) {
				cellP.BackColor = Color.White;
			} else {
				cellColorChanger(a, e);
			}
		};
		cellR.TextChanged += celllistener;
		cellG.TextChanged += celllistener;
		cellB.TextChanged += celllistener;

		fontnamebox = new ComboBox();
		fontsizebox = new ComboBox();
		fontstylebox = new ComboBox();

		fontnamebox.SetBounds(5, 145, 100, 20);
		t4.Controls.Add(fontnamebox);
		System.Drawing.Text.InstalledFontCollection customFonts = new System.Drawing.Text.InstalledFontCollection();
		for (int i = 0; i < customFonts.Families.Length; i++) {
			fontnamebox.Items.Add(customFonts.Families[i].Name);
		}

		fontsizebox.SetBounds(110, 145, 50, 20);
		t4.Controls.Add(fontsizebox);
		foreach (int size in new int[] { 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24 }) fontsizebox.Items.Add(size);
		fontsizebox.SelectedItem = 10;

		fontstylebox.SetBounds(165, 145, 80, 20);
		t4.Controls.Add(fontstylebox);
		fontstylebox.Items.AddRange(new object[] { "Regular", "Italic", "Bold", "Underline" });

		GroupBox gb = new GroupBox();
		gb.SetBounds(10, 175, 85, 90);
		gb.Text = "Alignment";
		t4.Controls.Add(gb);
		rb_align = new RadioButton[9];
		for (int i = 0; i < 9; i++) {
			rb_align[i] = new RadioButton();
			rb_align[i].Size = new Size(20, 20);
			gb.Controls.Add(rb_align[i]);
		}

		rb_align[0].Location = new Point(10, 15);
		rb_align[1].Location = new Point(35, 15);
		rb_align[2].Location = new Point(60, 15);
		rb_align[3].Location = new Point(10, 40);
		rb_align[4].Location = new Point(35, 40);
		rb_align[5].Location = new Point(60, 40);
		rb_align[6].Location = new Point(10, 65);
		rb_align[7].Location = new Point(35, 65);
		rb_align[8].Location = new Point(60, 65);

		addLabel(t3, new Rectangle(5, 10, 70, 20), "Property:");
		propbox = new ComboBox();
		propbox.SetBounds(80, 10, 150, 20);
		foreach (string prop in new string[] { "Non-empty Cells", "Numeric Cells", "Characters", "Letters", "Digits" }) propbox.Items.Add(prop);
		t3.Controls.Add(propbox);
		propbox.SelectedIndex = 0;

		propanel = new Panel();
		propanel.SetBounds(5, 35, 260, 235);
		propanel.BorderStyle = BorderStyle.Fixed3D;
		propanel.BackColor = Color.White;
		t3.Controls.Add(propanel);
		propanel.AutoScroll = true;

// The statistics handler below is superseded by statchanger (XSheet.Handlers.cs); kept out of the build.
#if false
		Label[,] l_sheets = null, l_stats = null;
		EventHandler statchanger;

		statchanger = delegate(object a, EventArgs e) {
			// The 32-slot label arrays are made once and reused each time the dialog is shown,
			// which matches the fixed 32-sheet grid array.
			if (l_sheets == null) {
				l_sheets = new Label[32, 2];
				l_stats = new Label[32, 2];
				
				for (int i = 0; i < 32; i++) {
					l_sheets[i, 0] = new Label();
					l_sheets[i, 1] = new Label();
					
					l_stats[i, 0] = new Label();
					l_stats[i, 1] = new Label();
				}
			}
			
			propanel.Controls.Clear();
			
			int y = 5;
			for (int i = 0; i < 32; i++) {
				// The check here uses ">" where the print dialog uses ">=". Sheets with no grid
				// are skipped, so their rows are not drawn at all.
				if ((i > tabs.TabPages.Count) || (grid[i] == null)) continue;
				l_sheets[i, 0].Text = tabs.TabPages[i].Text + ":";
				// getProperty returns a fraction, which is shown as a percentage with two
				// decimals. For example, 0.4567 shows as "45.67 %".
				l_sheets[i, 1].Text = (100.0 * getProperty(propbox.SelectedIndex, i)).ToString("0.00") + " %";
				
				l_sheets[i, 0].SetBounds(5, y, 80, 20);
				l_sheets[i, 1].SetBounds(180, y, 60, 20);
				
				propanel.Controls.Add(l_sheets[i, 0]);
				propanel.Controls.Add(l_sheets[i, 1]);
				
				y += 25;
			}
		};
#endif
		
		propbox.SelectedIndexChanged += statchanger;
		// The statistics are worked out again on every Shown event, so they reflect sheets added
		// after the dialog was first built.
		propframe.Shown += delegate(object a, EventArgs e) { updateSheetProperties(); };

		Button b_1 = new Button(), b_2 = new Button();
		b_1.SetBounds(155, 315, 60, 25);
		b_1.Text = "OK";
		propframe.Controls.Add(b_1);
		b_2.SetBounds(225, 315, 60, 25);
		b_2.Text = "Cancel";
		propframe.Controls.Add(b_2);
		b_2.Click += delegate(object a, EventArgs e) { propframe.Close(); };
		b_1.Click += new PropertiesDialog { fb = this }.ApplyProperties;

		}

		propframe.ShowDialog();
	}

	#endregion

	private string wrapLabelText(Label label) {
		string str = "";

		Graphics graph = Graphics.FromImage(new Bitmap(10, 10));

		int last = 0;
		// Each time the measured text grows wider than the label minus a 10-pixel margin, a space
		// is inserted. This lets a long unbroken value such as a file path wrap.
		for (int i = 1; i < label.Text.Length; i++) {
			if (graph.MeasureString(label.Text.Substring(last, i - last), label.Font).Width > label.Width - 10) {
				str += label.Text.Substring(last, i - last) + " "; last = i;
			}
		}
		str += label.Text.Substring(last, label.Text.Length - last);

		return str;
	}

	#region Printing

	void showPrintFrame() {

	if (printframe == null) {

		cur_zoomin = new Cursor(root + "Components/Icons/zoomin.cur");
		cur_zoomout = new Cursor(root + "Components/Icons/zoomout.cur");

		printframe = new Form();
		printframe.Size = new Size(280, 345);
		printframe.Text = "Print";
		printframe.MaximizeBox = false;
		printframe.FormBorderStyle = FormBorderStyle.FixedDialog;

		CheckBox cb_headers = new CheckBox(), cb_trim = new CheckBox(), cb_empty = new CheckBox();
		ComboBox scalebox = new ComboBox();

		int y1 = 5;
		cb_headers.SetBounds(5, y1, 200, 20);
		cb_headers.Text = "Print column/row headers";
		printframe.Controls.Add(cb_headers);
		cb_headers.Checked = false;
		y1 += 25;
		cb_trim.SetBounds(5, y1, 200, 20);
		cb_trim.Text = "Trim empty rows/columns";
		printframe.Controls.Add(cb_trim);
		cb_trim.Checked = true;
		y1 += 25;
		cb_empty.SetBounds(5, y1, 200, 20);
		cb_empty.Text = "Display grid for empty cells";
		printframe.Controls.Add(cb_empty);
		cb_empty.Checked = false;
		y1 += 25;
		addLabel(printframe, new Rectangle(5, y1, 70, 20), "Scale:");
		scalebox.SetBounds(80, y1, 60, 20);
		printframe.Controls.Add(scalebox);
		y1 += 25;
		scalebox.Items.AddRange(new string[] { "400%", "200%", "175%", "150%", "125%", "100%", "75%", "50%" });
		// Only the items can be chosen: typed text chooses none, and no scale could be read from it.
		scalebox.DropDownStyle = ComboBoxStyle.DropDownList;
		scalebox.SelectedItem = "100%";

		Panel sheetpanel = new Panel();
		sheetpanel.SetBounds(5, y1, 260, 200);
		sheetpanel.BorderStyle = BorderStyle.Fixed3D;
		printframe.Controls.Add(sheetpanel);
		sheetpanel.AutoScroll = true;

		bool[] sheetc = new bool[32];
		bool[] select = new bool[32];
		for (int i = 0; i < 32; i++) sheetc[i] = true;
// The checkbox list below is superseded by SheetPrintDialog.BuildSheetList; kept out of the build.
#if false
		CheckBox[] cb_sheet = null, cb_selection = null;

		// The checkbox list is rebuilt on every Shown event so that it follows the current tabs.
		// sheetc and select hold the default checked states.
		printframe.Shown += delegate(object a, EventArgs e) {
			if (cb_sheet == null) {
				cb_sheet = new CheckBox[32];
				cb_selection = new CheckBox[32];
				for (int i = 0; i < 32; i++) {
					cb_sheet[i] = new CheckBox();
					cb_selection[i] = new CheckBox();
				}
			}
			sheetpanel.Controls.Clear();
			int y = 5;
			for (int i = 0; i < 32; i++) {
				if ((i >= tabs.TabPages.Count) || (grid[i] == null)) continue;
				cb_sheet[i].Text = tabs.TabPages[i].Text;
				cb_selection[i].Text = "Current Selection";

				cb_sheet[i].SetBounds(5, y, 100, 20); y += 25;
				sheetpanel.Controls.Add(cb_sheet[i]);
				cb_sheet[i].Checked = sheetc[i];
				// The loop index is copied into k so each handler captures its own sheet. Because
				// the handler is added again on every show, handlers pile up on the reused
				// checkboxes.
				int k = i;
				cb_sheet[i].CheckedChanged += delegate(object a1, EventArgs e1) {
					cb_selection[k].Visible = cb_sheet[k].Checked;
				};

				cb_selection[i].SetBounds(40, y, 160, 20); y += 25;
				sheetpanel.Controls.Add(cb_selection[i]);
				cb_selection[i].Checked = select[i];
				// The "Current Selection" option appears only for sheets that have selected cells.
				cb_selection[i].Visible = (grid[i].SelectedCells.Count > 0) ? true : false;
			}
		};
#endif
		
		Button b_1 = new Button(), b_2 = new Button(), b_3 = new Button();
		b_1.SetBounds(205, 5, 60, 25);
		b_1.Text = "Print";
		printframe.Controls.Add(b_1);
		b_3.SetBounds(205, 35, 60, 25);
		b_3.Text = "Preview";
		printframe.Controls.Add(b_3);
		b_2.SetBounds(205, 65, 60, 25);
		b_2.Text = "Cancel";
		printframe.Controls.Add(b_2);

		Form previewframe = new Form();
		previewframe.Size = screen.Size;
		previewframe.MinimumSize = screen.Size;
		previewframe.MaximizeBox = false;
		previewframe.Text = "Print Preview";

		Panel tpanel = new Panel();
		tpanel.SetBounds(0, 0, screen.Width, 30);
		previewframe.Controls.Add(tpanel);

		Button nextpage = new Button(), prevpage = new Button();
		nextpage.SetBounds(110, 2, 100, 25);
		nextpage.Text = "Next Page";
		tpanel.Controls.Add(nextpage);
		prevpage.SetBounds(5, 2, 100, 25);
		prevpage.Text = "Previous Page";
		tpanel.Controls.Add(prevpage);

		Panel pagepanel = new Panel();
		pagepanel.SetBounds(0, 30, screen.Width - 10, screen.Height - 85);
		previewframe.Controls.Add(pagepanel);
		pagepanel.AutoScroll = true;
		pagepanel.BackColor = Color.DarkGray;
		PictureBox pagebox = new PictureBox();
		pagepanel.Controls.Add(pagebox);
		pagebox.Cursor = cur_zoomin;

		Label pnum = new Label();
		pnum.SetBounds(230, 5, 100, 20);
		tpanel.Controls.Add(pnum);

		// The page size is read once from the default printer when the dialog is built. The
		// preview bitmap is drawn at that size.
		Rectangle bounds = new Rectangle(0, 0, 850, 1100);
		try { bounds = new PrintDialog().PrinterSettings.DefaultPageSettings.Bounds; } catch (Exception) { }
		int pagewidth = bounds.Width;
		int pageheight = bounds.Height;

// The preview and print delegates below are superseded by SheetPrintDialog's handlers; kept out of the build.
#if false
		int[] range = null;

		int idx = -1, pagenum = 0, x1 = -1, page = 1;
		bool morepages = false, zoom = false;
		Bitmap img = null;

		int scale = 100;

		EventHandler previewer = delegate(object aa, EventArgs aq) {

			range = null;
			// Only the first checked sheet is used, because the loop breaks after it. Sheets
			// checked later are not previewed.
			for (int i = 0; i < 32; i++) if (cb_sheet != null) {
				if (cb_sheet[i].Checked) {
					if ((cb_selection[i] != null) && (cb_selection[i].Checked)) {
						// The min and max start from their extremes, so the first selected cell
						// sets all four bounds. For example, cells (row 2, col 5) and (row 7, col
						// 1) give [1, 2, 5, 7].
						int rmin = 0x7fffffff, cmin = 0x7fffffff, rmax = -1, cmax = -1;
						foreach (DataGridViewCell cell in grid[i].SelectedCells) {
							rmin = Math.Min(rmin, cell.RowIndex);
							cmin = Math.Min(cmin, cell.ColumnIndex);
							rmax = Math.Max(rmax, cell.RowIndex);
							cmax = Math.Max(cmax, cell.ColumnIndex);
						}
						range = new int[] { cmin, rmin, cmax, rmax };
					} else {
						int cols = 1, rows = 1;
						try {
							cols = grid[i].ColumnCount;
							rows = grid[i].RowCount;
						} catch {
							cols = 1;
							rows = 1;
						}
						// The hidden columns come off the column slots and the hidden rows off the
						// row slots, once; the next step only clamps.
						range = new int[] { 0 - cols_hidden[i], 0 - rows_hidden[i], cols - 1 - cols_hidden[i], rows - 1 - rows_hidden[i] };
					}
					idx = i;
					break;
				}
			}
			if (range == null) return;

			img = new Bitmap(pagewidth, pageheight);
			Graphics g = Graphics.FromImage(img);
			g.DrawRectangle(Pens.DarkGray, 0, 0, pagewidth - 1, pageheight - 1);
			pagebox.Image = img;
			if (!cb_trim.Checked) {
				// This clamps the range to real grid indices, so a range pushed outside the grid
				// by the hidden offsets never reads past ColumnCount-1 or RowCount-1.
				range[0] = Math.Max(range[0], 0);
				range[1] = Math.Max(range[1], 0);
				range[2] = Math.Min(range[2], grid[idx].ColumnCount - 1);
				range[3] = Math.Min(range[3], grid[idx].RowCount - 1);
			} else {
				int[] r_t = trim(grid[idx], new int[] { Math.Max(range[0], 0), Math.Max(range[1], 0), Math.Min(range[2], grid[idx].ColumnCount - 1), Math.Min(range[3], grid[idx].RowCount - 1) });
				range = new int[] { r_t[0], r_t[1], r_t[2], r_t[3] };
			}

			x1 = range[0];
			pagenum = 0;
			morepages = false;
			// print moves x1 forward by one page's worth of columns on each call, and the loop
			// counts pages until x1 passes the last column. If print throws before moving x1
			// forward, the catch hides the error and the loop never ends.
			while (x1 <= range[2]) {
				pagenum++;
				try {
					// The scale comes from cutting the trailing '%' off the combo text, so "125%"
					// becomes 125. The box takes only its items, so the text is always a scale.
					print(ref x1, ref range, g, pagewidth, pageheight, cb_headers.Checked, !cb_empty.Checked, int.Parse(scalebox.Text.Substring(0, scalebox.Text.Length - 1)));
				} catch { }
			}

			g.Dispose();
			// The preview size is the page size times the zoom scale. For example, 850×1100 at
			// scale 120 gives 1020×1320.
			pagebox.Width = (int) (pagewidth * scale / 100.0);
			pagebox.Height = (int) (pageheight * scale / 100.0);
			pagebox.Image = new Bitmap(img, pagebox.Width, pagebox.Height);
			page = 1;
			pnum.Text = "Page 1 of " + pagenum;

			previewframe.ShowDialog();

		};

		b_3.Click += previewer;

		// The loop above leaves its last page on the bitmap; the shown preview starts at page 1.
		previewframe.Shown += delegate(object a, EventArgs e) {
			x1 = range[0];
			try {
				print(ref x1, ref range, Graphics.FromImage(img), pagewidth, pageheight, cb_headers.Checked, !cb_empty.Checked, int.Parse(scalebox.Text.Substring(0, scalebox.Text.Length - 1)));
			} catch { }
			pagebox.Image = new Bitmap(img, pagebox.Width, pagebox.Height);
		};

		// Each page is redrawn from the first column onward, because print only moves forward.
		// Drawing pages 1 to page onto the same bitmap leaves page showing.
		nextpage.Click += delegate(object a, EventArgs e) {
			x1 = range[0];
			if (page < pagenum) page++;
			for (int i = 0; i < page; i++) {
				try {
					print(ref x1, ref range, Graphics.FromImage(img), pagewidth, pageheight, cb_headers.Checked, !cb_empty.Checked, int.Parse(scalebox.Text.Substring(0, scalebox.Text.Length - 1)));
				} catch { }
			}
			pagebox.Image = new Bitmap(img, pagebox.Width, pagebox.Height);
			pnum.Text = "Page " + page + " of " + pagenum;
		};

		prevpage.Click += delegate(object a, EventArgs e) {
			x1 = range[0];
			// Drawing one page fewer than the page shown leaves the previous page on the bitmap;
			// Math.Max keeps it at page 1.
			page = Math.Max(1, page - 1);
			for (int i = 0; i < page; i++) {
				try {
					print(ref x1, ref range, Graphics.FromImage(img), pagewidth, pageheight, cb_headers.Checked, !cb_empty.Checked, int.Parse(scalebox.Text.Substring(0, scalebox.Text.Length - 1)));
				} catch { }
			}
			pagebox.Image = new Bitmap(img, pagebox.Width, pagebox.Height);
			pnum.Text = "Page " + page + " of " + pagenum;
		};

		pagebox.Click += delegate(object a, EventArgs e) {
			// Clicks alternate between zooming in and zooming out by 1.2, and the zoom flag
			// decides which. The scale is kept between 25 and 800. For example, 100 goes to 120
			// and then back to 100.
			double f = zoom ? (1 / 1.2) : 1.2;
			scale = (int) (Math.Min(Math.Max(f * scale, 25), 800));
			pagebox.Width = (int) (pagewidth * scale / 100.0);
			pagebox.Height = (int) (pageheight * scale / 100.0);
			pagebox.Cursor = zoom ? cur_zoomin : cur_zoomout;
			// The page is rescaled from the full-size bitmap every time, so repeated zooms do not
			// add up blur.
			pagebox.Image = new Bitmap(img, pagebox.Width, pagebox.Height);
			zoom = !zoom;
		};
		
		PrintPageEventHandler printer = delegate(object aa, PrintPageEventArgs aq) {
			range = null;
			for (int i = 0; i < 32; i++) if (cb_sheet != null) {
				if (cb_sheet[i].Checked) {
					if ((cb_selection[i] != null) && (cb_selection[i].Checked)) {
						int rmin = 0x7fffffff, cmin = 0x7fffffff, rmax = -1, cmax = -1;
						foreach (DataGridViewCell cell in grid[i].SelectedCells) {
							rmin = Math.Min(rmin, cell.RowIndex);
							cmin = Math.Min(cmin, cell.ColumnIndex);
							rmax = Math.Max(rmax, cell.RowIndex);
							cmax = Math.Max(cmax, cell.ColumnIndex);
						}
						range = new int[] { cmin, rmin, cmax, rmax };
					} else {
						int cols = 1, rows = 1;
						try {
							cols = grid[i].ColumnCount;
							rows = grid[i].RowCount;
						} catch {
							cols = 1;
							rows = 1;
						}
						range = new int[] { 0 - cols_hidden[i], 0 - rows_hidden[i], cols - 1 - cols_hidden[i], rows - 1 - rows_hidden[i] };
					}
					// A sheet with no displayed rows ends printing at once and produces no page.
					if (grid[i].Rows.GetRowCount(DataGridViewElementStates.Displayed) == 0) return;
					idx = i;
					break;
				}
			}
			// idx keeps the sheet of an earlier preview; range tells whether a sheet is checked now.
			if (range == null) return;
			if (!cb_trim.Checked) {
				range[0] = Math.Max(range[0], 0);
				range[1] = Math.Max(range[1], 0);
				range[2] = Math.Min(range[2], grid[idx].ColumnCount - 1);
				range[3] = Math.Min(range[3], grid[idx].RowCount - 1);
			} else {
				int[] r_t = trim(grid[idx], new int[] { Math.Max(range[0], 0), Math.Max(range[1], 0), Math.Min(range[2], grid[idx].ColumnCount - 1), Math.Min(range[3], grid[idx].RowCount - 1) });
				range = new int[] { r_t[0], r_t[1], r_t[2], r_t[3] };
			}
			
			Graphics grap = aq.Graphics;
			
			x1 = range[0];
			pagenum = 0;
			morepages = false;
			while (x1 <= range[2]) {
				pagenum++;
				try {
					// Page width, height and scale are passed as in the preview call.
					print(ref x1, ref range, grap, pagewidth, pageheight, cb_headers.Checked, !cb_empty.Checked, int.Parse(scalebox.Text.Substring(0, scalebox.Text.Length - 1)));
				} catch { }
			}
			
			// HasMorePages is set only when print has marked more pages, so the PrintPage event
			// fires again only then.
			if (morepages) aq.HasMorePages = true;
		};

		b_1.Click += delegate(object a, EventArgs e) {
			// The options dialog is hidden, not closed, so its controls keep their state for the
			// next time it is shown.
			printframe.Visible = false;
			PrintDocument pd = new PrintDocument();
			pd.PrintPage += printer;
			pd.Print();
		};
#endif

		SheetPrintDialog sheetPrintDialog = new SheetPrintDialog { cb_headers = cb_headers, cb_trim = cb_trim, scalebox = scalebox, sheetpanel = sheetpanel, sheetc = sheetc, select = select,
			previewframe = previewframe, nextpage = nextpage, prevpage = prevpage, pagepanel = pagepanel, pagebox = pagebox, pnum = pnum,
			pagewidth = pagewidth, pageheight = pageheight, sheet0 = this };
		sheetPrintDialog.previewer = sheetPrintDialog.DrawPreviewPage;
		sheetPrintDialog.printer = sheetPrintDialog.PrintPage;
		printframe.Shown += sheetPrintDialog.BuildSheetList;
		b_3.Click += sheetPrintDialog.ShowPreview;
		previewframe.Shown += sheetPrintDialog.ShowFirstPage;
		nextpage.Click += sheetPrintDialog.ShowNextPage;
		prevpage.Click += sheetPrintDialog.ShowPreviousPage;
		pagebox.Click += sheetPrintDialog.ToggleZoom;
		b_1.Click += sheetPrintDialog.Print;

		b_2.Click += delegate(object a, EventArgs e) { printframe.Close(); };

	}

	printframe.ShowDialog();

	}

	/// <summary>
	/// Returns the smallest box [c1, r1, c2, r2] inside range that still holds every non-empty
	/// cell, checking columns first and then rows. A cell counts as empty when its value turns into
	/// "", so a null value is empty too. When the whole range is empty, c1 and r1 stay -1. c2 and
	/// r2 then copy those -1 values, because the backward loops stop before reaching range[0] and
	/// range[1].
	/// </summary>
	int[] trim(DataGridView grd, int[] range) {	// trim array [c1, r1, c2, r2]
		int[] trim = new int[4];
		trim[0] = -1;
		for (int i = range[0]; i <= range[2]; i++) {
			bool empty = true;
			for (int j = range[1]; j <= range[3]; j++) {
				string val = "" + grd[i, j].Value;
				if (!val.Equals("")) {
					empty = false;
					break;
				}
			}
			if (!empty) {
				trim[0] = i;
				break;
			}
		}
		trim[1] = -1;
		for (int j = range[1]; j <= range[3]; j++) {
			bool empty = true;
			for (int i = range[0]; i <= range[2]; i++) {
				string val = "" + grd[i, j].Value;
				if (!val.Equals("")) {
					empty = false;
					break;
				}
			}
			if (!empty) {
				trim[1] = j;
				break;
			}
		}
		// The search from the right starts from the left edge already found, so a single non-empty
		// column gives c1 == c2. The loop stops above range[0], which means it never looks at a
		// column the forward scan has already decided on.
		trim[2] = trim[0];
		for (int i = range[2]; i > range[0]; i--) {
			bool empty = true;
			for (int j = range[1]; j <= range[3]; j++) {
				string val = "" + grd[i, j].Value;
				if (!val.Equals("")) {
					empty = false;
					break;
				}
			}
			if (!empty) {
				trim[2] = i;
				break;
			}
		}
		// This works the same way as the column case, but for the bottom row.
		trim[3] = trim[1];
		for (int j = range[3]; j > range[1]; j--) {
			bool empty = true;
			for (int i = range[0]; i <= range[2]; i++) {
				string val = "" + grd[i, j].Value;
				if (!val.Equals("")) {
					empty = false;
					break;
				}
			}
			if (!empty) {
				trim[3] = j;
				break;
			}
		}
		return trim;
	}

	#endregion

}
