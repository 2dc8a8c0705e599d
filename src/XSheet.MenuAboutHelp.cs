/*
 * Builds the workbook window's menu bar and wires each item to the form's sheet operations, and
 * builds the About and Contents dialogs on first use. loadMenu creates the five top menus and
 * their items, sets shortcuts and icons, adds the bar to the form, and then hooks the Click
 * handlers. Most handlers open a dialog. The insert and shift handlers change the current tab's
 * grid directly: each takes a getData snapshot before touching any cell and passes it to logChange
 * afterward. The About and Contents dialogs are kept in fields, so they are built once and shown
 * modally again on later calls.
 */
using System;
using System.IO;
using System.Drawing;
using System.Web;
using System.Collections;
using Microsoft.Win32;
using System.ComponentModel;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.Resources;
using LumenWorks.Framework.IO.Csv;
using System.Runtime.Serialization.Formatters.Binary;
using HtmlAgilityPack;
using DotNetMatrix;

public partial class XSheet:Form {
	/// <summary>
	/// Icons come from the img_ fields, which are read while the menu is built, so they need to be
	/// set before this runs for the icons to appear.
	/// </summary>
	private void loadMenu() {
		MenuStrip menu=new MenuStrip();
		// main menus
		ToolStripMenuItem 
			m1=new ToolStripMenuItem("File"),
			m2=new ToolStripMenuItem("Edit"),
			m3=new ToolStripMenuItem("Insert"),
			m4=new ToolStripMenuItem("Tools"),
			m5=new ToolStripMenuItem("Help");
		// submenus
		ToolStripMenuItem 
			// File
			m1_new=new ToolStripMenuItem("New"),
			m1_open=new ToolStripMenuItem("Open"),
			m1_save=new ToolStripMenuItem("Save"),
			m1_saveas=new ToolStripMenuItem("Save As"),
			m1_close=new ToolStripMenuItem("Close"),
			m1_print=new ToolStripMenuItem("Print"),
			m1_properties=new ToolStripMenuItem("Properties"),
			m1_exit=new ToolStripMenuItem("Exit"),
			// Edit
			m2_undo=new ToolStripMenuItem("Undo"),
			m2_redo=new ToolStripMenuItem("Redo"),
			m2_cut=new ToolStripMenuItem("Cut"),
			m2_copy=new ToolStripMenuItem("Copy"),
			m2_paste=new ToolStripMenuItem("Paste"),
			m2_fill=new ToolStripMenuItem("Fill"),
			m2_clear=new ToolStripMenuItem("Clear"),
			m2_sheet=new ToolStripMenuItem("Sheet"),
			m2_find=new ToolStripMenuItem("Find"),
			m2_replace=new ToolStripMenuItem("Replace"),
			// Insert
			m3_cells=new ToolStripMenuItem("Cells"),
			m3_rows=new ToolStripMenuItem("Rows"),
			m3_cols=new ToolStripMenuItem("Columns"),
			m3_import=new ToolStripMenuItem("Import"),
				// Cells
				m3_cells_scolumns=new ToolStripMenuItem("Shift Columns"),
				m3_cells_srows=new ToolStripMenuItem("Shift Rows"),
			// Tools
			m4_sort=new ToolStripMenuItem("Sort"),
			m4_nsort=new ToolStripMenuItem("Numeric Sort"),
			m4_plot=new ToolStripMenuItem("Plot"),
			m4_script=new ToolStripMenuItem("Script"),
			m4_run=new ToolStripMenuItem("Run"),
			m4_html=new ToolStripMenuItem("HTML"),
			m4_currency=new ToolStripMenuItem("Currency"),
			m4_options=new ToolStripMenuItem("Options"),
			// Help
			m5_help=new ToolStripMenuItem("Contents"),
			m5_about=new ToolStripMenuItem("About XSheet");
		// Recent
		m1_recent=new ToolStripMenuItem("Recent Files");
		
		// Shortcut keys are set before the items are added: Mono registers an item's shortcut
		// only when it is added to its menu.
		m1_new.ShortcutKeys=Keys.N|Keys.Control; 
		m1_save.ShortcutKeys=Keys.S|Keys.Control;
		m1_open.ShortcutKeys=Keys.O|Keys.Control;
		m2_find.ShortcutKeys=Keys.F|Keys.Control;
		m2_replace.ShortcutKeys=Keys.H|Keys.Control;
		m2_cut.ShortcutKeys=Keys.X|Keys.Control;
		m2_copy.ShortcutKeys=Keys.C|Keys.Control;
		m2_paste.ShortcutKeys=Keys.V|Keys.Control;
		m2_clear.ShortcutKeys=Keys.Delete;
		m2_undo.ShortcutKeys=Keys.Z|Keys.Control;
		m2_redo.ShortcutKeys=Keys.Y|Keys.Control;
		m1_print.ShortcutKeys=Keys.P|Keys.Control;
		m4_run.ShortcutKeys=Keys.F9;
		m1.DropDownItems.Add(m1_new);
			// With ImageScaling None, each icon is drawn at its own pixel size instead of being
			// scaled to the item's default image size.
			m1_new.Image=img_new;
			m1_new.ImageScaling=ToolStripItemImageScaling.None;
		m1.DropDownItems.Add(m1_open);
			m1_open.Image=img_open;
			m1_open.ImageScaling=ToolStripItemImageScaling.None;
		m1.DropDownItems.Add(m1_close);
		m1.DropDownItems.Add(new ToolStripSeparator());
		m1.DropDownItems.Add(m1_save);
			m1_save.Image=img_save;
			m1_save.ImageScaling=ToolStripItemImageScaling.None;
		m1.DropDownItems.Add(m1_saveas);
			m1_saveas.Image=img_saveas;
			m1_saveas.ImageScaling=ToolStripItemImageScaling.None;
		m1.DropDownItems.Add(m1_print);
			m1_print.Image=img_print;
			m1_print.ImageScaling=ToolStripItemImageScaling.None;
		m1.DropDownItems.Add(new ToolStripSeparator());
		m1.DropDownItems.Add(m1_properties);
		// m1_recent is a class field rather than a local, so its dropdown can be filled from
		// outside this method.
		m1.DropDownItems.Add(m1_recent);
		m1.DropDownItems.Add(new ToolStripSeparator());
		m1.DropDownItems.Add(m1_exit);
			m1_exit.Image=img_exit;
			m1_exit.ImageScaling=ToolStripItemImageScaling.None;
		
		m2.DropDownItems.Add(m2_undo);
			m2_undo.Image=img_undo;
			m2_undo.ImageScaling=ToolStripItemImageScaling.None;
		m2.DropDownItems.Add(m2_redo);
			m2_redo.Image=img_redo;
			m2_redo.ImageScaling=ToolStripItemImageScaling.None;
		m2.DropDownItems.Add(new ToolStripSeparator());
		m2.DropDownItems.Add(m2_cut);
			m2_cut.Image=img_cut;
			m2_cut.ImageScaling=ToolStripItemImageScaling.None;
		m2.DropDownItems.Add(m2_copy);
			m2_copy.Image=img_copy;
			m2_copy.ImageScaling=ToolStripItemImageScaling.None;
		m2.DropDownItems.Add(m2_paste);
			m2_paste.Image=img_paste;
			m2_paste.ImageScaling=ToolStripItemImageScaling.None;
		m2.DropDownItems.Add(new ToolStripSeparator());
		m2.DropDownItems.Add(m2_fill);
		m2.DropDownItems.Add(m2_clear);
		m2.DropDownItems.Add(m2_sheet);
		m2.DropDownItems.Add(new ToolStripSeparator());
		m2.DropDownItems.Add(m2_find);
			m2_find.Image=img_find;
			m2_find.ImageScaling=ToolStripItemImageScaling.None;
		m2.DropDownItems.Add(m2_replace);

		m3.DropDownItems.Add(m3_cells);
			m3_cells.DropDownItems.Add(m3_cells_scolumns);
			m3_cells.DropDownItems.Add(m3_cells_srows);
		m3.DropDownItems.Add(m3_rows);
		m3.DropDownItems.Add(m3_cols);
		m3.DropDownItems.Add(m3_import);
		
		m4.DropDownItems.Add(m4_sort);
			m4_sort.Image=img_sort;
			m4_sort.ImageScaling=ToolStripItemImageScaling.None;
		m4.DropDownItems.Add(m4_nsort);
		m4.DropDownItems.Add(new ToolStripSeparator());
		m4.DropDownItems.Add(m4_plot);
			m4_plot.Image=img_plot;
			m4_plot.ImageScaling=ToolStripItemImageScaling.None;
		m4.DropDownItems.Add(new ToolStripSeparator());
		m4.DropDownItems.Add(m4_script);
			m4_script.Image=img_script;
			m4_script.ImageScaling=ToolStripItemImageScaling.None;
		m4.DropDownItems.Add(m4_run);
			m4_run.Image=img_run;
			m4_run.ImageScaling=ToolStripItemImageScaling.None;

		m4.DropDownItems.Add(new ToolStripSeparator());
		m4.DropDownItems.Add(m4_html);
			m4_html.Image=img_html;
			m4_html.ImageScaling=ToolStripItemImageScaling.None;
		m4.DropDownItems.Add(m4_currency);
			m4_currency.Image=img_currency;
			m4_currency.ImageScaling=ToolStripItemImageScaling.None;

		m4.DropDownItems.Add(new ToolStripSeparator());
		m4.DropDownItems.Add(m4_options);

		m5.DropDownItems.Add(m5_help);m5_help.Image=img_help;
			m5_help.ImageScaling=ToolStripItemImageScaling.None;
		m5.DropDownItems.Add(m5_about);m5_about.Image=img_info;
			m5_about.ImageScaling=ToolStripItemImageScaling.None;
		menu.Items.Add(m1);
		menu.Items.Add(m2);
		menu.Items.Add(m3);
		menu.Items.Add(m4);
		menu.Items.Add(m5);
		// Setting MainMenuStrip makes this strip the form's main menu. Controls.Add is what
		// actually places it on the window.
		MainMenuStrip=menu;
		Controls.Add(menu);
		
		m1_new.Click+=delegate {showNewFrame();};
		m1_save.Click+=delegate {showSaveFrame(false);};
		m1_saveas.Click+=delegate {showSaveFrame(true);};
		m1_open.Click+=delegate {
			OpenFileDialog fd=new OpenFileDialog();
			fd.Filter="XSheet files (*.xs)|*.xs|CSV files (*.csv)|*.csv|All files (*.*)|*.*";
			if(fd.ShowDialog()==DialogResult.OK) {
				FileInfo f=new FileInfo(fd.FileName);
				// The extension is compared in any case. Files that do not end in ".xs" or ".csv"
				// are not loaded, and filepath keeps the open workbook's path.
				if(f.Extension.ToLower()==".xs") {filepath=fd.FileName; loadFile();}
				else if(f.Extension.ToLower()==".csv") {filepath=fd.FileName; loadCSV();}
			}
		};
		m2_find.Click+=delegate {showFindFrame();};
		m2_replace.Click+=delegate {showFindFrame();};		
		// Cut, copy and paste act only while the current tab's grid has focus; otherwise the click
		// does nothing. The grid array is indexed by the selected tab index.
		m2_cut.Click+=delegate {if(grid[tabcontrol.SelectedIndex].Focused)cut(grid[tabcontrol.SelectedIndex]);};
		m2_copy.Click+=delegate {if(grid[tabcontrol.SelectedIndex].Focused)copy(grid[tabcontrol.SelectedIndex]);};
		m2_paste.Click+=delegate {if(grid[tabcontrol.SelectedIndex].Focused)paste(grid[tabcontrol.SelectedIndex]);};
		m2_clear.Click+=delegate {
			if(grid[tabcontrol.SelectedIndex].Focused) {
				int[] s=getSelection(
					grid[tabcontrol.SelectedIndex]
				);
				if(s==null) return;
				// clear receives the four selection bounds in the order getSelection returns them.
				// A null selection ends the handler before this call.
				clear(grid[tabcontrol.SelectedIndex],s[0],s[1],s[2],s[3]);
			}
		};
		
		m4_html.Click+=delegate {showHtmlFrame();};
		m4_currency.Click+=delegate {showCurrencyFrame();};
		m3_import.Image=img_import;
		m3_import.ImageScaling=ToolStripItemImageScaling.None;m3_import.Click+=delegate {showImportFrame();};
		
		// Shifts the selected cells to the right, in every selected row in turn (s[1] walks down the
		// block). The selection array is start column, start row, end column, end row, and the grid
		// indexer is [column,row].
		m3_cells_scolumns.Click+=delegate {
			DataGridView g=grid[tabcontrol.SelectedIndex];
			string[,] u=getData(g);
			int[] s=getSelection(g);
			if(s==null) return;
			// diff is the width of the selection. For example, columns 2..3 give diff=2.
			int diff=s[2]-s[0]+1;
			
			// s[1] is used as the row counter and is advanced in place, so the selection array no
			// longer holds the original start row after the loop.
			for(;s[1]<=s[3];s[1]++) {
			// Copying from right to left reads each source before it is overwritten. With
			// ColumnCount=6 and columns 2..3 selected, column 5 takes column 3 and column 4 takes
			// column 2. The values that were in columns 4 and 5 are lost, because the grid does
			// not grow.
			for(int i=g.ColumnCount-1;i>s[2];i--)
				g[i,s[1]].Value=g[i-diff,s[1]].Value;
			for(int i=s[0];i<=s[2];i++) g[i,s[1]].Value="";
			}
			// Runs once after all rows are shifted, so the whole shift is logged against the
			// snapshot taken before any cell changed.
			logChange(g,u);
		};
		// Same as Shift Columns, but moves the cells of every selected column (s[0] walks across the
		// block) downward by the height of the selection.
		m3_cells_srows.Click+=delegate {
			DataGridView g=grid[tabcontrol.SelectedIndex];
			string[,] u=getData(g);
			int[] s=getSelection(g);
			if(s==null) return;
			// diff is the height of the selection. For example, rows 1..2 give diff=2, so each
			// cell below row 2 takes the value two rows above it, starting from the bottom row.
			int diff=s[3]-s[1]+1;
			
			for(;s[0]<=s[2];s[0]++) {
			for(int i=g.RowCount-1;i>s[3];i--)
				g[s[0],i].Value=g[s[0],i-diff].Value;
			for(int i=s[1];i<=s[3];i++) g[s[0],i].Value="";
			}
			logChange(g,u);
		};
		
		// Shifts every row, not just the selected ones, right by the selection's width, starting
		// after the last selected column, and then blanks the selected columns top to bottom. The
		// selected rows only set nothing here; only the column bounds matter. For example,
		// selecting columns 1..1 in a 5-column grid moves columns 1..3 into 2..4, drops column 4's
		// old values and empties column 1.
		m3_cols.Click+=delegate {
			DataGridView g=grid[tabcontrol.SelectedIndex];
			string[,] u=getData(g);
			int[] s=getSelection(g);
			if(s==null) return;
			int diff=s[2]-s[0]+1;
			
			for(int i=g.ColumnCount-1;i>s[2];i--)
				for(int j=0;j<g.RowCount;j++)
					g[i,j].Value=g[i-diff,j].Value;
			for(int i=s[0];i<=s[2];i++)
				for(int j=0;j<g.RowCount;j++)
					g[i,j].Value="";
			logChange(g,u);
		};
		
		// Row counterpart of the column insert: every column moves down by the selection height,
		// starting from the bottom row, and the selected rows are blanked across every column. The
		// last diff rows' old values are dropped.
		m3_rows.Click+=delegate {
			DataGridView g=grid[tabcontrol.SelectedIndex];
			string[,] u=getData(g);
			int[] s=getSelection(g);
			if(s==null) return;
			int diff=s[3]-s[1]+1;
			
			for(int i=g.RowCount-1;i>s[3];i--)
				for(int j=0;j<g.ColumnCount;j++)
					g[j,i].Value=g[j,i-diff].Value;
			for(int i=s[1];i<=s[3];i++)
				for(int j=0;j<g.ColumnCount;j++)
					g[j,i].Value="";
			logChange(g,u);
		};
		
		m2_fill.Click+=delegate {showFillFrame();};
		m2_sheet.Click+=delegate {showSheetFrame();};
		
		//Undo
		// A null result from undo means nothing is left to undo, so the sheet is marked
		// unmodified. Otherwise the returned cells are written back in place.
		m2_undo.Click+=delegate {
			DataGridView g=grid[tabcontrol.SelectedIndex];
			ArrayList o=undo(g);
			if(o==null) {
				modified=false;
			}
			else {
				// Each DataCell gives the column in X and the row in Y, matching the grid's
				// [column,row] indexer.
				foreach(DataCell x in o) {
					g[x.X,x.Y].Value=x.data;
				}
			}
		};
		//Redo
		// Redo always leaves the sheet modified. A null result means there is nothing to redo, and
		// the flag is left as it was.
		m2_redo.Click+=delegate {
			DataGridView g=grid[tabcontrol.SelectedIndex];
			ArrayList o=redo(g);
			if(o==null) return;
			foreach(DataCell x in o) {
				g[x.X,x.Y].Value=x.data;
			}
			modified=true;
		};
		//Options
		m4_options.Click+=delegate {showOptionsFrame();};
		
		//Print
		m1_print.Click+=delegate {showPrintFrame();};
		//Properties
		m1_properties.Click+=delegate {showPropertiesFrame();};
		//Exit
		m1_exit.Click+=delegate {Close();};
		//Close: the same closing, with its save prompt
		m1_close.Click+=delegate {Close();};
		//Sort
		m4_sort.Click+=delegate {showSortFrame();};
		m4_nsort.Click+=delegate {showSortFrame();};
		
		//Script
		m4_script.Click+=delegate {showScriptFrame();};
		//Run
		m4_run.Click+=delegate {run();};
		
		//Plot
		m4_plot.Click+=delegate {showChartFrame();};
		
		m5_help.Click+=delegate {showHelpFrame();};
		m5_about.Click+=delegate {showAboutFrame();};
	}
	/// <summary>
	/// The dialog is built only while aboutframe is null. A form shown with ShowDialog is hidden
	/// rather than disposed when closed, so the same instance is shown again on later calls.
	/// </summary>
	private void showAboutFrame() {
		if(aboutframe==null) {
			aboutframe=new Form();
			aboutframe.Size=new Size(300,310);
			aboutframe.MaximizeBox=false;
			aboutframe.FormBorderStyle=FormBorderStyle.FixedDialog;
			aboutframe.Text="About XSheet";
			
			// add logo
			Image img=Image.FromFile(
				root+"Components/Icons/logo.png"
			);
			// The logo is drawn into a fresh 100x100 gray bitmap, scaled into a 90x90 box with a
			// 5-pixel margin. The PictureBox shows that bitmap, not the file image itself.
			PictureBox pic=new PictureBox();
			pic.Image=new Bitmap(100,100);
			Graphics p=Graphics.FromImage(pic.Image);
			p.Clear(Color.FromArgb(128,128,128));
			p.DrawImage(img,new RectangleF(5,5,90,90));
			pic.SetBounds(5,10,100,100);
			aboutframe.Controls.Add(pic);
			
			// add labels
			Label title=addLabel(aboutframe,new Rectangle(115,5,150,25),
				"XSheet.NET"
			);
			title.Font=new Font(new FontFamily("Times New Roman"),16,FontStyle.Italic);
			title.ForeColor=Color.DarkBlue;
			
			// The labels stack downward: ystart goes 35, 49, 63, then jumps 20 to 83, then 97,
			// 111, then 131 for the note. After that it moves to 196 for the contact label and 246
			// for the buttons.
			int ystart=35,yheight=14;
			addLabel(aboutframe,
				new Rectangle(115,ystart,180,yheight),
				"XSheet.NET v. 1.2"
			);
			ystart+=yheight;
			addLabel(aboutframe,
				new Rectangle(115,ystart,180,yheight),
				"Copyright (c) 2008-2010 Selnolor."
			);
			ystart+=yheight;
			addLabel(aboutframe,
				new Rectangle(115,ystart,180,yheight),
				"All rights reserved"
			);
			ystart+=20;
			
			addLabel(aboutframe,
				new Rectangle(115,ystart,180,yheight),
				"XSS XSheet Script v. 2.0"
			);
			ystart+=yheight;
			addLabel(aboutframe,
				new Rectangle(115,ystart,180,yheight),
				"Copyright (c) 2010 Selnolor."
			);
			ystart+=yheight;
			addLabel(aboutframe,
				new Rectangle(115,ystart,180,yheight),
				"All rights reserved"
			);
			ystart+=20;
			
			Label note=new Label();
			note.SetBounds(5,ystart,290,50);
			aboutframe.Controls.Add(note);
			// The note gets its own Label instead of addLabel, and it is given a 50-pixel height
			// so the text can wrap over several lines.
			note.Text="XSheet.NET is licensed under GPL. "
			+"It is not intended for complex compuatations or large sets "
			+"of data. The author is not responsible for any errors "
			+"or miscalculations performed on data.";
			ystart+=65;
			
			addLabel(
				aboutframe,
				new Rectangle(5,ystart,290,50),
				"For questions and suggestions contact the author at "
				+"author@mail.example"
			);
			ystart+=50;
			
			// license is a class field while ok is a local, so the License button can be reached
			// outside this method.
			license=new Button();
			Button ok=new Button();
			license.SetBounds(140,ystart,70,25);
			license.Text="License";
			aboutframe.Controls.Add(license);
			ok.SetBounds(215,ystart,70,25);
			ok.Text="OK";
			aboutframe.Controls.Add(ok);
			// OK only closes, which hides the modal dialog. The built controls and the loaded
			// license text stay for the next showing.
			ok.Click+=delegate {
				aboutframe.Close();
			};
			
			// license text
			lbox=new RichTextBox();
			// lbox starts at x=300, which is past the 300-pixel form width, so at the initial size
			// it lies outside the visible area.
			lbox.SetBounds(300,10,290,270);
			lbox.ReadOnly=true;
			aboutframe.Controls.Add(lbox);
			// Click handlers run in the order they were attached, so license_Click runs before the
			// delegate below on every click.
			license.Click+=license_Click;
			license.Click+=delegate {
				// The COPYING file is read only while ltext is still empty. Later clicks reuse the
				// cached text and do not reread the file.
				if(ltext.Equals("")) {
					StreamReader reader=new StreamReader(
						root+@"Components\COPYING"
					);

					// The file is read line by line, and each line gets a platform newline
					// appended, so a file ending without a newline still gains one at the end.
					while(!reader.EndOfStream)
						ltext+=reader.ReadLine()+
							System.Environment.NewLine;
					reader.Close();
					lbox.Text=ltext;
				}
			};
		}
		
		// ShowDialog blocks the calling code until the dialog is closed.
		aboutframe.ShowDialog();
	}
	/// <summary>
	/// Like the About dialog, the help window is built only once while helpframe is null and is
	/// shown modally on each call.
	/// </summary>
	private void showHelpFrame() {
		if(helpframe==null) {
			helpframe=new Form();
			helpframe.Size=new Size(600,400);
			helpframe.MinimumSize=new Size(600,400);
			helpframe.Text="Contents";
			// The splitter starts at 200 pixels, and Panel1 cannot shrink below 100.
			split=new SplitContainer();
			split.SetBounds(0,0,575,370);
			helpframe.Controls.Add(split);
			split.Panel1MinSize=100;
			split.SplitterDistance=200;
			
			//create tree
			tree=new TreeView();
			
			TreeNode 
				n_xss=new TreeNode("XSS"), 
				n_xss_intro=new TreeNode("Introduction"),
				n_xss_running=new TreeNode("Running XSS"),
				n_xss_structure=new TreeNode("Structure"),
				n_xss_rightside=new TreeNode("Right-Side"),
				n_xss_datatypes=new TreeNode("Data Types"),
				n_xss_operators=new TreeNode("Binary Operators"),
				n_xss_cells=new TreeNode("Cell References"),
				n_xss_functions=new TreeNode("Functions"),
				n_xss_rfunctions=new TreeNode("Range Functions"),
				n_xss_ranges=new TreeNode("Ranges"),
				n_xss_conditions=new TreeNode("Conditions"),
				n_xss_examples=new TreeNode("Examples"),
				n_xss_reference=new TreeNode("Function Reference");
			// The locals shadow fields of the same names. Copying them into the fields lets code
			// outside this method refer to the same nodes after the tree is built.
			this.n_xss=n_xss; this.n_xss_intro=n_xss_intro; this.n_xss_running=n_xss_running;
			this.n_xss_structure=n_xss_structure; this.n_xss_rightside=n_xss_rightside;
			this.n_xss_datatypes=n_xss_datatypes; this.n_xss_operators=n_xss_operators;
			this.n_xss_cells=n_xss_cells; this.n_xss_functions=n_xss_functions;
			this.n_xss_rfunctions=n_xss_rfunctions; this.n_xss_ranges=n_xss_ranges;
			this.n_xss_conditions=n_xss_conditions; this.n_xss_examples=n_xss_examples;
			this.n_xss_reference=n_xss_reference;
			n_xss.Nodes.Add(n_xss_intro);
			n_xss.Nodes.Add(n_xss_running);
			n_xss.Nodes.Add(n_xss_structure);
			n_xss.Nodes.Add(n_xss_rightside);
			n_xss.Nodes.Add(n_xss_datatypes);
			n_xss.Nodes.Add(n_xss_operators);
			n_xss.Nodes.Add(n_xss_cells);
			n_xss.Nodes.Add(n_xss_functions);
			n_xss.Nodes.Add(n_xss_rfunctions);
			n_xss.Nodes.Add(n_xss_ranges);
			n_xss.Nodes.Add(n_xss_conditions);
			n_xss.Nodes.Add(n_xss_examples);
			n_xss.Nodes.Add(n_xss_reference);
				// One Function Reference child is created for each file in Components\XSS whose
				// extension is exactly ".html". Its text is the file name with ".html" removed, so
				// "sum.html" becomes "sum".
				DirectoryInfo dir=new DirectoryInfo(root+@"Components\XSS");
				ArrayList fn=new ArrayList();
				foreach(FileInfo f in dir.GetFiles()) {
					// The extension comparison is case-sensitive, so a file ending in ".HTML" gets
					// no node.
					if(f.Extension.Equals(".html")) 
						fn.Add(f.Name.Replace(".html",""));
				}
				// Nodes are added in the order GetFiles returned the names. An empty folder leaves
				// Function Reference with no children.
				TreeNode[] fnode=new TreeNode[fn.Count];
				
				for(int i=0;i<fn.Count;i++) {
					fnode[i]=new TreeNode(""+fn[i]);
					n_xss_reference.Nodes.Add(fnode[i]);
				}
			tree.Nodes.Add(n_xss);
			tree.SetBounds(0,0,200,370);
			split.Panel1.Controls.Add(tree);
			
			// create doc box
			docbox=new RichTextBox();
			docbox.SetBounds(0,0,375,370);
			docbox.ReadOnly=true;
			browser=new WebBrowser();
			browser.SetBounds(0,0,370,370);
			//display
			tree.AfterSelect+=tree_AfterSelect;
			split.SplitterMoved+=split_SplitterMoved;
			helpframe.Resize+=helpframe_Resize;
			// The browser is fitted to Panel2's client area with a 1-pixel offset and a 5-pixel
			// margin. For example, a panel 370 wide gives a browser 365 wide.
			split.SplitterMoved+=delegate {
				browser.SetBounds(1,1,split.Panel2.ClientRectangle.Width-5,split.Panel2.ClientRectangle.Height-5);
			};
			helpframe.Resize+=delegate {
				browser.SetBounds(1,1,split.Panel2.ClientRectangle.Width-5,split.Panel2.ClientRectangle.Height-5);
			};
		}
		
		// Nothing fits the browser to the panel before the first splitter move or window resize,
		// so until then it keeps its initial 370x370 bounds.
		helpframe.ShowDialog();
	}
}
