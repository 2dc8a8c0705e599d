/*
 * Holds one chart's settings: its name and source sheet, the chart type, the block of columns and
 * rows that supplies its data, optional domain and label positions, axis bounds with a flag for
 * each bound, titles, style names, and per-series labels and colors. Clone gives a separate object
 * whose arrays can be edited on their own.
 */
using System.Windows.Forms;
using System.Drawing;


class ChartArgs
{
    public string name;
    public int sheet;
    
    /// <summary>
    /// Line, Bar and Pie are the values for type. They are static and not readonly, so assigning
    /// one changes it for every chart.
    /// </summary>
    public static int Line = 0;
    public static int Bar = 1;
    public static int Pie = 2;
    public int type;
    public int col1;
    public int col2;
    public int row1;
    public int row2;
    public int domaincol;
    public int labelcol;
    public int labelrow;
    public int style1idx;
    public int style2idx;
    public double xmin;
    public double xmax;
    public double ymin;
    public double ymax;

    public string title;
    public string xlabel;
    public string ylabel;
    public string style1;
    public string style2;

    public bool xaxis;
    public bool yaxis;
    public bool grid;

    public bool isxmin;
    public bool isymin;
    public bool isxmax;
    public bool isymax;

    public string[] labels; 
    public Color[] colors;
   
    /// <summary>
    /// Only the five index fields start at -1; the other numbers start at 0. labels and colors stay
    /// null, so Clone throws on a new instance until both arrays are assigned.
    /// </summary>
    public ChartArgs()
    {
        domaincol = -1;
        labelcol = -1;
        labelrow = -1;
        style1idx = -1;
        style2idx = -1;
    }

    /// <summary>
    /// Copies the settings and makes fresh arrays for colors and labels, so editing the copy leaves
    /// the source alone. Throws if colors or labels is null.
    /// </summary>
    public ChartArgs Clone()
    {
        ChartArgs ret = new ChartArgs();
        ret.col1 = this.col1;
        ret.col2 = this.col2;
        ret.domaincol = this.domaincol;
        ret.grid = this.grid;
        ret.isxmax = this.isxmax;
        ret.isxmin = this.isxmin;
        ret.isymin = this.isymin;
        ret.isymax = this.isymax;
        ret.labelcol = this.labelcol;
        ret.labelrow = this.labelrow;
        ret.name = this.name;
        ret.row1 = this.row1;
        ret.row2 = this.row2;
        ret.sheet = this.sheet;
        
        ret.style1 = this.style1;
        ret.style1idx = this.style1idx;
        ret.style2 = this.style2;
        ret.style2idx = this.style2idx;
        ret.type = this.type;
        ret.title = this.title;
        ret.xlabel = this.xlabel;
        ret.ylabel = this.ylabel;
        ret.xaxis = this.xaxis;
        ret.yaxis = this.yaxis;
        ret.xmin = this.xmin;
        ret.xmax = this.xmax;
        ret.ymin = this.ymin;
        ret.ymax = this.ymax;
        // Color is a struct, so copying each element gives values that are independent of the
        // source. The strings are shared, but strings cannot be changed, so sharing them is
        // harmless.
        ret.colors = new Color[this.colors.Length];
         for (int i = 0; i < this.colors.Length; i++) ret.colors[i] = this.colors[i];
        ret.labels = new string[this.labels.Length];
        for (int i = 0; i < this.labels.Length; i++) ret.labels[i] = this.labels[i];

        return ret;

    }
    
}
