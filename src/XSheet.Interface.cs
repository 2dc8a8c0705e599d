using System;
using System.Text;
using System.Drawing;
using System.Web;
using System.Drawing.Imaging;
using System.Collections;
using System.ComponentModel.Design;
using System.Windows.Forms;

using HtmlAgilityPack;
using LumenWorks.Framework.IO.Csv;

public partial class XSheet : Form
{
	private void loadGrid(int sht, int col, int row, string[] names)
	{
		bool firstLoad = false;
		variables = new Hashtable();

		// Default names cover 32 sheets only, so when names is null sht must be 32 or less.
		if (names == null)
		{
			names = new string[32];
			for (int n = 0; n < names.Length; n++)
				names[n] = "Sheet " + (n + 1);
		}

		// Rebuilding replaces every grid and clears the variables table, so earlier grids and
		// their undo logs are dropped.
		grid = new DataGridView[sht];
		page = new TabPage[grid.Length];

		if (tabcontrol == null)
		{
			tabcontrol = new TabControl();
			firstLoad = true;
		}
		else
			tabcontrol.Controls.Clear();

		// A wider tool panel leaves a shorter toolbar area, so the tab control starts higher (80
		// rather than 105) and gains 25 pixels of height.
		if (toolpanel.Width > 1000)
			tabcontrol.SetBounds(0, 80, screen.Width, screen.Height - 130);
		else
			tabcontrol.SetBounds(0, 105, screen.Width, screen.Height - 155);

		EventHandler selchanged = delegate(object sender, EventArgs e)
		{
			// The sheet index is the grid's place in grid[], which follows the tab order after
			// sheets are inserted, moved or deleted.
			int idx = Array.IndexOf(grid, sender);
			// A grid of an earlier workbook, no longer in grid[], does nothing.
			if (idx < 0) return;
			scroll(grid[idx]);
		};

		// defines the default cell style
		if (style0 == null)
		{
			style0 = new DataGridViewCellStyle();

			style0.Alignment = setAlignment(settings.alignment);
			style0.Font = new Font(settings.font, settings.fontsize, settings.fontstyle);
			style0.ForeColor = settings.textcolor;
			style0.BackColor = settings.cellcolor;
		}

		// Column header labels: 26 single letters followed by 26*26 two-letter labels, 702 in all,
		// so col must not exceed 702.
		string[] str = new string[26 * 27];

		for (int i = 0; i < 26; i++)
			str[i] = "" + (char)(65 + i);

		// Two-letter labels start at index 26: i = 26 gives "AA", i = 27 gives "AB", i = 52 gives
		// "BA", i = 701 gives "ZZ".
		for (int i = 26; i < str.Length; i++)
			str[i] = "" + (char)(65 + (i / 26 - 1)) + "" + (char)(65 + i % 26);

		for (int n = 0; n < grid.Length; n++)
		{
			// loads the grid and tabpage
			grid[n] = new DataGridView();
			page[n] = new TabPage(names[n]);

			// sets the grid's columns and SortMode
			for (int i = 0; i < col; i++)
			{
				grid[n].Columns.Add(str[i], str[i]);
				grid[n].Columns[i].SortMode = DataGridViewColumnSortMode.Programmatic;
				grid[n].Columns[i].Width = settings.colwidth;
			}

			// sets the grid's rows
			for (int i = 0; i < row; i++)
			{
				grid[n].Rows.Add();
				grid[n].Rows[i].HeaderCell.Value = (i + 1).ToString();
				grid[n].Rows[i].Height = settings.rowheight;
			}

			grid[n].RowHeadersWidth = 60;											// header width
			grid[n].DefaultCellStyle.WrapMode = DataGridViewTriState.True;			// multiline cells
			grid[n].AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
			grid[n].RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
			grid[n].ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableWithoutHeaderText;
			grid[n].SetBounds(0, 0, screen.Width - 10, screen.Height - 160);
			grid[n].Name = "" + (char)n;
			// Each grid starts with one empty action list at index 0; the undo code reads this log
			// back from Tag.
			DataLog log = new DataLog();
			log.acts.Add(new ArrayList());
			log.index = 0;
			grid[n].Tag = log;	// tag stores datalog class for undo
			grid[n].SelectionChanged += selchanged;
			grid[n].MouseUp += headerMenu;
			grid[n].ControlRemoved += editClosed;

			// right click menus for the row header
			grid[n].RowHeaderMouseClick += delegate(object sender, DataGridViewCellMouseEventArgs e)
			{
				int idx = Array.IndexOf(grid, sender);
				if (idx < 0) return;
				grid[idx].SelectionMode = DataGridViewSelectionMode.RowHeaderSelect;
				if (e.Button == MouseButtons.Right)
					rowClick(grid[idx], e);
			};

			// right click menus for the column header
			grid[n].ColumnHeaderMouseClick += delegate(object sender, DataGridViewCellMouseEventArgs e)
			{
				int idx = Array.IndexOf(grid, sender);
				if (idx < 0) return;
				grid[idx].SelectionMode = DataGridViewSelectionMode.ColumnHeaderSelect;
				if (e.Button == MouseButtons.Right)
					columnClick(grid[idx], e);
			};

			// log cell change
			DataGridViewCellEventHandler CellEndEdit = delegate(object sender, DataGridViewCellEventArgs e)
			{
				int idx = Array.IndexOf(grid, sender);
				if (idx < 0) return;
				cellChanged(grid[idx],e.ColumnIndex, e.RowIndex);
			};
			grid[n].CellEndEdit += CellEndEdit;

			// sets default cell style
			for (int x = 0; x < grid[n].ColumnCount; x++)
				for (int y = 0; y < grid[n].RowCount; y++)
					grid[n][x, y].Style = style0.Clone();

			// adds the grid to the tabpage and adds the tabpage to the control
			page[n].Controls.Add(grid[n]);
			tabcontrol.TabPages.Add(page[n]);
		}

		// selects and focuses the first tabpage
		tabcontrol.SelectedIndex = 0;
		// Runs only after all pages are added, so index 0 exists when sht is at least 1.
		tabcontrol.TabPages[0].Focus();

		// extracts the cell's text of selected cell in the first grid
		cellbox.Text = getSelection(false);

		// adds the tab control to the form on first load
		if (firstLoad)
			this.Controls.Add(tabcontrol);

	}

	private void loadTabMenu()
	{
		// creates new context menu
		ContextMenuStrip tabstrip = new ContextMenuStrip();

		// creates required new menu items
		ToolStripMenuItem i_insertbefore = new ToolStripMenuItem("Insert Before");
		ToolStripMenuItem i_insertafter = new ToolStripMenuItem("Insert After");
		ToolStripMenuItem i_delete = new ToolStripMenuItem("Delete");
		ToolStripMenuItem i_movebefore = new ToolStripMenuItem("Move Before");
		ToolStripMenuItem i_moveafter = new ToolStripMenuItem("Move After");
		ToolStripMenuItem i_copy = new ToolStripMenuItem("Copy");
		ToolStripMenuItem i_clear = new ToolStripMenuItem("Clear");
		ToolStripMenuItem i_rename = new ToolStripMenuItem("Rename");
		ToolStripMenuItem i_swap = new ToolStripMenuItem("Swap");

		// attaches images to the ToolStripMenuItems
		i_delete.Image = img_delete;
		i_delete.ImageScaling = ToolStripItemImageScaling.None;
		i_moveafter.Image = img_right;
		i_moveafter.ImageScaling = ToolStripItemImageScaling.None;
		i_movebefore.Image = img_left;
		i_movebefore.ImageScaling = ToolStripItemImageScaling.None;
		i_copy.Image = img_copy;
		i_copy.ImageScaling = ToolStripItemImageScaling.None;
		i_swap.Image = img_swap;
		i_swap.ImageScaling = ToolStripItemImageScaling.None;

		// attaches the menu items to the context menu
		tabstrip.Items.Add(i_insertbefore);
		tabstrip.Items.Add(i_insertafter);
		tabstrip.Items.Add(i_delete);
		tabstrip.Items.Add(i_movebefore);
		tabstrip.Items.Add(i_moveafter);
		tabstrip.Items.Add(i_copy);
		tabstrip.Items.Add(i_clear);
		tabstrip.Items.Add(i_swap);
		tabstrip.Items.Add(i_swap);
		tabstrip.Items.Add(i_rename);

		// debug
		for (int n = 0; n < tabcontrol.TabPages.Count; n++)
		{
			Rectangle r = tabcontrol.GetTabRect(n);
			Console.WriteLine(r.X + "," + r.Y);
		}

		// The handler finds the tab that was clicked and fills the move, copy and swap submenus
		// with the other sheets.
		TabMenuHandler tabhandler = new TabMenuHandler();
		tabhandler.owner = this;
		tabhandler.tabstrip = tabstrip;
		tabhandler.i_movebefore = i_movebefore;
		tabhandler.i_moveafter = i_moveafter;
		tabhandler.i_copy = i_copy;
		tabhandler.i_swap = i_swap;
		tabstrip.Opened += delegate
		{
			tabhandler.tabstripOpening(tabstrip, EventArgs.Empty);
		};

		// The menu's insert and rename go to the handler, which asks for a name and checks it;
		// these unchecked versions are kept but not attached.
		EventHandler insertAfterUnchecked = delegate
		{
			// The new sheet is named after the tab count plus one, so the name can repeat one that
			// already exists after deletes or renames.
			insertSheetAfter(tabcontrol.SelectedIndex, "Sheet " + (tabcontrol.TabCount + 1));
		};

		EventHandler insertBeforeUnchecked = delegate
		{
			insertSheetBefore(tabcontrol.SelectedIndex, "Sheet " + (tabcontrol.TabCount + 1));
		};

		EventHandler renameUnchecked = delegate
		{
			DialogBox db = new DialogBox();
			db.Initialise(0, "Rename Tab", "Sheet Name", tabcontrol.SelectedTab.Text, 250, 65, 150, new Font(settings.font, settings.fontsize, settings.fontstyle), settings.textcolor, settings.innercolor, settings.outtercolor);
			db.textbox.Text = tabcontrol.SelectedTab.Text;
			Rectangle r = tabcontrol.GetTabRect(tabcontrol.SelectedIndex);
			db.SetBounds(toolpanel.Width, r.Height + r.Y + 35,300 ,40);

			// Shared by OK and the Enter key; it removes and disposes the dialog after applying
			// the name.
			EventHandler renameMethod = delegate
			{
				tabcontrol.SelectedTab.Text = db.textbox.Text;
				this.Controls.Remove(db);
				db.Dispose();
				db = null;
			};
			db.okclicked += renameMethod;
			db.textbox.KeyPress += delegate(object sender, KeyPressEventArgs e)
			{
				if(e.KeyChar == '\r')
					renameMethod(null,null);
			};
			this.Controls.Add(db);
			db.BringToFront();
		};
		i_insertafter.Click += tabhandler.insertAfter;
		i_insertbefore.Click += tabhandler.insertBefore;
		i_rename.Click += tabhandler.rename;

		i_delete.Click += delegate
		{
			deleteSheet(tabcontrol.SelectedIndex);
			
		};
		i_clear.Click += delegate
		{
			tabhandler.clearSheet(i_clear, EventArgs.Empty);
		};

		// control the context menu to open when tab strip is right clicked
		tabcontrol.MouseClick += delegate(Object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Right)
			{
				// rectangle bounds of tabstrip buttons 
				Rectangle r = tabcontrol.GetTabRect(tabcontrol.SelectedIndex);

				// Opens the menu only for a click inside the selected tab's header, measured from
				// its rectangle.
				if (e.X > r.X && e.X < r.Right)
					if (e.Y > 0 && e.Y < r.Height)
						tabstrip.Show(tabcontrol, e.X, e.Y);
			}
		};
	}

	// moves a sheet before the given position
	private void moveSheetBefore(int idx, int sheet)
	{
		// Removing the page at idx shifts every later page down by one, so an earlier source moves
		// the target index back by one.
		int shift = 0;
		if (idx < sheet)
			shift = -1;
		TabPage page = new TabPage(tabcontrol.TabPages[idx].Text);

		// The page is rebuilt around a fresh grid that copies values and styles, and the old
		// grid's undo log is carried over through Tag.
		DataGridView sheetGrid = newGrid();
		copy(sheetGrid, grid[idx], false);
		
		// adds grid to the page
		page.Controls.Add(sheetGrid);

		TabPage removeMe = tabcontrol.TabPages[idx];
		sheetGrid.Tag = grid[idx].Tag;

		tabcontrol.TabPages.Remove(removeMe);
		removeMe.Dispose();
		removeMe = null;

		// After the page moves, the grid array is rebuilt in tab order, so grid[n] matches tab n
		// again.
		tabcontrol.TabPages.Insert(sheet + shift, page);
		// The moved sheet is shown (under Mono a removed selected page otherwise leaves the tab
		// control empty).
		tabcontrol.SelectedTab = page;
		ArrayList grids = new ArrayList();
		for (int n = 0; n < tabcontrol.TabPages.Count; n++)
			grids.Add(tabcontrol.TabPages[n].Controls[0]);

		grid = new DataGridView[grids.Count];

		for (int n = 0; n < grid.Length; n++)
			grid[n] = (DataGridView)grids[n];
	}

	// moves a sheet after the given position
	private void moveSheetAfter(int idx, int sheet)
	{
		// Moving after a position is moving before the next one.
		moveSheetBefore(idx, sheet + 1);
	}

	private void swapSheet(int idx, int sheet)
	{
		// Both sheets are captured first so the second copy can use the original values of idx and
		// so each sheet logs its own prior state.
		string[,] indexBefore = getData(grid[idx]);
		string[,] sheetBefore = getData(grid[sheet]);
		
		// The loops use the size of grid[0], so both sheets are taken to share that size.
		for (int w = 0; w < grid[0].ColumnCount; w++)
			for (int z = 0; z < grid[0].RowCount; z++)
				grid[idx][w, z].Value = grid[sheet][w, z].Value;

		for (int w = 0; w < grid[0].ColumnCount; w++)
			for (int z = 0; z < grid[0].RowCount; z++)
				grid[sheet][w, z].Value = indexBefore[w, z];


		logChange(grid[idx], indexBefore);
		logChange(grid[sheet], sheetBefore);
	}

	// creates new grid for tabcontrol
	private void insertSheetAfter(int sheet, string newname)
	{
		// Inserting after a position is inserting before the next one.
		insertSheetBefore(sheet + 1, newname);
	}

	private void insertSheetBefore(int sheet, string newname)
	{
		TabPage page = new TabPage(newname);

		// creates default grid
		DataGridView sheetGrid = newGrid();
		
		// adds grid to the page
		page.Controls.Add(sheetGrid);

		tabcontrol.TabPages.Insert(sheet, page);

		ArrayList grids = new ArrayList();

		// The grid array is rebuilt from the tab pages so indexes follow the new tab order; each
		// page holds its grid as its first control.
		for (int n = 0; n < tabcontrol.TabPages.Count; n++)
			grids.Add(tabcontrol.TabPages[n].Controls[0]);

		grid = new DataGridView[grids.Count];

		for (int n = 0; n < grid.Length; n++)
			grid[n] = (DataGridView)grids[n];
	}

	// deletes grid from tab control
	private void deleteSheet(int sheet)
	{
		// The last remaining sheet cannot be deleted (as the script's delete refuses it).
		if (tabcontrol.TabCount < 2) return;
		TabPage removeMe = tabcontrol.TabPages[sheet];
		// The next sheet (the previous one for the last) is shown in place of a removed shown
		// sheet: under Mono removing the selected page otherwise leaves the tab control empty.
		if (sheet == tabcontrol.SelectedIndex)
			tabcontrol.SelectedIndex = sheet + 1 < tabcontrol.TabCount ? sheet + 1 : sheet - 1;
		tabcontrol.TabPages.Remove(removeMe);
		removeMe.Dispose();
		removeMe = null;
		// After removal the remaining grids are collected again so grid[n] matches tab n.
		ArrayList grids = new ArrayList();
		for (int n = 0; n < tabcontrol.TabPages.Count; n++)
			grids.Add(tabcontrol.TabPages[n].Controls[0]);

		grid = new DataGridView[grids.Count];

		for (int n = 0; n < grid.Length; n++)
			grid[n] = (DataGridView)grids[n];
	}

	private bool IsInt(string str)
	{
		int n;
		return int.TryParse(str, out n);
	}

	// Mono's DataGridView raises no RowHeaderMouseClick and shows no header cell's menu, so there
	// a right click on a header builds the header's menu and shows it.
	private void headerMenu(object sender, MouseEventArgs e)
	{
		if (e.Button != MouseButtons.Right || Type.GetType("Mono.Runtime") == null) return;
		DataGridView grd = (DataGridView)sender;
		DataGridView.HitTestInfo hit = grd.HitTest(e.X, e.Y);
		DataGridViewCellMouseEventArgs args = new DataGridViewCellMouseEventArgs(hit.ColumnIndex, hit.RowIndex, e.X, e.Y, e);
		if (hit.Type == DataGridViewHitTestType.RowHeader)
		{
			rowClick(grd, args);
			grd.Rows[hit.RowIndex].HeaderCell.ContextMenuStrip.Show(grd, e.Location);
		}
		else if (hit.Type == DataGridViewHitTestType.ColumnHeader)
		{
			columnClick(grd, args);
			grd.Columns[hit.ColumnIndex].HeaderCell.ContextMenuStrip.Show(grd, e.Location);
		}
	}

	// Under Mono, Escape removes the focused editing control without giving its grid the focus
	// back, and the grid's shortcuts (Ctrl+X and the like) then do nothing.
	private void editClosed(object sender, ControlEventArgs e)
	{
		if (e.Control.Focused) ((Control)sender).Focus();
	}

	// Under Mono, Enter in a DropDown box sets its SelectedIndex to -1 and raises no event; the
	// box's text, still that of the chosen item, chooses the item again.
	private void keepSelection(object sender, KeyEventArgs e)
	{
		ComboBox box = (ComboBox)sender;
		if (e.KeyCode == Keys.Enter && box.SelectedIndex < 0) box.SelectedIndex = box.FindStringExact(box.Text);
	}

	// dynamic methods for grid row header context menu
	private void rowClick(DataGridView grd, DataGridViewCellMouseEventArgs e)
	{
		ContextMenuStrip contest = new ContextMenuStrip();

		ToolStripItem i_cut, i_copy, i_paste, i_insert, i_delete, i_clear;

		i_cut = new ToolStripMenuItem("Cut");
		i_copy = new ToolStripMenuItem("Copy");
		i_paste = new ToolStripMenuItem("Paste");
		i_insert = new ToolStripMenuItem("Insert");
		i_delete = new ToolStripMenuItem("Delete");
		i_clear = new ToolStripMenuItem("Clear");

		i_cut.Image = img_cut;
		i_cut.ImageScaling = ToolStripItemImageScaling.None;
		i_copy.Image = img_copy;
		i_copy.ImageScaling = ToolStripItemImageScaling.None;
		i_paste.Image = img_paste;
		i_paste.ImageScaling = ToolStripItemImageScaling.None;
		i_delete.Image = img_delete;
		i_delete.ImageScaling = ToolStripItemImageScaling.None;

		contest.Items.Add(i_cut);
		contest.Items.Add(i_copy);
		contest.Items.Add(i_paste);
		contest.Items.Add(i_insert);
		contest.Items.Add(i_delete);
		contest.Items.Add(i_clear);

		// The menu is attached to the clicked header cell, so it appears through that cell on
		// later right clicks.
		grd.Rows[e.RowIndex].HeaderCell.ContextMenuStrip = contest;

		i_cut.Click += delegate
		{
			rowMenuCut(grd, e);
		};

		i_copy.Click += delegate
		{
			rowMenuCopy(grd, e);
		};

		i_paste.Click += delegate
		{
			rowMenuPaste(grd, e);
		};

		i_insert.Click += delegate
		{
			rowInsert(grd, e.RowIndex);
		};

		i_delete.Click += delegate
		{
			int count = 1;  // selected rows
			DialogBox db = new DialogBox();
			db.Initialise(0, "Delete Row", "Count", "1", 250, 65, 150, new Font(settings.font, settings.fontsize, settings.fontstyle), settings.textcolor, settings.innercolor, settings.outtercolor);// sets the bounds for dialogbox
			EventHandler deleteRowMethod = delegate
			{
				// Text that is not an integer leaves the count at 1, and values below 1 are raised
				// to 1.
				if (IsInt(db.textbox.Text))
				{
					count = int.Parse(db.textbox.Text);
					if (count < 1)
						count = 1;
				}
				rowDelete(grd, e.RowIndex, count);
				this.Controls.Remove(db);
				db.Dispose();
				db = null;
			};
			db.okclicked += deleteRowMethod;

			db.textbox.KeyPress += delegate(object sender, KeyPressEventArgs ei)
			{
				if (ei.KeyChar == '\r')
					deleteRowMethod(null, null);
			};

			this.Controls.Add(db);
			// Hiding and showing again after BringToFront redraws the dialog on top of the grid.
			db.Visible = false;
			db.BringToFront();
			db.Visible = true;
		};

		i_clear.Click += delegate
		{
			clear(grd, 0, e.RowIndex, grd.ColumnCount - 1, e.RowIndex);
		};
	}

	// dynamic methods for grid column header context menu
	private void columnClick(DataGridView grd, DataGridViewCellMouseEventArgs e)
	{
		ContextMenuStrip contest = new ContextMenuStrip();

		ToolStripItem i_cut, i_copy, i_paste, i_insert, i_delete, i_clear;

		i_cut = new ToolStripMenuItem("Cut");
		i_copy = new ToolStripMenuItem("Copy");
		i_paste = new ToolStripMenuItem("Paste");
		i_insert = new ToolStripMenuItem("Insert");
		i_delete = new ToolStripMenuItem("Delete");
		i_clear = new ToolStripMenuItem("Clear");


		i_cut.Image = img_cut;
		i_cut.ImageScaling = ToolStripItemImageScaling.None;
		i_copy.Image = img_copy;
		i_copy.ImageScaling = ToolStripItemImageScaling.None;
		i_paste.Image = img_paste;
		i_paste.ImageScaling = ToolStripItemImageScaling.None;
		i_delete.Image = img_delete;
		i_delete.ImageScaling = ToolStripItemImageScaling.None;

		contest.Items.Add(i_cut);
		contest.Items.Add(i_copy);
		contest.Items.Add(i_paste);
		contest.Items.Add(i_insert);
		contest.Items.Add(i_delete);
		contest.Items.Add(i_clear);

		grd.Columns[e.ColumnIndex].HeaderCell.ContextMenuStrip = contest;

		i_cut.Click += delegate
		{
			columnMenuCut(grd, e);
		};

		i_copy.Click += delegate
		{
			columnMenuCopy(grd, e);
		};

		i_paste.Click += delegate
		{
			columnMenuPaste(grd, e);
		};

		i_insert.Click += delegate
		{
			columnInsert(grd, e.ColumnIndex);
		};

		i_delete.Click += delegate
		{
			int count = 1; // selected colums
			DialogBox db = new DialogBox();
			db.Initialise(0, "Delete Column", "Count", "1", 250, 65, 150, new Font(settings.font, settings.fontsize, settings.fontstyle), settings.textcolor, settings.innercolor, settings.outtercolor);// sets the bounds for dialogbox
			EventHandler deleteColMethod = delegate
			{
				if (IsInt(db.textbox.Text))
				{
					count = int.Parse(db.textbox.Text);
					if (count < 1)
						count = 1;
				}
				columnDelete(grd, e.ColumnIndex, count);
				this.Controls.Remove(db);
				db.Dispose();
				db = null;
			};
			db.okclicked += deleteColMethod;

			db.textbox.KeyPress += delegate(object sender, KeyPressEventArgs ei)
			{
				if (ei.KeyChar == '\r')
					deleteColMethod(null, null);
			};

			this.Controls.Add(db);
			db.Visible = false;
			db.BringToFront();
			db.Visible = true;
		};

		i_clear.Click += delegate
		{
			clear(grd, e.ColumnIndex, 0, e.ColumnIndex, grd.RowCount - 1);
		};
	}

	private void columnDelete(DataGridView grd, int colidx, int count)
	{
		string[,] data = getData(grd);
		// Shifts every column right of the deleted block left by count; values become strings.
		for (int n = (colidx + count); n < grd.ColumnCount; n++)
		{
			for (int i = 0; i < grd.RowCount; i++)
				grd[n - count, i].Value = "" + grd[n, i].Value;
		}

		// Clears the vacated columns at the right end; the start is kept no earlier than colidx
		// when count runs past the last column, so a 5-column grid with colidx 3 and count 4
		// clears columns 3 and 4.
		int start = grd.ColumnCount - count;
		if (start < colidx)
			start = colidx;
		for (int n = start; n < grd.ColumnCount; n++)
			for (int i = 0; i < grd.RowCount; i++)
				grd[n, i].Value = "";

		// The whole grid is captured before the edit so one undo step restores it.
		logChange(grd, data);
	}

	private void columnInsert(DataGridView grd, int colidx)
	{
		string[,] data = getData(grd);
		// Walks from the right so each value is moved before it is overwritten; the last column's
		// value is lost.
		for (int n = grd.ColumnCount - 1; n > colidx; n--)
		{
			for (int i = 0; i < grd.RowCount; i++)
				grd[n, i].Value = "" + grd[n - 1, i].Value;
		}

		for (int i = 0; i < grd.RowCount; i++)
			grd[colidx, i].Value = "";

		logChange(grd, data);
	}

	private void paste(DataGridView grd, int colidx, int rowidx)
	{
		// pasting cells from clipboard into grid
		string rawClipBoardData = Clipboard.GetText();
		// Rows split on '\n' or on the "\r\n" of text from other programs, whose last line end
		// closes the last row; cells split on tab or '\r'.
		if (rawClipBoardData.EndsWith("\r\n")) rawClipBoardData = rawClipBoardData.Remove(rawClipBoardData.Length - 2);
		string[] rows = rawClipBoardData.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);

		string[,] data = getData(grd);

		char[] charSeperators = new char[] { '\t', '\r' };
		for (int n = 0; n < rows.Length; n++)
		{
			// Clipboard data past the last row or column is dropped rather than growing the grid.
			if (n + rowidx >= grd.RowCount) break;

			string[] columns = rows[n].Split(charSeperators);  // tab seperated columns

			for (int i = 0; i < columns.Length; i++)
			{
				if (i + colidx >= grd.ColumnCount) break;
				grd[i + colidx, n + rowidx].Value = "" + columns[i];
			}
		}
		logChange(grd, data);
	}

	private void copy(DataGridView grd, int x1, int y1, int x2, int y2)
	{
		StringBuilder copy = new StringBuilder();
		for (int i = y1; i <= y2; i++)
		{
			for (int n = x1; n <= x2; n++)
				copy.Append(grd[n, i].Value + "\t");
			copy.Append("\n");
		}

		setClipboard(copy);
	}

	// The builders end every cell with a tab and every row with a newline. Each row's last tab
	// and the final newline are dropped, so pasting writes exactly the copied block; a lone empty
	// cell leaves empty text, which SetText refuses.
	private void setClipboard(StringBuilder copy)
	{
		copy.Replace("\t\n", "\n");
		copy.Length--;
		Clipboard.SetDataObject(copy.ToString());
	}

	private void clear(DataGridView grd, int x1, int y1, int x2, int y2)
	{
		string[,] data = getData(grd);
		// Here y walks columns x1..x2 and x walks rows y1..y2, matching the grid's [column, row]
		// indexer.
		for (int y = x1; y <= x2; y++)
		{
			for (int x = y1; x <= y2; x++)
				grd[y, x].Value = "";
		}
		logChange(grd, data);
	}

	private void cut(DataGridView grd, int x1, int y1, int x2, int y2)
	{
		StringBuilder copy = new StringBuilder();
		string[,] data = getData(grd);
		for (int i = y1; i <= y2; i++)
		{
			for (int n = x1; n <= x2; n++)
				copy.Append(grd[n, i].Value + "\t");
			copy.Append("\n");
		}
		setClipboard(copy);



		for (int n = x1; n <= x2; n++)
		{
			for (int i = y1; i <= y2; i++)
				grd[n, i].Value = "";
		}
		logChange(grd, data);
	}

	/// <summary>
	/// Copies values and cloned styles cell by cell over the size of dest, so source must be at
	/// least as large; logging is optional so a move does not add undo steps.
	/// </summary>
	private void copy(DataGridView dest, DataGridView source, Boolean log)
	{
		string[,] destBefore = null;
		string[,] srcBefore = null;
		if (log)
		{
			destBefore = getData(dest);
			srcBefore = getData(source);
		}
		for (int x = 0; x < dest.ColumnCount; x++)
		{
			for (int y = 0; y < dest.RowCount; y++)
			{
				dest[x, y].Value = source[x, y].Value;
				dest[x, y].Style = source[x, y].Style.Clone();
			}
		}
		if (log)
		{
			logChange(dest, destBefore);
			logChange(source, srcBefore);
		}
	}

	private void copy(DataGridView grd)
	{
		StringBuilder copy = new StringBuilder();
		// Column selection takes priority, then rows, then cells; the first and last selected
		// items may come in either order, so they are swapped to ascend.
		if (grd.SelectedColumns.Count > 0)
		{
			int start = grd.SelectedColumns[0].Index;
			int end = grd.SelectedColumns[grd.SelectedColumns.Count - 1].Index;
			if (start > end)
			{
				int tmp = start;
				start = end;
				end = tmp;
			}
			for (int i = 0; i < grd.RowCount; i++)
			{
				for (int n = start; n <= end; n++)
					copy.Append(grd[n, i].Value + "\t");
				copy.Append("\n");
			}
		}

		else if (grd.SelectedRows.Count > 0)
		{
			int start = grd.SelectedRows[0].Index;
			int end = grd.SelectedRows[grd.SelectedRows.Count - 1].Index;
			if (start > end)
			{
				int tmp = start;
				start = end;
				end = tmp;
			}
			for (int i = start; i <= end; i++)
			{
				for (int n = 0; n < grd.ColumnCount; n++)
					copy.Append(grd[n, i].Value + "\t");
				copy.Append("\n");
			}
		}

		else if (grd.SelectedCells.Count > 0)
		{
			int start = grd.SelectedCells[0].ColumnIndex;
			int destart = grd.SelectedCells[0].RowIndex;
			int end = grd.SelectedCells[grd.SelectedCells.Count - 1].ColumnIndex;
			int deend = grd.SelectedCells[grd.SelectedCells.Count - 1].RowIndex;
			// Each coordinate is swapped on its own when reversed, so a selection running up-right
			// or down-left copies the whole block too.
			if (start > end)
			{
				int tmp = start;
				start = end;
				end = tmp;
			}
			if (destart > deend)
			{
				int detmp = destart;
				destart = deend;
				deend = detmp;
			}
			for (int i = destart; i <= deend; i++)
			{
				for (int n = start; n <= end; n++)
					copy.Append(grd[n, i].Value + "\t");
				copy.Append("\n");
			}
		}

		// Nothing selected means the clipboard is left as it was.
		if (copy.Length < 1) return;

		setClipboard(copy);
	}

	private void paste(DataGridView grd)
	{
		if (grd.SelectedCells.Count < 1) return;
		int x1 = grd.SelectedCells[0].ColumnIndex;
		int y1 = grd.SelectedCells[0].RowIndex;
		int x2 = grd.SelectedCells[grd.SelectedCells.Count - 1].ColumnIndex;
		int y2 = grd.SelectedCells[grd.SelectedCells.Count - 1].RowIndex;

		if (x1 > x2)
		{
			int xtmp = x1;
			x1 = x2;
			x2 = xtmp;
		}
		if (y1 > y2)
		{
			int ytmp = y1;
			y1 = y2;
			y2 = ytmp;
		}
		// Only the top-left of the selection is used; the pasted block takes its size from the
		// clipboard.
		paste(grd, x1, y1);
	}

	private void cut(DataGridView grd)
	{
		// The grid is captured before the selection check, and the inner copy leaves the block's text
		// on the clipboard.
		string[,] data = getData(grd);
		if (grd.SelectedCells.Count < 1) return;
		int x1 = grd.SelectedCells[0].ColumnIndex;
		int y1 = grd.SelectedCells[0].RowIndex;
		int x2 = grd.SelectedCells[grd.SelectedCells.Count - 1].ColumnIndex;
		int y2 = grd.SelectedCells[grd.SelectedCells.Count - 1].RowIndex;

		if (x1 > x2)
		{
			int xtmp = x1;
			x1 = x2;
			x2 = xtmp;
		}
		if (y1 > y2)
		{
			int ytmp = y1;
			y1 = y2;
			y2 = ytmp;
		}

		copy(grd, x1, y1, x2, y2);

		for (int n = x1; n <= x2; n++)
		{
			for (int i = y1; i <= y2; i++)
				grd[n, i].Value = "";
		}
		logChange(grd, data);
	}

	// row delete and insert

	private void rowDelete(DataGridView grd, int rowidx, int count)
	{
		string[,] data = getData(grd);
		for (int n = rowidx + count; n < grd.RowCount; n++)
		{
			for (int i = 0; i < grd.ColumnCount; i++)
				grd[i, n - count].Value = "" + grd[i, n].Value;
		}

		// Same shift-then-clear pattern as column delete, applied to rows.
		int start = grd.RowCount - count;
		if (start < rowidx)
			start = rowidx;
		for (int n = start; n < grd.RowCount; n++)
			for (int i = 0; i < grd.ColumnCount; i++)
				grd[i, n].Value = "";

		logChange(grd, data);
	}

	private void rowInsert(DataGridView grd, int rowidx)
	{
		string[,] data = getData(grd);
		// Walks from the bottom so each value moves before being overwritten; the last row's value
		// is lost.
		for (int n = grd.RowCount - 1; n > rowidx; n--)
		{
			for (int i = 0; i < grd.ColumnCount; i++)
				grd[i, n].Value = "" + grd[i, n - 1].Value;
		}

		for (int i = 0; i < grd.ColumnCount; i++)
			grd[i, rowidx].Value = "";

		logChange(grd, data);
	}

	// all property based event handler methods
	private void scroll(DataGridView grd)
	{
		int scrollX = -1;
		int scrollY = -1;

		// finds the first selected cell
		foreach (DataGridViewCell cell in grd.SelectedCells)
		{
			if (scrollX == -1)
			{
				scrollX = cell.ColumnIndex;
				scrollY = cell.RowIndex;
			}
			else if (cell.ColumnIndex < scrollX || cell.RowIndex < scrollY)
			{
				scrollX = cell.ColumnIndex;
				scrollY = cell.RowIndex;
			}
		}
		// With no selection, or on the grid's new-row line, whose cells have no style of their
		// own, the tool panel keeps its previous state.
		if (scrollX == -1 || scrollY == -1 || grd.Rows[scrollY].IsNewRow) return;



		// takes style properties from selected cell
		DataGridViewCell destyle = grd[scrollX, scrollY];

		// toggles switch effect on style buttons
		if (destyle.Style.Font.Bold)
			b_bold.BackColor = Color.White;
		else
			b_bold.BackColor = toolpanel.BackColor;

		if (destyle.Style.Font.Italic)
			b_italic.BackColor = Color.White;
		else
			b_italic.BackColor = toolpanel.BackColor;

		if (destyle.Style.Font.Underline)
			b_underline.BackColor = Color.White;
		else
			b_underline.BackColor = toolpanel.BackColor;

		// sets font name in combobox
		fontbox.SelectedItem = destyle.Style.Font.FontFamily.Name;

		// sets font size in combobox
		fontsizes.Text = "" + destyle.Style.Font.Size;

		// sets cell colors in tool panel
		fillcolorbutton.BackColor = destyle.Style.BackColor;
		textcolorbutton.BackColor = destyle.Style.ForeColor;

		// toggles switch effect on aligns
		for (int n = 0; n < alligns.Length; n++)
			alligns[n].BackColor = toolpanel.BackColor;
		// Only the alignment of the chosen cell is highlighted among the nine alignment buttons.
		alligns[getAlignment(destyle.Style.Alignment)].BackColor = Color.DarkBlue;

		// appdates cell editor box
		cellbox.Text = getSelection(false);
	}
}
