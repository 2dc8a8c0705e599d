/*
 * Parses cell references in formula text and runs sheet-level commands for the XSheet form.
 * substitute replaces each $-reference with its cell value; a number is written inline, and any
 * other value goes into the shared tokens list and is replaced by a char-241-delimited index.
 * getCell and getColumn turn names such as "$a1" into zero-based column and row, and getRange uses
 * them to read two-corner ranges. insertVariables and getOperators rewrite @names and operator
 * symbols, and getSelection works the other way, turning the grid selection into a label.
 * sheetFunctions checks and, when run is true, carries out the clear, delete, insert, rename and
 * swap commands on the sheet at index sheet.
 */
using System.Windows.Forms;
using System;
using System.Collections;

public partial class XSheet : System.Windows.Forms.Form
{

/// <summary>
/// Returns {startCol, startRow, endCol, endRow}, zero-based and in the order the two corners are
/// written, or null when no '$' is found or a part fails to parse. A "{name}" in str resets sheet
/// through getSheetIndex. Example "$a1:$c3": the first '$' gives getCell("$a1") = {0,0} and the
/// second gives {2,2}, so the result is {0,0,2,2}.
/// </summary>
private int[] getRange(int col, int row, string str, ref int sheet)
{
    // The trailing space makes sure every scan below meets a character that is not a letter or
    // digit, so the end indexes are set.
    str += " ";
    if (str.IndexOf("{") >= 0)
    {
        int sbegin = str.IndexOf("{");
        int send = str.IndexOf("}",sbegin);

        // Only the first brace pair is read, and the name is passed without its braces.
        sheet = getSheetIndex(sheet,str.Substring(sbegin+1,send-sbegin-1));
    }
    
    int[] rg = new int[4]{-1,-1,-1,-1};
    // "$self" anywhere in the text wins over every other form and yields the one-cell range at the
    // caller's col and row.
    if (str.IndexOf("$self") >= 0)
    {
        rg[0] = col;
        rg[1] = row;
        rg[2] = col;
        rg[3] = row;
        return rg;
    }

    // REGION $A$1:$B$2
    int ibegin = str.IndexOf("$");
    if (ibegin == -1)
        return null;
    
        
    // ibegin_row ends on the first character after the run of lowercase column letters.
    int ibegin_row = -1;
    for (int i = ibegin+1; i < str.Length; i++)
        if (str[i] < 'a' || str[i] > 'z') { ibegin_row = i; break; }
    // No letters after '$' means a bare row number: the column comes from the caller's col and the
    // digits give the 1-based row.
    if (ibegin_row == ibegin+1)
    { 
        // $3
        rg[0] = col;
        
        int ibegin_col = -1;
        for (int i = ibegin+1; i < str.Length; i++)
            if (str[i] < '0' || str[i] > '9') { ibegin_col = i; break; }
        
        if(!int.TryParse(str.Substring(ibegin+1, ibegin_col - (ibegin+1)), out rg[1]))
            return null;
        // Formula rows are 1-based and indexes are 0-based, so "$3" gives row 2.
        rg[1]--;
    }
    else
    {
        // $A1
        if (str[ibegin_row] >= '1' && str[ibegin_row] <= '9')
        {
            // Letters followed by a digit form a full cell name, cut up to the first non-digit and
            // resolved by getCell.
            int ibegin_col = -1;
            for (int i = ibegin_row; i < str.Length; i++)
                if (str[i] < '0' || str[i] > '9') { ibegin_col = i; break; }
            int[] val = getCell(str.Substring(ibegin,ibegin_col-ibegin));
            if (val == null) 
                return null;
            rg[0] = val[0];
            rg[1] = val[1];
        }
        else
        {
            // Letters with no row after them name a column, and the caller's 1-based row is
            // appended, e.g. "$b" on row index 4 becomes "$b5".
            int[] val = getCell(str.Substring(ibegin,ibegin_row-ibegin) + (row+1));
            if (val == null) 
                return null;
            rg[0] = val[0];
            rg[1] = val[1];
        }
    }
    
    // The end corner starts at the next '$'; when there is none, the range collapses to the start
    // cell.
    int iend = str.IndexOf("$",ibegin+1);
    if (iend == -1)
    {
        rg[2] = rg[0];
        rg[3] = rg[1];
        return rg;
    }

    // The end corner is read with the same three cases as the start.
    int iend_row = -1;
    for (int i = iend+1; i < str.Length; i++)
        if (str[i] < 'a' || str[i] > 'z') { iend_row = i; break; }
    if (iend_row == iend+1)
    { 
        // $3
        rg[2] = col;
        
        int iend_col = -1;
        for (int i = iend+1; i < str.Length; i++)
            if (str[i] < '0' || str[i] > '9') { iend_col = i; break; }
            
        if(!int.TryParse(str.Substring(iend+1, iend_col - iend-1), out rg[3]))
            return null;
        rg[3]--;
    }
    else
    {
        // $A1
        if (str[iend_row] >= '1' && str[iend_row] <= '9')
        {
            int iend_col = -1;
            for (int i = iend_row; i < str.Length; i++)
                if (str[i] < '0' || str[i] > '9') { iend_col = i; break; }
            int[] val = getCell(str.Substring(iend,iend_col-iend));
            if (val == null) 
                return null;
            rg[2] = val[0];
            rg[3] = val[1];
        }
        else
        {
            int[] val = getCell(str.Substring(iend,iend_row-iend) + (row+1));
            if (val == null) 
                return null;
            rg[2] = val[0];
            rg[3] = val[1];
        }
    }
    return rg;
}

/// <summary>
/// Returns str with each $-reference replaced, or null when a reference fails. Non-numeric values
/// go into tokens as TS + index + TS, so a value holding '$' is not rescanned by the loop. Example:
/// "$a1+1" with A1 holding 5 becomes "5+1"; with A1 holding "abc" and tokens empty it becomes
/// TS0TS+1.
/// </summary>
private string substitute(int sheet, int col, int row, string str, ref ArrayList tokens)
{
    string TS = "" + (char)241; //token start
 
    // insertTokens runs before and after the loop with the same tokens list; a null from it aborts
    // the substitution.
    str = insertTokens(str, tokens);
    if (str == null) return null;
    
    // '$' refers to referencing a cell
    Console.WriteLine(str);
    while(str.IndexOf("$") >= 0)
    {
        int idx = str.IndexOf("$");
        
        // Snapshot compared at the end of the pass to stop when the text did not change.
        string tmpstr = "" + str;
        int s = sheet;
        int ibegin = idx;
        // A "{name}" right before '$' selects the sheet; ibegin moves back to the '{' so the sheet
        // prefix is replaced along with the reference.
        if (idx > 0 && str[idx-1] == '}')
        {
            // '}' refers to a sheet name with semantics:
            // {sheetname}$A1

            ibegin = -1;
            for (int i = idx; i >= 0; i--)
                if (str[i] == '{') { ibegin = i; break; }
            if (ibegin == -1) return null;
            
            // The name runs from after '{' up to before the '}' at idx-1.
            s = getSheetIndex(sheet, str.Substring(ibegin+1,idx-ibegin-2));
        }
        
        // REFERENCES
        if (str.IndexOf("self",idx) == idx + 1)
        {
            // Self reference ($self)
            string val = "" + grid[s][col, row].Value;
            double num=-1;
            
            if (!double.TryParse(val,out num))
            {
                tokens.Add(val);
                val = TS + (tokens.Count-1) + TS;
            }

            // strreplace takes inclusive start and end positions, so idx+4 covers the five
            // characters of "$self", plus any sheet prefix from ibegin.
            str = strreplace(str, ibegin, idx+4, val);

        }
        else if (str.IndexOf("row",idx) == idx + 1)
        {
            // Current row reference ($row)
            str = strreplace(str, ibegin, idx+3, "" + (row+1));
        }
        else if (str.IndexOf("col",idx) == idx + 1)
        {
            // Current Column reference ($col)
            str = strreplace(str, ibegin, idx+3, "" + (col+1));
        }
        else if (str[idx+1] >= '0' && str[idx+1] <= '9')
        {
            // Absolute Reference ($3)
            
            int endidx = -1;
            // The row digits run to the first non-digit or to the end of the text.
            for (int i = idx + 1; i < str.Length; i++)
                if (str[i] < '0' || str[i] > '9')
                {
                    endidx = i;
                    break;
                }
            
            if (endidx == -1)
                endidx = str.Length;
            
            // "$3" reads row index 2 in the caller's column col on sheet s.
            int rowidx = int.Parse(str.Substring(idx+1, endidx-idx-1)) - 1;
            // The row limit is taken from grid[0].
            if (!(rowidx < grid[0].RowCount))
                return null;
            
            string val = "" + grid[s][col, rowidx].Value;
            double num=-1;
            
            if (!double.TryParse(val,out num))
            {
                tokens.Add(val);
                val = TS + (tokens.Count-1) + TS;
            }
            
            // endidx-1 is the last digit, so exactly the reference is replaced.
            str = strreplace(str, ibegin, endidx-1, val);
        }
        else if (str[idx+1] >= 'a' && str[idx+1] <= 'z')
        {
            // Column reference ($A..)
            
            int endidx = -1;
            // The name spans lowercase letters and digits; for "$b12+1" it stops at '+' with
            // endidx 4.
            for (int i = idx + 1; i < str.Length; i++)
            {
                if (str[i] < '0' ||
                    (str[i] > '9' && str[i] < 'a') || str[i] > 'z')
                {
                    endidx = i;
                    break;
                }
            }
            

            if (endidx == -1)
                endidx = str.Length;
            
            
            // A name ending in a letter carries no row, so it reads that column on the caller's
            // row, e.g. "$c" on row index 4 reads cell (2,4); "1" is appended only so getCell can
            // resolve the column.
            if (str[endidx-1] >= 'a' && str[endidx-1] <= 'z')
            {
                // Column FULL reference ($A..$B)
                int[] val = getCell(str.Substring(idx, endidx-idx) + "1");
                if (val == null)
                    return null;
                string sval = "" + grid[s][val[0], row].Value;
                double num = -1;
                
                if (!double.TryParse(sval,out num))
                {
                    tokens.Add(sval);
                    sval = TS + (tokens.Count-1) + TS;
                }
                
                str = strreplace(str, ibegin, endidx-1, sval);
                // This branch starts the next pass without the unchanged-text check.
                continue;
            }
            else
            {
                // Column EXACT reference ($A$1)
            
                int[] val = getCell(str.Substring(idx, endidx-idx));
                if (val == null) 
                    return null;
                
                // An exact name such as "$b12" reads column 1, row 11 on sheet s.
                string sval = "" + grid[s][val[0], val[1]].Value;
                double num = -1;
                
                if (!double.TryParse(sval,out num))
                {
                    tokens.Add(sval);
                    sval = TS + (tokens.Count-1) + TS;
                }
                
                str = strreplace(str, ibegin, endidx-1, sval);
            }
        }
        
        // No form matched, so the '$' stays in place and further passes would find the same text.
        if (tmpstr.Equals(str))
        {
            break;
        }
    }
    
    str = insertTokens(str, tokens);
    if (str == null) return null;
    
    return str;
}

/// <summary>
/// Names are lowercased, so variable lookup ignores case; the rest of the text keeps its case. A
/// name runs over letters and digits only. A lone '@' is removed, and so is an unknown name.
/// </summary>
private string insertVariables(string str)
{
    // Each pass handles the first remaining '@' and removes it from the text.
    while(str.IndexOf("@") >= 0)
    {   
        int idx = str.IndexOf("@");
        
        int endidx = -1;
        for (int i = idx + 1; i < str.Length; i++)
        {
            if (i < str.Length)
            {
                // endidx keeps moving one past the last name character, so a name that reaches the
                // end of the text ends at str.Length.
                if ((str[i] >= '0' && str[i] <= '9') ||
                (str[i] >= 'a' && str[i] <= 'z') || (str[i] >= 'A' && str[i] <= 'Z'))
                endidx = i+1;
                else {
                    endidx = i;
                    break;
                }
            }
        }
        
        // -1 means the '@' was the last character.
        if (endidx == -1)
        {
            str = strreplace(str, idx, idx, "");
        }
        else
        {
             string vname = str.Substring(idx+1,endidx-idx-1).ToLower();
             Console.WriteLine(vname + "," + variables[vname]);
             if (variables.ContainsKey(vname))
                str = strreplace(str, idx, endidx-1, "" + variables[vname]);
             else
                str = strreplace(str, idx, endidx-1, "");
        }
    }
    return str;
}

private string getOperators(string str)
{
    // Each operator symbol is swapped for a one-character code held in a class constant.
    str = str.Replace("+", ""+PLUS);
    str = str.Replace("-", ""+MIN);
    str = str.Replace("*", ""+MUL);
    str = str.Replace("/", ""+DIV);
    str = str.Replace("%", ""+MOD);
    
    // ">=" and "<=" are replaced before ">" and "<"; in the other order their first character
    // would become GR or LESS and the '=' would be left over.
    str = str.Replace("==", ""+EQ);
    str = str.Replace(">=", ""+GEQ);
    str = str.Replace("<=", ""+LEQ);
    str = str.Replace(">", ""+GR);
    str = str.Replace("<", ""+LESS);
    str = str.Replace("!=", ""+NOT);
    
    str = str.Replace("&&", ""+AND);
    str = str.Replace("||", ""+OR);
    
    // Restores the sign after an 'e' so numbers such as "2.5e-3" keep their exponent; this applies
    // to any 'e' directly before '+' or '-'.
    str = str.Replace("e"+PLUS,"e+");
    str = str.Replace("e"+MIN,"e-");
    
    return str;
}

/// <summary>
/// Turns a name such as "$b3" into {1, 2}, zero-based column and row. It returns null when the '$'
/// is missing, the letters form no column, the digits are missing, or either index lies outside
/// grid[0].
/// </summary>
private int[] getCell(string str)
{
    // The space ends both scans, so iend is always set.
    str = str + " ";
    int ibegin = str.IndexOf("$");
    int iend = -1;
    
    if (ibegin == -1)
        return null;

    string col_s = ""; 
    // Only lowercase letters count toward the column, so "$B3" gives an empty name and then null.
    for (int i = ibegin+1; i < str.Length; i++)
        if (str[i] < 'a' || str[i] > 'z')
        {
            col_s = str.Substring(ibegin+1, i-(ibegin+1));
            iend = i;
            break;
        }
        
    int col = getColumn(col_s);
    if (col < 0 || col >= grid[0].ColumnCount)
        return null;

    int row = -1;
    for (int i = iend; i < str.Length; i++)
        if (str[i] < '0' || str[i] > '9')
        {
            // The row is the digits right after the letters; "$b" alone parses an empty string and
            // fails.
            if (!int.TryParse(str.Substring(iend,i-iend), out row))
                return null;
            row--;
            break;
        }
        
    if (row < 0 || row >= grid[0].RowCount)
        return null;
        
    int[] rg = new int[2]{col, row};
    return rg;
}

/// <summary>
/// The label is built from the first and last selected cells. Each coordinate is swapped on its
/// own when reversed. With nothing selected, rg stays all zero and the label is A1:A1.
/// </summary>
private string getSelection(bool dollar)
{
    DataGridView dg = grid[tabcontrol.SelectedIndex];
    int[] rg = new int[4];
    
    string s0 = "";
    string s1 = "";

    if (dg.SelectedCells.Count == 1)
    {
        rg[0] = dg.SelectedCells[0].ColumnIndex;
        rg[1] = dg.SelectedCells[0].RowIndex;
        
        // Indexes 0-25 map to A-Z; larger ones use two letters, index/26-1 then index%26, so 27
        // becomes "AB", matching getColumn.
        if (rg[0] < 26) 
            s0 = "" + (char) ('A' + rg[0]);
        else
            s0 = "" + (char)('A' + rg[0]/26 - 1) + (char)('A' + rg[0]%26);
        
        // With dollar set, the label is wrapped in parentheses with '$' before the column, e.g.
        // "($C5)".
        if (dollar) 
            return "($" + s0 + "" + (rg[1] + 1) + ")";
        else 
            return "" + s0 + "" + (rg[1] + 1);
    }
    else if (dg.SelectedCells.Count > 1)
    {
        rg[0] = dg.SelectedCells[0].ColumnIndex;
        rg[1] = dg.SelectedCells[0].RowIndex;

        rg[2] = dg.SelectedCells[dg.SelectedCells.Count-1].ColumnIndex;
        rg[3] = dg.SelectedCells[dg.SelectedCells.Count-1].RowIndex;

        // Example: first cell (2,5) and last (0,1) become {0,1,2,5}, labelled "A2:C6".
        if (rg[0] > rg[2])
        {
            int r0 = rg[0];
            rg[0] = rg[2];
            rg[2] = r0;
        }
        if (rg[1] > rg[3])
        {
            int r1 = rg[1];
            rg[1] = rg[3];
            rg[3] = r1;
        }
        
        
    }
    {
        // Reached only for an empty or multi-cell selection, since the single-cell case has
        // already returned.
        if (rg[0] < 26) 
            s0 = "" + (char) ('A' + rg[0]);
        else
            s0 = "" + (char)('A' + rg[0]/26 - 1) + (char)('A' + rg[0]%26);

        if (rg[2] < 26) 
            s1 = "" + (char) ('A' + rg[2]);
        else
            s1 = "" + (char)('A' + rg[2]/26 - 1) + (char)('A' + rg[2]%26);
        
        if (dollar) 
            return "($" + s0 + "" + (rg[1] + 1) + ":$" + s1 + "" + (rg[3]+1) + ")";
        else 
            return "" + s0 + "" + (rg[1] + 1) + ":" + s1 + "" + (rg[3]+1);        
    }
}



/// <summary>
/// Maps a one- or two-letter column name, in either case, to a zero-based index, the inverse of
/// getSelection's labels: "a" is 0, "z" is 25, "aa" is 26, "zz" is 701. Empty text, or three or
/// more letters, gives -1.
/// </summary>
private int getColumn(string str)
{
    if (str == "")
        return -1;
        
    str = str.ToLower();
    
    if (str.Length == 1)
    {
        int first = str[0] - 'a';
        // Only the upper end is tested; a character below 'a' gives a negative value, which
        // getCell turns away with its col < 0 test.
        if (first > 25)
            return -1;
        return first;
    }
    else if (str.Length == 2)
    {
        int first = str[0] - 'a' + 1;
        if (first > 26)
            return -1;
        int second = str[1] - 'a';
        if (second > 25)
            return -1;
            
        // The first letter counts 1 to 26, so two-letter indexes begin right after the 26 single
        // letters.
        return  (str[0] - 'a' + 1)*26 + (str[1] - 'a');
    }
   
    return -1;
}

/// <summary>
/// Runs the command whose name fname contains and returns RET on success, an Error value when a
/// check fails, or ERR when no name matches. With run false it makes every check and returns before
/// changing anything. Matching uses IndexOf, so the order of the tests decides which command wins
/// for a name containing several.
/// </summary>
private string sheetFunctions(int sheet, int col, int row, string fname,string[] param, ref ArrayList tokens, bool run)
{


if (fname.IndexOf("clear") >= 0)
{
    if(!run) 
        return RET;
    
    // Every cell of the given sheet is emptied, with loop bounds taken from grid[0].
    for (int c = 0; c < grid[0].ColumnCount; c++)
        for (int r = 0; r < grid[0].RowCount; r++)
            grid[sheet][c,r].Value = "";
    return RET;
}
else if (fname.IndexOf("delete") >= 0)
{
    // Tested even when run is false, so a check-only call also reports a lone sheet.
    if (tabcontrol.TabPages.Count < 2)
        return Error.SingleSheet;
    
    if (!run)
        return RET;

    deleteSheet(sheet);
    return RET;
}
else if (fname.IndexOf("insertafter") >= 0)
{
    if (param.Length != 1)
        return Error.ArgNum;
    
    string n = "";
    // A given name must differ from every tab's text, compared case-sensitively; an empty name
    // becomes "Sheet N", where N is one more than the tab count.
    if (param[0].Length > 0)
    {
        foreach(object obj in tabcontrol.TabPages)
        {
            TabPage tp = (TabPage) obj;
            if (tp.Text.Equals(param[0]))
                return Error.UniqueSheet;
        }
        n = param[0];
    }
    else
        n = "Sheet " + (tabcontrol.TabPages.Count + 1);

    // Both given and default names pass through validSheetName.
    if (!validSheetName(n))
        return Error.SheetName;
        
    if (!run)
        return RET;
        
            
    insertSheetAfter(sheet, n);

    return RET;
}
else if (fname.IndexOf("insertbefore") >= 0)
{
    // Same checks as insertafter; only the placement of the new sheet differs.
    if (param.Length != 1)
        return Error.ArgNum;

    string n = "";
    if (param[0].Length > 0)
    {
        foreach(object obj in tabcontrol.TabPages)
        {
            TabPage tp = (TabPage) obj;
            if (tp.Text.Equals(param[0]))
                return Error.UniqueSheet;
        }
        n = param[0];
    }
    else 
        n = "Sheet " + (tabcontrol.TabPages.Count + 1);

    if (!validSheetName(n))
        return Error.SheetName;
        
    if (!run)
        return RET;
        

    insertSheetBefore(sheet, n);
    return RET;
}
else if (fname.IndexOf("rename") >= 0)
{
    if (param.Length != 1)
        return Error.ArgNum;
    
    // An empty name is rejected here, while the insert commands give it a default.
    if (param[0].Length == 0)
        return Error.SheetName;
    else 
    {
        string n = param[0];
        if (!validSheetName(n))
            return Error.SheetName;
        
        if (!run)
            return RET;
        
        // Only the tab text changes; the sheet index and its grid stay as they are.
        tabcontrol.TabPages[sheet].Text = n;
        return RET;
   }
}
else if (fname.IndexOf("swap") >= 0)
{
    
    if (param.Length != 1)
        return Error.ArgNum;

    // -1 is passed where other calls pass the current sheet, and a -1 result is reported as
    // Error.Sheet.
    int oth = getSheetIndex(-1,param[0]);    
    if (oth == -1)
        return Error.Sheet;
        
    if (!run)
        return RET;
        
    // Values pass through a string buffer: this sheet's text is saved, the other sheet's values
    // are copied in, then the saved text goes to the other sheet. Both grids are walked with this
    // sheet's dimensions, and "" + turns null values into empty strings.
    string[,] src_temp = new string[grid[sheet].ColumnCount, grid[sheet].RowCount];
    for (int i = 0; i < grid[sheet].ColumnCount; i++)
        for (int j = 0; j < grid[sheet].RowCount; j++)
        {
            src_temp[i,j] = "" + grid[sheet][i,j].Value;
        }
    DataGridView other = grid[oth];
    
    for (int i = 0; i < grid[sheet].ColumnCount; i++)
        for (int j = 0; j < grid[sheet].RowCount; j++)
            grid[sheet][i,j].Value = other[i,j].Value;
            
    for (int i = 0; i < grid[sheet].ColumnCount; i++)
        for (int j = 0; j < grid[sheet].RowCount; j++)
            other[i,j].Value = "" + src_temp[i,j];
            
    return RET;
}

// Reached when fname contains none of the command names.
return ERR; // FAILED PARSING A SHEET FUNTION

}
}
