/*
 * Evaluates one named formula function for a given cell and sheet. It works through a chain of
 * name comparisons, and any name not matched here is passed on to sheetFunctions. Every parameter
 * first has its tokens put back by insertTokens. Most branches then resolve each argument with
 * substitute, check argument counts, numbers and ranges, and either return a computed value string
 * or change the grid and return RET. Detected failures come back as Error strings. With run false,
 * the branches that write cells, styles or sizes stop after validation, and cells are read from
 * the sheet getRange reports but written to the formula's own sheet from its column and row.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Collections;
using System.Windows.Forms;
using System.Text;
using DotNetMatrix;

public partial class XSheet : Form
{
    /// <summary>
    /// Returns a computed value, RET after a side effect (or after validation alone when run is
    /// false), or an Error string. param is changed in place as arguments are resolved, and tokens
    /// is shared by reference with substitute, so the caller sees both changes.
    /// </summary>
    private string funcEval( int sheet, int col, int row, string fname, string[] param, ref ArrayList tokens, bool run ) 
    {      
        int i;

        // Tokens are restored into every argument before any branch looks at the function name, so
        // later steps such as getRange see the restored text. A null from insertTokens stops
        // evaluation with Error.String.
        for( i = 0; i < param.Length; i++ )
        {
            param[i] = insertTokens( param[i], tokens );
            if ( param[i] == null )
                return Error.String;
        }
        // Style branches change only the formula's own cell, or its row or column, and leave the
        // cell value alone. They return RET whether or not run is set.
        if ( fname.Equals("textcolor") )
        {
            for( i = 0; i < param.Length; i++ )
            {
                // Each colour component goes through substitute, so a component may come from a
                // reference rather than a literal; a null result gives Error.Dollar.
                param[i] = substitute( sheet, col, row, param[i], ref tokens );
                if ( param[i] == null )
                    return Error.Dollar;
            }
            // getColor turns the resolved list into red, green and blue values; a null return
            // rejects the whole call with Error.Color before any cell is touched.
            int[] color = getColor(param);
            if ( color == null) return Error.Color;
            // Color.FromArgb with three components yields an opaque colour, and only the
            // foreground of the formula's own cell changes.
            if ( run ) grid[sheet][col,row].Style.ForeColor = Color.FromArgb( color[0], color[1], color[2] );
            return RET;
        }
        if ( fname.Equals("cellcolor") )
        {
            for( i = 0; i < param.Length; i++ )
            {
                param[i] = substitute( sheet, col, row, param[i], ref tokens );
                if ( param[i] == null )
                    return Error.Dollar;
            }
            int[] color = getColor(param);
            if ( color == null) return Error.Color;
            // Same path as textcolor, but the background of the formula's own cell is set.
            if ( run ) grid[sheet][col,row].Style.BackColor = Color.FromArgb( color[0], color[1], color[2] );
            return RET;
        }
        if ( fname.Equals("font") )
        {
            if ( param.Length != 1) return Error.ArgNum;
            param[0] = substitute( sheet, col, row, param[0], ref tokens );
            if ( param[0] == null )
                return Error.Dollar;
            FontFamily family = null;
            // Installed families are listed on every call. The first family whose lower-cased name
            // equals the argument is taken, so the argument has to be written in lower case to
            // match.
            InstalledFontCollection fonts = new InstalledFontCollection();
            for( i = 0; i < fonts.Families.Length; i++ )
                if ( fonts.Families[i].Name.ToLower().Equals(param[0]) )
                {
                    family = fonts.Families[i];
                    break;
                }
            if ( family == null ) return Error.Font;
            // The current font supplies size and style, so only the family changes. If building
            // the new Font throws, the empty catch leaves the cell's old font in place.
            Font font = grid[sheet][col,row].Style.Font;
            if ( run )
            {
                try 
                {
                    grid[sheet][col,row].Style.Font = new Font( family, font.Size, font.Style );
                }
                catch( Exception e ) { }
            }
            return RET;
        }
        if ( fname.Equals("fontsize") )
        {
            if ( param.Length != 1) return Error.ArgNum;
            param[0] = substitute( sheet, col, row, param[0], ref tokens );
            if ( param[0] == null )
                return Error.Dollar;
            float size = -1;
            // Single.TryParse accepts fractional sizes such as 10.5; text that is not a number is
            // reported as Error.Integer.
            if ( !Single.TryParse( param[0], out size ) )
                return Error.Integer;
            Font font = grid[sheet][col,row].Style.Font;
            if ( run )
            {
                try 
                {
                    // Family and style are kept. A size the Font constructor rejects, such as zero
                    // or a negative value, throws inside the try and is swallowed, so the cell
                    // keeps its old font.
                    grid[sheet][col,row].Style.Font = new Font( font.FontFamily, size, font.Style );
                }
                catch( Exception e ) { }
            }
            return RET;
        }
        if ( fname.Equals("fontstyle") )
        {
            if ( param.Length != 1) return Error.ArgNum;
            param[0] = substitute( sheet, col, row, param[0], ref tokens );
            if ( param[0] == null )
                return Error.Dollar;
            // Exactly one keyword is accepted, and it replaces every existing style flag: bold
            // followed later by italic leaves the cell italic only, not bold italic.
            FontStyle fstyle = FontStyle.Regular;
            if ( param[0].Equals("bold") ) fstyle = FontStyle.Bold;
            else if ( param[0].Equals("italic") ) fstyle = FontStyle.Italic;
            else if ( param[0].Equals("underline") ) fstyle = FontStyle.Underline;
            else if ( param[0].Equals("regular") ) fstyle = FontStyle.Regular;
            else return Error.FontStyle;
            Font font = grid[sheet][col,row].Style.Font;
            if ( run )
            {
                try 
                {
                    grid[sheet][col,row].Style.Font = new Font( font.FontFamily, font.Size, fstyle );
                }
                catch( Exception e ) { }
            }
            return RET;
        }
        if ( fname.Equals("alignment") )
        {
            if ( param.Length != 1) return Error.ArgNum;
            param[0] = substitute( sheet, col, row, param[0], ref tokens );
            if ( param[0] == null )
                return Error.Dollar;
            DataGridViewContentAlignment astyle = style0.Alignment;
            // The nine keywords map one to one onto the DataGridViewContentAlignment values; any
            // other text returns Error.Alignment before the cell is changed.
            if ( param[0].Equals("topleft") ) astyle = DataGridViewContentAlignment.TopLeft;
            else if ( param[0].Equals("topcenter") ) astyle = DataGridViewContentAlignment.TopCenter;
            else if ( param[0].Equals("topright") ) astyle = DataGridViewContentAlignment.TopRight;
            else if ( param[0].Equals("middleleft") ) astyle = DataGridViewContentAlignment.MiddleLeft;
            else if ( param[0].Equals("middlecenter") ) astyle = DataGridViewContentAlignment.MiddleCenter;
            else if ( param[0].Equals("middleright") ) astyle = DataGridViewContentAlignment.MiddleRight;
            else if ( param[0].Equals("bottomleft") ) astyle = DataGridViewContentAlignment.BottomLeft;
            else if ( param[0].Equals("bottomcenter") ) astyle = DataGridViewContentAlignment.BottomCenter;
            else if ( param[0].Equals("bottomright") ) astyle = DataGridViewContentAlignment.BottomRight;
            else return Error.Alignment;
            if ( run ) grid[sheet][col,row].Style.Alignment = astyle;
            return RET;
        }
        if ( fname.Equals("colwidth") )
        {
            if ( param.Length != 1) return Error.ArgNum;
            param[0] = substitute( sheet, col, row, param[0], ref tokens );
            if ( param[0] == null )
                return Error.Dollar;
            int width = -1;
            if ( !Int32.TryParse( param[0], out width ) )
                return Error.Integer;
            // Width is in pixels and must lie in 10..1000 inclusive, so colwidth(5) or
            // colwidth(1200) gives Error.OutOfRange. The whole column containing the formula cell
            // is resized.
            if ( width < 10 || width > 1000 ) return Error.OutOfRange;
            if ( run ) grid[sheet].Columns[col].Width = width;
            return RET;
        }
        if ( fname.Equals("rowheight") )
        {
            if ( param.Length != 1) return Error.ArgNum;
            param[0] = substitute( sheet, col, row, param[0], ref tokens );
            if ( param[0] == null )
                return Error.Dollar;
            int height = -1;
            if ( !Int32.TryParse( param[0], out height ) )
                return Error.Integer;
            // Heights are limited to 10..100 inclusive, a narrower band than column widths, and
            // apply to the formula's whole row.
            if ( height < 10 || height > 100 ) return Error.OutOfRange;
            if ( run ) grid[sheet].Rows[row].Height = height;
            return RET;
        }
        if ( fname.Equals("rowdel") )
        {
            // rowdel uses its arguments as written, without substitute. An empty single argument
            // only records the formula's own row in rowlist and deletes nothing here.
            if ( param.Length == 1 && param[0].Length==0) 
                rowlist.Add( row );
            else
            {
                int[] del = new int[param.Length];
                // demark holds one flag per row of the sheet, and rowdel is then given a range
                // covering the whole sheet.
                bool[] demark = new bool[grid[sheet].RowCount];
                for( i = 0; i < del.Length; i++ )
                {
                    if ( !Int32.TryParse( param[i], out del[i] ) ) 
                        return Error.Integer;
                    if ( del[i] <= 0 || del[i] > grid[sheet].RowCount) 
                        return Error.OutOfRange;
                    // Row numbers are 1-based as typed and shifted to 0-based indices, so
                    // rowdel(3) marks index 2. A bad number anywhere returns before rowdel is
                    // called, so either all listed rows are marked or nothing is deleted.
                    del[i]--;
                    demark[ del[i] ] = true;
                }
                if ( run ) rowdel( grid[sheet], demark, new int[]{0,0, grid[sheet].ColumnCount-1, grid[sheet].RowCount-1 } );
            }
            return RET;
        }
        if ( fname.Equals("coldel") )
        {
            // As with rowdel, an empty single argument only queues the formula's own column in
            // collist.
            if ( param.Length == 1 && param[0].Length==0) 
                collist.Add( col );
            else
            {
                int[] del = new int[param.Length];
                bool[] demark = new bool[grid[sheet].ColumnCount];
                for( i = 0; i < del.Length; i++ )
                {
                    // getColumn turns each name into a column index; -1 means the name is not a
                    // column and aborts with Error.Column before any deletion.
                    del[i] = getColumn( param[i] );
                    if ( del[i] == -1 ) return Error.Column;
                    demark[ del[i] ] = true;
                }
                if ( run ) coldel( grid[sheet], demark, new int[]{0,0, grid[sheet].ColumnCount-1, grid[sheet].RowCount-1 } );
            }
            return RET;
        }        
        if ( fname.Equals("copy") )
        {
            if ( param.Length != 1) return Error.ArgNum;
            int sheetnum = sheet;
            // getRange gets the lower-cased text and may point sheetnum at another sheet. A null
            // result means the argument is treated as a sheet name instead of a range.
            int[] range = getRange( col, row, param[0].ToLower(), ref sheetnum );
            if ( range == null ) // must be sheetname!
            {
                sheetnum=-1;
                // getSheetIndex is given -1 and the argument in its original case; -1 coming back
                // means no sheet matched.
                sheetnum = getSheetIndex(sheetnum,param[0]);
                if ( sheetnum == -1 ) return Error.Sheet;
                if ( !run ) return RET;
                // Whole-sheet copy: every cell of the formula's sheet is overwritten with the
                // string form of the same cell on the named sheet, whatever the formula's
                // position. Empty cells become empty strings, because null concatenates as
                // nothing.
                for( int colnum = 0; colnum < grid[sheet].ColumnCount; colnum++ )
                    for( int rownum = 0; rownum < grid[sheet].RowCount; rownum++ )
                        grid[sheet][colnum,rownum].Value = ""+grid[sheetnum][colnum,rownum].Value;
                return RET;
            }
            else
            {
                if ( run )
                {
                    // Range copy anchors the block at the formula cell: a source spanning columns
                    // 0..1 and rows 0..1, copied from a formula at column 3, row 4, fills columns
                    // 3..4 and rows 4..5. Target cells past the first sheet's column or row count
                    // are skipped, and values are copied as objects, not as strings.
                    for( int colnum = col; colnum <= col+range[2]-range[0]; colnum++ )
                        for( int rownum = row; rownum <= row+range[3]-range[1]; rownum++ )
                            if ( ( colnum < grid[0].ColumnCount ) && (rownum < grid[0].RowCount ) )
                                grid[sheet][colnum,rownum].Value = grid[sheetnum][colnum-col+range[0],rownum-row+range[1]].Value;
                }
                return RET;
            }
        }
        if ( fname.Equals("move") )
        {
            if ( param.Length != 1) return Error.ArgNum;
            int sheetnum = sheet;
            int[] range = getRange( col, row, param[0].ToLower(), ref sheetnum );
            // move accepts only a range; unlike copy, it has no sheet-name form.
            if ( range == null ) return Error.Range;
            if ( run )
            {
                // The source sheet's data is stored for undo as execute stores the target sheet's.
                if ( !sheetdata.ContainsKey(sheetnum) ) sheetdata.Add( sheetnum, getData(grid[sheetnum]) );
                // The source block is read into temp and cleared before anything is written, so
                // overlapping moves keep their data. Moving columns 0..1 to start at column 1 puts
                // old column 0 in column 1 and old column 1 in column 2, and leaves column 0
                // empty.
                string[,] temp = new string[range[2]-range[0]+1,range[3]-range[1]+1];
                for( int colnum = range[0]; colnum <= range[2]; colnum++ )
                    for( int rownum = range[1]; rownum <= range[3]; rownum++ )
                    {
                        temp[colnum-range[0],rownum-range[1]] = ""+grid[sheetnum][colnum,rownum].Value;
                        grid[sheetnum][colnum,rownum].Value = "";
                    }
                for( int colnum = col; colnum <= col+range[2]-range[0]; colnum++ )
                    for( int rownum = row; rownum <= row+range[3]-range[1]; rownum++ )
                        if ( ( colnum < grid[0].ColumnCount ) && (rownum < grid[0].RowCount ) )
                            grid[sheet][colnum,rownum].Value = temp[colnum-col,rownum-row];
            }
            return RET;
        }
        if ( fname.Equals("dup") )
        {
            // Writes a trace line to the console on every call, including validation runs where
            // run is false.
            Console.WriteLine("doing dup");
            if ( param.Length != 2) return Error.ArgNum; 
            int sheetnum = sheet;
            int[] range = getRange( col, row, param[0].ToLower(), ref sheetnum );
            if ( range == null ) return Error.Range;
            if ( !run ) return RET;
            // A cell is marked when its text equals the text of any other cell in the range, so
            // every copy is marked, the first one included. Each cell is compared with every
            // other, so the work grows with the square of the cell count.
            bool[,] dup = new bool[range[2]-range[0]+1,range[3]-range[1]+1];
            for( int colnum = range[0]; colnum <= range[2]; colnum++ )
                for( int rownum = range[1]; rownum <= range[3]; rownum++ )
                {
                    string str = ""+grid[sheetnum][colnum,rownum].Value;
                    bool dupflag = false;
                    for( int colnum2 = range[0]; colnum2 <= range[2]; colnum2++ )
                    {
                        if ( dupflag )
                            break;
                        for( int rownum2 = range[1]; rownum2 <= range[3]; rownum2++ )
                            if ( str.Equals(""+grid[sheetnum][colnum2,rownum2].Value) && (colnum!=colnum2 || rownum!=rownum2) ) 
                            {
                                dupflag = true;
                                break;
                            }
                    }
                    if ( dupflag )
                        dup[colnum-range[0],rownum-range[1]] = true;
                }
            // temp starts as a string copy of the whole block; marked cells are then replaced by
            // the second argument. For values a, b, a and replacement x, the block written out is
            // x, b, x.
            string[,] temp = new string[range[2]-range[0]+1,range[3]-range[1]+1];
            for( int colnum = 0; colnum <= range[2]-range[0]; colnum++ )
                for( int rownum = 0; rownum <= range[3]-range[1]; rownum++ )
                    temp[colnum,rownum] = ""+grid[sheetnum][colnum+range[0],rownum+range[1]].Value;                        

            // The replacement is resolved only after the scan, so a failing substitute returns
            // Error.Dollar before any cell is written.
            param[1] = substitute( sheet, col, row, param[1], ref tokens );
            if ( param[1] == null ) 
                return Error.Dollar;

            for( int colnum = 0; colnum <= range[2]-range[0]; colnum++ )
                for( int rownum = 0; rownum <= range[3]-range[1]; rownum++ )
                    if ( dup[colnum,rownum] ) temp[colnum,rownum] = param[1];

            // Output is anchored at the formula cell, as in copy, and may overwrite the source
            // range itself.
            for( int colnum = col; colnum <= col+range[2]-range[0]; colnum++ )
                for( int rownum = row; rownum <= row+range[3]-range[1]; rownum++ )
                    if ( ( colnum < grid[0].ColumnCount ) && (rownum < grid[0].RowCount ) )
                        grid[sheet][colnum,rownum].Value = temp[colnum-col,rownum-row];

            return RET;
        }
        if ( fname.Equals("fill") )
        {
            // fill takes a source range, the width and height of the target block in cells, and an
            // optional reverse keyword. Only the arguments after the range go through substitute.
            if ( param.Length < 3 || param.Length > 4 )
                return Error.ArgNum;
            for( i = 1; i < param.Length; i++ )
            {
                param[i] = substitute( sheet, col, row, param[i], ref tokens );
                if ( param[i] == null ) 
                    return Error.Dollar;
            }
            int sheetnum = sheet;
            int[] range = getRange( col, row, param[0].ToLower(), ref sheetnum );
            if ( range == null ) 
                return Error.Range;
            int cols = -1;
            int rows = -1;
            if ( !Int32.TryParse( param[1], out cols ) || !Int32.TryParse( param[2], out rows ) ) 
                return Error.Integer;
            // Both target dimensions must be at least 1; zero or negative sizes give
            // Error.OutOfRange.
            if ( cols < 1 || rows < 1 ) 
                return Error.OutOfRange;
            bool rev = false;
            if ( param.Length == 4 )
            {
                if ( param[3].Equals("reverse") )
                    rev = true;
                else 
                    return Error.Identifier;
            }
            if ( !run ) return RET;
            if ( !rev )
            {
                // Without reverse the source is read column by column: a 2x2 block holding 1 and 2
                // in its first column and 3 and 4 in its second gives lst = 1, 2, 3, 4.
                ArrayList lst = new ArrayList();
                for( int colnum = range[0]; colnum <= range[2]; colnum++ )
                    for( int rownum = range[1]; rownum <= range[3]; rownum++ )
                        lst.Add( grid[sheetnum][colnum,rownum].Value );
                int lstpos = 0;
                // The target is filled column by column, cols wide and rows tall from the formula
                // cell. When lst runs out, break leaves only the inner loop, but the lstpos check
                // blocks further writes. Extra target cells keep their old values, and a source
                // larger than the target is cut short.
                for( int colnum = col ; colnum < col+cols; colnum++ )
                    for( int rownum = row; rownum < row+rows; rownum++ )
                        if ( lstpos < lst.Count && colnum < grid[sheet].ColumnCount && rownum < grid[sheet].RowCount )
                        { 
                            grid[sheet][colnum,rownum].Value = lst[lstpos];
                            lstpos++;
                            if ( lstpos >= lst.Count ) break;
                        }
            }
            else
            {
                // With reverse the source is read row by row, so the same 2x2 block gives 1, 3, 2,
                // 4. The column-wise write then transposes it: a 2x2 target gets 1 and 3 in its
                // first column.
                ArrayList lst = new ArrayList();
                for( int rownum = range[1]; rownum <= range[3]; rownum++ )
                    for( int colnum = range[0]; colnum <= range[2]; colnum++ )
                        lst.Add( grid[sheetnum][colnum,rownum].Value );
                int lstpos = 0;
                for( int colnum = col ; colnum < col+cols; colnum++ )
                    for( int rownum = row; rownum < row+rows; rownum++ )
                        if ( lstpos < lst.Count && colnum < grid[sheet].ColumnCount && rownum < grid[sheet].RowCount )
                        { 
                            grid[sheet][colnum,rownum].Value = lst[lstpos];
                            lstpos++;
                            if ( lstpos >= lst.Count ) break;
                        }
            }
            return RET;
        }
        if ( fname.Equals("sort") )
        {
            if ( param.Length < 1 )
                return Error.ArgNum;
            // Only the optional arguments are substituted; the range in param[0] is read as
            // written.
            for( i = 1; i < param.Length; i++ )
            {
                param[i] = substitute( sheet, col, row, param[i], ref tokens );
                if ( param[i] == null ) 
                    return Error.Dollar;
            }
            int sheetnum = sheet;
            int[] range = getRange( col, row, param[0].ToLower(), ref sheetnum );
            if ( range == null ) return Error.Range;
            // This local array receives the sorted strings and hides the grid field, so the sheets
            // are reached through this.grid for the rest of the branch.
            string[,] grid ;
            // The accepted forms are (range), (range, column), (range, reverse) and (range,
            // column, reverse). A third argument other than reverse gives Error.Identifier, and
            // more than three gives Error.ArgNum.
            if ( param.Length == 1 ) // sort all columns by first
            {
                if ( !run ) return RET;
                grid = sort( this.grid[sheetnum], range, false, range[0] );
            }
            else if ( param.Length == 2 )
            {
                bool rev = false; int colnum = range[0];
                if ( param[1].Equals("reverse") )
                    rev = true;
                else
                {
                    // getColumn gives an absolute sheet column, which is passed to sort together
                    // with the range; -1 rejects the name.
                    colnum = getColumn( param[1] );
                    if (  colnum == -1 ) return Error.Column;
                }
                if ( !run ) return RET;
                grid = sort( this.grid[sheetnum], range, rev, colnum );
            }
            else if ( param.Length == 3 )
            {
                bool rev = false; 
                int colnum = getColumn( param[1] );
                if (  colnum == -1 ) return Error.Column;
                if ( param[2].Equals("reverse") )
                    rev = true;
                else 
                    return Error.Identifier;
                if ( !run ) return RET;
                grid = sort( this.grid[sheetnum], range, rev, colnum );
            }
            else return Error.ArgNum;
            if ( !run ) return RET;
            // The sorted block, indexed from zero, is written with its top-left corner at the
            // formula cell, and cells past the sheet's edge are skipped. Sorting a range in place
            // therefore needs the formula at the range's top-left corner.
            for( int colnum = range[0]; colnum <= range[2]; colnum++ )
                for( int rownum = range[1]; rownum <= range[3]; rownum++ )
                {
                    if ( ((colnum-range[0]+col) >= this.grid[sheet].ColumnCount) || ((rownum-range[1]+row) >= this.grid[sheet].RowCount))
                        continue;
                    this.grid[sheet][colnum-range[0]+col,rownum-range[1]+row].Value = grid[colnum-range[0],rownum-range[1]];
                }
            return RET;
        }
        if ( fname.Equals("numsort") )
        {
            if ( param.Length < 1 )
                return Error.ArgNum;
            for( i = 1; i < param.Length; i++ )
            {
                param[i] = substitute( sheet, col, row, param[i], ref tokens );
                if ( param[i] == null ) 
                    return Error.Dollar;
            }
            int sheetnum = sheet;
            int[] range = getRange( col, row, param[0].ToLower(), ref sheetnum );
            if ( range == null ) return Error.Range;
            // Same argument forms, validation and write-back as sort, but the block is ordered by
            // numsort instead.
            string[,] grid ;
            if ( param.Length == 1 ) // numsort all columns by first
            {
                if ( !run ) return RET;
                grid = numsort( this.grid[sheetnum], range, false, range[0] );
            }
            else if ( param.Length == 2 )
            {
                bool rev = false; int colnum = range[0];
                if ( param[1].Equals("reverse") )
                    rev = true;
                else
                {
                    colnum = getColumn( param[1] );
                    if (  colnum == -1 ) return Error.Column;
                }
                if ( !run ) return RET;
                grid = numsort( this.grid[sheetnum], range, rev, colnum );
            }
            else if ( param.Length == 3 )
            {
                bool rev = false; 
                int colnum = getColumn( param[1] );
                if (  colnum == -1 ) return Error.Column;
                if ( param[2].Equals("reverse") )
                    rev = true;
                else 
                    return Error.Identifier;
                if ( !run ) return RET;
                grid = numsort( this.grid[sheetnum], range, rev, colnum );
            }
            else return Error.ArgNum;
            if ( !run ) return RET;
            // Written back as in sort: anchored at the formula cell, skipping cells past the
            // sheet's edge.
            for( int colnum = range[0]; colnum <= range[2]; colnum++ )
                for( int rownum = range[1]; rownum <= range[3]; rownum++ )
                {
                    if ( ((colnum-range[0]+col) >= this.grid[sheet].ColumnCount) || ((rownum-range[1]+row) >= this.grid[sheet].RowCount))
                        continue;
                    this.grid[sheet][colnum-range[0]+col,rownum-range[1]+row].Value = grid[colnum-range[0],rownum-range[1]];
                }
            return RET;
        }
        if ( fname.Equals("decimal") )
        {
            if ( param.Length !=2 )
                return Error.ArgNum;
            for( i = 0; i < param.Length; i++ )
            {
                param[i] = substitute( sheet, col, row, param[i], ref tokens );
                if ( param[i] == null ) return Error.Dollar;
            }
            int dec = -1;
            if ( !Int32.TryParse(param[1], out dec ) )
                return Error.Integer;
            // The number of decimal places must be 0..15 inclusive; anything else gives
            // Error.OutOfRange.
            if ( dec < 0 || dec >15 ) return Error.OutOfRange;
            // The format string gets one zero per decimal place: dec = 2 gives {0:0.00}, so
            // 3.14159 becomes 3.14, using the current culture's decimal separator.
            string f = "{0:0.";
            for( i = 0; i < dec; i++ )
                f += "0";
            f += "}";
            double num = -1;
            string ret="";
            // Text that is not a number is returned unchanged instead of raising an error.
            if ( Double.TryParse(param[0], out num ) )
                ret = String.Format(f,num);
            else
                ret = param[0];
            return ret;
        }
        if ( fname.Equals("thsndsep") )
        {
            if ( param.Length != 1 )
                return Error.ArgNum;
            for( i = 0; i < param.Length; i++ )
            {
                param[i] = substitute( sheet, col, row, param[i], ref tokens );
                if ( param[i] == null ) return Error.Dollar;
            }
            double num = -1;
            string ret="";
            // Group separators are inserted and up to fifteen fractional digits are kept without
            // trailing zeros: 1234567.5 becomes 1,234,567.5 under a culture that uses commas and
            // points.
            if ( Double.TryParse(param[0],out num))
                ret = String.Format("{0:0,0.###############}", num );
            else
                ret = param[0];
            return ret;
        }
        if ( fname.Equals("format") )
        {
            if ( param.Length != 2 )
                return Error.ArgNum;
            for( i = 0; i < param.Length; i++ )
            {
                param[i] = substitute( sheet, col, row, param[i], ref tokens );
                if ( param[i] == null ) return Error.Dollar;
            }
            string ret="";
            try 
            {
                // param[1] is a whole composite format string such as {0:X}, which turns 255 into
                // FF. Integers are tried first so that integer-only specifiers like X apply. A
                // malformed format, or such a specifier applied to a double, throws
                // FormatException, and the catch returns the unformatted text.
                int inum = -1;
                double dnum = -1;
                if ( Int32.TryParse( param[0], out inum ) ) ret = String.Format(param[1],inum);
                else if ( Double.TryParse( param[0], out dnum ) ) ret = String.Format(param[1],dnum);
                else ret = param[0];
            }
            catch(Exception e ) { ret = param[0]; }
            return ret;
        }
        if ( fname.Equals("clean") ) 
        {
            if ( param.Length < 1 )
                return Error.ArgNum;
            for( i = 0; i < param.Length; i++ )
            {
                param[i] = substitute( sheet, col, row, param[i], ref tokens );
                if ( param[i] == null ) return Error.Dollar;
            }
            // Arguments after the text name the character classes to strip, and an unknown name is
            // Error.Identifier. With only the text given, the set stays empty and nothing is
            // removed.
            bool digit = false;
            bool low = false;
            bool cap = false;
            bool punct = false;
            bool unprint = false;
            for( i = 1; i < param.Length; i++ )
            {
                if ( param[i].Equals("digit") ) digit = true;
                else if ( param[i].Equals("low") ) low = true;
                else if ( param[i].Equals("cap") ) cap = true;
                else if ( param[i].Equals("punct") ) punct = true;
                else if ( param[i].Equals("unprint") ) unprint = true;
                else return Error.Identifier;
            }
            ArrayList lst = new ArrayList();
            if ( digit) for( char ch = '0'; ch <= '9'; ch++ ) lst.Add(ch);
            if ( low) for( char ch = 'a'; ch <= 'z'; ch++ ) lst.Add(ch);
            if ( cap) for( char ch = 'A'; ch <= 'Z'; ch++ ) lst.Add(ch);
            if ( punct) 
            {
                // punct covers the printable ASCII characters that are neither letters nor digits,
                // space included, in four code-point runs.
                for( char ch = ' '; ch <= '/'; ch++ ) lst.Add(ch);
                for( char ch = ':'; ch <= '@'; ch++ ) lst.Add(ch);
                for( char ch = '['; ch <= '`'; ch++ ) lst.Add(ch);
                for( char ch = '{'; ch <= '~'; ch++ ) lst.Add(ch);
            }
            // unprint adds code points 127 through 255, each as a single char.
            if ( unprint) for( int num = 127; num <= 255; num++ ) lst.Add( (char) num);
            // Each character becomes a one-character string, and the match below compares its
            // first char; clean(a1-b, digit, punct) keeps only a and b.
            string[] junk = new string[lst.Count];
            for( i = 0; i < junk.Length; i++ ) junk[i] = ""+lst[i];
            string ret = "";
            // Each char of the text is dropped if it is in the set and kept otherwise; the scan
            // costs text length times set size.
            for( i = 0; i < param[0].Length; i++ )
            {
                bool flag = false;
                for( int j = 0; j < junk.Length; j++ )
                    if ( param[0][i] == junk[j][0] ) 
                    {
                        flag = true;
                        break;
                    }
                if ( !flag ) ret = ret + param[0][i];
            }
            return ret;
        }
        if ( fname.Equals("tolower") )
        {
            if ( param.Length != 1 )
                return Error.ArgNum;
            for( i = 0; i < param.Length; i++ )
            {
                param[i] = substitute( sheet, col, row, param[i], ref tokens );
                if ( param[i] == null ) return Error.Dollar;
            }
            // ToLower and ToUpper follow the current culture's casing rules.
            return param[0].ToLower();
        }
        if ( fname.Equals("toupper") )
        {
            if ( param.Length != 1 )
                return Error.ArgNum;
            for( i = 0; i < param.Length; i++ )
            {
                param[i] = substitute( sheet, col, row, param[i], ref tokens );
                if ( param[i] == null ) return Error.Dollar;
            }
            return param[0].ToUpper();
        }
        if ( fname.Equals("replace") )
        {
            if ( param.Length != 3 )
                return Error.ArgNum;
            for( i = 0; i < param.Length; i++ )
            {
                param[i] = substitute( sheet, col, row, param[i], ref tokens );
                if ( param[i] == null ) return Error.Dollar;
            }
            // Every non-overlapping, case-sensitive occurrence of the second argument is replaced
            // by the third.
            return param[0].Replace(param[1],param[2]);
        }
        if ( fname.Equals("indexof") )
        {
            if ( param.Length != 2 )
                return Error.ArgNum;
            for( i = 0; i < param.Length; i++ )
            {
                param[i] = substitute( sheet, col, row, param[i], ref tokens );
                if ( param[i] == null ) return Error.Dollar;
            }
            // Returns the 0-based position of the first occurrence as text, or -1 when the second
            // argument does not occur.
            return ""+param[0].IndexOf(param[1]);
        }
        if ( fname.Equals("substring" ))
        {
            if ( param.Length != 3 )
                return Error.ArgNum;
            for( i = 0; i < param.Length; i++ )
            {
                param[i] = substitute( sheet, col, row, param[i], ref tokens );
                if ( param[i] == null )
                    return Error.Dollar;
            }
            int pos1 = -1;
            int pos2 = -1;
            if ( !Int32.TryParse( param[1], out pos1 ) || !Int32.TryParse( param[2], out pos2 ) ) 
                return Error.Integer;
            // A negative start or end is rejected. The end is clipped to the text length, and
            // reversed bounds are swapped, so substring(s,5,2) equals substring(s,2,5).
            if ( pos1 < 0 || pos2 < 0 ) return Error.OutOfRange;
            if ( pos2 > param[0].Length ) pos2 = param[0].Length;
            if ( pos1 > pos2 )
            {
                int temp = pos1;
                pos1 = pos2;
                pos2 = temp;
            }
            // Positions are 0-based and the end is exclusive: substring(hello,1,3) gives el, and a
            // start at or past the end of the text gives an empty string.
            if ( pos1 < param[0].Length )
                return pos2 > param[0].Length ? param[0].Substring(pos1,param[0].Length-pos1) : param[0].Substring(pos1,pos2-pos1);
            else return "";
        }
        if ( fname.Equals("strlen" ))
        {
            if ( param.Length != 1 )
                return Error.ArgNum;
            for( i = 0; i < param.Length; i++ )
            {
                param[i] = substitute( sheet, col, row, param[i], ref tokens );
                if ( param[i] == null )
                    return Error.Dollar;
            }
            // Length counts the UTF-16 code units of the substituted text.
            return ""+param[0].Length;
        }
        if ( fname.Equals("concat" ))
        {
            if ( param.Length < 1 )
                return Error.ArgNum;
            else if ( param.Length == 1 )  // could be cell reference too or simple string
            {
                int sheetnum = sheet;
                // A single argument is first tried as a range, whose cells are appended column by
                // column, with empty cells adding nothing. Otherwise the argument is returned as
                // typed, without substitute.
                int[] range = getRange( col, row, param[0].ToLower(), ref sheetnum );
                if ( range != null )
                {
                    StringBuilder sb = new StringBuilder();
                    for( int colnum = range[0]; colnum <= range[2]; colnum++ )
                        for( int rownum = range[1]; rownum <= range[3]; rownum++ )
                            sb.Append( this.grid[sheetnum][colnum,rownum].Value );
                    return sb.ToString();
                }
                else
                    return param[0];
            }
            else
            {
                // With several arguments, each is substituted and appended in order, so
                // concat(a,b,c) gives abc; the first failure returns Error.Dollar.
                StringBuilder sb = new StringBuilder();
                for( i = 0; i < param.Length; i++ )
                {
                    param[i] = substitute( sheet, col, row, param[i], ref tokens );
                    if ( param[i] == null ) return Error.Dollar;
                    sb.Append(param[i]);
                }
                return sb.ToString();
            }
        }
        if ( fname.Equals("split") )
        {
            if ( param.Length < 2 || param.Length > 3) return Error.ArgNum;
            for( i = 0; i < param.Length; i++ )
            {
                param[i] = substitute( sheet, col, row, param[i], ref tokens );
                if ( param[i] == null )
                    return Error.Dollar;
            }
            // Empty pieces are dropped, so splitting a,,b on a comma gives two parts. The
            // separator is matched as a whole string, not as a set of characters.
            string[] parts = param[0].Split( new string[]{param[1]}, StringSplitOptions.RemoveEmptyEntries );
            bool rev = false;
            if ( param.Length == 3 )
            {
                if ( param[2].Equals("reverse") )
                    rev = true;
                else
                    return Error.Identifier;
            }
            if ( !run ) return RET;
            // Parts go rightwards along the formula's row, or downwards in its column with
            // reverse, and parts past the sheet's edge are dropped. The formula cell itself
            // receives the first part.
            if ( !rev )
            {
                for( i = col; i < col+parts.Length; i++ )
                    if ( i < grid[sheet].ColumnCount )
                        grid[sheet][i,row].Value = parts[i-col];
            }
            else for( int rownum = row; rownum < row+parts.Length; rownum++ )
                    if ( rownum < grid[sheet].RowCount )
                        grid[sheet][col,rownum].Value = parts[rownum-row];
            return RET;
        }
        if ( fname.Equals("mxidentity") ) // identity matrix
        {
            if ( param.Length < 2 || param.Length > 3 ) return Error.ArgNum;
            for( i = 0; i < param.Length; i++ )
            {
                param[i] = substitute( sheet, col, row, param[i], ref tokens );
                if ( param[i] == null )
                    return Error.Dollar;
            }
            int rows = -1;
            int cols = -1;
            double mult = 1;
            // rows and cols may differ: the identity has ones where the row index equals the
            // column index and zeros elsewhere, and every element is then scaled by the optional
            // third argument.
            if ( !Int32.TryParse( param[0], out rows ) || !Int32.TryParse( param[1], out cols ) ) return Error.Integer;
            if ( rows < 1 || cols < 1 ) return Error.OutOfRange;
            if ( param.Length == 3 )
                if ( !Double.TryParse( param[2], out mult ))
                    return Error.Number;
            GeneralMatrix identity = GeneralMatrix.Identity( rows, cols );
            identity = identity.Multiply( mult );
            if ( !run ) return RET;
            // GeneralMatrix indexes (row, column) while grid cells are [column, row], so matrix
            // element (r, c) lands in cell (col + c, row + r). mxidentity(2,3,5) writes 5 0 0
            // above 0 5 0, starting at the formula cell.
            for( int colnum = col; colnum < col+identity.ColumnDimension; colnum++ )
                for( int rownum = row; rownum < row+identity.RowDimension; rownum++ )
                {
                    if ( colnum >= this.grid[sheet].ColumnCount || rownum >= this.grid[sheet].RowCount )
                        continue;
                    this.grid[sheet][colnum,rownum].Value = ""+identity.GetElement(rownum-row,colnum-col);
                }
            return RET;
        }
        if ( fname.Equals("mxadd") || fname.Equals("mxemul") || fname.Equals("mxediv") || fname.Equals("mxmul") )
        {
            if ( param.Length !=2 ) return Error.ArgNum;
            int sheetnum1 = sheet;
            int sheetnum2 = sheet;
            // In the matrix branches, range text goes to getRange without lower-casing or
            // substitute.
            int[] range1 = getRange( col, row, param[0], ref sheetnum1 );
            if ( range1 == null ) return Error.Range;
            int[] range2 = getRange( col, row, param[1], ref sheetnum2 );
            if ( range2 == null ) return Error.Range;
            // A single-cell second range is stretched from that cell to the first range's shape,
            // so adding a 3x2 block to a one-cell reference reads a 3x2 block starting at that
            // cell.
            if ( range2[0] == range2[2] && range2[1]==range2[3] )
            {
                range2[2] = range2[0] + range1[2] - range1[0];
                range2[3] = range2[1] + range1[3] - range1[1];
            }
            // mxmul needs the first block's column count to equal the second block's row count;
            // the other operations need identical shapes. Because stretching has already happened,
            // a one-cell second operand to mxmul is accepted only when the first block is square.
            if ( fname.Equals("mxmul") && ( range1[2]-range1[0] != range2[3]-range2[1] )) return Error.MatrixSize;
            if ( !fname.Equals("mxmul") )
                if ( ( range2[2]-range2[0] != range1[2]-range1[0] ) ||  ( range2[3]-range2[1] != range1[3]-range1[1] ) ) return Error.MatrixSize;

            // Each block becomes a GeneralMatrix whose rows follow the sheet's rows. Cells that do
            // not parse as numbers count as 0, since TryParse sets its output to 0 on failure.
            GeneralMatrix G1 = new GeneralMatrix( range1[3]-range1[1]+1, range1[2]-range1[0]+1 ); 
            // G2 takes the second range's own shape, which for mxmul differs from the first's.
            GeneralMatrix G2 = new GeneralMatrix( range2[3]-range2[1]+1, range2[2]-range2[0]+1 );
            for( int colnum = 0; colnum < G1.ColumnDimension; colnum++ )
                for( int rownum = 0; rownum < G1.RowDimension; rownum++ )
                {
                    double f = 0;
                    Double.TryParse( ""+grid[sheetnum1][colnum+range1[0],rownum+range1[1]].Value, out f );
                    G1.SetElement( rownum, colnum, f );
                }
            for( int colnum = 0; colnum < G2.ColumnDimension; colnum++ )
                for( int rownum = 0; rownum < G2.RowDimension; rownum++ )
                {
                    double f2;
                    Double.TryParse( ""+grid[sheetnum2][colnum+range2[0],rownum+range2[1]].Value, out f2 );
                    G2.SetElement( rownum, colnum, f2 );
                }
            // mxemul and mxediv work element by element, while mxmul is the matrix product: a 2x3
            // block times a 3x4 block gives a 2x4 result written from the formula cell.
            if ( fname.Equals("mxadd") ) G1 = G1.Add( G2 );
            else if ( fname.Equals("mxediv") ) G1 = G1.ArrayRightDivide( G2 );
            else if ( fname.Equals("mxemul") ) G1 = G1.ArrayMultiply( G2 );
            else if ( fname.Equals("mxmul") ) G1 = G1.Multiply( G2 );
            if ( !run ) return RET;
            // Writes use the same (row, column) to [column, row] swap as mxidentity and skip cells
            // past the sheet's edge.
            for( int colnum = col; colnum < col+G1.ColumnDimension; colnum++ )
                for( int rownum = row; rownum < row+G1.RowDimension; rownum++ )
                {
                    if ( colnum >= this.grid[sheet].ColumnCount || rownum >= this.grid[sheet].RowCount )
                        continue;
                    this.grid[sheet][colnum,rownum].Value = ""+G1.GetElement(rownum-row,colnum-col);
                }
            return RET;
        }
        if ( fname.Equals("mxcond") || fname.Equals("mxdet") || fname.Equals("mxtrace") || fname.Equals("mxrank") )
        {
            // These four reduce a block to one number and return it as text; they write no cells,
            // so run makes no difference.
            if ( param.Length != 1) return Error.ArgNum;
            int sheetnum = sheet;
            int[] range1 = getRange( col, row, param[0], ref sheetnum );
            if ( range1 == null ) return Error.Range;
            GeneralMatrix G1 = new GeneralMatrix( range1[3]-range1[1]+1, range1[2]-range1[0]+1 ); 
            for( int colnum = 0; colnum < G1.ColumnDimension; colnum++ )
                for( int rownum = 0; rownum < G1.RowDimension; rownum++ )
                {
                    double f = 0;
                    Double.TryParse( ""+grid[sheetnum][colnum+range1[0],rownum+range1[1]].Value, out f );
                    G1.SetElement( rownum, colnum, f );
                }
            // For a block holding 1 2 above 3 4, mxtrace gives 5 and mxdet gives about -2,
            // computed by GeneralMatrix in floating point.
            if ( fname.Equals("mxcond")) return ""+G1.Condition();
            else if ( fname.Equals("mxdet")) return ""+G1.Determinant();
            else if ( fname.Equals("mxrank")) return ""+G1.Rank();
            else if ( fname.Equals("mxtrace")) return ""+G1.Trace();
            return "0";
        }
        if ( fname.Equals("mxchol" ) ||
             fname.Equals("mxeigenvector" ) ||
             fname.Equals("mxeigenvalue" ) ||
             fname.Equals("mxinverse") ||
             fname.Equals("mxludlower" ) ||
             fname.Equals("mxludupper" ) ||
             fname.Equals("mxqrdq" ) ||
             fname.Equals("mxqrdr" ) ||
             fname.Equals("mxqrdh" ) ||
             fname.Equals("mxsvd" ) ||
             fname.Equals("mxtranspose") ||
             fname.Equals("mxsolve" ))
        {
            if ( param.Length != 1) 
                return Error.ArgNum;
            int sheetnum = sheet;
            int[] range1 = getRange( col, row, param[0], ref sheetnum );
            if ( range1 == null ) 
                return Error.Range;
            GeneralMatrix G1 = new GeneralMatrix( range1[3]-range1[1]+1, range1[2]-range1[0]+1 ); 
            for( int colnum = 0; colnum < G1.ColumnDimension; colnum++ )
                for( int rownum = 0; rownum < G1.RowDimension; rownum++ )
                {
                    double f = 0;
                    Double.TryParse( ""+grid[sheetnum][colnum+range1[0],rownum+range1[1]].Value, out f );
                    G1.SetElement( rownum, colnum, f );
                }
            // Every operation runs inside one try, so any exception from GeneralMatrix, for
            // example when a block cannot be inverted, returns Error.Matrix before anything is
            // written.
            try 
            {
                // mxchol yields the lower factor L, mxeigenvector the eigenvector matrix V,
                // mxeigenvalue the block-diagonal D, and mxsvd the diagonal S of singular values;
                // each result is written out as a block.
                if ( fname.Equals("mxchol")) 
                    G1 = G1.chol().GetL();
                else if ( fname.Equals("mxeigenvector")) 
                    G1 = G1.Eigen().GetV();
                else if ( fname.Equals("mxeigenvalue")) 
                    G1 = G1.Eigen().D;
                else if ( fname.Equals("mxinverse")) 
                    G1 = G1.Inverse();
                else if ( fname.Equals("mxludlower")) 
                    G1 = G1.LUD().L;
                else if ( fname.Equals("mxludupper") ) 
                    G1 = G1.LUD().U;
                else if ( fname.Equals("mxqrdq")) 
                    G1 = G1.QRD().Q;
                else if ( fname.Equals("mxqrdr")) 
                    G1 = G1.QRD().R;
                else if ( fname.Equals("mxqrdh")) 
                    G1 = G1.QRD().H;
                else if ( fname.Equals("mxsvd")) 
                    G1 = G1.SVD().S;
                else if ( fname.Equals("mxtranspose") ) 
                    G1 = G1.Transpose();
                else if ( fname.Equals("mxsolve")) 
                {
                    // mxsolve reads the block as an augmented system: all columns but the last
                    // form A, and the last column forms B. A block with rows 2 0 4 and 0 1 3
                    // solves 2x = 4 and y = 3, and the column 2, 3 is written downwards from the
                    // formula cell.
                    GeneralMatrix A = new GeneralMatrix( G1.RowDimension, G1.ColumnDimension-1 );
                    for( int colnum = 0; colnum < A.ColumnDimension; colnum++ )
                        for( int rownum = 0; rownum < A.RowDimension; rownum++ )
                            A.SetElement( rownum, colnum, G1.GetElement(rownum,colnum) );
                    GeneralMatrix B = new GeneralMatrix( G1.RowDimension, 1);
                    for( int rownum = 0; rownum < B.RowDimension; rownum++ )
                        B.SetElement( rownum, 0, G1.GetElement(rownum,G1.ColumnDimension-1) );
                    G1 = A.Solve(B);
                }
            }
            catch( Exception e )
            {
                return Error.Matrix;
            }
            if ( !run ) return RET;
            for( int colnum = col; colnum < col+G1.ColumnDimension; colnum++ )
                for( int rownum = row; rownum < row+G1.RowDimension; rownum++ )
                {
                    if ( colnum >= this.grid[sheet].ColumnCount || rownum >= this.grid[sheet].RowCount )
                        continue;
                    this.grid[sheet][colnum,rownum].Value = ""+G1.GetElement(rownum-row,colnum-col);
                }
            return RET;
        }
        if ( fname.Equals("mxscale") )
        {
            if ( param.Length !=2) 
                return Error.ArgNum;
            // The scale factor is substituted but the range is used as written; a factor that is
            // not a number gives Error.Number.
            param[1] = substitute( sheet, col, row, param[1], ref tokens );
            if ( param[1] == null ) 
                return Error.Dollar;
            int sheetnum = sheet;
            int[] range1 = getRange( col, row, param[0], ref sheetnum );
            if ( range1 == null ) 
                return Error.Range;
            double scaleval = 0;
            if ( !Double.TryParse( param[1], out scaleval ) ) 
                return Error.Number;
            GeneralMatrix G1 = new GeneralMatrix( range1[3]-range1[1]+1, range1[2]-range1[0]+1 ); 
            for( int colnum = 0; colnum < G1.ColumnDimension; colnum++ )
                for( int rownum = 0; rownum < G1.RowDimension; rownum++ )
                {
                    double f = 0;
                    Double.TryParse( ""+grid[sheetnum][colnum+range1[0],rownum+range1[1]].Value, out f );
                    G1.SetElement( rownum, colnum, f );
                }
            // Every element is multiplied by the factor, and the result keeps the block's shape
            // when written from the formula cell.
            G1 = G1.Multiply( scaleval );
            if ( !run ) return RET;
            for( int colnum = col; colnum < col+G1.ColumnDimension; colnum++ )
                for( int rownum = row; rownum < row+G1.RowDimension; rownum++ )
                {
                    if ( colnum >= this.grid[sheet].ColumnCount || rownum >= this.grid[sheet].RowCount )
                        continue;
                    this.grid[sheet][colnum,rownum].Value = ""+G1.GetElement(rownum-row,colnum-col);
                }
            return RET;
        }
        // These statistics take exactly one range and hand the sheet reported by getRange and the
        // four bounds to the helper of the same name. The numeric result becomes text by
        // concatenation, so its format follows the current culture.
        if ( fname.Equals("sum") || fname.Equals("avedev") || fname.Equals("avg") || fname.Equals("choose") || fname.Equals("count") || 
             fname.Equals("counta") || fname.Equals("covar") || fname.Equals("prod") || fname.Equals("isnum") || fname.Equals("median") || 
             fname.Equals("mode") || fname.Equals("stdev") || fname.Equals("var") )
        {
            if ( param.Length != 1) return Error.ArgNum;
            int sheetnum = sheet;
            int[] range = getRange( col, row, param[0].ToLower(), ref sheetnum );
            if ( range == null ) return Error.Range;
            string ret = "";
            if ( fname.Equals("sum" ) ) ret = ""+sum( sheetnum, range );
            else if ( fname.Equals("avedev" ) ) ret = ""+avedev( sheetnum, range );
            else if ( fname.Equals("avg" ) ) ret = ""+avg( sheetnum, range);
            else if ( fname.Equals("choose" ) ) ret = ""+choose( sheetnum, range);
            else if ( fname.Equals("count" ) ) ret = ""+count( sheetnum, range);
            else if ( fname.Equals("counta" ) ) ret = ""+counta( sheetnum, range);
            else if ( fname.Equals("var" ) ) ret = ""+var( sheetnum, range);
            else if ( fname.Equals("covar" ) ) ret = ""+covar( sheetnum, range);
            else if ( fname.Equals("prod" ) ) ret = ""+prod( sheetnum, range);
            else if ( fname.Equals("isnum" ) ) ret = ""+isnum( sheetnum, range);
            else if ( fname.Equals("median" ) ) ret = ""+median( sheetnum, range);
            else if ( fname.Equals("mode" ) ) ret = ""+mode( sheetnum, range);
            else if ( fname.Equals("stdev" ) ) ret = ""+stdev( sheetnum, range);
            return ret;
        }
        if ( fname.Equals("min") || fname.Equals("max") )
        {
            ArrayList minlist = new ArrayList();
            // One argument is either a range, whose cells are all collected, or a single value;
            // several arguments are each substituted as single values. Anything that does not
            // parse counts as 0, so min of -3 and abc is -3, but min of 4 and abc is 0.
            if ( param.Length == 1 ) 
            {
                int sheetnum = sheet;
                int[] range = getRange( col, row, param[0].ToLower(), ref sheetnum );
                if ( range != null )
                {
                    for( int colnum = range[0]; colnum <= range[2]; colnum++ )
                        for( int rownum = range[1]; rownum <= range[3]; rownum++ )
                        {
                            double minval = 0;
                            Double.TryParse( ""+grid[sheetnum][colnum,rownum].Value, out minval );
                            minlist.Add( minval );
                        }
                }
                else
                {
                    param[0] = substitute( sheet, col, row, param[0], ref tokens );
                    if ( param[0] == null ) return Error.Dollar;
                    double minval = 0;
                    Double.TryParse( param[0], out minval );
                    minlist.Add( minval );
                }
            }
            else
            {
                for( i = 0; i < param.Length; i++ )
                {
                    param[i] = substitute( sheet, col, row, param[i], ref tokens );
                    if ( param[i] == null ) return Error.Dollar;
                    double minval = 0;
                    Double.TryParse( param[i], out minval );
                    minlist.Add( minval );
                }
            }
            // The search starts from double.MaxValue for min and double.MinValue for max, so if
            // param is empty, that extreme is returned as text.
            if ( fname.Equals("min") )
            {
                double ret = double.MaxValue;
                for( i = 0; i < minlist.Count; i++ ) if ( (double)minlist[i] < ret ) ret = (double) minlist[i];
                return ""+ret;
            }
            else
            {
                double ret = double.MinValue;
                for( i = 0; i < minlist.Count; i++ ) if ( (double)minlist[i] > ret ) ret = (double) minlist[i];
                return ""+ret;
            }
        }
        if ( fname.Equals( "countif" ) )
        {
            if ( param.Length != 3 ) return Error.ArgNum;
            int sheetnum = sheet;
            int[] range1 = getRange( col, row, param[0].ToLower(), ref sheetnum );
            if ( range1 == null ) return Error.Range;
            // The bounds are substituted after the range is found; the range text is lower-cased
            // but not substituted.
            for( i = 1; i < param.Length; i++ )
            {
                param[i] = substitute( sheet, col, row, param[i], ref tokens );
                if ( param[i] == null ) return Error.Dollar;
            }
            double a = -1;
            double b = -1;
            if ( !Double.TryParse( param[1], out a ) || !Double.TryParse( param[2], out b ) ) return Error.Number;
            // Counts the cells whose text parses as a number between a and b inclusive; text cells
            // are skipped. For values 1, 5, abc, 9 with bounds 2 and 9, the count is 2.
            int count = 0;
            for( int colnum = range1[0]; colnum <= range1[2]; colnum++ )
                for( int rownum = range1[1]; rownum <= range1[3]; rownum++ )
                {
                    double d = 0;
                    if ( Double.TryParse( ""+grid[sheetnum][colnum,rownum].Value, out d ) )
                        if ( d >= a && d <= b) 
                            count++;
                }
            return ""+count;
        }
        if ( fname.Equals("atan") || fname.Equals("acos") || fname.Equals("asin") || fname.Equals("abs") 
           || fname.Equals("ceil") || fname.Equals("cos") || fname.Equals("exp") || fname.Equals("floor") 
           || fname.Equals("log") || fname.Equals("round") || fname.Equals("sin") || fname.Equals("sqrt") 
           || fname.Equals("tan") || fname.Equals("pi") || fname.Equals("fact") )
        {
            // exp with an empty argument returns e itself and pi ignores its arguments, so both
            // are handled before the argument-count check.
            if ( fname.Equals("exp") && param.Length==1 && param[0].Length==0) return ""+Math.E;
            else if ( fname.Equals("pi")) return ""+Math.PI;
            if ( param.Length != 1 ) return Error.ArgNum;
            param[0] = substitute( sheet, col, row, param[0], ref tokens );
            if ( param[0] == null ) return Error.Dollar;
            double a = -1;
            if ( Double.TryParse( param[0], out a ) )
            {
                // Trigonometric functions take radians and log is the natural logarithm.
                // Out-of-domain input such as sqrt(-1) returns NaN as text rather than an error.
                // round uses Math.Round's default of rounding halves to even, so 2.5 gives 2 and
                // 3.5 gives 4.
                if (fname.Equals("atan")) return ""+Math.Atan(a);
                else if (fname.Equals("acos")) return ""+Math.Acos(a);
                else if (fname.Equals("asin")) return ""+Math.Asin(a);
                else if (fname.Equals("abs")) return ""+Math.Abs(a);
                else if (fname.Equals("ceil")) return ""+Math.Ceiling(a);
                else if (fname.Equals("cos")) return ""+Math.Cos(a);
                else if (fname.Equals("exp")) return ""+Math.Exp(a);
                else if (fname.Equals("floor")) return ""+Math.Floor(a);
                else if (fname.Equals("log")) return ""+Math.Log(a);
                else if (fname.Equals("round")) return ""+Math.Round(a);
                else if (fname.Equals("sin")) return ""+Math.Sin(a);
                else if (fname.Equals("sqrt")) return ""+Math.Sqrt(a);
                else if (fname.Equals("tan")) return ""+Math.Tan(a);
                else if (fname.Equals("fact")) 
                {
                    // fact uses the absolute value truncated to an integer, so fact(-4.7) uses 4
                    // and returns 24, and fact(0) returns 1.
                    int n = (int) Math.Abs(a);
                    long ret = 1;
                    for( i = n; i > 0; i-- ) 
                        ret *= i;
                    return ""+ret;
                }
            }
            else
                return Error.Number;
        }
        if ( fname.Equals("pow" ) || fname.Equals("rand" ) ) // pow, rand
        {
            // rand with fewer than two arguments returns a draw in [0, 1) from the shared rand
            // generator, without substituting anything.
            if ( fname.Equals("rand") && param.Length<2) return ""+rand.NextDouble();
            if ( param.Length != 2 ) return Error.ArgNum;
            for( i = 0; i < param.Length; i++ )
            {
                param[i] = substitute( sheet, col, row, param[i], ref tokens );
                if ( param[i] == null ) return Error.Dollar;
            }
            double a = 0;
            double b = 0;
            if ( !Double.TryParse( param[0], out a ) || !Double.TryParse( param[1], out b ) ) return Error.Number;
            // rand(a,b) scales a uniform draw into the interval from a toward b: a draw of 0.25
            // makes rand(10,20) give 12.5, and a larger first bound simply reverses the direction.
            if ( fname.Equals("pow") ) return ""+Math.Pow(a,b);
            else return ""+(a + (b-a)*rand.NextDouble() );
        }
        if ( fname.Equals("dtnow") ) // now
        {
            // The current local time is turned into text with DateTime's default,
            // culture-dependent format.
            return ""+DateTime.Now;
        }
        if (  fname.Equals("dtadd" ) ) // dateTimeAdd
        {
            // dtadd passes all substituted arguments to dateTimeAdd without a count check of its
            // own.
            for( i = 0; i < param.Length; i++ )
            {
                param[i] = substitute( sheet, col, row, param[i], ref tokens );
                if ( param[i] == null ) return Error.Dollar;
            }
            return dateTimeAdd(param);
        }
        if ( fname.Equals( "dtaddyears" ) || fname.Equals( "dtaddmonths" ) ||  fname.Equals( "dtadddays" ) ||  fname.Equals( "dtaddhours" ) ||
             fname.Equals( "dtaddmin" ) ||  fname.Equals( "dtaddsec" ) ) // dateTimeAdd variants
        {
            if ( param.Length != 2) return Error.ArgNum;
            for( i=0; i<param.Length; i++ )
            {
                param[i] = substitute( sheet, col, row, param[i], ref tokens );
                if ( param[i] == null ) return Error.Dollar;
            }
            // Each variant builds a positional list with zeros before the amount, so the amount's
            // slot selects the unit, from position 1 for years to position 6 for seconds, with the
            // date at position 0. The lists differ in length, from two entries for years to seven
            // for seconds.
            if ( fname.Equals( "dtaddyears" ) ) return dateTimeAdd( new string[]{param[0],param[1]} );
            else if ( fname.Equals( "dtaddmonths" ) ) return dateTimeAdd( new string[]{param[0],"0",param[1]} );
            else if ( fname.Equals( "dtadddays" ) ) return dateTimeAdd( new string[]{param[0],"0","0",param[1]} );
            else if ( fname.Equals( "dtaddhours" ) ) return dateTimeAdd( new string[]{param[0],"0","0","0",param[1]} );
            else if ( fname.Equals( "dtaddmin" ) ) return dateTimeAdd( new string[]{param[0],"0","0","0","0",param[1]} );
            else if ( fname.Equals( "dtaddsec" ) ) return dateTimeAdd( new string[]{param[0],"0","0","0","0","0",param[1]} );
            else return Error.DateTime;
        }
        if ( fname.Equals("dtyeardiff") || fname.Equals("dtdaydiff")|| fname.Equals("dthourdiff") || fname.Equals("dtmindiff") || fname.Equals("dtsecdiff") )
        {
            if ( param.Length != 2) return Error.ArgNum;
            for( i=0; i<param.Length; i++ )
            {
                param[i] = substitute( sheet, col, row, param[i], ref tokens );
                if ( param[i] == null ) return Error.Dollar;
            }
            DateTime dt1;
            DateTime dt2;
            // Both arguments must parse as dates under the current culture. The result is the
            // first minus the second, so an earlier first date gives a negative number.
            if ( !DateTime.TryParse( param[0], out dt1) || !DateTime.TryParse( param[1], out dt2) ) return Error.DateTime;
            // The int cast truncates toward zero: a 36-hour span gives a day difference of 1 and
            // an hour difference of 36, and minus 36 hours gives -1 day. Years are days divided by
            // 365.25, so 730 days gives 1.
            if ( fname.Equals("dtyeardiff" ) ) return ""+(int)(dt1.Subtract(dt2).TotalDays/365.25);
            else if ( fname.Equals("dtdaydiff" ) ) return ""+(int)dt1.Subtract(dt2).TotalDays;
            else if ( fname.Equals("dthourdiff" ) ) return ""+(int)dt1.Subtract(dt2).TotalHours;
            else if ( fname.Equals("dtmindiff" ) ) return ""+(int)dt1.Subtract(dt2).TotalMinutes;
            else if ( fname.Equals("dtsecdiff" ) ) return ""+(int)dt1.Subtract(dt2).TotalSeconds;
            else return Error.DateTime;

        }
        if ( fname.Equals("dtmonthdays") || fname.Equals("dtmonthnum") || fname.Equals("dtmonth") || fname.Equals("dtyear") ||
             fname.Equals("dtday") || fname.Equals("dthour") || fname.Equals("dtmin") || fname.Equals("dtsec") || fname.Equals( "dtdayofweek") )
        {
            if ( param.Length != 1) return Error.ArgNum;
            for( i=0; i<param.Length; i++ )
            {
                param[i] = substitute( sheet, col, row, param[i], ref tokens );
                if ( param[i] == null ) return Error.Dollar;
            }
            DateTime dt;
            if ( !DateTime.TryParse( param[0], out dt) ) return Error.DateTime;
            // DaysInMonth takes the year into account, so February's length follows leap years.
            if ( fname.Equals("dtmonthdays") ) return ""+DateTime.DaysInMonth(dt.Year,dt.Month);
            else if ( fname.Equals( "dtmonthnum") ) return ""+dt.Month;
            else if ( fname.Equals( "dtmonth") )
            {
                // Month and weekday names are fixed English strings whatever the current culture;
                // January and Monday are the values used when no later case matches.
                string str = "January";
                if ( dt.Month == 2 ) str = "February";
                else if ( dt.Month == 3 ) str = "March";
                else if ( dt.Month == 4 ) str = "April";
                else if ( dt.Month == 5 ) str = "May";
                else if ( dt.Month == 6 ) str = "June";
                else if ( dt.Month == 7 ) str = "July";
                else if ( dt.Month == 8 ) str = "August";
                else if ( dt.Month == 9 ) str = "September";
                else if ( dt.Month == 10 ) str = "October";
                else if ( dt.Month == 11 ) str = "November";
                else if ( dt.Month == 12 ) str = "December";
                return str;
            }
            else if ( fname.Equals( "dtyear" ) ) return ""+dt.Year;
            else if ( fname.Equals( "dtday" ) ) return ""+dt.Day;
            else if ( fname.Equals( "dthour" ) ) return ""+dt.Hour;
            else if ( fname.Equals( "dtmin" ) ) return ""+dt.Minute;
            else if ( fname.Equals( "dtsec" ) ) return ""+dt.Second;
            else if ( fname.Equals( "dtdayofweek" ) )
            {
                 // Monday is not tested explicitly; it falls through to the starting value.
                 string str = "Monday";
                 if ( dt.DayOfWeek == DayOfWeek.Tuesday ) str = "Tuesday";
                 else if ( dt.DayOfWeek == DayOfWeek.Wednesday ) str = "Wednesday";
                 else if ( dt.DayOfWeek == DayOfWeek.Thursday ) str = "Thursday";
                 else if ( dt.DayOfWeek == DayOfWeek.Friday ) str = "Friday";
                 else if ( dt.DayOfWeek == DayOfWeek.Saturday ) str = "Saturday";
                 else if ( dt.DayOfWeek == DayOfWeek.Sunday ) str = "Sunday";
                 return str;
            }
            else return Error.DateTime;
        }
        if ( fname.Equals("dtformat") )
        {
            if ( param.Length !=2 ) return Error.ArgNum;
            for( i=0; i<param.Length; i++ )
            {
                param[i] = substitute( sheet, col, row, param[i], ref tokens );
                if ( param[i] == null ) return Error.Dollar;
            }
            DateTime dt;
            if ( !DateTime.TryParse( param[0], out dt) ) return Error.DateTime;
            string which = "null";
            // Keywords are found by substring search in this order, so fulldate has to be tested
            // before full and date, since it contains both. The letters are .NET standard format
            // specifiers: D long date, F full date and time, d short date, T long time.
            if ( param[1].IndexOf("fulldate") >= 0 )  which = "D";
            else if ( param[1].IndexOf("full") >= 0 ) which = "F";
            else if ( param[1].IndexOf("date") >= 0 ) which = "d";
            else if ( param[1].IndexOf("time") >= 0 ) which = "T";
            if ( which.Equals("null" ) ) return Error.Identifier;
            // The output follows the current culture's date and time patterns.
            return dt.ToString(which);
        }
        if ( fname.Equals("currency" ) ) 
        {
            if ( param.Length!=3 ) return Error.ArgNum;
            for( i=0; i<param.Length; i++ )
            {
                param[i] = substitute( sheet, col, row, param[i], ref tokens );
                if ( param[i] == null ) return Error.Dollar;
                // All three arguments are upper-cased after substitution, so currency symbols
                // match however they were typed.
                param[i] = param[i].ToUpper();
            }
            // The currency list is loaded lazily on first use; if it is still empty afterwards,
            // the call gives Error.CurrNull.
            if ( currency == null || currency.Count == 0 ) 
            {
                loadCurrency();
                if ( currency == null || currency.Count == 0 ) return Error.CurrNull; 
            }
            Currency c1 = null;
            Currency c2 = null;
            // The third argument selects c1 and the second selects c2; if a symbol occurs more
            // than once in the list, the last match wins.
            for( i = 0; i < currency.Count; i++ )
            {
                Currency c = (Currency) currency[i];
                if ( c.symbol.Equals(param[2]) ) c1 = c;
                if ( c.symbol.Equals(param[1]) ) c2 = c;
            }
            double f = -1;
            if ( !Double.TryParse( param[0], out f ) ) return Error.Number;
            if ( c1 == null || c2 == null ) return Error.CurrSymb;
            // The amount is multiplied by c1's price and divided by c2's, so 10 with prices 4 for
            // c1 and 2 for c2 gives 20. A non-numeric amount is reported as Error.Number before an
            // unknown symbol is reported.
            return ""+(f*c1.price/c2.price);
        }
        // Any other name goes to sheetFunctions with the same arguments; param has been through
        // insertTokens here but not through substitute.
        return sheetFunctions( sheet, col, row, fname, param, ref tokens, run );
    }
}
