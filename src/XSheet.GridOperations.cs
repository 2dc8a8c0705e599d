/*
 * Partial form code for the spreadsheet's grid layer: it resolves "$" references in cell text,
 * builds sheet grids, keeps per-grid undo/redo history, moves, compacts and sorts cell blocks,
 * converts alignments and colours, and runs the sheet-tab context menu. Each grid carries a
 * DataLog in its Tag. Multi-cell edits are recorded by taking a getData snapshot before the change
 * and passing it to logChange afterwards, while cellChanged records a single cell. Block
 * operations take a range laid out as {left, top, right, bottom}, as getSelection returns it. In
 * the tab menu, tabstripOpening stores the clicked tab index in tabstrip.Tag, and the other
 * handlers read it back, so it must run first.
 */
using System.Windows.Forms;
using LumenWorks.Framework.IO.Csv;
using DotNetMatrix;
using System;
using System.Collections;
using System.Drawing;
using System.Web;

public partial class XSheet : Form {
	/// <summary>
	/// Text without "$" comes back unchanged. Otherwise only the first reference is resolved, and
	/// the value of that one cell is returned as a string. The method returns null when the sheet
	/// brace is unclosed, when an index is out of bounds, or when "$" is followed by something
	/// other than a digit or a lowercase letter.
	/// </summary>
	private string evalCell(string expr, int sheet, int col, int row){
		if(expr.IndexOf("$")==-1) return expr;
	
		// The trailing space ends every digit or letter scan on a non-matching character, and it
		// keeps expr[j+1] in bounds when "$" is the last character.
		expr+=" ";
	
		int idx = sheet;
		// A "{name}" anywhere in the text switches the lookup to another sheet. The index is
		// resolved through getSheetIndex relative to the current sheet.
		if(expr.IndexOf("{")>=0){
			int k1 = expr.IndexOf("{"), k2 = expr.IndexOf("}",k1);
			if(k2==-1) return null;
			idx = getSheetIndex(sheet,expr.Substring(k1+1,k2-k1-1));
		}	
		
		// These keywords are matched anywhere in the text, and they are checked before the generic
		// forms. "$self" reads the current cell, while "$row" and "$col" return the raw indices,
		// not cell values.
		if(expr.IndexOf("$self")>=0) return "" + grid[idx][col,row].Value;
		if(expr.IndexOf("$row")>=0) return "" + row;
		if(expr.IndexOf("$col")>=0) return "" + col;
	
		int j=expr.IndexOf("$"), i;
		// A digit form such as "$3" is a one-based row in the current column. It becomes row index
		// 2 and is bounds-checked against the first sheet's row count.
		if(expr[j+1]>='0'&&expr[j+1]<='9') {
			for(i=j+1;i<expr.Length;i++) if(expr[i]<'0' || expr[i]>'9') {
				int l=int.Parse(expr.Substring(j+1,i-j-1)) - 1;
				if(l<0 || l>=grid[0].RowCount) return null;
				return "" + grid[idx][col, l].Value;
			}
		}
		// Lowercase letters followed by digits, such as "$b12", are passed whole, "$" included, to
		// getCell. Letters alone, such as "$b", name a column read in the current row.
		if(expr[j+1]>='a'&&expr[j+1]<='z') {
			int k=-1;
			for(i=j+1;i<expr.Length;i++) if(expr[i]<'a' || expr[i]>'z') { k=i; break; }
			if(expr[k]>='0' && expr[k]<='9') {
				for(i=k;i<expr.Length;i++) if(expr[i]<'0' || expr[i]>'9') {
					int[] cell = getCell(expr.Substring(j,i-j));
					if(cell==null) return null;
					return "" + grid[idx][cell[0],cell[1]].Value;
				}
			}
			int r = getColumn(expr.Substring(j+1,k-j-1));
			if(r<0 || r>=grid[0].ColumnCount) return null;
			return "" + grid[idx][r,row].Value;
		}
		else return null;
	
	}
	/// <summary>
	/// The new grid copies the column names and the column and row counts from grid[0], so every
	/// sheet has the same dimensions. Its events are routed through a GridEvents instance that
	/// points back to this form.
	/// </summary>
	private DataGridView newGrid(){
		// RowCount of grid[0] includes the DataGridView's trailing new-row placeholder. Adding one
		// row fewer lets the new grid reach the same count once its own placeholder appears.
		int c = grid[0].ColumnCount, r = grid[0].RowCount-1;
		GridEvents events = new GridEvents();
		events.owner = this;
		DataGridView grid1 = new DataGridView();
		events.grid1 = grid1;
		int i;
		for(i=0;i<c;i++){ 
			grid1.Columns.Add(colnames[i], colnames[i]); 
			grid1.Columns[i].SortMode = DataGridViewColumnSortMode.Programmatic;
			grid1.Columns[i].Width = settings.colwidth;
		}
		for(i=0;i<r;i++){ 
			grid1.Rows.Add(); 
			grid1.Rows[i].HeaderCell.Value = ""+(i+1);
			grid1.Rows[i].Height = settings.rowheight;
		}
		grid1.RowHeadersWidth = 60;
		grid1.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
		grid1.ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableWithoutHeaderText;
		grid1.Size = new Size(tabcontrol.Width-15,tabcontrol.Height-35);
		grid1.SelectionChanged += events.SelectionChanged;
		grid1.ColumnHeaderMouseClick += events.ColumnHeaderClicked;
		grid1.RowHeaderMouseClick += events.RowHeaderClicked;
		grid1.MouseUp += headerMenu;
		grid1.ControlRemoved += editClosed;
		grid1.CellEndEdit += events.CellValueChanged;
		// Each cell gets its own clone of style0, so restyling one cell does not change the
		// others.
		for(i=0;i<grid1.ColumnCount;i++) for(int j=0;j<grid1.RowCount;j++) grid1[i,j].Style = style0.Clone();
		// The empty first action is the baseline entry. Undo refuses to go below index 1, so this
		// entry is never undone.
		DataLog dlog = new DataLog();
		dlog.acts.Add(new ArrayList());
		grid1.Tag = dlog;
		return grid1;
	}
	/// <summary>
	/// The result is indexed [column, row]. Null cell values become "", so the snapshot can be
	/// compared with Equals without null checks.
	/// </summary>
	private string[,] getData(DataGridView grd){
		string[,] data = new string[grd.ColumnCount,grd.RowCount];
		for(int i=0;i<grd.ColumnCount;i++) {
			for(int j=0;j<grd.RowCount;j++) data[i,j] = "" + grd[i,j].Value;
		}
		return data;
	}
	/// <summary>
	/// The data argument must be a getData snapshot of the same grid, taken before the edit. Every
	/// cell whose current text differs is recorded with its new value, all in one action. If
	/// nothing changed, an empty action is still appended.
	/// </summary>
	private void logChange(DataGridView grd, string[,] data){
		DataLog dlog = (DataLog)grd.Tag;
		ArrayList log = new ArrayList();
		string[,] cdata = getData(grd);
		for(int i=0;i<grd.ColumnCount;i++){
			for(int j=0;j<grd.RowCount;j++) if( !data[i,j].Equals(cdata[i,j]) ) {
				log.Add(new DataCell(i,j,cdata[i,j]));
			}
		}
		// Recording a new action drops every action after the current index, so redo history is
		// lost once a new edit is made.
		dlog.index++;
		if(dlog.acts.Count>dlog.index) 
			dlog.acts.RemoveRange(dlog.index, dlog.acts.Count-dlog.index);
		dlog.acts.Add(log);
	}
	/// <summary>
	/// The method rebuilds the state before the current action by replaying history from the start.
	/// It returns a DataCell for each cell touched by any action up to the current one, and the
	/// caller is left to apply them. For example, if action 1 set A1 to "5" and action 2 set it to
	/// "7", undoing action 2 marks A1 blank, replays action 1 and returns A1="5".
	/// </summary>
	private ArrayList undo(DataGridView grd){
		DataLog dlog = (DataLog)grd.Tag;
		if(dlog.index < 1) return null;
		string[,] data = new string[grd.ColumnCount,grd.RowCount];
		ArrayList actions = new ArrayList();
		// First pass: every cell touched so far starts as "". A cell first set by the action being
		// undone therefore reverts to blank.
		for(int i=0;i<=dlog.index;i++){
			ArrayList act = (ArrayList)dlog.acts[i];
			foreach(DataCell cell in act){
				data[cell.X,cell.Y] = "";
			}
		}
		// Second pass: the earlier actions are replayed in order, so the latest value before the
		// undone action wins.
		for(int i=0;i<dlog.index;i++){
			ArrayList act = (ArrayList)dlog.acts[i];
			foreach(DataCell cell in act){
				data[cell.X,cell.Y] = cell.data;
			}
		}
		dlog.index--;
		
		// Cells left null were never touched by history, so they are left out of the result.
		for(int i=0;i<grd.ColumnCount;i++){
			for(int j=0;j<grd.RowCount;j++) if(data[i,j]!=null){
				{ actions.Add(new DataCell(i,j,data[i,j])); }
			}
		}
		return actions;
	}
	/// <summary>
	/// The method returns the stored action after the current index and advances to it, or null
	/// when already at the newest action. The caller applies the returned cells.
	/// </summary>
	private ArrayList redo(DataGridView grd){
		DataLog dlog = (DataLog)grd.Tag;
		if(dlog.index >= dlog.acts.Count-1) return null;
		dlog.index++;
		return (ArrayList)dlog.acts[dlog.index];
	}
	/// <summary>
	/// A single cell's current value is recorded as one action, with the same truncation of redo
	/// history as logChange, and the document is then flagged as modified.
	/// </summary>
	private void cellChanged(DataGridView grd, int x1, int y1){
		DataLog dlog = (DataLog)grd.Tag;
		ArrayList log = new ArrayList();
		log.Add(new DataCell(x1, y1, ""+grd[x1,y1].Value));
		dlog.index++;
		if(dlog.acts.Count>dlog.index) 
			dlog.acts.RemoveRange(dlog.index, dlog.acts.Count-dlog.index);
		dlog.acts.Add(log);
		dlog.Trim();
		if(dlog.acts.Count>0) modified = true;
	}
	
	private void show(GeneralMatrix mx){
		for(int i=0;i<mx.RowDimension;i++){
			for(int j=0;j<mx.ColumnDimension;j++) Console.Write(""+mx.GetElement(i,j)+' ');
			Console.WriteLine();
		}
		Console.WriteLine();
		
	}
	private static string ERR = "È", RET = "Ç";
	private static char PLUS = 'Ê', MIN = 'Ë', DIV = 'Ì', MUL = 'Í', MOD = 'Î', EQ = 'Ï', GR = 'Ð', LESS = 'Ñ', GEQ = 'Ò', LEQ = 'Ó', NOT = 'Ô', AND = 'Õ', OR = 'Ö';

	/// <summary>
	/// The text between the first "(" after key and the first ")" after that is split on commas,
	/// without trimming: "f(1, 2)" gives {"1", " 2"}. If no ")" is found, error is set and null is
	/// returned.
	/// </summary>
	private string[] getParameters(string str, string key, ref string error){
		int i = str.IndexOf("(", str.IndexOf(key));
		int j = str.IndexOf(")", i);
		if(j==-1) { error = "Expression missing closing brace!"; return null; }
		string str1 = str.Substring(i+1, j-i-1);
		string[] tok = str1.Split(new []{','});
		return tok;
	}
	
	/// <summary>
	/// The block in range is copied so that its top-left lands at cell. Target cells past the grid
	/// edge are skipped, and the source cells are left as they are.
	/// </summary>
	private void move(DataGridView grd, int[]range, int[]cell){
		// The snapshot taken before writing lets logChange record the whole move as one undoable
		// action.
		string[,] data = getData(grd);
		// The block is buffered first so that an overlapping target does not read cells it has
		// already overwritten.
		string[,] tmp = new string[range[2]-range[0]+1,range[3]-range[1]+1];
		for(int i=range[0];i<=range[2];i++)
		for(int j=range[1];j<=range[3];j++) tmp[i-range[0],j-range[1]] = "" + grd[i,j].Value;
		for(int i=cell[0];i<=cell[0]+range[2]-range[0];i++)
		for(int j=cell[1];j<=cell[1]+range[3]-range[1];j++) if(i<grd.ColumnCount && j<grd.RowCount){
			grd[i,j].Value = "" + tmp[i-cell[0],j-cell[1]];
		}
		logChange(grd,data);
	}

	/// <summary>
	/// A true entry in rows marks a row of the range for removal, and rows should have one entry
	/// per row of the range. Kept rows slide up inside the range's columns, and the freed rows at
	/// the bottom are blanked. Nothing is logged here.
	/// </summary>
	private void rowdel(DataGridView grd, bool[] rows, int[]range){
		int c = 0;
		ArrayList contents = new ArrayList();
		for(int i=0;i<rows.Length;i++) if(!rows[i]){
			c++;
			string[] row = new string[range[2]-range[0]+1];
			for(int j=0;j<row.Length;j++) row[j] = "" + grd[j+range[0],i+range[1]].Value;
			contents.Add(row);
		}
		// For example, with range rows 2–5 and rows {F,T,F,T}, rows 2 and 4 are written to rows 2
		// and 3, and rows 4 and 5 are cleared.
		for(int i=range[1];i<range[1]+c;i++){
			string[] row = ((string[])contents[i-range[1]]);
			for(int j=range[0];j<=range[2];j++) 
				grd[j,i].Value = "" + row[j-range[0]];
		}
		for(int i=range[1]+c;i<=range[3];i++) for(int j=range[0];j<=range[2];j++) 
			grd[j,i].Value = "";
		
	}
	
	/// <summary>
	/// This is the column form of rowdel. Columns flagged true are removed, kept columns slide left
	/// inside the range's rows, and the columns freed on the right are blanked.
	/// </summary>
	private void coldel(DataGridView grd, bool[] cols, int[] range){
		int c = 0;
		ArrayList contents = new ArrayList();
		for(int i=0;i<cols.Length;i++) if(!cols[i]){
			c++;
			string[] col = new string[range[3]-range[1]+1];
			for(int j=0;j<col.Length;j++) col[j] = "" + grd[i+range[0],j+range[1]].Value;
			contents.Add(col);
		}
		for(int i=range[0];i<range[0]+c;i++){
			string[] col = ((string[])contents[i-range[0]]);
			for(int j=range[1];j<=range[3];j++) 
				grd[i,j].Value = "" + col[j-range[1]];
		}
		for(int j=range[1];j<=range[3];j++) for(int i=range[0]+c;i<=range[2];i++) 
			grd[i,j].Value = "";
		
	}

	/// <summary>
	/// The method returns the block reordered by the text of column col. It does not write to the
	/// grid. If col lies outside the range, the block is returned unchanged.
	/// </summary>
	private string[,] sort(DataGridView grd, int[] range, bool rev, int col){
		if(col<range[0] || col>range[2]){
			string[,] tmp1 = new string[range[2]-range[0]+1,range[3]-range[1]+1];
			for(int i=range[0];i<=range[2];i++)
			for(int j=range[1];j<=range[3];j++) tmp1[i-range[0],j-range[1]] = "" + grd[i,j].Value;
			return tmp1;
		}
		
		string[] vals = new string[range[3]-range[1]+1];
		for(int i=0;i<vals.Length;i++) vals[i] = ""+ grd[col, i+range[1]].Value;
		int[] rows = new int[vals.Length];
		for(int i=0;i<rows.Length;i++) rows[i] = i;
		// Row offsets are sorted together with their keys using the default string comparer, so
		// numbers are compared as text ("10" comes before "9"). Array.Sort is not stable, so rows
		// with equal keys may change their order.
		Array.Sort(vals, rows);
		string[,] tmp2 = new string[range[2]-range[0]+1,range[3]-range[1]+1];
		for(int i=range[0];i<=range[2];i++)
		for(int j=range[1];j<=range[3];j++) tmp2[i-range[0],j-range[1]] = "" + grd[i,j].Value;
		string[,] tmp3 = new string[range[2]-range[0]+1,range[3]-range[1]+1];
		int s = 0;
		for(int j=range[1];j<=range[3];j++) {
			for(int i=range[0];i<=range[2];i++) tmp3[i-range[0],j-range[1]] = tmp2[i-range[0],rows[s]];
			s++;
		}
		if(!rev) return tmp3;
		string[,] tmp4 = new string[range[2]-range[0]+1,range[3]-range[1]+1];
		// At this point s equals the row count, so counting it down makes output row j take sorted
		// row count-1-j.
		for(int j=0;j<=range[3]-range[1];j++) {
			s--;
			for(int i=0;i<=range[2]-range[0];i++) tmp4[i,j] = tmp3[i,s];
		}
		return tmp4;
	}
	/// <summary>
	/// This works like sort, except that cells parsing as double (in the current culture) sort
	/// numerically and come before all text cells, which sort as strings. For example,
	/// {"b","10","2","a"} gives 2, 10, a, b.
	/// </summary>
	private string[,] numsort(DataGridView grd, int[] range, bool rev, int col){
		if(col<range[0] || col>range[2]){
			string[,] tmp1 = new string[range[2]-range[0]+1,range[3]-range[1]+1];
			for(int i=range[0];i<=range[2];i++)
			for(int j=range[1];j<=range[3];j++) tmp1[i-range[0],j-range[1]] = "" + grd[i,j].Value;
			return tmp1;
		}
		
		ArrayList sorted = new ArrayList();
		ArrayList rows = new ArrayList();
		ArrayList sorted1 = new ArrayList();
		ArrayList rows1 = new ArrayList();
		
		for(int i=0;i<range[3]-range[1]+1;i++){
			string v = "" + grd[col, i+range[1]].Value;
			double d = 0;
			// Each key goes into a numeric or a text list, along with its row offset within the
			// range.
			if(!Double.TryParse(v, out d)){ sorted.Add(v); rows1.Add(i); }
			else { sorted1.Add(d); rows.Add(i); }
		}
		
		int[] rows2 = new int[sorted1.Count];
		for(int i=0;i<rows2.Length;i++) rows2[i] = (int)rows[i];
		int[] rows3 = new int[sorted.Count];
		for(int i=0;i<rows3.Length;i++) rows3[i] = (int)rows1[i];
		double[] sorted1d = new double[sorted1.Count];
		for(int i=0;i<sorted1d.Length;i++) sorted1d[i] = (double)sorted1[i];
		string[] sortedstr = new string[sorted.Count];
		for(int i=0;i<sortedstr.Length;i++) sortedstr[i] = (string)sorted[i];
		
		Array.Sort(sorted1d, rows2);
		Array.Sort(sortedstr, rows3);
		int[] rows4 = new int[range[3]-range[1]+1];
		
		// rows4 is the final order: numeric rows first, then text rows. Together they fill every
		// row of the range.
		for(int i=0;i<sorted1d.Length;i++) rows4[i] = rows2[i];
		for(int i=0;i<sortedstr.Length;i++) rows4[i+rows2.Length] = rows3[i];
		
		string[,] tmp2 = new string[range[2]-range[0]+1,range[3]-range[1]+1];
		for(int i=range[0];i<=range[2];i++)
		for(int j=range[1];j<=range[3];j++) tmp2[i-range[0],j-range[1]] = "" + grd[i,j].Value;
		Console.WriteLine(""+sorted1d.Length+","+sortedstr.Length);
		string[,] tmp3 = new string[range[2]-range[0]+1,range[3]-range[1]+1];
		int s = 0;
		for(int j=range[1];j<=range[3];j++) {
			for(int i=range[0];i<=range[2];i++) tmp3[i-range[0],j-range[1]] = tmp2[i-range[0],rows4[s]];
			s++;
		}
		if(!rev) return tmp3;
		string[,] tmp4 = new string[range[2]-range[0]+1,range[3]-range[1]+1];
		// Reversing flips the whole sequence, so text rows come first, followed by numbers in
		// descending order.
		for(int j=0;j<=range[3]-range[1];j++) {
			s--;
			for(int i=0;i<=range[2]-range[0];i++) tmp4[i,j] = tmp3[i,s];
		}
		return tmp4;
	}

	/// <summary>
	/// Takes the first and last selected cells as opposite corners. Each coordinate is swapped on
	/// its own when reversed, so corners picked in any direction give the block's top-left and
	/// bottom-right.
	/// </summary>
	private int[] getSelection(DataGridView grd){
		// The layout {left column, top row, right column, bottom row} is the one move, rowdel,
		// coldel, sort and numsort index by. The method returns null when nothing is selected.
		int[]range = new int[4];
		if(grd.SelectedCells.Count==0) return null;
		
		int x1 = grd.SelectedCells[0].ColumnIndex;
		int y1 = grd.SelectedCells[0].RowIndex; 
		int x2 = grd.SelectedCells[grd.SelectedCells.Count-1].ColumnIndex;
		int y2 = grd.SelectedCells[grd.SelectedCells.Count-1].RowIndex;
		if(x1>x2){ int a=x1; x1=x2; x2=a; }
		if(y1>y2){ int b=y1; y1=y2; y2=b; }
		
		range[0] = x1;
		range[1] = y1;
		range[2] = x2;
		range[3] = y2;
		
		return range;
	}
	
	/// <summary>
	/// Alignments map to 0–8 in row-major order, from top-left to bottom-right. Any value not
	/// matched earlier gives 8.
	/// </summary>
	private int getAlignment(DataGridViewContentAlignment a){
	
		if(a == DataGridViewContentAlignment.TopLeft) return 0;
		if(a == DataGridViewContentAlignment.TopCenter) return 1;
		if(a == DataGridViewContentAlignment.TopRight) return 2;
		if(a == DataGridViewContentAlignment.MiddleLeft) return 3;
		if(a == DataGridViewContentAlignment.MiddleCenter) return 4;
		if(a == DataGridViewContentAlignment.MiddleRight) return 5;
		if(a == DataGridViewContentAlignment.BottomLeft) return 6;
		if(a == DataGridViewContentAlignment.BottomCenter) return 7;
		return 8;
	}	
	/// <summary>
	/// This is the inverse of getAlignment. Any index other than 0–7 gives BottomRight.
	/// </summary>
	private DataGridViewContentAlignment setAlignment(int idx){
		if(idx==0) return DataGridViewContentAlignment.TopLeft;
		if(idx==1) return DataGridViewContentAlignment.TopCenter;
		if(idx==2) return DataGridViewContentAlignment.TopRight;
		if(idx==3) return DataGridViewContentAlignment.MiddleLeft;
		if(idx==4) return DataGridViewContentAlignment.MiddleCenter;
		if(idx==5) return DataGridViewContentAlignment.MiddleRight;
		if(idx==6) return DataGridViewContentAlignment.BottomLeft;
		if(idx==7) return DataGridViewContentAlignment.BottomCenter;
		return DataGridViewContentAlignment.BottomRight;
	}
	
	//Color: {R,G,B}
	private int[] getColor(string[]args){
		// A single argument is first compared with each entry of colornames in lowercase, so it
		// only matches if it is already lowercase.
		if(args.Length==1){
			for(int i=0;i<colornames.Length;i++) if(args[0].Equals(colornames[i].ToLower())){
				Color c = Color.FromName(colornames[i]);
				int[] col = new int[]{c.R, c.G, c.B};
				return col;
			}
			// Otherwise the first six characters are read as three pairs of hex digits, 0–9 or
			// lowercase a–f: "ff8000" gives {255, 128, 0}. A string shorter than six characters
			// throws in Substring, and the catch turns that into null.
			try{
				string s1 = args[0].Substring(0,2);
				string s2 = args[0].Substring(2,2);
				string s3 = args[0].Substring(4,2);
				int r = -1, g = -1, b = -1;
				if(s1[0]>='0' && s1[0]<='9') r = (s1[0]-'0')*16;
				else r = (s1[0]-'a'+10)*16;
				if(s1[1]>='0' && s1[1]<='9') r+=(s1[1]-'0');
				else r+=(s1[1]-'a'+10);
				if(s2[0]>='0' && s2[0]<='9') g = (s2[0]-'0')*16;
				else g = (s2[0]-'a'+10)*16;
				if(s2[1]>='0' && s2[1]<='9') g+=(s2[1]-'0');
				else g+=(s2[1]-'a'+10);
				if(s3[0]>='0' && s3[0]<='9') b = (s3[0]-'0')*16;
				else b = (s3[0]-'a'+10)*16;
				if(s3[1]>='0' && s3[1]<='9') b+=(s3[1]-'0');
				else b+=(s3[1]-'a'+10);
				
				if(r<0 || r>255 || g<0 || g>255 || b<0 || b>255) return null;
				int[] col = new int[]{r, g, b};
				return col;
			}catch(Exception e){
				Console.WriteLine(e.Message+"\n"+e.StackTrace);
				return null;
			}
		}else if(args.Length==3){
			// Three arguments must each parse as a decimal integer from 0 to 255. Any other
			// argument count returns null.
			try{
				int r = int.Parse(args[0]), g = int.Parse(args[1]), b = int.Parse(args[2]);
				if(r<0 || r>255 || g<0 || g>255 || b<0 || b>255) return null;
				int[] col = new int[]{r, g, b};
				return col;
			}catch(Exception e){
				return null;
			}
		}else return null;
	}
	
	/// <summary>
	/// If there are unsaved changes, the user is asked whether to save. Yes opens the save frame,
	/// passing whether no file path is set yet. No closes without saving. Cancel aborts the close
	/// before settings are written. On every path that goes on, the settings are saved if changed
	/// and the process is ended.
	/// </summary>
	private void XSheet_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
		if(modified){
			
			DialogResult r = MessageBox.Show("Do you want to save changes you made to 'Untitled'?", "XSheet", MessageBoxButtons.YesNoCancel);
			if(r == DialogResult.Yes) showSaveFrame(filepath==null);
			else if(r == DialogResult.Cancel){ e.Cancel=true; return; }
		}
		if(settings.modified) saveSettings();
		Application.Exit();
		System.Environment.Exit(0);
	}
	private void XSheet_Resize(object a, System.EventArgs e) {
		resizeComponents();
	}
	private void XSheet_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e) {
		// F1 appends the selection text from the getSelection(true) overload to the formula box
		// and puts the caret at the end.
		if(e.KeyCode == Keys.F1){
			formulabox.Focus();
			String str = getSelection(true);
			// When the box already holds text, the first and last characters of the selection text
			// are dropped before appending.
			if(formulabox.Text.Length>0) str = str.Substring(1,str.Length-2);
			formulabox.Text += str;
			formulabox.SelectionStart = formulabox.Text.Length;
		}
	}

	private sealed partial class TabMenuHandler {
		/// <summary>
		/// The menu and its four submenu items are supplied from outside. The submenus are refilled
		/// each time the menu opens.
		/// </summary>
		public ContextMenuStrip tabstrip;
		public ToolStripMenuItem i_movebefore;
		public ToolStripMenuItem i_moveafter;
		public ToolStripMenuItem i_copy;
		public ToolStripMenuItem i_swap;
		public XSheet owner;

		public void tabstripOpening(object sender, EventArgs e){
			TabMenuTarget target = new TabMenuTarget();
			target.parent = this;
			target.idx = -1;
			// Converts the menu position to tab-strip coordinates to find which tab was
			// right-clicked, whatever the window's frame. If no tab is hit the menus keep
			// their previous items.
			Point menupos = owner.tabcontrol.PointToClient(tabstrip.Location);
			for(int i=0;i<owner.tabcontrol.TabPages.Count;i++) if(owner.tabcontrol.GetTabRect(i).Contains(menupos)){
				target.idx = i;
				break;
			}
			if(target.idx==-1) return;
			// Tag holds the clicked tab's index for the insert, rename, clear and delete handlers.
			tabstrip.Tag = target.idx;
			i_movebefore.DropDownItems.Clear();
			i_moveafter.DropDownItems.Clear();
			i_copy.DropDownItems.Clear();
			i_swap.DropDownItems.Clear();
			ToolStripMenuItem[] before = new ToolStripMenuItem[owner.grid.Length];
			ToolStripMenuItem[] after = new ToolStripMenuItem[owner.grid.Length];
			ToolStripMenuItem[] copy = new ToolStripMenuItem[owner.grid.Length];
			ToolStripMenuItem[] swap = new ToolStripMenuItem[owner.grid.Length];
			// Each submenu lists every tab except the clicked one, and each item's Tag holds that
			// tab's index. The handlers live on a new TabMenuTarget that remembers the clicked
			// index as the source.
			for(int i=0;i<owner.tabcontrol.TabPages.Count;i++) if(i!=target.idx){
				string name = owner.tabcontrol.TabPages[i].Text;
				before[i] = new ToolStripMenuItem(name);
				after[i] = new ToolStripMenuItem(name);
				copy[i] = new ToolStripMenuItem(name);
				swap[i] = new ToolStripMenuItem(name);
				before[i].Tag = i;
				after[i].Tag = i;
				swap[i].Tag = i;
				copy[i].Tag = i;
				i_movebefore.DropDownItems.Add(before[i]);
				i_moveafter.DropDownItems.Add(after[i]);
				i_copy.DropDownItems.Add(copy[i]);
				i_swap.DropDownItems.Add(swap[i]);
				before[i].Click += target.moveBefore;
				after[i].Click += target.moveAfter;
				copy[i].Click += target.copyTo;
				swap[i].Click += target.swapWith;
			}
		}
		public void insertAfter(object sender, EventArgs e){
			owner.prompt.Text = "New Sheet Name";
			if(owner.prompt.ShowDialog() == DialogResult.OK){
				// The name is checked for validity first, then for an exact match against every
				// existing tab title.
				if(!owner.validSheetName(owner.prompt.Name)){
					MessageBox.Show("Invalid worksheet name!", "Error");
					return;
				}
				foreach(TabPage page in owner.tabcontrol.TabPages) if(page.Text.Equals(owner.prompt.Name)){
					MessageBox.Show("Worksheet names must be unique!", "Error");
					return;
				}
				owner.insertSheetAfter((int)tabstrip.Tag, owner.prompt.Name);
			}
		}
		public void insertBefore(object sender, EventArgs e){
			owner.prompt.Text = "New Sheet Name";
			if(owner.prompt.ShowDialog() == DialogResult.OK){
				if(!owner.validSheetName(owner.prompt.Name)){
					MessageBox.Show("Invalid worksheet name!", "Error");
					return;
				}
				foreach(TabPage page in owner.tabcontrol.TabPages) if(page.Text.Equals(owner.prompt.Name)){
					MessageBox.Show("Worksheet names must be unique!", "Error");
					return;
				}
				owner.insertSheetBefore((int)tabstrip.Tag, owner.prompt.Name);
			}
		}
		public void rename(object sender, EventArgs e){
			owner.prompt.Text = "Rename";
			if(owner.prompt.ShowDialog() == DialogResult.OK){
				if(!owner.validSheetName(owner.prompt.Name)){
					MessageBox.Show("Invalid worksheet name!", "Error");
					return;
				}
				foreach(TabPage page in owner.tabcontrol.TabPages) if(page.Text.Equals(owner.prompt.Name)){
					MessageBox.Show("Worksheet names must be unique!", "Error");
					return;
				}
				owner.tabcontrol.TabPages[(int)tabstrip.Tag].Text = owner.prompt.Name;
			}
		}
		public void clearSheet(object sender, EventArgs e){
			// The whole sheet is cleared using grid[0]'s bounds, which is valid because every grid
			// is built with the same dimensions.
			owner.clear(owner.grid[(int)tabstrip.Tag], 0, 0, owner.grid[0].ColumnCount-1, owner.grid[0].RowCount-1);
		}
		public void deleteSheet(object sender, EventArgs e){
			owner.deleteSheet((int)tabstrip.Tag);
		}
		public void tabcontrolMouseUp(object sender, MouseEventArgs e){
			if(e.Button == MouseButtons.Right){
				// Showing the strip raises its Opening event, which is what tabstripOpening needs
				// to pick the clicked tab.
				tabstrip.Show(owner.tabcontrol, e.Location);
			}
		}

		internal sealed partial class TabMenuTarget {
			/// <summary>
			/// idx is the tab the menu was opened on, and each handler applies the chosen operation
			/// from that tab to the item's target.
			/// </summary>
			public TabMenuHandler parent;
			public int idx;

			public void moveBefore(object sender, EventArgs e){
				// moveBefore reads the target index from the clicked item's Tag. The other three
				// handlers pass the item itself on to the form.
				parent.owner.moveSheetBefore(idx, (int)((ToolStripItem)sender).Tag);
			}
			public void moveAfter(object sender, EventArgs e){
				parent.owner.moveSheetTo(idx, sender);
			}
			public void copyTo(object sender, EventArgs e){
				parent.owner.copySheetTo(idx, sender);
			}
			public void swapWith(object sender, EventArgs e){
				parent.owner.swapSheetWith(idx, sender);
			}
		}
	}

}
