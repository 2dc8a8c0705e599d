/*
 * Checks the main window as Ui.Start builds it. It expects a five-item menu bar, a visible toolbar
 * at least as wide as the primary screen and a formula box over 500 pixels wide. It also expects
 * three default sheets, toolbar controls lying inside the client area without overlapping, and a
 * one-line script landing in its cell.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

public class StartTests
{
    [Fact]
    public void MainWindowHasMenuToolbarFormulaBoxAndDefaultSheets()
    {
        XSheet x = Ui.Start();
        Assert.Equal(new[] { "File", "Edit", "Insert", "Tools", "Help" },
            new[] { x.MainMenuStrip.Items[0].Text, x.MainMenuStrip.Items[1].Text, x.MainMenuStrip.Items[2].Text,
                    x.MainMenuStrip.Items[3].Text, x.MainMenuStrip.Items[4].Text });
        Panel toolbar = Ui.Get<Panel>(x, "toolpanel");
        Assert.True(toolbar.Visible);
        Assert.True(toolbar.Width >= Screen.PrimaryScreen.Bounds.Width);
        Assert.True(Ui.Get<TextBox>(x, "formulabox").Width > 500);
        Assert.Equal(new[] { "Sheet 1", "Sheet 2", "Sheet 3" }, Ui.Tabs(x));
        Assert.Equal(10, Ui.Grid(x, 0).ColumnCount);
        // Rows[99] carries the header "100", so row headers count from 1.
        Assert.Equal("100", Ui.Grid(x, 2).Rows[99].HeaderCell.Value);
        x.Hide();
    }

    [Fact]
    public void FormattingGroupAndCurrentColumnLieInTheWindowUncovered()
    {
        XSheet x = Ui.Start();
        Panel toolbar = Ui.Get<Panel>(x, "toolpanel");
        var controls = new List<Control>(Ui.Get<Panel[]>(x, "alligns"));
        foreach (string name in new[] { "col_search", "fontbox", "fontsizes", "b_bold", "b_italic", "b_underline", "textcolorbutton", "fillcolorbutton" })
            controls.Add(Ui.Get<Control>(x, name));
        foreach (Control c in controls)
        {
            // Bounds are relative to the toolbar, so they go through screen coordinates to the
            // form's client area.
            Assert.True(x.ClientRectangle.Contains(x.RectangleToClient(toolbar.RectangleToScreen(c.Bounds))), c.Name + c.Text);
            // A control added earlier lies on top.
            foreach (Control other in toolbar.Controls)
                if (toolbar.Controls.GetChildIndex(other) < toolbar.Controls.GetChildIndex(c))
                    Assert.False(other.Bounds.IntersectsWith(c.Bounds), c.Text + " under " + other);
        }
        x.Hide();
    }

    [Fact]
    public void OneLineScriptRunsIntoItsCell()
    {
        XSheet x = Ui.Start();
        Ui.Set(x, "script", "($B2)=1+2*3");
        Ui.Call(x, "run");
        // Upper-case $B2 maps to column 1, row 1, and * binds before +: 1+6 = 7.
        Assert.Equal("7", "" + Ui.Grid(x, 0)[1, 1].Value);
        x.Hide();
    }
}
