/*
 * Interprets one line of a small spreadsheet script against the form's grids: execute either
 * stores a named variable or assigns an expression to every cell of a sheet range, and eval
 * reduces that expression for one cell to a string. Quoted text and brace groups are first swapped
 * for numbered markers by getTokens, so their spaces, case and commas survive the later rewriting.
 * eval then repeatedly replaces an operator and its two operands, located by getOperands, with the
 * result. The variables table, the per-sheet data cache and the row and column lists are shared
 * fields that execute fills or resets on each call. With run false, execute writes no cell and
 * passes nothing to rowdel or coldel; it returns the distinct errors instead.
 */
using System;
using System.Drawing;
using System.Web;
using System.Resources;
using System.Windows.Forms;
using System.Collections;
using HtmlAgilityPack;
using System.Runtime.InteropServices;
using LumenWorks.Framework.IO.Csv;

public partial class XSheet : Form
{
	//controls and forms
	private ToolTip tooltip;
	private Panel toolpanel;
	/// <summary>
	/// One grid per sheet; the tab page position returned by getSheetIndex is used directly as the
	/// index into this array.
	/// </summary>
	private DataGridView[] grid;
	private TabControl tabcontrol;
	private TabPage[] page;
	private TextBox cellbox;
	private TextBox formulabox;
	private ComboBox fontbox, fontsizes;
	private Button b_bold, b_italic, b_underline;
	private Button textcolorbutton, fillcolorbutton;
	private Panel[] alligns;
	private Image img_check, img_color, img_copy, img_currency, img_cut, img_delete, img_exit, img_find, img_formula, img_html,
		img_import, img_new, img_open, img_paste, img_plot, img_print, img_redo, img_run, img_save, img_saveas, img_script,
		img_search, img_sort, img_sum, img_undo, img_help, img_info, img_action, img_datetime, img_sheet, img_range, img_column,
		img_string, img_integer, img_number, img_bool, img_identifier, img_condition, img_cell, img_value, img_list,
		img_row, img_swap, img_left, img_right;
	private Cursor cur_zoomin, cur_zoomout;
	private Form newframe, saveframe, sortframe, chartframe, findframe, scriptframe, htmlframe, currframe, importframe, fillframe, sheetframe,
		prompt, optionsframe, printframe, propframe, helpframe, aboutframe;
	//file
	private string filepath, root, script;
	private bool modified;
	//data structures
	private string[] colornames, colnames, functionarr;
	private Random rand;
	/// <summary>
	/// rowlist and collist are recreated by execute for every target statement; after a run, the
	/// indices left in them become the marks passed to rowdel and coldel.
	/// </summary>
	private ArrayList colorlist, chartlist, searchlist, functions, rowlist, collist, currency;
	/// <summary>
	/// sheetdata holds getData of a grid under its sheet index and is filled the first time a
	/// statement targets that sheet; variables maps lower-cased names from @ statements to their
	/// stored text.
	/// </summary>
	private Hashtable sheetdata, variables;
	//settings
	private Settings settings;
	private FileSettings filesettings;
	//screen
	private Rectangle screen;
	private int savemode;
	//menuitems
	private ToolStripMenuItem m1_recent;
	//styles
	private DataGridViewCellStyle style0;
	//event handlers
	private EventHandler toolpanelresizer;
	//import windows api to send messages to controls
	[DllImport("user32.dll")]
	private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wp, IntPtr lp);
	//list of operators
	private static char[] OPS;
	/// <summary>
	/// Runs one statement and returns a status text; line only labels the messages. A statement
	/// starting with @ defines a variable. Any other statement needs an equals sign, optionally
	/// preceded by {sheet} and (range), and its right side is evaluated once for every cell of the
	/// range.
	/// </summary>
	private string execute(string str, int line, bool run)
	{
		if (str.Length < 2)
			return "No errors detected!"; //empty
		ArrayList errors = new ArrayList();
		if (str[0] == '@')
		{ //variable
			int i = -1;
			// The name runs from after @ up to the first character that is not an ASCII letter or
			// digit; e.g. '@total = 5' gives i = 6 and the name 'total'.
			for (int k = 1; k < str.Length; k++)
			{
				if ((str[k] < '0' || str[k] > '9') && (str[k] < 'A' || str[k] > 'Z') && (str[k] < 'a' || str[k] > 'z'))
				{
					i = k;
					break;
				}
			}
			int p = str.IndexOf("=");
			if (p == -1)
				return "Error on line " + line + ":" + Error.Description(Error.EqualSign);
			string var = str.Substring(1, i - 1).ToLower();
			string con = str.Substring(p + 1, str.Length - p - 1);
			ArrayList lits = new ArrayList();
			// Quoted text and brace groups become markers first, so insertVariables sees markers
			// in their place; insertTokens then puts the stored text back, which for quoted text
			// has no quotes.
			con = getTokens(con, ref lits);
			if (con == null) // a quote or brace left open
				return "Error on line " + line + ":" + Error.Description(Error.String);
			con = insertVariables(con);
			con = insertTokens(con, lits);
			// Names are compared after lower-casing, and a later definition of a name replaces its
			// earlier value.
			if (!variables.ContainsKey(var))
				variables.Add(var, con);
			else
				variables[var] = con;
			return "No errors detected!";
		}
		int index = str.IndexOf("=");
		if (index == -1)
			return "Error on line " + line + ":" + Error.Description(Error.EqualSign); //syntactically incorrect
		int sheet = 0;
		// Only a brace before the equals sign names the target sheet; an unknown name or number
		// falls back to sheet 0.
		int par = str.IndexOf("{");
		if (par >= 0 && par < index)
		{ //sheet specified
			int par2 = str.IndexOf("}", par);
			if (par2 == -1)
				return "Error on line " + line + ":" + Error.Description(Error.SheetClosingBrace);
			sheet = getSheetIndex(sheet, str.Substring(par + 1, par2 - par - 1));
		}
		// Inclusive range as {first column, first row, last column, last row}, matching the
		// [column, row] order of the grid indexer below; the default is the single cell 0,0.
		int[] select = {0, 0, 0, 0};
		par = str.IndexOf("(");
		if (par >= 0 && par < index)
		{ //range specified
			int par2 = str.IndexOf(")", par);
			if (par2 == -1)
				return "Error on line " + line + ":" + Error.Description(Error.RangeClosingBrace);
			select = getRange(str.Substring(par + 1, par2 - par - 1));
			if (select == null)
				return "Error on line " + line + ":" + Error.Description(Error.Range);
		}
		// Stored once per sheet; later statements on the same sheet reuse the entry already in
		// sheetdata.
		if (!sheetdata.ContainsKey(sheet))
			sheetdata.Add(sheet, getData(grid[sheet]));
		str = str.Substring(index + 1, str.Length - index - 1);
		str = insertVariables(str);
		// Reset per statement so that only this statement's entries reach rowdel and coldel below.
		rowlist = new ArrayList();
		collist = new ArrayList();
		for (int i = select[0]; i <= select[2]; i++)
		{
			for (int j = select[1]; j <= select[3]; j++)
			{
				// Tokenizing is redone for each cell because eval appends intermediate string
				// results to lits, so a list shared between cells would keep growing.
				ArrayList lits = new ArrayList();
				string exp = getTokens(str, ref lits);
				if (exp == null) // a quote or brace left open
					return "Error on line " + line + ":" + Error.Description(Error.String);
				// Spaces and case are stripped only outside the markers, which is why quoted text
				// keeps both.
				exp = exp.Replace(" ", "").ToLower();
				exp = getOperators(exp);
				// A '#if' suffix makes the assignment conditional. The text after it is evaluated
				// for the current cell, and only a result of exactly 'true' lets the part before
				// it run; otherwise the cell is skipped.
				if (exp.IndexOf("#if") >= 0)
				{
					int pos = exp.IndexOf("#if");
					string cond = exp.Substring(pos + 3, exp.Length - pos - 3);
					cond = eval(sheet, i, j, cond, ref lits, run);
					if (cond.Equals("true"))
						exp = exp.Substring(0, pos);
					else
						continue;
				}
				string result = eval(sheet, i, j, exp, ref lits, run);
				// In run mode an error becomes the cell's text; in check mode each distinct error
				// code is kept once. A result equal to RET writes nothing.
				if (Error.CheckError(result))
				{
					if (run)
						grid[sheet][i, j].Value = Error.Message(result);
					else if (!errors.Contains(result))
						errors.Add(result);
				}
				else if (!result.Equals(RET))
				{
					Console.WriteLine(i+","+j+":"+result);
					if (run)
						grid[sheet][i, j].Value = substitute(sheet, i, j, result, ref lits);
				}
			}
		}
		if (!run)
		{ // a check changes no rows or columns
			rowlist.Clear();
			collist.Clear();
		}
		if (rowlist.Count > 0)
		{
			// mark is indexed relative to the range's first row; e.g. with rows 2..5, an entry for
			// row 4 sets mark[2].
			bool[] mark = new bool[select[3] - select[1] + 1];
			for (int i = 0; i < rowlist.Count; i++)
				mark[(int)rowlist[i] - select[1]] = true;
			rowdel(grid[sheet], mark, select);
		}
		if (collist.Count > 0)
		{
			bool[] mark = new bool[select[2] - select[0] + 1];
			for (int i = 0; i < collist.Count; i++)
				mark[(int)collist[i] - select[0]] = true;
			coldel(grid[sheet], mark, select);
		}
		if (errors.Count > 0)
		{ //only when we don't run
			string ret = "Errors on line " + line + ":";
			foreach (string err in errors)
				ret += "\n" + Error.Description(err);
			return ret;
		}
		return "No errors detected!";
	}
	/// <summary>
	/// Reduces str for the cell at column col, row row. The order is: [c,r] references,
	/// parenthesised groups and function calls (both through recursive eval), $row and $col, mod,
	/// then multiplication and division, then addition and subtraction, then comparisons,
	/// &amp;&amp;, and finally ||. Each stage rewrites str, so its output is input to the next.
	/// Returns an error code, RET, or the final text; an exception is logged and the partly
	/// rewritten str is returned.
	/// </summary>
	private string eval(int sheet, int col, int row, string str, ref ArrayList tokens, bool run)
	{ //only for one cell
		try
		{
			int start, end, level, i, j;
			string[] arr;
			string res;
			double var1, var2;
			int col2, row2;
			
			//replace all square brackets
			while (str.IndexOf("[") >= 0)
			{
				// [a,b] takes a 1-based column and a 0-based row, each of which may be an
				// expression. For example, [2,5] becomes $ followed by the lower-cased second
				// entry of colnames and then 5; both values are checked against the first grid's
				// size.
				start = str.IndexOf("[");
				end = -1;
				level = 0;
				// level drops on each nested '[' and rises on each ']', so it first reaches 1 at
				// the bracket matching the one at start.
				for (i = start + 1; i < str.Length; i++)
				{
					if (str[i] == ']')
					{
						level++;
						if (level == 1) //closed
						{
							end = i;
							break;
						}
					}
					else if (str[i] == '[')
						level--;
				}
				if (end == -1)
					return Error.SquareClosingBrace;
				arr = getFunctionArguments(str.Substring(start + 1, end - start - 1));
				if (arr.Length != 2)
					return Error.SquareBraceParamNumber;
				for (i = 0; i < arr.Length; i++)
				{//evaluate each parameter
					res = eval(sheet, col, row, arr[i], ref tokens, run);
					if (Error.CheckError(res))
						return res;
					if (res == RET)
						return RET;
					arr[i] = res;
				}
				var1 = -1d;
				var2 = -1d;
				if (!double.TryParse(arr[0], out var1) || !double.TryParse(arr[1], out var2))
					return Error.Integer;
				//substitute
				col2 = (int)var1;
				row2 = (int)var2;
				if (col2 <= 0 || col2 > grid[0].ColumnCount || row2 < 0 || row2 >= grid[0].RowCount)
					return Error.OutOfRange;
				str = strreplace(str, start, end, "$" + colnames[col2 - 1].ToLower() + row2);
			}
			
			//replace all brace brackets
			int pos = -1;
			bool found;
			string func;
			while (str.IndexOf("(") >= 0)
			{
				// Each pass handles the leftmost '(' with its matching ')'; groups nested inside
				// it are resolved by the recursive eval calls.
				start = str.IndexOf("(");
				end = -1;
				level = 0;
				for (i = start + 1; i < str.Length; i++)
				{
					if (str[i] == ')')
					{
						level++;
						if (level == 1) //closed
						{
							end = i;
							break;
						}
					}
					else if (str[i] == '(')
						level--;
				}
				if (end == -1)
					return Error.ClosingBrace;
				pos = -1;
				found = false;
				func = "";
				// The function name is the run of lowercase letters just before '('. No letters
				// means a plain grouping, while letters matching no entry of functionarr give
				// Error.Function.
				for (i = start - 1; i >= 0; i--)
				{
					if (i >= 0 && (str[i] < 'a' || str[i] > 'z'))
					{
						func = str.Substring(i + 1, start - i - 1);
						break;
					}
					else if (i == 0)
					{
						func = str.Substring(0, start);
						break;
					}
				}
				if (!func.Equals(""))
				{
					found = false;
					for (i = 0; i < functionarr.Length; i++)
					{
						string temp = functionarr[i];
						if (func.Equals(temp))
						{//function detected
							pos = i;
							//process with function
							arr = getFunctionArguments(str.Substring(start + 1, end - start - 1));
							for (j = 0; j < arr.Length; j++)
							{//evaluate each parameter
								res = eval(sheet, col, row, arr[j], ref tokens, run);
								if (Error.CheckError(res))
									return res;
								if (res == RET)
									return RET;
								arr[j] = res;
							}
							// Arguments arrive already evaluated; the whole call, from the name's
							// first letter through ')', is replaced by funcEval's result.
							string evaled = funcEval(sheet, col, row, temp, arr, ref tokens, run);
							if (evaled == RET)
								return RET;
							if (Error.CheckError(evaled))
								return evaled;
							str = strreplace(str, start - temp.Length, end, evaled);
							found = true;
							break;
						}
					}
					if (!found)
						return Error.Function;
				}
				if (pos == -1)
				{//no function
					// A plain group is evaluated on its own and replaced by its value.
					string tmp = eval(sheet, col, row, str.Substring(start + 1, end - start - 1), ref tokens, run);
					if (Error.CheckError(tmp))
						return tmp;
					if (tmp.Equals(RET))
						return RET;
					str = strreplace(str, start, end, tmp);
				}
			}
			if (str == null)
				return Error.Null;
			// Both become the 1-based position of the current cell; e.g. in the cell at column 0,
			// row 2, $row is 3 and $col is 1.
			str = str.Replace("$row", "" + (row + 1)); //row number
			str = str.Replace("$col", "" + (col + 1)); //column number
			
			string[] operands;
			double var3, var4;
			int st;
			
			// Mod is applied first and to truncated integers; e.g. 7.9 mod 3 computes 7 % 3 and
			// gives 1.
			while (str.IndexOf(MOD) >= 0)
			{
				pos = str.IndexOf(MOD);
				
				st = -1;
				end = -1;
				
				operands = getOperands(str, pos, ref st, ref end);
				
				var3 = -1d;
				var4 = -1d;
				operands[0] = substitute(sheet, col, row, operands[0], ref tokens);
				operands[1] = substitute(sheet, col, row, operands[1], ref tokens);
				if (operands[0] == null || operands[1] == null)
					return Error.Dollar;
				if (!double.TryParse(operands[0], out var3) || !double.TryParse(operands[1], out var4))
					return Error.Number;
				str = strreplace(str, st + 1, end - 1, "" + (((int)var3) % ((int)var4)));
			}
			
			double var5, var6;
			int pos2;
			string substr = "";
			// Multiplication and division share one level, and whichever operator appears first is
			// done first; e.g. 8 divided by 2 times 2 gives 4 times 2, which is 8.
			while ((str.IndexOf(MUL) >= 0) || (str.IndexOf(DIV) >= 0))
			{
				pos = str.IndexOf(MUL);
				pos2 = str.IndexOf(DIV);
				if (pos == -1 || (pos2 >= 0 && pos2 < pos))
				{
					pos = pos2;
					
					st = -1;
					end = -1;
					
					//get operands
					operands = getOperands(str, pos, ref st, ref end);
					
					var3 = -1d;
					var4 = -1d;
					operands[0] = substitute(sheet, col, row, operands[0], ref tokens);
					operands[1] = substitute(sheet, col, row, operands[1], ref tokens);
					if (operands[0] == null || operands[1] == null)
						return Error.Dollar;
					if (!double.TryParse(operands[0], out var3) || !double.TryParse(operands[1], out var4))
						return Error.Number;
					// A zero divisor returns Error.DivideByZero instead of producing infinity.
					if (var4 == 0)
						return Error.DivideByZero;
					str = strreplace(str, st + 1, end - 1, "" + (var3 / var4));
				}
				else
				{//multiplication
					st = -1;
					end = -1;
					
					//get operands
					operands = getOperands(str, pos, ref st, ref end);
					var5 = -1d;
					var6 = -1d;
					operands[0] = substitute(sheet, col, row, operands[0], ref tokens);
					operands[1] = substitute(sheet, col, row, operands[1], ref tokens);
					if (operands[0] == null || operands[1] == null)
						return Error.Dollar;
					if (!double.TryParse(operands[0], out var6) || !double.TryParse(operands[1], out var5))
						return Error.Number;
					str = strreplace(str, st+1, end-1, ""+(var5*var6));
				}
			}
			//remove '+-'
			str = str.Replace(""+PLUS+MIN, ""+MIN);
			// Same marker character as getTokens, so strings stored here take the same
			// marker-number-marker form as quoted text.
			string notation = "" + (char)241;
			// A minus at the start or right after a comparison or logical operator is a sign:
			// a 0 is put before it, so -5 gives 0-5 and 2>-1 gives 2>0-1.
			for (i = str.Length - 1; i >= 0; i--)
				if (str[i] == MIN && (i == 0 || (str[i - 1] != MIN && Array.IndexOf(OPS, str[i - 1]) >= 0)))
					str = str.Insert(i, "0");
			// Also leftmost first. Two numeric operands combine numerically; otherwise + joins the
			// texts and - removes every occurrence of the right text from the left, e.g. hello
			// minus l gives heo. A non-numeric result is stored in tokens and replaced by a
			// marker, which keeps its characters out of later operator scans.
			while ((str.IndexOf(PLUS) >= 0) || (str.IndexOf(MIN) >= 0))
			{
				pos = str.IndexOf(MIN);
				pos2 = str.IndexOf(PLUS);
				if (pos == -1 || (pos2 >= 0 && pos2 < pos))
				{
					pos = pos2;
					st = -1;
					end = -1;
					
					//get operands
					operands = getOperands(str, pos, ref st, ref end);
					var3 = -1d;
					var4 = -1d;
					string val1 = "";
					string val2 = "";
					val1 = substitute(sheet, col, row, operands[0], ref tokens);
					val2 = substitute(sheet, col, row, operands[1], ref tokens);
					if (val1 == null || val2 == null)
						return Error.Dollar;
					substr = "";
					if (!double.TryParse(val1, out var3) || !double.TryParse(val2, out var4))
						substr = val1 + val2;
					else
						substr = ""+(var3+var4);
					Console.WriteLine("add result:"+substr);
					double temp2 = -1d;
					if (!double.TryParse(substr, out temp2))
					{ // store as token
						tokens.Add(substr);
						substr = notation + (tokens.Count - 1) + notation;
					}
					str = strreplace(str, st+1, end-1, substr);
				}
				else
				{//subtraction
					st = -1;
					end = -1;
					
					//get operands
					operands = getOperands(str, pos, ref st, ref end);
					var3 = -1d;
					var4 = -1d;
					string val1 = "";
					string val2 = "";
					val1 = substitute(sheet, col, row, operands[0], ref tokens);
					val2 = substitute(sheet, col, row, operands[1], ref tokens);
					if (val1 == null || val2 == null)
						return Error.Dollar;
					substr = "";
					if (!double.TryParse(val1, out var3) || !double.TryParse(val2, out var4))
						substr = "" + val1.Replace(val2, "");
					else
						substr = ""+(var3-var4);
					double temp2 = -1d;
					if (!double.TryParse(substr, out temp2))
					{ // store as token
						tokens.Add(substr);
						substr = notation + (tokens.Count - 1) + notation;
					}
					str = strreplace(str, st+1, end-1, substr);
				}
			}
			
			//comparison
			while (true)
			{
				// Each pass resolves only the first comparison operator found and then rescans;
				// cont stays true once none is left.
				bool cont = true;
				for (i = 0; i < str.Length; i++)
				{
					char code = ' ';
					if (str[i] == GR)
						code = GR;
					else if (str[i] == LESS)
						code = LESS;
					else if (str[i] == GEQ)
						code = GEQ;
					else if (str[i] == LEQ)
						code = LEQ;
					else if (str[i] == NOT)
						code = NOT;
					else if (str[i] == EQ)
						code = EQ;
					if (code != ' ')
					{ // comparison operators
						st = -1;
						end = -1;
						
						operands = getOperands(str, i, ref st, ref end);
						var3 = -1d;
						var4 = -1d;
						bool ok1 = true, ok2 = true;
						operands[0] = substitute(sheet, col, row, operands[0], ref tokens);
						operands[1] = substitute(sheet, col, row, operands[1], ref tokens);
						if (operands[0] == null || operands[1] == null)
							return Error.Dollar;
						// Two numbers compare numerically; if either side does not parse, both
						// sides are compared as strings with CompareTo. Every comparison yields
						// the text true or false.
						if (!double.TryParse(operands[0], out var3))
							ok1 = false;
						if (!double.TryParse(operands[1], out var4))
							ok2 = false;
						substr = "";
						if (code == NOT)
						{//!=
							if (ok2 && ok1)
							{
								if (var3 != var4)
									substr = "true";
								else
									substr = "false";
							}
							else
							{
								if (!operands[0].Equals(operands[1]))
									substr = "true";
								else
								  substr =  "false";
							}
						}
						else if (code == GR)
						{//>
							if (ok2 && ok1)
							{
								if (var3 > var4)
									substr = "true";
								else
									substr = "false";
							}
							else
							{
								if (operands[0].CompareTo(operands[1]) > 0)
									substr = "true";
								else
									substr = "false";
							}
						}
						else if (code == LESS)
						{//<
							if (ok2 && ok1)
							{
								if (var3 < var4)
									substr = "true";
								else
									substr = "false";
							}
							else
							{
								if (operands[0].CompareTo(operands[1]) < 0)
									substr = "true";
								else
								  substr = "false";
							}
						}
						else if (code == LEQ)
						{//<=
							if (ok2 && ok1)
							{
								if (var3 <= var4)
									substr = "true";
								else
									substr = "false";
							}
							else
							{
								if (operands[0].CompareTo(operands[1]) <= 0)
									substr = "true";
								else
								  substr = "false";
							}
						}
						else if (code == GEQ)
						{//>=
							if (ok2 && ok1)
							{
								if (var3 >= var4)
									substr = "true";
								else
								  substr = "false";
							}
							else
							{
								if (operands[0].CompareTo(operands[1]) >= 0)
									substr = "true";
								else
									substr = "false";
							}
						}
						else if (code == EQ)
						{//==
							if (ok2 && ok1)
							{
								if (var3 == var4)
									substr = "true";
								else
									substr = "false";
							}
							else
							{
								if (operands[0].CompareTo(operands[1]) == 0)
									substr = "true";
								else
									substr = "false";
							}
						}
						str = strreplace(str, st+1, end-1, substr);
						cont = false;
						break;
					}
					
				}
				if (cont)
					break;
			}
			// && and ||
			while (str.IndexOf(AND) >= 0)
			{
				pos = str.IndexOf(AND);
				
				st = -1;
				end = -1;
				
				//get operands
				operands = getOperands(str, pos, ref st, ref end);
				operands[0] = substitute(sheet, col, row, operands[0], ref tokens);
				operands[1] = substitute(sheet, col, row, operands[1], ref tokens);
				if (operands[0] == null || operands[1] == null)
					return Error.Dollar;
				substr = "";
				if (operands[0].Equals("true") && operands[1].Equals("true"))
					substr = "true";
				else
					substr = "false";
				str = strreplace(str, st + 1, end - 1, substr);
			}
			while (str.IndexOf(OR) >= 0)
			{
				pos = str.IndexOf(OR);
				
				st = -1;
				end = -1;
				
				//get operands
				operands = getOperands(str, pos, ref st, ref end);
				var3 = -1d;
				var4 = -1d;
				operands[0] = substitute(sheet, col, row, operands[0], ref tokens);
				operands[1] = substitute(sheet, col, row, operands[1], ref tokens);
				if (operands[0] == null || operands[1] == null)
					return Error.Dollar;
				substr = "";
				if (operands[0].Equals("true") || operands[1].Equals("true"))
					substr = "true";
				else
					substr = "false";
				str = strreplace(str, st + 1, end - 1, substr);
			}
		}
		catch (Exception e)
		{
			Console.WriteLine(e.Message + "\n" + e.StackTrace);
		}
		return str;
	}
	/// <summary>
	/// Splits at commas that are not nested inside () or []; commas inside quotes are already
	/// hidden behind markers. Empty input yields one empty argument, and 'a,f(b,c),[1,2]' yields a,
	/// f(b,c) and [1,2].
	/// </summary>
	private string[] getFunctionArguments(string str)
	{
		ArrayList list = new ArrayList();
		int level = 0;
		int level2 = 0;
		int start = 0;
		for (int i = 0; i < str.Length; i++)
		{
			if(str[i] == ',' && level == 0 && level2 == 0)
			{
				list.Add(str.Substring(start, i - start));
				start = i + 1;
			}
			else if (str[i] == '(')
				level++;
			else if (str[i] == ')')
				level--;
			else if (str[i] == '[')
				level2++;
			else if (str[i] == ']')
				level2--;
		}
		list.Add(str.Substring(start, str.Length - start));
		string[] arr = new string[list.Count];
		for (int i = 0; i < arr.Length; i++)
			arr[i] = (string)list[i];
		return arr;
	}

	/// <summary>
	/// The left operand starts after the nearest OPS character before pos, and start is -1 if there
	/// is none. The right operand ends before the next OPS character, and end is str.Length if
	/// there is none. One minus directly after the operator is skipped, so a negative number stays
	/// whole. A character preceded by 'E' is not a boundary, so a number like 1E-05 stays one
	/// operand. Callers replace start+1 through end-1 with the result.
	/// </summary>
	private string[] getOperands(string str, int pos, ref int start, ref int end)
	{
		start = -1;
		for (int i = pos - 1; i >= 0; i--)
		{
			for (int j = 0; j < OPS.Length; j++)
				if (i >= 0 && str[i] == OPS[j] && (i == 0 || str[i - 1] != 'E'))
				{
					start = i;
					break;
				}
			if (start >= 0)
				break;
		}
		string var = str.Substring(start + 1, pos - start - 1);
		end = str.Length;
		int st = pos + 1;
		bool neg = false;
		if (st < str.Length && str[st] == MIN)
		{
			st = pos+2;
			neg = true;
		}
		for (int i = st; i < str.Length; i++)
		{
			bool ok = false;
			for (int j = 0; j < OPS.Length; j++)
				if (i < str.Length && str[i] == OPS[j] && (i == 0 || str[i - 1] != 'E'))
				{
					end = i;
					ok = true;
					break;
				}
			if (ok)
				break;
		}
		string var2 = "";
		if (end <= str.Length)
			var2 = str.Substring(pos + 1, end - pos - 1);
		if (neg)
			var2 = "-" + str.Substring(pos+2, end - pos - 2);
		return new string[2] { var, var2 };
	}
	/// <summary>
	/// Replaces each quoted string with marker, index, marker and stores its text without quotes in
	/// tokens. Then each {...} group is handled the same way and stored with its braces. A quote
	/// preceded by a backslash does not close a string.
	/// </summary>
	private string getTokens(string str, ref ArrayList tokens)
	{
		int pos = 0;
		int start = 0;
		string marker = ""+(char)241;
		int st, end2;
		// start stays 0; each replacement removes the quotes it handled, so the next search finds
		// the next string. execute passes an empty list, so pos equals the stored token's index.
		while (str.IndexOf("\"", start) >= 0)
		{
			st = str.IndexOf("\"", start);
			end2 = st + 1;
			while (str.IndexOf("\"", end2) >= 0)
			{
				int temp = str.IndexOf("\"", end2);
				if (str[temp - 1] != '\\')
				{
					end2 = temp;
					break;
				}
				end2 = temp + 1;
			}
			if (end2 >= str.Length)
				return null; //syntax error
			tokens.Add(str.Substring(st+1, end2 - st - 1));
			str = strreplace(str, st, end2, ""+marker+pos+marker);
			pos++;
			if (start >= str.Length)
				break;
		}
		while (str.IndexOf("{") >= 0)
		{
			st = str.IndexOf("{");
			end2 = str.IndexOf("}", st);
			if (end2 == -1)
				return null; //syntax error
			tokens.Add(str.Substring(st, end2 + 1 - st));
			str = strreplace(str, st, end2, ""+marker+(tokens.Count-1)+marker);
		}
		return str;
	}
	/// <summary>
	/// Reverses getTokens by replacing each marker pair with tokens[index]. With no tokens the text
	/// is returned unchanged; an unpaired marker or a non-numeric index gives null.
	/// </summary>
	private string insertTokens(string str, ArrayList tokens)
	{
		if (tokens.Count == 0)
			return str;
		string marker = ""+(char)241;
		while (str.IndexOf(marker) >= 0)
		{
			int st = str.IndexOf(marker);
			int end = str.IndexOf(marker, st + 1);
			if (end == -1)
				return null; //syntax error
			int index = -1;
			if (!int.TryParse(str.Substring(st+1, end - st - 1), out index))
				return null; //syntax error
			str = strreplace(str, st, end, "" + tokens[index]);
		}
		return str;
	}
	/// <summary>
	/// A tab title matched case-insensitively wins first; otherwise a 1-based number is tried, e.g.
	/// '2' gives 1. Any other text, or a number outside the tabs, returns def.
	/// </summary>
	private int getSheetIndex(int def, string str)
	{
		int ret = def;
		for (int i = 0; i < tabcontrol.TabPages.Count; i++)
		{
			if (tabcontrol.TabPages[i].Text.ToLower().Equals(str.ToLower()))
				return i;
		}
		try
		{
			ret = int.Parse(str) - 1;
		}
		catch (Exception) { ret = def; };
		if (ret < 0 || ret >= tabcontrol.TabPages.Count)
			return def;
		return ret;
	}
	/// <summary>
	/// Parses 'cell' or 'cell:cell' through getCell into {first column, first row, last column,
	/// last row}. Each coordinate is ordered on its own, so corners given in any order produce the
	/// same range. A single cell yields a one-cell range, and an unparsable cell gives null.
	/// </summary>
	private int[] getRange(string str)
	{
		str = str.ToLower();
		int index = str.IndexOf(":");
		if (index == -1)
		{
			int[] arr = getCell(str);
			if (arr == null)
				return null;
			int[] ret = {arr[0], arr[1], arr[0], arr[1]};
			return ret;
		}
		else
		{
			string str1 = str.Substring(0, index);
			string str2 = str.Substring(index + 1, str.Length - index - 1);
			int[] arr1 = getCell(str1);
			int[] arr2 = getCell(str2);
			if (arr1 == null || arr2 == null)
				return null;
			if (arr1[0] > arr2[0])
			{
				int temp = arr1[0];
				arr1[0] = arr2[0];
				arr2[0] = temp;
			}
			if (arr1[1] > arr2[1])
			{
				int temp = arr1[1];
				arr1[1] = arr2[1];
				arr2[1] = temp;
			}
			int[] newarr = {arr1[0], arr1[1], arr2[0], arr2[1]};
			return newarr;
		}
	}
}
