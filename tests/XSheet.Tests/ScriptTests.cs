/*
 * Drives the form's script language end to end: each test starts a fresh window with Ui.Start and
 * feeds a script in one of four ways. These are the private script field plus run(), the Tools >
 * Run item, the formula box's key-down, or the Check button. It then reads back cell values, cell
 * styles, tab titles or message-box texts. Cell names are turned into grid indexes by the form's
 * own getCell, so the helpers depend on it accepting a leading $. Any message box must be opened
 * inside Messages, whose Ui.Modal timer answers it. Every test ends by hiding its window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// Job 18: the script language, run by Tools > Run (F9 and the toolbar's Run call the same run()),
// the formula box's Enter and the toolbar's Check button.
public class ScriptTests
{
    /// <summary>The messages of the message boxes that trigger shows (Mono draws them, no label holds them).</summary>
    static List<string> Messages(Action trigger)
    {
        // Texts are collected in the order the boxes appear; only three read steps are passed, so
        // a fourth or later dialog falls back to Modal's default close and its text is not
        // collected.
        var seen = new List<string>();
        // Closing the box lets the trigger's blocking call return; a form without msgbox_text
        // makes Ui.Get throw, which Modal turns into a closed dialog and a rethrow after the
        // trigger returns.
        Action<Form> read = f => { seen.Add((string)Ui.Get(f, "msgbox_text")); f.Close(); };
        Ui.Modal(trigger, read, read, read);
        return seen;
    }

    /// <summary>Runs the script through run(); returns the messages it showed.</summary>
    static string Run(XSheet x, string script)
    {
        Ui.Set(x, "script", script);
        // Messages are joined with |, so a run that showed no box gives "", which the operator
        // test asserts, and a single box gives its text unchanged.
        return string.Join("|", Messages(() => Ui.Call(x, "run")));
    }

    /// <summary>Sets cells of sheet 0, e.g. Fill(x, "b1", "3", "b2", "4").</summary>
    static void Fill(XSheet x, params string[] cellsAndValues)
    {
        // Arguments are read two at a time as a cell name followed by its value.
        for (int i = 0; i < cellsAndValues.Length; i += 2)
        {
            // Index 0 of the result is the column and index 1 the row, matching the grid's
            // [column, row] indexer; b2 gives [1,1].
            int[] c = (int[])Ui.Call(x, "getCell", "$" + cellsAndValues[i]);
            Ui.Grid(x, 0)[c[0], c[1]].Value = cellsAndValues[i + 1];
        }
    }

    static string V(XSheet x, string cell, int sheet = 0)
    {
        int[] c = (int[])Ui.Call(x, "getCell", "$" + cell);
        // Prefixing "" turns a null Value into "", so an empty cell compares equal to "".
        return "" + Ui.Grid(x, sheet)[c[0], c[1]].Value;
    }

    /// <summary>
    /// The cell text must parse as a number; an ERROR text would throw here.
    /// </summary>
    static double D(XSheet x, string cell) { return double.Parse(V(x, cell)); }

    [Fact]
    public void ScriptFromToolsRunFillsTheCells()
    {
        XSheet x = Ui.Start();
        Ui.Set(x, "script",
            "; prices in A, with VAT in B where A is above 10\n" +
            "@vat=0.2\n" +
            "($a1:$a3)=$row*10\n" +
            "($b1:$b3)=$a*(1+@vat) #if $a>10\n" +
            "{2}($a1)=sum({1}$b1:$b3)\n" +
            "($c1)=\"Total: \"+decimal({2}$a1,1)\n");
        // Nothing here answers a message box, so the run is expected to open none.
        Ui.Menu(x, "Tools", "Run").PerformClick();
        // $row*10 on rows 1 to 3 gives 10, 20 and 30.
        Assert.Equal(new[] { "10", "20", "30" }, new[] { V(x, "a1"), V(x, "a2"), V(x, "a3") });
        // The #if skips b1 because a1 is 10, not above 10, leaving it empty; b2 is 20*1.2 = 24 and
        // b3 is 30*1.2 = 36.
        Assert.Equal(new[] { "", "24", "36" }, new[] { V(x, "b1"), V(x, "b2"), V(x, "b3") });
        // {2} is grid index 1, so sheet numbers in braces count from 1; it receives 24+36 = 60
        // summed from sheet {1}.
        Assert.Equal("60", V(x, "a1", 1));
        // decimal(60,1) formats with one decimal place, giving "60.0" after the text.
        Assert.Equal("Total: 60.0", V(x, "c1"));
        x.Hide();
    }

    [Theory]
    [InlineData("1+2*3", "7")]                 // * before +
    [InlineData("8/2*2", "8")]                 // * and / left to right
    [InlineData("5-2+1", "4")]                 // + and - left to right
    [InlineData("7.9%2", "1")]                 // % of the whole parts
    [InlineData("(1+2)*3", "9")]               // parentheses group
    [InlineData("\"ab\"+1", "ab1")]            // + joins text
    [InlineData("\"banana\"-\"an\"", "ba")]    // - removes text
    [InlineData("\"b\">\"a\"", "true")]        // text comparison
    [InlineData("2<3&&3<2||1==1", "true")]     // comparisons, then &&, then ||
    [InlineData("-5", "-5")]                   // leading minus
    [InlineData("-(2-7)", "5")]                // minus before a group
    [InlineData("abs(-2.5)", "2.5")]           // minus in an argument
    [InlineData("2*-3", "-6")]                 // minus after * belongs to the operand
    [InlineData("5>-3", "true")]               // minus after a comparison
    [InlineData("\"Hello World\"", "Hello World")] // text keeps its case and spaces
    [InlineData("1/0", "ERROR /0")]
    [InlineData("sqrt(\"x\")", "ERROR Num")]
    [InlineData("pow(2)", "ERROR Arguments")]
    [InlineData("nosuch(1)", "ERROR f()")]
    [InlineData("[0,1]", "ERROR Bounds")]
    public void OperatorsPrecedenceAndCellErrors(string expr, string expected)
    {
        XSheet x = Ui.Start();
        // An empty result means no box opened even for the ERROR cases: evaluation errors end up
        // as text in the target cell.
        Assert.Equal("", Run(x, "($a1)=" + expr));
        Assert.Equal(expected, V(x, "a1"));
        x.Hide();
    }

    [Fact]
    public void ReferencesRangesConditionsAndVariables()
    {
        XSheet x = Ui.Start();
        Fill(x, "b1", "3", "b2", "4", "b3", "5");
        // Grid 1 is Sheet 2; its a1 feeds both the {2}$a1 reference and the last script line.
        Ui.Grid(x, 1)[0, 0].Value = "100";
        Run(x,
            "@Two=2\n" +
            "($a1:$a3)=$b*@two #if $b!=4\n" +      // column of the current row, condition, variable
            "($c1:$c2)=$row*10+$col\n" +            // current row and column, counted from 1
            "($d1)=[2,3]+$b1+{2}$a1\n" +            // [col,row], a cell, a cell of another sheet
            "($e1)=7\n" +
            "($e2)=$1\n" +                          // row 1 of the current column
            "($e1)=$self*2\n" +
            "{Sheet 2}($b1:$c1)=$a1+@missing\n");   // sheet by title; an unknown variable is dropped
        // @Two is set and read back as @two, so variable names ignore case: a1 = 3*2 = 6, a2 is
        // skipped because b2 is 4, a3 = 5*2 = 10.
        Assert.Equal(new[] { "6", "", "10" }, new[] { V(x, "a1"), V(x, "a2"), V(x, "a3") });
        // c1 is row 1 * 10 + column 3 = 13 and c2 is 2*10+3 = 23.
        Assert.Equal(new[] { "13", "23" }, new[] { V(x, "c1"), V(x, "c2") });
        // [2,3] is column 2, row 3, i.e. b3 = 5; 5 + b1's 3 + Sheet 2's a1 of 100 = 108.
        Assert.Equal("108", V(x, "d1"));
        // e2 copied e1 while it still held 7, so lines run in script order and a later change to
        // e1 does not reach e2.
        Assert.Equal("7", V(x, "e2"));
        Assert.Equal("14", V(x, "e1"));
        // Both cells get 100 + nothing, the unknown variable contributing no value.
        Assert.Equal(new[] { "100", "100" }, new[] { V(x, "b1", 1), V(x, "c1", 1) });
        x.Hide();
    }

    [Theory]
    [InlineData("($a1)=1\n$a2 5\n($a3)=3", "Error on line 2:Missing equals sign '='!")]
    [InlineData("($a1)=1\n{2($a2)=5\n($a3)=3", "Error on line 2:Missing closing curly brace '}' in sheet identifier!")]
    [InlineData("($a1)=1\n($a2=5\n($a3)=3", "Error on line 2:Missing closing brace ')' in range definition!")]
    [InlineData("($a1)=1\n($zz1)=5\n($a3)=3", "Error on line 2:Illegal range expression, range exceeds worksheet dimensions!")]
    [InlineData("($a1)=1\n@x 5\n($a3)=3", "Error on line 2:Missing equals sign '='!")]
    [InlineData("($a1)=1\n($a2)=sum({2$b1:$b2)\n($a3)=3", "Error on line 2:Illegal character string!")]
    public void ALineThatCannotBeReadStopsTheRunWithItsMessage(string script, string message)
    {
        XSheet x = Ui.Start();
        string shown = Run(x, script);
        // The whole joined result equals one message, so exactly one box was shown.
        Assert.Equal(message, shown);
        Assert.Equal("1", V(x, "a1"));
        Assert.Equal("", V(x, "a3"));
        x.Hide();
    }

    static Button CheckButton(XSheet x)
    {
        // The button is matched by reference to the same Image object held in img_check; no match
        // throws.
        Image check = Ui.Get<Image>(x, "img_check");
        foreach (Control c in Ui.Get<Panel>(x, "toolpanel").Controls)
            if (c is Button && ((Button)c).Image == check) return (Button)c;
        throw new ArgumentException("Check");
    }

    [Theory]
    [InlineData("($a1)=1/0", "Errors on line -1:\nDivision by 0 has occured!")]
    [InlineData("($a1)=$b1", "No errors detected!")]
    [InlineData("($a1:$a2)=rowdel() #if $a==1", "No errors detected!")]
    [InlineData("{2}($a1)=delete()", "No errors detected!")]
    [InlineData("($a1) 5", "Error on line -1:Missing equals sign '='!")]
    public void CheckButtonReportsWithoutChangingTheWorkbook(string formula, string message)
    {
        XSheet x = Ui.Start();
        Fill(x, "a1", "1", "a2", "2", "b1", "9");
        Ui.Get<TextBox>(x, "formulabox").Text = formula;
        List<string> seen = Messages(() => CheckButton(x).PerformClick());
        // Exactly one report box per click, whether it reports errors or none.
        Assert.Single(seen);
        Assert.Equal(message, seen[0]);
        // a1 and a2 keep their filled values even for 1/0 and rowdel(), and the tab count stays 3
        // even for delete().
        Assert.Equal(new[] { "1", "2" }, new[] { V(x, "a1"), V(x, "a2") });
        Assert.Equal(3, Ui.Get<TabControl>(x, "tabcontrol").TabCount);
        x.Hide();
    }

    [Fact]
    public void FormulaBoxEnterRunsTheLine()
    {
        XSheet x = Ui.Start();
        TextBox box = Ui.Get<TextBox>(x, "formulabox");
        Action<string> enter = line =>
        {
            box.Text = line;
            // The protected OnKeyDown is invoked directly with Return, bypassing the message loop
            // that Ui.Enter goes through.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(box, new object[] { new KeyEventArgs(Keys.Return) });
        };
        enter("($b2:$b3)=$row*-2");
        // $row*-2 on rows 2 and 3 gives -4 and -6; the minus binds to the operand after *.
        Assert.Equal(new[] { "-4", "-6" }, new[] { V(x, "b2"), V(x, "b3") });
        // A line that moves cells off another sheet leaves an undo step on both sheets.
        enter("{2}($a1)=7");
        enter("($c1)=move({2}$a1)");
        Assert.Equal(new[] { "7", "" }, new[] { V(x, "c1"), V(x, "a1", 1) });
        TabControl tabs = Ui.Get<TabControl>(x, "tabcontrol");
        // The test expects Edit > Undo to act on the sheet of the selected tab.
        tabs.SelectedIndex = 1;
        Ui.Menu(x, "Edit", "Undo").PerformClick();
        Assert.Equal("7", V(x, "a1", 1));
        tabs.SelectedIndex = 0;
        Ui.Menu(x, "Edit", "Undo").PerformClick();
        // One undo on sheet 0 clears c1 but leaves b2 at -4, so it removes only the move line's
        // step, not the earlier b2:b3 line.
        Assert.Equal(new[] { "", "-4" }, new[] { V(x, "c1"), V(x, "b2") });
        x.Hide();
    }

    [Fact]
    public void FunctionsOfEachFamily()
    {
        XSheet x = Ui.Start();
        Fill(x, "f1", "3", "f2", "1", "f3", "2", "g1", "2", "g2", "4", "g3", "");
        Run(x,
            "($a1)=textcolor(255,0,0)\n" +                          // format
            "($a2)=decimal(3.14159,2)+\"|\"+thsndsep(1234567.5)\n" +
            "($h1)=sort($f1:$f3)\n" +                               // range action
            "($b1)=toupper(substring(\"hello\",1,3))+indexof(\"hello\",\"ll\")\n" + // text
            "($b2)=stdev($g1:$g3)\n" +                              // statistics
            "($b3)=fact(5)+round(2.5)+floor(-1.5)\n" +              // maths
            "($b4)=dtadddays(\"2024-02-28\",2)\n" +                 // date and time
            "($b5)=dtdayofweek(\"2024-01-01\")+dtmonthdays(\"2024-02-10\")\n" +
            "($b6)=mxdet($g1:$h2)\n" +                              // matrix: [[2,1],[4,2]]
            "($c1)=split(\"a,b,,c\",\",\")\n" +
            "($c2)=countif($f1:$g3,2,3)\n" +
            "($c3)=mode($i1:$i3)\n" +                              // blank cells only
            "($c4)=substring(\"hello\",1,-2)\n");
        Assert.Equal(Color.FromArgb(255, 0, 0), Ui.Grid(x, 0)[0, 0].Style.ForeColor);
        // textcolor sets the cell's ForeColor and leaves its value empty.
        Assert.Equal("", V(x, "a1"));
        Assert.Equal("3.14|1,234,567.5", V(x, "a2"));
        // The sort writes 1, 2, 3 into h1:h3, which b6 reads later, so it depends on this line
        // running first.
        Assert.Equal(new[] { "1", "2", "3" }, new[] { V(x, "h1"), V(x, "h2"), V(x, "h3") });
        // substring("hello",1,3) gives "el", so the third argument is an end index, not a length;
        // indexof of "ll" is 2, counting from 0.
        Assert.Equal("EL2", V(x, "b1"));
        // 2 follows if the blank g3 counts as 0: values 2, 4, 0 have mean 2, squared deviations
        // summing to 8, and 8/(3-1) = 4, whose root is 2.
        Assert.Equal("2", V(x, "b2"));
        // 120 + round(2.5) + (-2) = 120 requires round(2.5) to give 2, rounding the half to even.
        Assert.Equal("120", V(x, "b3"));
        // 2024 is a leap year, so two days after February 28 is March 1, and February has 29 days
        // for b5.
        Assert.Equal(new DateTime(2024, 3, 1), DateTime.Parse(V(x, "b4")));
        Assert.Equal("Monday29", V(x, "b5"));
        // g1:h2 is [[2,1],[4,2]] once h1:h2 hold 1 and 2, and 2*2-1*4 = 0.
        Assert.Equal(0, D(x, "b6"), 9);
        // The split spreads its items to the right of c1, and the empty item between the two
        // commas produces no cell.
        Assert.Equal(new[] { "a", "b", "c" }, new[] { V(x, "c1"), V(x, "d1"), V(x, "e1") });
        // The matching cells are f1 (3), f3 (2) and g1 (2).
        Assert.Equal("3", V(x, "c2"));
        Assert.Equal(new[] { "NONUM", "ERROR Bounds" }, new[] { V(x, "c3"), V(x, "c4") });
        x.Hide();
    }

    // Matrices in A1: a 2x3 [[1,2,3],[4,5,6]] and beside it what each case needs; results from E1.
    [Theory]
    [InlineData("mxmul($a1:$c2,$a4:$b6)", new[] { "a4", "7", "b4", "8", "a5", "9", "b5", "10", "a6", "11", "b6", "12" },
        new[] { 58d, 64, 139, 154 }, 2)]
    [InlineData("mxtranspose($a1:$c2)", new string[0], new[] { 1d, 4, 2, 5, 3, 6 }, 2)]
    [InlineData("mxadd($a1:$b2,$b1)", new string[0], new[] { 3d, 5, 9, 11 }, 2)]
    [InlineData("mxemul($a1:$b2,$a1:$b2)", new string[0], new[] { 1d, 4, 16, 25 }, 2)]
    [InlineData("mxediv($a1:$b2,$b1:$c2)", new string[0], new[] { 0.5, 2 / 3d, 0.8, 5 / 6d }, 2)]
    [InlineData("mxscale($a1:$b2,-2)", new string[0], new[] { -2d, -4, -8, -10 }, 2)]
    [InlineData("mxidentity(2,3,5)", new string[0], new[] { 5d, 0, 0, 0, 5, 0 }, 3)]
    [InlineData("mxinverse($a4:$b5)", new[] { "a4", "4", "b4", "7", "a5", "2", "b5", "6" }, new[] { 0.6, -0.7, -0.2, 0.4 }, 2)]
    [InlineData("mxsolve($a4:$c5)", new[] { "a4", "2", "b4", "1", "c4", "5", "a5", "1", "b5", "3", "c5", "10" }, new[] { 1d, 3 }, 1)]
    [InlineData("mxsolve($a4:$c6)", new[] { "a4", "1", "b4", "0", "c4", "1", "a5", "0", "b5", "1", "c5", "2", "a6", "1", "b6", "1", "c6", "2" },
        new[] { 2 / 3d, 5 / 3d }, 1)]
    [InlineData("mxludlower($a4:$b5)", new[] { "a4", "1", "b4", "2", "a5", "3", "b5", "4" }, new[] { 1d, 0, 1 / 3d, 1 }, 2)]
    [InlineData("mxludupper($a4:$b5)", new[] { "a4", "1", "b4", "2", "a5", "3", "b5", "4" }, new[] { 3d, 4, 0, 2 / 3d }, 2)]
    [InlineData("mxqrdq($a4:$b5)", new[] { "a4", "3", "b4", "0", "a5", "4", "b5", "5" }, new[] { -0.6, 0.8, -0.8, -0.6 }, 2)]
    [InlineData("mxqrdr($a4:$b5)", new[] { "a4", "3", "b4", "0", "a5", "4", "b5", "5" }, new[] { -5d, -4, 0, -3 }, 2)]
    [InlineData("mxqrdh($a4:$b5)", new[] { "a4", "3", "b4", "0", "a5", "4", "b5", "5" }, new[] { 1.6, 0, 0.8, 2 }, 2)]
    [InlineData("mxsvd($a4:$b5)", new[] { "a4", "3", "b4", "0", "a5", "4", "b5", "5" }, new[] { 6.7082039324993694, 0, 0, 2.2360679774997898 }, 2)]
    [InlineData("mxcond($a4:$b5)", new[] { "a4", "3", "b4", "0", "a5", "4", "b5", "5" }, new[] { 3d }, 1)]
    [InlineData("mxchol($a4:$b5)", new[] { "a4", "4", "b4", "2", "a5", "2", "b5", "3" }, new[] { 2d, 0, 1, 1.4142135623730951 }, 2)]
    [InlineData("mxeigenvalue($a4:$b5)", new[] { "a4", "2", "b4", "1", "a5", "1", "b5", "2" }, new[] { 1d, 0, 0, 3 }, 2)]
    [InlineData("mxtrace($a1:$c2)", new string[0], new[] { 6d }, 1)]
    [InlineData("mxrank($a4:$b5)", new[] { "a4", "1", "b4", "2", "a5", "2", "b5", "4" }, new[] { 1d }, 1)]
    public void MatrixResultsMatchHandWorkedValues(string call, string[] cells, double[] expected, int cols)
    {
        XSheet x = Ui.Start();
        Fill(x, "a1", "1", "b1", "2", "c1", "3", "a2", "4", "b2", "5", "c2", "6");
        Fill(x, cells);
        Run(x, "($e1)=" + call);
        DataGridView g = Ui.Grid(x, 0);
        for (int k = 0; k < expected.Length; k++)
            Assert.Equal(expected[k], double.Parse("" + g[4 + k % cols, k / cols].Value), 9);
        // These two checks require the result to stop right after its last expected column in row
        // 1 and after its last expected row in column E.
        Assert.Equal("", "" + g[4 + cols, 0].Value);
        Assert.Equal("", "" + g[4, (expected.Length - 1) / cols + 1].Value);
        x.Hide();
    }

    [Fact]
    public void EigenvectorsSatisfyAvEqualsLambdaV()
    {
        XSheet x = Ui.Start();
        Fill(x, "a1", "2", "b1", "1", "a2", "1", "b2", "2");
        Run(x, "($d1)=mxeigenvector($a1:$b2)\n($d4)=mxeigenvalue($a1:$b2)");
        for (int k = 0; k < 2; k++)
        {
            // Column k of d1:e2 is paired with diagonal entry k of d4:e5, so the checks hold
            // whatever sign or scale each vector has, provided it is a unit vector.
            double v0 = D(x, k == 0 ? "d1" : "e1"), v1 = D(x, k == 0 ? "d2" : "e2");
            double lambda = D(x, k == 0 ? "d4" : "e5");
            Assert.Equal(1, v0 * v0 + v1 * v1, 9);
            Assert.Equal(lambda * v0, 2 * v0 + 1 * v1, 9);
            Assert.Equal(lambda * v1, 1 * v0 + 2 * v1, 9);
        }
        x.Hide();
    }

    [Theory]
    [InlineData("mxinverse($a1:$b2)", "ERROR")]          // singular
    [InlineData("mxadd($a1:$b2,$a1:$a2)", "ERROR Matrix")]
    [InlineData("mxmul($a1:$b2,$a1:$b3)", "ERROR Matrix")]
    [InlineData("mxdet(a1)", "ERROR Range")]
    public void MatrixErrors(string call, string expected)
    {
        XSheet x = Ui.Start();
        // [[1,2],[2,4]] has determinant 1*4-2*2 = 0, making it singular; $a1:$a2 is 2x1, not 2x2,
        // and $a1:$b3 has 3 rows where 2 are needed.
        Fill(x, "a1", "1", "b1", "2", "a2", "2", "b2", "4");
        Run(x, "($e1)=" + call);
        Assert.Equal(expected, V(x, "e1"));
        x.Hide();
    }

    [Fact]
    public void SheetFunctionsChangeTabsAndGrids()
    {
        XSheet x = Ui.Start();
        TabControl tabs = Ui.Get<TabControl>(x, "tabcontrol");
        Ui.Grid(x, 1)[0, 0].Value = "two";
        Ui.Grid(x, 2)[0, 0].Value = "three";
        Run(x,
            "{1}($a1)=insertafter(\"Data\")\n" +
            "{Data}($b1)=5\n" +
            "{1}($a2)=insertbefore(\"\")\n" +
            "{Sheet 3}($a1)=delete()\n" +
            "{Sheet 2}($a1)=rename(\"Last\")\n" +
            "{Last}($a1)=swap(\"Sheet 1\")\n" +
            "{Data}($a1)=clear()\n");
        // The order is traced as follows. Insertafter on sheet 1 gives S1, Data, S2, S3.
        // Insertbefore with an empty name puts the tab titled Sheet 5 first. Deleting Sheet 3
        // leaves four tabs, and Sheet 2 is renamed Last. The swap leaves the tab order unchanged.
        Assert.Equal(new[] { "Sheet 5", "Sheet 1", "Data", "Last" },
            new[] { tabs.TabPages[0].Text, tabs.TabPages[1].Text, tabs.TabPages[2].Text, tabs.TabPages[3].Text });
        DataGridView[] grid = Ui.Get<DataGridView[]>(x, "grid");
        Assert.Equal(4, grid.Length);
        // Each entry of the grid array must be the control shown on the tab at the same index.
        for (int i = 0; i < 4; i++) Assert.Same(tabs.TabPages[i].Controls[0], grid[i]);
        Assert.Equal(new[] { "", "" }, new[] { "" + grid[0][0, 1].Value, "" + grid[1][0, 1].Value }); // no "DONE"
        // After the swap, the tab titled Sheet 1 shows Sheet 2's "two", and Last's a1 is empty.
        Assert.Equal("two", "" + grid[1][0, 0].Value);  // swapped
        Assert.Equal("", "" + grid[3][0, 0].Value);
        // b1 of Data had been set to 5 before clear() emptied it.
        Assert.Equal("", "" + grid[2][1, 0].Value);     // cleared
        x.Hide();
    }

    [Theory]
    [InlineData("($a1)=insertafter(\"Sheet 2\")", "ERROR Dup Sheet")]
    [InlineData("($a1)=rename(\"a-b\")", "ERROR SheetName")]
    [InlineData("($a1)=swap(\"nosuch\")", "ERROR Sheet")]
    [InlineData("($a1)=delete()\n($a1)=delete()\n{1}($a1)=delete()", "ERROR 1 Sheet")]
    public void SheetFunctionErrors(string script, string expected)
    {
        XSheet x = Ui.Start();
        Run(x, script);
        // Three sheets allow two deletions; the third would remove the last sheet, and the refusal
        // is expected in a1 of the sheet left at index 0.
        Assert.Equal(expected, V(x, "a1"));
        x.Hide();
    }
}
