/*
 * Holds workbook defaults: 32 sheet names from "Sheet 1" to "Sheet 32", 3 sheets, 10 columns, 100
 * rows, cell sizes, alignment, font and colors, and a modified flag. Clone copies the names,
 * counts, sizes, alignment, font and the cell and text colors. innercolor, outtercolor and
 * modified are not copied, so the copy keeps the constructor's defaults for those three.
 */
using System.Drawing;

class Settings
{
	public string[] sheetnames;
    public string font;
    public float fontsize;
    public FontStyle fontstyle;

    public int sheets;
    public int columns;
    public int rows;

    public int colwidth;
    public int rowheight;
    public int alignment;

    public Color cellcolor;
    public Color textcolor;
    public Color innercolor;
    public Color outtercolor;
    public bool modified;

    public Settings()
    {
        sheetnames = new string[32];
        // Each of the 32 slots gets a name even though only 3 sheets are the default, so a larger
        // sheet count still finds a name for each sheet.
        for (int i = 0; i < sheetnames.Length; i++) sheetnames[i] = "Sheet " + (i + 1);
        sheets = 3;
        alignment = 8;
        font = "Arial";
        fontsize = 10;
        fontstyle = FontStyle.Regular;
        columns = 10;
        rows = 100;
        colwidth = 75;
        rowheight = 20;
        cellcolor = Color.White;
        textcolor = Color.Black;
        innercolor = Color.WhiteSmoke;
        outtercolor = Color.SteelBlue;
        modified = false;
    }

    public Settings Clone()
    {
        Settings s = new Settings();
        s.sheetnames = new string[32];
        // Prefixing with "" turns a null name into an empty string in the copy.
        for (int i = 0; i < sheetnames.Length; i++) s.sheetnames[i] = "" + sheetnames[i];
        s.sheets = sheets;
        s.alignment = alignment;
        s.font = "" + font;
        s.fontsize = fontsize;
        s.fontstyle = fontstyle;

        s.columns = columns;
        s.rows = rows;
        s.colwidth = colwidth;
        s.rowheight = rowheight;
        s.cellcolor = cellcolor;
        s.textcolor = textcolor;

        return s;
    }
}
