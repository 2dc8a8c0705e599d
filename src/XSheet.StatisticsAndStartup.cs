/*
 * Computes statistics and text results over rectangular cell ranges of the spreadsheet form, and
 * starts the application: it builds the window, restores settings, wires events and saves settings
 * on close. Each range helper reads grid[sheet] over an inclusive range, where range[0]..range[2]
 * index columns and range[1]..range[3] index rows, as the DataGridView indexer takes column first.
 * A cell is read as text through "" + Value and parsed with double.TryParse. The constructor calls
 * loadSettings before loadGrid because the grid is sized from the settings that call produces.
 * saveSettings writes the same tagged format that loadSettings reads.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Web.UI;
using HtmlAgilityPack;
using Microsoft.Win32;
using LumenWorks.Framework.IO.Csv;

public partial class XSheet : Form {
	//Methods of XSheet
	private string dateTimeAdd(string[] param) {
		// Takes a date and then years, with optional months, days, hours, minutes and seconds in
		// that order, and returns the shifted date as text in the current culture.
		try {
			// At least a date and a year offset are required; absent later offsets stay 0 and add
			// nothing.
			if (param.Length < 2)
				return Error.ArgNum;

			DateTime date;
			if (!DateTime.TryParse(param[0], out date))
				return Error.DateTime;
			int year = 0, month = 0, day = 0, hr = 0, mins = 0, sec = 0;
			if (!int.TryParse(param[1], out year))
				return Error.Integer;
			if (param.Length > 2 && !int.TryParse(param[2], out month))
				return Error.Integer;
			if (param.Length > 3 && !int.TryParse(param[3], out day))
				return Error.Integer;
			if (param.Length > 4 && !int.TryParse(param[4], out hr))
				return Error.Integer;
			if (param.Length > 5 && !int.TryParse(param[5], out mins))
				return Error.Integer;
			if (param.Length > 6 && !int.TryParse(param[6], out sec))
				return Error.Integer;
			// Years and months are added before days, so month clamping happens first: adding one
			// month to the 31st lands on the 30th of a 30-day month, and one more day then moves
			// it to the next month's 1st.
			date = date.AddYears(year).AddMonths(month).AddDays(day).
				AddHours(hr).AddMinutes(mins).AddSeconds(sec);
			return date.ToString();
		}
		catch (Exception) {
			// The Add calls throw when the result falls outside DateTime's range, and that case is
			// reported as a date error too.
			return Error.DateTime;
		}
	}
	/// <summary>
	/// Sample standard deviation over every cell, dividing by count minus one; values
	/// 2,4,4,4,5,5,7,9 give mean 5, squared deviations summing to 32, and sqrt(32/7) ≈ 2.138. A
	/// single cell gives 0/0, which is NaN.
	/// </summary>
	private double stdev(int sheet, int[] range) {
		double avg = 0;
		double count = 0;
		DataGridView table = grid[sheet];
		// Parsed values are kept so the second pass over the range does not parse the cells again.
		double[,] list = new double[range[2] - range[0] + 1, range[3] - range[1] + 1];
		for (int i = range[0];i<=range[2];i++)
			for (int j = range[1];j<=range[3];j++) {
				count++;
				double tmp = 0;
				// TryParse leaves 0 on failure, so blank and text cells count as zeros and still
				// raise the count.
				double.TryParse("" + table[i, j].Value, out tmp);
				list[i - range[0], j - range[1]] = tmp;
				avg += tmp;
			}
		double mean = avg / count;
		avg = 0;
		for (int i = range[0];i<=range[2];i++)
			for (int j = range[1];j<=range[3];j++) {
				avg += (mean - list[i - range[0], j - range[1]])*(mean - list[i - range[0], j - range[1]]);
			}
		return Math.Sqrt(avg / (count - 1));
	}
	/// <summary>
	/// Returns the most frequent non-empty text, compared exactly with no number parsing. Cell
	/// values are counted as text, so "1" and "1.0" differ. With only empty cells it returns
	/// "NONUM", as median does with no numbers.
	/// </summary>
	private string mode(int sheet, int[] range) {
		DataGridView table = grid[sheet];
		ArrayList list = new ArrayList();
		for (int i = range[0];i<=range[2];i++)
			for (int j = range[1];j<=range[3];j++) {
				string tmp = "" + table[i, j].Value;
				if (tmp.Length > 0)
					list.Add(tmp);
			}
		// c[i] counts only the matches after position i, so the first occurrence of a value holds
		// that value's highest count.
		int[] c = new int[list.Count];
		for (int i = 0;i<list.Count;i++) {
			string tmp = (string)list[i];
			for (int j = i + 1;j<list.Count;j++)
				if (((string)list[j]).Equals(tmp))
					c[i]++;
		}
		int max = -1;
		int index = -1;
		for (int i = 0;i<c.Length;i++) {
			if (c[i] > max) {
				max = c[i];
				index = i;
			}
		}
		if (list.Count == 0)
			return "NONUM";
		return (string)list[index];
	}
	/// <summary>
	/// Median of the numeric cells only; blanks and text are skipped, not counted as 0.
	/// </summary>
	private string median(int sheet, int[] range) {
		DataGridView table = grid[sheet];
		ArrayList list = new ArrayList();
		for (int i = range[0];i<=range[2];i++)
			for (int j = range[1];j<=range[3];j++) {
				double tmp = 0;
				if (!double.TryParse("" + table[i, j].Value, out tmp))
					continue;
				list.Add(tmp);
			}
		double[] row = new double[list.Count];
		for (int i = 0;i<row.Length;i++)
			row[i] = (double)list[i];
		Array.Sort(row);
		// An odd count returns the middle value. An empty list has 0 % 2 == 0, so it reaches the
		// else-if and returns "NONUM" before any indexing. An even count averages the two middle
		// values: 3,1,4,2 sorts to 1,2,3,4 and gives (2+3)/2 = 2.5.
		if (row.Length % 2 == 1)
			return "" + row[row.Length / 2];
		else if (row.Length == 0)
			return "NONUM";
		return "" + ((row[(row.Length / 2) - 1] + row[row.Length / 2]) / 2);
	}
	/// <summary>
	/// The initiated flag lets the first numeric cell seed the minimum; seeding with the starting 0
	/// alone would turn cells 5 and 8 into a result of 0.
	/// </summary>
	private string minval(int sheet, int[] range) {
		DataGridView table = grid[sheet];
		double min = 0;
		bool initiated = false;
		for (int i = range[0];i<=range[2];i++)
			for (int j = range[1];j<=range[3];j++) {
				double val = 0;
				if (!double.TryParse("" + table[i, j].Value, out val))
					continue;
				if (val < min || !initiated) {
					min = val;
					initiated = true;
				}
			}
		if (!initiated)
			return "NONUM";
		return "" + min;
	}
	/// <summary>
	/// Same seeding as minval, so all-negative ranges return their largest negative value instead
	/// of 0.
	/// </summary>
	private string maxval(int sheet, int[] range) {
		DataGridView table = grid[sheet];
		double max = 0;
		bool initiated = false;
		for (int i = range[0];i<=range[2];i++)
			for (int j = range[1];j<=range[3];j++) {
				double val = 0;
				if (!double.TryParse("" + table[i, j].Value, out val))
					continue;
				if (val > max || !initiated) {
					max = val;
					initiated = true;
				}
			}
		if (!initiated)
			return "NONUM";
		return "" + max;
	}
	/// <summary>
	/// Formats with 20 fixed decimals, then trims trailing zeros and a bare trailing point: 2.5
	/// becomes "2.5" and 3 becomes "3". Digits past the 20th place are rounded away.
	/// </summary>
	private string printDouble(double val) {
		string str = val.ToString("F20");
		for (int i = str.Length - 1;i>=0;i--)
			if (str[i] != '0') {
				str = str.Substring(0, i + 1);
				if (str[str.Length - 1] == '.')
					return str.Substring(0, str.Length - 1);
				return str;
			}
		return str;
	}
	/// <summary>
	/// Total character count of all cells' text; a null value becomes "" and adds 0.
	/// </summary>
	private int strlen(int sheet, int[] range) {
		DataGridView table = grid[sheet];
		int count = 0;
		for (int i = range[0];i<=range[2];i++)
			for (int j = range[1];j<=range[3];j++) {
				count += ("" + table[i, j].Value).Length;
			}
		return count;
	}
	/// <summary>
	/// Returns the text "true" or "false", not a bool. The first cell that fails to parse, a blank
	/// one included, ends the scan with "false".
	/// </summary>
	private string isnum(int sheet, int[] range) {
		DataGridView table = grid[sheet];
		for (int i = range[0];i<=range[2];i++)
			for (int j = range[1];j<=range[3];j++) {
				double val = 0;
				if (!double.TryParse("" + table[i, j].Value, out val))
					return "false";
			}
		return "true";
	}
	/// <summary>
	/// Product of the numeric cells; non-numeric cells are reset to 1 because TryParse leaves 0, so
	/// a range with no numbers returns 1.
	/// </summary>
	private double prod(int sheet, int[] range) {
		DataGridView table = grid[sheet];
		double prod = 1;
		for (int i = range[0];i<=range[2];i++)
			for (int j = range[1];j<=range[3];j++) {
				double val = 0;
				if (!double.TryParse("" + table[i, j].Value, out val))
					val = 1;
				prod *= val;
			}
		return prod;
	}
	/// <summary>
	/// Treats each column as a variable and each row as an observation. It takes each column's mean
	/// over the rows, multiplies the deviations of all columns in each row, sums these products and
	/// divides by the row count. Columns 1,2,3 and 2,4,6 have means 2 and 4, products 2, 0 and 2,
	/// and give 4/3 ≈ 1.333. Blank cells count as 0.
	/// </summary>
	private double covar(int sheet, int[] range) {
		DataGridView table = grid[sheet];
		double[,] list = new double[range[2] - range[0] + 1, range[3] - range[1] + 1];
		double[] avg = new double[range[2] - range[0] + 1];
		for (int i = range[0];i<=range[2];i++)
			for (int j = range[1];j<=range[3];j++) {
				double val = 0;
				double.TryParse("" + table[i, j].Value, out val);
				list[i - range[0], j - range[1]] = val;
				avg[i - range[0]] += val;
			}
		for (int i = 0;i<avg.Length;i++)
			avg[i] = avg[i] / (range[3] - range[1]+1);
		double w = 0;
		for (int i = range[1];i<=range[3];i++) {
			double tmp = 1;
			for (int j = range[0];j<=range[2];j++)
				tmp *= list[j - range[0], i - range[1]] - avg[j - range[0]];
			w += tmp;
		}
		return w / (range[3] - range[1]+1);
	}
	/// <summary>
	/// Population variance over numeric cells only, dividing by n. The numeric array marks which list
	/// entries are real, so blank cells do not enter the sum as 0. Returns 0 when no cell is
	/// numeric.
	/// </summary>
	private double var(int sheet, int[] range) {
		DataGridView table = grid[sheet];
		double[,] list = new double[range[2] - range[0] + 1, range[3] - range[1] + 1];
		bool[,] numeric = new bool[range[2] - range[0] + 1, range[3] - range[1] + 1];
		double n = 0;
		double avg = 0;
		for (int i = range[0];i<=range[2];i++)
			for (int j = range[1];j<=range[3];j++) {
				double val = 0;
				if (!double.TryParse("" + table[i, j].Value, out val))
					continue;
				n++;
				avg += val;
				list[i - range[0], j - range[1]] = val;
				numeric[i - range[0], j - range[1]] = true;
			}
		if (n == 0)
			return 0;
		avg = avg / n;
		// Only cells marked numeric enter the second pass: values 1, 3 and a blank give n = 2,
		// mean 2, and (1 + 1) / 2 = 1.
		double w = 0;
		for (int i = range[0];i<=range[2];i++)
			for (int j = range[1];j<=range[3];j++)
				if (numeric[i - range[0], j - range[1]])
					w += (list[i - range[0], j - range[1]] - avg) * (list[i - range[0], j - range[1]] - avg);
		return w / n;
	}
	/// <summary>
	/// Counts cells whose text is non-empty, numbers and text alike.
	/// </summary>
	private int counta(int sheet, int[] range) {
		int count = 0;
		DataGridView table = grid[sheet];
		for (int i = range[0];i<=range[2];i++)
			for (int j = range[1];j<=range[3];j++) {
				string str = "" + table[i, j].Value;
				if (str.Length > 0)
					count++;
			}
		return count;
	}
	/// <summary>
	/// Counts only cells that parse as numbers, unlike counta.
	/// </summary>
	private int count(int sheet, int[] range) {
		int count = 0;
		DataGridView table = grid[sheet];
		for (int i = range[0];i<=range[2];i++)
			for (int j = range[1];j<=range[3];j++) {
				double val = 0;
				if (double.TryParse("" + table[i, j].Value, out val))
					count++;
			}
		return count;
	}
	/// <summary>
	/// Appends down each column before moving to the next one, so A1, A2, then B1; null values
	/// append nothing.
	/// </summary>
	private string concat(int sheet, int[] range) {
		StringBuilder builder = new StringBuilder();
		DataGridView table = grid[sheet];
		for (int i = range[0];i<=range[2];i++)
			for (int j = range[1];j<=range[3];j++)
				builder.Append(table[i, j].Value);
		return builder.ToString();
	}
	/// <summary>
	/// Random.Next(n) returns 0..n-1, so adding range[0] and range[1] keeps both picks inside the
	/// inclusive range. It uses the shared rand that the constructor creates.
	/// </summary>
	private string choose(int sheet, int[] range) {
		int col = rand.Next(range[2] - range[0] +1) + range[0];
		int row = rand.Next(range[3] - range[1] + 1) + range[1];
		return "" + grid[sheet][col, row].Value;
	}
	/// <summary>
	/// Mean absolute deviation over every cell, with non-numeric cells as 0: values 1,2,3,6 have
	/// mean 3, deviations 2,1,0,3, and give 6/4 = 1.5.
	/// </summary>
	private double avedev(int sheet, int[] range) {
		double avg = 0;
		double count = 0;
		DataGridView table = grid[sheet];
		double[,] list = new double[range[2] - range[0] + 1, range[3] - range[1] + 1];
		for (int i = range[0];i<=range[2];i++)
			for (int j = range[1];j<=range[3];j++) {
				count++;
				double tmp = 0;
				if (!double.TryParse("" + table[i, j].Value, out tmp))
					tmp = 0;
				list[i - range[0], j - range[1]] = tmp;
				avg += tmp;
			}
		double mean = avg / count;
		avg = 0;
		for (int i = range[0];i<=range[2];i++)
			for (int j = range[1];j<=range[3];j++) {
				avg += Math.Abs(mean - list[i-range[0],j-range[1]]);
			}
		return avg / count;
	}
	/// <summary>
	/// Non-numeric cells add 0.
	/// </summary>
	private double sum(int sheet, int[] range) {
		double sum = 0;
		DataGridView table = grid[sheet];
		for (int i = range[0];i<=range[2];i++)
			for (int j = range[1];j<=range[3];j++) {
				double result = 0;
				if (!double.TryParse("" + table[i, j].Value, out result))
					result = 0;
				sum += result;
			}
		return sum;
	}
	/// <summary>
	/// Divides by all cells, blanks included, so cells 4 and blank average to 2. var uses numeric
	/// cells only and would take a mean of 4.
	/// </summary>
	private double avg(int sheet, int[] range) {
		double sum = 0;
		double count = 0;
		DataGridView table = grid[sheet];
		for (int i = range[0];i<=range[2];i++)
			for (int j = range[1];j<=range[3];j++) {
				count++;
				Double result = 0;
				if (!double.TryParse("" + table[i, j].Value, out result))
					result = 0;
				sum += result;
			}
		return (sum / count);
	}
	/// <summary>
	/// Accepts only spaces, ASCII letters and digits; the empty-bodied if falls through for those
	/// and any other character returns false. An empty string returns true.
	/// </summary>
	private bool validSheetName(string str) {
		for (int i = 0;i<str.Length;i++) {
			char c = str[i];
			if (c == ' ' || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') ||
				(c >= '0' && c <= '9'));
			else
				return false;
		}
		return true;
	}
	/// <summary>
	/// Finds every start index of seg, overlaps included, because each search resumes one past the
	/// last hit: "aaa" and "aa" give [0,1].
	/// </summary>
	private int[] strpos(string str, string seg) {
		ArrayList indexList = new ArrayList();
		int idx = 0;
		while (true) {
			idx = str.IndexOf(seg, idx);
			if (idx >= 0)
				indexList.Add(idx);
			else
				break;
			idx = idx + 1;
		}
		int[] indexs = new int[indexList.Count];
		for (int i = 0;i<indexList.Count;i++)
			indexs[i] = (int)indexList[i];
		return indexs;
	}
	/// <summary>
	/// Overwrites positions start..end inclusive with spaces and keeps the length, so indices found
	/// earlier still point at the same characters: "a+bc" with 1,2 gives "a  c".
	/// </summary>
	private string strblank(string str, int start, int end) {
		string tmp = "";
		int i = 0;
		for (;i<start;i++)
			tmp += str[i];
		for (i = start; i <= end; i++)
			tmp += " ";
		for (i = end + 1;i<str.Length;i++)
			tmp += str[i];
		return tmp;
	}
	/// <summary>
	/// Replaces positions start..end inclusive with seg: "a+bc", 1, 2, "X" gives "aXc". end must be
	/// below the string's length for the second Substring.
	/// </summary>
	private string strreplace(string str, int start, int end, string seg) {
		return (str.Substring(0, start)) + seg + (str.Substring(end+1, str.Length - end - 1));
	}
	[STAThread]
	static void Main() {
		// Windows Forms needs the single-threaded apartment set by STAThread for dialogs and
		// clipboard use.
		Application.Run(new XSheet());
	}
	public XSheet() : base() {
		// root ends with a separator, so each later path is built by appending a relative name to
		// it.
		root = Application.StartupPath + Path.DirectorySeparatorChar;

		AutoScaleBaseSize = new System.Drawing.Size(5, 13);     //Sets the base size used for auto scaling.
		BackColor = Color.White;                                //Sets the background color of main window to white.
		Name = "XSheet";                                        //Changes the name of the form to XSheet.
		Text = "XSheet";                                        //Changes the title of window to XSheet.
		// Double-buffered user painting draws off-screen first, which reduces flicker on repaint.
		SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);
		Closing += new CancelEventHandler((object sender, CancelEventArgs e) => {
			if (modified) {                                 //If it was modified,
				DialogResult result = MessageBox.Show("Do you want to save changes you made to 'Untitled'?", "XSheet", MessageBoxButtons.YesNoCancel);
				//Ask for saving.
				if (result == DialogResult.Yes)             //If user wants to save,
					showSaveFrame(filepath == null);        //Show the save dialog.
				else if (result == DialogResult.Cancel) {   //If user wants to cancel,
					e.Cancel = true;                        //Return from the method.
					return;
				}
			}
			// Settings are saved on close even when the sheet itself had no changes.
			if (settings.modified)                          //If application settings are modified,
				saveSettings();                             //Save them.
			// Application.Exit would raise Closing again (under Mono without end), so the process
			// ends here.
			Environment.Exit(0);                            //Kill the program.
		});
		// resizeComponents runs on every resize, including the one caused by maximising.
		Resize += new EventHandler((object a, EventArgs e) => {
			resizeComponents();
		});
		//SIZE AND SET GRID
		MinimumSize = new Size(700, 500);                   //Minimum of width and height will be 700x500px
		WindowState = FormWindowState.Maximized;            //The width and height will be maximized.
		// The icon, the colour file and the images load outside any try, so a missing file throws
		// out of the constructor.
		Icon = new Icon(root + "Components/Icons/icon2.ico");
		//INITIALIZATION VARIABLES
		tooltip = new ToolTip();
		//Set save mode to the SAVE command.
		savemode = 0;
		//Initializes predefined colors.
		ArrayList knowncolornames = new ArrayList();
		// Only KnownColor members declared after Transparent are kept, which drops Transparent and
		// the system colours listed before it.
		string[] tmpcolornames = Enum.GetNames(typeof(KnownColor));
		foreach (string tmpcolorname in tmpcolornames) {
			KnownColor tmpcolorcode = (KnownColor)Enum.Parse(typeof(KnownColor), tmpcolorname);
			if (tmpcolorcode > KnownColor.Transparent) {
				knowncolornames.Add(tmpcolorname);
			}
		}
		colornames = new string[knowncolornames.Count];
		for (int i = 0;i<knowncolornames.Count;i++)
			colornames[i] = (string)knowncolornames[i];
		// Each usable line holds "r,g,b"; lines without exactly three comma parts are skipped,
		// while a non-integer part makes int.Parse throw and values outside 0..255 make FromArgb
		// throw.
		string[] lines = File.ReadAllLines(root + "Components\\colors.txt");
		this.colorlist = new ArrayList(); 
		foreach (string line in lines) {
			string[] colorcodes = line.Split(',');
			if (colorcodes.Length != 3) {
				continue;
			}
			this.colorlist.Add(Color.FromArgb(int.Parse(colorcodes[0]), int.Parse(colorcodes[1]), int.Parse(colorcodes[2])));
		}
		//Initialization of 'colnames', which will indicate the letters table of spreadsheet.
		colnames = new string[1000];
		// Indices 0..25 get "A".."Z" and 26..701 get two letters: 26 gives "AA", 27 gives "AB",
		// and 701 gives 'A'+26-1 and 'A'+25, that is "ZZ". Slots 702..999 stay null.
		for (int i = 0;i<26;i++) colnames[i] = "" + (char)('A' + i);
		for (int i = 26;i<702;i++) colnames[i] = "" + (char)('A' + i / 26 - 1) + (char)('A' + i % 26);
		chartlist = new ArrayList();                        //Initialize chart container
		searchlist = new ArrayList();                       //Initialize search result container
		script = "";                                        //setScript to script of 'clear' command (empty spreadsheet).
		OPS = new char[] { PLUS, MIN, DIV, MUL, MOD, EQ, GR, LESS, GEQ, LEQ, NOT, AND, OR };
		// KeyPreview lets the form see key events before the focused control, which the F1 and
		// key-up handlers depend on.
		KeyPreview = true;
		KeyDown += new KeyEventHandler((object sender, KeyEventArgs e)=> {
			if (e.KeyCode == Keys.F1) {
				formulabox.Focus();
				// F1 appends the selection text to the formula box. When the box already has text,
				// the first and last characters of that selection text are dropped before
				// appending, and the caret then moves to the end.
				string str = getSelection(true); if (formulabox.Text.Length > 0) str = str.Substring(1, str.Length - 2);
				formulabox.Text += str;
				formulabox.SelectionStart = formulabox.Text.Length;
			}
		});

		// Mono's grid opens its current cell for editing on the key-up of a letter, Ctrl+C's and
		// Ctrl+X's included, where Windows opens none; a grid's key-ups do nothing else here.
		KeyUp += delegate(object sender, KeyEventArgs e) { e.Handled = ActiveControl is DataGridView; };

		// The screen bounds are captured here for the Load handler below.
		screen = Screen.PrimaryScreen.Bounds;
		loadImages();
		loadMenu();
		loadToolBar();
		loadSettings();
		// loadSettings must run before this call because the grid is sized from the settings it
		// produced, and m1_recent must exist before loadSettings fills it.
		loadGrid(settings.sheets, settings.columns, settings.rows, settings.sheetnames);//Loads grids it will be the only component possible to get over without resizeComponents method.
		// Where no window manager maximises the window, it is given the screen's bounds once it
		// is loaded (and auto-scaled); the resize lays out the toolbar.
		Load += delegate { Bounds = screen; };
		loadFunctions();                                    //Loads built-in functions
		loadTabMenu();                                      //Loads tab menu (the menu appears when clicked to a sheet name).
		loadPromptDialog();
		// choose draws from this generator.
		rand = new Random();                                //Initialize random generator.
		filesettings = new FileSettings();
		// modified is cleared last, so a fresh window closes without the save prompt unless a
		// later change sets it.
		modified = false;
		try {
		}
		catch (Exception e) {
			Console.WriteLine(e.Message + "\n" + e.StackTrace);
		}
	}
	//Load the settings file of XSheet
	private void loadSettings() {
		// A new Settings is created before the file check, so without a settings file its defaults
		// stand.
		settings = new Settings();
		if (!File.Exists(root+"Components\\settings.dat")) return;
		string[] lines = File.ReadAllLines(root + "Components\\settings.dat");
		char[] sep = { ',' };
		// A recent-file item's text is its path. Missing files and extensions other than .xs and
		// .csv are ignored. The loaders take no argument, so filepath is set before each call.
		EventHandler handler = new EventHandler((object sender, EventArgs e)=> {
			FileInfo fi = new FileInfo(((ToolStripMenuItem)sender).Text);
			if (!fi.Exists)
				return;
			if (fi.Extension.ToLower() == ".xs")
				{ filepath = fi.FullName; loadFile(); }
			else if (fi.Extension.ToLower() == ".csv")
				{ filepath = fi.FullName; loadCSV(); }
		});
		for (int i = 0;i<lines.Length;i++) {
			if (lines[i].Equals("<files>")) {
				int j = i + 1;
				// Old items are cleared and only paths that still exist are added back, so
				// vanished files drop out and are not written again by saveSettings.
				m1_recent.DropDownItems.Clear();
				// The scan relies on a closing </files> line; without one, j runs past the array
				// and indexing throws.
				for (;!lines[j].Equals("</files>");j++) {
					if (File.Exists(lines[j])) {
						ToolStripMenuItem item = new ToolStripMenuItem(lines[j]);
						m1_recent.DropDownItems.Add(item);
						item.Click += handler;
					}
				}
			}
			else if (lines[i].Equals("<sheetnames>")) {
				// A comma inside a name would split it, and validSheetName accepts no commas.
				string[] names = lines[i + 1].Split(sep);
				settings.sheetnames = names;
			}
			else if (lines[i].Equals("<sheets>"))
				settings.sheets = int.Parse(lines[i + 1]);
			else if (lines[i].Equals("<columns>"))
				settings.columns = int.Parse(lines[i + 1]);
			else if (lines[i].Equals("<rows>"))
				settings.rows = int.Parse(lines[i + 1]);
			else if (lines[i].Equals("<colwidth>"))
				settings.colwidth = int.Parse(lines[i + 1]);
			else if (lines[i].Equals("<rowheight>"))
				settings.rowheight = int.Parse(lines[i + 1]);
			else if (lines[i].Equals("<cellcolor>")) {
				string[] color = lines[i + 1].Split(sep);
				settings.cellcolor = Color.FromArgb(int.Parse(color[0]), int.Parse(color[1]), int.Parse(color[2]));
			}
			else if (lines[i].Equals("<textcolor>")) {
				string[] color = lines[i + 1].Split(sep);
				settings.textcolor = Color.FromArgb(int.Parse(color[0]), int.Parse(color[1]), int.Parse(color[2]));
			}
			else if (lines[i].Equals("<alignment>"))
				settings.alignment = int.Parse(lines[i + 1]);
			else if (lines[i].Equals("<fontsize>"))
				settings.fontsize = float.Parse(lines[i + 1]);
			else if (lines[i].Equals("<font>"))
				settings.font = lines[i + 1];
			else if (lines[i].Equals("<fontstyle>")) {
				// An unknown style word leaves the default font style in place.
				if (lines[i + 1].Equals("regular"))
					settings.fontstyle = FontStyle.Regular;
				else if (lines[i + 1].Equals("italic"))
					settings.fontstyle = FontStyle.Italic;
				else if (lines[i + 1].Equals("bold"))
					settings.fontstyle = FontStyle.Bold;
				else if (lines[i + 1].Equals("underline"))
					settings.fontstyle = FontStyle.Underline;
			}
		}
	}
	//Save settings of XSheet
	private void saveSettings() {
		// Each value is written on the line after its tag, as loadSettings expects; the loader
		// matches tags by name, so their order here is not required.
		StringBuilder builder = new StringBuilder();
		builder.Append("<files>\n");
		foreach (ToolStripMenuItem item in m1_recent.DropDownItems)
			builder.Append(item.Text + "\n");
		builder.Append("</files>\n");
		builder.Append("<sheetnames>\n");
		// Names are joined with commas, the last without one; an empty sheetnames array makes the
		// last-element index -1 and throws.
		for (int i = 0;i<settings.sheetnames.Length-1;i++)
			builder.Append(settings.sheetnames[i] + ",");
		builder.Append(settings.sheetnames[settings.sheetnames.Length-1] + "\n");
		builder.Append("<sheets>\n" + settings.sheets + "\n");
		builder.Append("<columns>\n" + settings.columns + "\n");
		builder.Append("<rows>\n" + settings.rows + "\n");
		builder.Append("<colwidth>\n" + settings.colwidth + "\n");
		builder.Append("<rowheight>\n" + settings.rowheight + "\n");
		// Only R, G and B are stored, and loadSettings rebuilds the colours with FromArgb(r,g,b),
		// which makes them opaque.
		builder.Append("<cellcolor>\n" + settings.cellcolor.R + "," + settings.cellcolor.G+","+settings.cellcolor.B+"\n");
		builder.Append("<textcolor>\n" + settings.textcolor.R + "," + settings.textcolor.G + "," + settings.textcolor.B + "\n");
		builder.Append("<alignment>\n" + settings.alignment + "\n");
		builder.Append("<fontsize>\n" + settings.fontsize + "\n");
		builder.Append("<font>\n" + settings.font + "\n");
		// A combined style such as Bold | Italic matches none of the checks and is saved as
		// "regular".
		string fontstyle = "regular";
		if (settings.fontstyle == FontStyle.Italic)
			fontstyle = "italic";
		else if (settings.fontstyle == FontStyle.Bold)
			fontstyle = "bold";
		else if (settings.fontstyle == FontStyle.Underline)
			fontstyle = "underline";
		builder.Append("<fontstyle>\n" + fontstyle + "\n");
		// The whole file is overwritten on each save.
		File.WriteAllText(root+"Components\\settings.dat", builder.ToString());
	}
	/// <summary>
	/// Image.FromFile throws when a file is missing and keeps each file open for as long as its
	/// image is alive.
	/// </summary>
	private void loadImages() {
		//Loading File images on the class
		img_check = Image.FromFile(root + "Components/Icons/check.png");
		img_color = Image.FromFile(root + "Components/Icons/color.png");
		img_copy = Image.FromFile(root + "Components/Icons/copy.png");
		img_currency = Image.FromFile(root + "Components/Icons/currency.png");
		img_cut = Image.FromFile(root + "Components/Icons/cut.png");
		img_delete = Image.FromFile(root + "Components/Icons/delete.png");
		img_exit = Image.FromFile(root + "Components/Icons/exit.png");
		img_find = Image.FromFile(root + "Components/Icons/find.png");
		img_formula = Image.FromFile(root + "Components/Icons/formula.png");
		img_html = Image.FromFile(root + "Components/Icons/html.png");
		img_import = Image.FromFile(root + "Components/Icons/import.png");
		img_new = Image.FromFile(root + "Components/Icons/new.png");
		img_open = Image.FromFile(root + "Components/Icons/open.png");
		img_paste = Image.FromFile(root + "Components/Icons/paste.png");
		img_plot = Image.FromFile(root + "Components/Icons/plot.png");
		img_print = Image.FromFile(root + "Components/Icons/print.png");
		img_redo = Image.FromFile(root + "Components/Icons/redo.png");
		img_run = Image.FromFile(root + "Components/Icons/run.png");
		img_save = Image.FromFile(root + "Components/Icons/save.png");
		img_saveas = Image.FromFile(root + "Components/Icons/saveas.png");
		img_script = Image.FromFile(root + "Components/Icons/script.png");
		img_search = Image.FromFile(root + "Components/Icons/search.png");
		img_sort = Image.FromFile(root + "Components/Icons/sort.png");
		img_sum = Image.FromFile(root + "Components/Icons/sum.png");
		img_undo = Image.FromFile(root + "Components/Icons/undo.png");

		img_help = Image.FromFile(root + "Components/Icons/help.png");
		img_info = Image.FromFile(root + "Components/Icons/info.png");
		img_action = Image.FromFile(root + "Components/Icons/action.png");
		img_datetime = Image.FromFile(root + "Components/Icons/datetime.png");
		img_sheet = Image.FromFile(root + "Components/Icons/sheet.png");
		img_range = Image.FromFile(root + "Components/Icons/range.png");
		img_column = Image.FromFile(root + "Components/Icons/column.png");
		img_string = Image.FromFile(root + "Components/Icons/string.png");
		img_integer = Image.FromFile(root + "Components/Icons/integer.png");
		img_number = Image.FromFile(root + "Components/Icons/number.png");
		img_bool = Image.FromFile(root + "Components/Icons/bool.png");
		img_identifier = Image.FromFile(root + "Components/Icons/identifier.png");
		img_condition = Image.FromFile(root + "Components/Icons/condition.png");
		img_color = Image.FromFile(root + "Components/Icons/color.png");
		img_cell = Image.FromFile(root + "Components/Icons/cell.png");
		img_value = Image.FromFile(root + "Components/Icons/value.png");
		img_list = Image.FromFile(root + "Components/Icons/list.png");
		img_row = Image.FromFile(root + "Components/Icons/row.png");
		img_swap = Image.FromFile(root + "Components/Icons/swap.png");
		img_left = Image.FromFile(root + "Components/Icons/left.png");
		img_right = Image.FromFile(root + "Components/Icons/right.png");
	}
}
