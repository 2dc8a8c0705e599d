using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Xunit;

// Jobs 10 Fill, 11 Sheet management, 20 Currency, 21 Options, and the text prompt of the tab menu.
public class DialogTests
{
    // Ui.Modal, keeping the dialogs answered for End to dispose.
    static List<string> Modal(Action trigger, params Action<Form>[] steps)
    {
        // Each step records its form before running it, so that End can dispose every dialog the
        // test answered.
        var kept = new Action<Form>[steps.Length];
        for (int i = 0; i < steps.Length; i++)
        {
            Action<Form> step = steps[i];
            kept[i] = f => { shown.Add(f); step(f); };
        }
        return Ui.Modal(trigger, kept);
    }

    // Hides the window and disposes the dialogs the test answered while their owner is alive:
    // left to the finalizer at the end of the run, a dialog lays out its disposed owner and throws.
    static readonly List<Form> shown = new List<Form>();
    /// <summary>
    /// The list is static and shared by all tests, which is workable because xUnit runs the tests
    /// of one class one after another.
    /// </summary>
    static void End(XSheet x)
    {
        foreach (Form f in shown) f.Dispose();
        shown.Clear();
        x.Hide();
    }

    // ---------------------------------------------------------------- Options (job 21)

    static string SettingsFile { get { return Path.Combine(Application.StartupPath, "Components", "settings.dat"); } }

    [Fact]
    public void OptionsOkAppliesTheDefaultsAndTheNextStartReadsThem()
    {
        XSheet x = Ui.Start();
        try
        {
            Modal(() => Ui.Menu(x, "Tools", "Options").PerformClick(), f =>
            {
                // Controls are found by their current text, so this relies on the default values:
                // 3 sheets, 10 columns and font size 10.
                ComboBox sheets = Ui.Find<ComboBox>(f, "3"), size = Ui.Find<ComboBox>(f, "10");
                sheets.SelectedItem = 4;
                Ui.Enter(sheets);
                Ui.Find<TextBox>(f, "10").Text = "12";              // columns
                // The combo boxes hold int items, so SelectedItem takes an int and not a string.
                size.SelectedItem = 14;                             // font size (int items)
                Ui.Enter(size);
                Ui.Find<TextBox>(f, "Sheet 1").Text = "Data";
                Ui.Find<Button>(f, "OK").PerformClick();
            });
            object settings = Ui.Get(x, "settings");
            Assert.Equal(4, Ui.Get<int>(settings, "sheets"));
            Assert.Equal(12, Ui.Get<int>(settings, "columns"));
            Assert.Equal(14f, Ui.Get<float>(settings, "fontsize"));
            Assert.True(Ui.Get<bool>(settings, "modified"));
            Assert.False(Ui.Get<Form>(x, "optionsframe").Visible);

            // What the Closing handler does when settings.modified is set, then the next start.
            Ui.Call(x, "saveSettings");
            End(x);
            // A new start reads the settings file written above; the finally block deletes it so
            // that other tests start from the defaults.
            XSheet next = Ui.Start();
            Assert.Equal(new[] { "Data", "Sheet 2", "Sheet 3", "Sheet 4" }, Ui.Tabs(next));
            Assert.Equal(12, Ui.Grid(next, 0).ColumnCount);
            End(next);
        }
        finally { File.Delete(SettingsFile); End(x); }
    }

    [Fact]
    public void OptionsStartFromTheSavedSettings()
    {
        XSheet x = Ui.Start();
        object settings = Ui.Get(x, "settings");
        Ui.Set(settings, "sheets", 5);
        Ui.Set(settings, "fontsize", 12f);
        string sheets = null, size = null;
        Modal(() => Ui.Menu(x, "Tools", "Options").PerformClick(), f =>
        {
            List<ComboBox> boxes = Ui.Controls<ComboBox>(f);
            // The combo boxes come in the order sheets, second box, then font size.
            sheets = boxes[0].Text;
            size = boxes[2].Text;
            Ui.Find<Button>(f, "Cancel").PerformClick();
        });
        Assert.Equal("5", sheets);
        Assert.Equal("12", size);
        // Cancel leaves the settings unchanged and unmarked.
        Assert.False(Ui.Get<bool>(settings, "modified"));
        End(x);
    }

    [Fact]
    public void OptionsRefuseSizesOutOfRangeAndKeepTheSettings()
    {
        XSheet x = Ui.Start();
        object before = Ui.Get(x, "settings");
        var messages = new List<string>();
        Modal(() => Ui.Menu(x, "Tools", "Options").PerformClick(), f =>
        {
            Ui.Find<TextBox>(f, "10").Text = "5";
            Ui.Find<Button>(f, "OK").PerformClick();
            // The first refused OK leaves the text at "5", so the box is now found by that text.
            Ui.Find<TextBox>(f, "5").Text = "10";
            Ui.Find<TextBox>(f, "100").Text = "20000";
            Ui.Find<Button>(f, "OK").PerformClick();
            Assert.True(f.Visible);
            Ui.Find<Button>(f, "Cancel").PerformClick();
        }, box => { messages.Add(Ui.Texts(box)); box.Close(); },
           box => { messages.Add(Ui.Texts(box)); box.Close(); });
        Assert.Contains("between 10 and 256", messages[0]);
        Assert.Contains("between 100 and 10,000", messages[1]);
        // A refused OK neither replaces nor marks the settings object.
        Assert.Same(before, Ui.Get(x, "settings"));
        Assert.False(Ui.Get<bool>(before, "modified"));
        End(x);
    }

    // ---------------------------------------------------------------- Currency (job 20)

    // Starts stubs/ratesserver.py on a free port of 127.0.0.1 and points Mono's WebClient at it
    // through the http_proxy setting, as `http_proxy=http://127.0.0.1:PORT mono XSheet.exe` does.
    sealed class RatesServer : IDisposable
    {
        readonly Process p;
        public readonly string Rates;
        public RatesServer([CallerFilePath] string here = "")
        {
            // The stubs folder is found from this source file's path, two folders up, so the test
            // does not depend on its working folder.
            string stubs = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here), "..", "..", "stubs"));
            // The server reads a temporary copy, so a test can rewrite the rates without touching
            // the original file.
            Rates = Path.GetTempFileName();
            File.Copy(Path.Combine(stubs, "rates.txt"), Rates, true);
            // Port 0 lets the system pick a free port; the server reports the port it chose on its
            // first line of output.
            p = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(stubs, "ratesserver.py") + "\" 0 \"" + Rates + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            string first = p.StandardOutput.ReadLine();   // "PORT <n>" once it listens
            Proxy("http://127.0.0.1:" + first.Split(' ')[1]);
        }
        public static void Proxy(string url)
        {
            Environment.SetEnvironmentVariable("http_proxy", url);
            // The default proxy is rebuilt so that later requests use the new http_proxy value.
            WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
        }
        public void Dispose() { p.Kill(); p.WaitForExit(); p.Dispose(); File.Delete(Rates); }
    }

    static Dictionary<string, string> Prices(DataGridView table)
    {
        var d = new Dictionary<string, string>();
        // Rows are keyed by the symbol in column 0 and hold the price text of column 2; the last
        // grid row is not read.
        for (int i = 0; i < table.RowCount - 1; i++) d["" + table[0, i].Value] = "" + table[2, i].Value;
        return d;
    }

    [Fact]
    public void CurrencyShowsTheServedRatesInBothDirectionsAndTheScriptFunctionUsesThem()
    {
        using (var server = new RatesServer())
        {
            XSheet x = Ui.Start();
            Dictionary<string, string> usd = null, perUnit = null, perBase = null, reloaded = null;
            Modal(() => Ui.Menu(x, "Tools", "Currency").PerformClick(), f =>
            {
                DataGridView table = Ui.Controls<DataGridView>(f)[0];
                usd = Prices(table);
                Ui.Controls<ComboBox>(f)[0].SelectedItem = "EUR";
                Ui.Find<Button>(f, "Calculate").PerformClick();
                perUnit = Prices(table);
                Ui.Find<RadioButton>(f, "Units per base currency").Checked = true;
                perBase = Prices(table);
                // The GBP rate goes from 1.25 to 1.35, and NOK is added ahead of the "#end#" line,
                // which gives 10 symbols after Reload.
                File.WriteAllText(server.Rates, File.ReadAllText(server.Rates).Replace("GBP~British Pound~1.25", "GBP~British Pound~1.35")
                    .Replace("#end#", "NOK~Norwegian Krone~0.09\n#end#"));
                Ui.Find<Button>(f, "Reload").PerformClick();
                reloaded = Prices(table);
                // the base list holds the reloaded symbols and keeps the chosen base
                Assert.Contains("NOK", Ui.Controls<ComboBox>(f)[0].Items.Cast<object>());
                Assert.Equal("EUR", Ui.Controls<ComboBox>(f)[0].SelectedItem);
                f.Close();
            });
            Assert.Equal(9, usd.Count);
            Assert.Equal(10, reloaded.Count);
            Assert.Equal("1", usd["USD"]);
            Assert.Equal("1.25", usd["GBP"]);
            Assert.Equal("1", perUnit["EUR"]);
            // With EUR at 1.08 USD and GBP at 1.25 USD, 1.25 / 1.08 = 1.1574...
            Assert.StartsWith("1.1574", perUnit["GBP"]);     // euros for one pound
            // 1.08 / 1.25 = 0.864.
            Assert.Equal("0.864", perBase["GBP"]);           // pounds for one euro
            Assert.Equal("1.08", perBase["USD"]);
            Assert.Equal("0.8", reloaded["GBP"]);            // 1.08 / 1.35, still per euro

            Ui.Set(x, "script", "($A1)=currency(10,usd,eur)\n($A2)=currency(5,gbp,gbp)");
            Ui.Call(x, "run");
            // 10 × 1.08 = 10.8; a conversion from a currency to itself gives the amount back
            // unchanged.
            Assert.Equal("10.8", Ui.V(Ui.Grid(x, 0), 0, 0));
            Assert.Equal("5", Ui.V(Ui.Grid(x, 0), 0, 1));
            End(x);
        }
    }

    [Fact]
    public void CurrencySortsByColumnAndCalculateKeepsEachPriceWithItsSymbol()
    {
        using (new RatesServer())
        {
            XSheet x = Ui.Start();
            string[] desc = null, asc = null;
            Dictionary<string, string> after = null;
            Modal(() => Ui.Menu(x, "Tools", "Currency").PerformClick(), f =>
            {
                DataGridView table = Ui.Controls<DataGridView>(f)[0];
                Action clickPrice = () => Ui.Call(table, "OnColumnHeaderMouseClick",
                    new DataGridViewCellMouseEventArgs(2, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
                // The first click on the price column sorts it descending, so GBP is first and JPY
                // last; the second click reverses the order.
                clickPrice();
                desc = new[] { "" + table[0, 0].Value, "" + table[0, 8].Value };
                clickPrice();
                asc = new[] { "" + table[0, 0].Value, "" + table[0, 8].Value };
                Ui.Controls<ComboBox>(f)[0].SelectedItem = "GBP";
                Ui.Find<Button>(f, "Calculate").PerformClick();
                after = Prices(table);
                f.Close();
            });
            Assert.Equal(new[] { "GBP", "JPY" }, desc);
            Assert.Equal(new[] { "JPY", "GBP" }, asc);
            Assert.Equal("1", after["GBP"]);
            // With GBP as the base, USD costs 1 / 1.25 = 0.8, which shows that each price stayed
            // with its symbol after the sort.
            Assert.Equal("0.8", after["USD"]);
            End(x);
        }
    }

    [Fact]
    public void CurrencyFunctionWithoutTheRatesServerGivesItsError()
    {
        RatesServer.Proxy("http://127.0.0.1:9");   // nothing listens there
        try
        {
            XSheet x = Ui.Start();
            Ui.Set(x, "script", "($A1)=currency(1,usd,eur)");
            Ui.Call(x, "run");
            // When no rates can be fetched, the cell gets this error text and the script does not
            // throw.
            Assert.Equal("ERROR CurrNull", Ui.V(Ui.Grid(x, 0), 0, 0));
            End(x);
        }
        finally { RatesServer.Proxy(null); }
    }

    // ---------------------------------------------------------------- Sheet management (job 11)

    // Opens Edit > Sheet, lets set choose the operation, and presses OK. The dialog's combo boxes
    // come in the order sheet, insert where, insert sheet, move where, move sheet, swap, copy.
    static List<string> SheetOp(XSheet x, Action<Form, List<ComboBox>, TextBox> set, params Action<Form>[] more)
    {
        var steps = new List<Action<Form>>();
        steps.Add(f =>
        {
            set(f, Ui.Controls<ComboBox>(f), Ui.Controls<TextBox>(f)[0]);
            Ui.Find<Button>(f, "OK").PerformClick();
            // A refused OK leaves the dialog open; Cancel then closes it so that Modal can return.
            if (f.Visible) Ui.Find<Button>(f, "Cancel").PerformClick();
        });
        steps.AddRange(more);
        // The returned list has one entry per form shown, so the entries after the first come from
        // message boxes.
        return Modal(() => Ui.Menu(x, "Edit", "Sheet").PerformClick(), steps.ToArray());
    }

    [Fact]
    public void SheetDialogInsertsMovesCopiesSwapsRenamesClearsAndDeletes()
    {
        XSheet x = Ui.Start();
        Ui.Grid(x, 0)[0, 0].Value = "one";
        Ui.Grid(x, 2)[0, 0].Value = "three";

        SheetOp(x, (f, c, name) => { name.Text = "Data"; c[1].SelectedItem = "Before"; c[2].SelectedItem = "Sheet 2"; });
        Assert.Equal(new[] { "Sheet 1", "Data", "Sheet 2", "Sheet 3" }, Ui.Tabs(x));

        SheetOp(x, (f, c, name) => { Ui.Find<RadioButton>(f, "Move").Checked = true; c[0].SelectedItem = "Sheet 3"; c[3].SelectedItem = "Before"; c[4].SelectedItem = "Sheet 1"; });
        Assert.Equal(new[] { "Sheet 3", "Sheet 1", "Data", "Sheet 2" }, Ui.Tabs(x));
        // Grid 0 now holds the moved sheet's cells, so the grids are reordered along with the
        // tabs.
        Assert.Equal("three", Ui.V(Ui.Grid(x, 0), 0, 0));

        SheetOp(x, (f, c, name) => { Ui.Find<RadioButton>(f, "Copy").Checked = true; name.Text = "Copy1"; c[6].SelectedItem = "Sheet 1"; });
        Assert.Equal(new[] { "Sheet 3", "Sheet 1", "Copy1", "Data", "Sheet 2" }, Ui.Tabs(x));
        Assert.Equal("one", Ui.V(Ui.Grid(x, 2), 0, 0));

        SheetOp(x, (f, c, name) => { Ui.Find<RadioButton>(f, "Swap").Checked = true; c[0].SelectedItem = "Copy1"; c[5].SelectedItem = "Sheet 2"; });
        // Swap exchanges the contents of Copy1 and Sheet 2: grid 2 becomes empty and grid 4 gets
        // "one".
        Assert.Equal("", Ui.V(Ui.Grid(x, 2), 0, 0));
        Assert.Equal("one", Ui.V(Ui.Grid(x, 4), 0, 0));

        SheetOp(x, (f, c, name) => { Ui.Find<RadioButton>(f, "Rename").Checked = true; name.Text = "Totals"; c[0].SelectedItem = "Data"; });
        Assert.Equal(new[] { "Sheet 3", "Sheet 1", "Copy1", "Totals", "Sheet 2" }, Ui.Tabs(x));

        SheetOp(x, (f, c, name) => { Ui.Find<RadioButton>(f, "Clear").Checked = true; c[0].SelectedItem = "Sheet 3"; });
        Assert.Equal("", Ui.V(Ui.Grid(x, 0), 0, 0));

        SheetOp(x, (f, c, name) => { Ui.Find<RadioButton>(f, "Delete").Checked = true; c[0].SelectedItem = "Sheet 1"; });
        Assert.Equal(new[] { "Sheet 3", "Copy1", "Totals", "Sheet 2" }, Ui.Tabs(x));
        // Delete shrinks the grid array along with the tabs.
        Assert.Equal(4, Ui.Get<DataGridView[]>(x, "grid").Length);
        End(x);
    }

    [Fact]
    public void SheetDialogRefusesDuplicateAndMissingNames()
    {
        XSheet x = Ui.Start();
        var messages = new List<string>();
        Action<Form> note = box => { messages.Add(Ui.Texts(box)); box.Close(); };
        SheetOp(x, (f, c, name) => name.Text = "Sheet 2", note);
        SheetOp(x, (f, c, name) => { Ui.Find<RadioButton>(f, "Rename").Checked = true; name.Text = "Sheet 3"; }, note);
        SheetOp(x, (f, c, name) => { Ui.Find<RadioButton>(f, "Copy").Checked = true; name.Text = ""; }, note);
        Assert.Contains("already exists", messages[0]);
        Assert.Contains("already exists", messages[1]);
        Assert.Contains("has to be specified", messages[2]);
        Assert.Equal(new[] { "Sheet 1", "Sheet 2", "Sheet 3" }, Ui.Tabs(x));
        End(x);
    }

    [Fact]
    public void SheetDialogMovesASheetAfterTheLast()
    {
        XSheet x = Ui.Start();
        var seen = SheetOp(x, (f, c, name) => { Ui.Find<RadioButton>(f, "Move").Checked = true; c[0].SelectedItem = "Sheet 1"; c[3].SelectedItem = "After"; c[4].SelectedItem = "Sheet 3"; });
        // Only the dialog itself was shown, so the move needed no message box.
        Assert.Single(seen);
        Assert.False(Ui.Get<Form>(x, "sheetframe").Visible);
        Assert.Equal(new[] { "Sheet 2", "Sheet 3", "Sheet 1" }, Ui.Tabs(x));
        End(x);
    }

    [Fact]
    public void SheetDialogRefusesAMoveAgainstTheNameOrder()
    {
        XSheet x = Ui.Start();
        var seen = SheetOp(x, (f, c, name) => { Ui.Find<RadioButton>(f, "Move").Checked = true; c[0].SelectedItem = "Sheet 1"; c[3].SelectedItem = "Before"; c[4].SelectedItem = "Sheet 3"; },
            box => box.Close());
        Assert.Contains("Move before has to be later in name ordering", seen[1]);
        Assert.Equal(new[] { "Sheet 1", "Sheet 2", "Sheet 3" }, Ui.Tabs(x));
        End(x);
    }

    [Fact]
    public void SheetDialogKeepsTheOnlySheet()
    {
        XSheet x = Ui.Start();
        SheetOp(x, (f, c, name) => { Ui.Find<RadioButton>(f, "Delete").Checked = true; c[0].SelectedItem = "Sheet 1"; });
        SheetOp(x, (f, c, name) => { Ui.Find<RadioButton>(f, "Delete").Checked = true; c[0].SelectedItem = "Sheet 2"; });
        var seen = SheetOp(x, (f, c, name) => { Ui.Find<RadioButton>(f, "Delete").Checked = true; c[0].SelectedItem = "Sheet 3"; },
            box => box.Close());
        // Deleting the last remaining sheet is refused with a message.
        Assert.Contains("could not be removed", seen[1]);
        Assert.Equal(new[] { "Sheet 3" }, Ui.Tabs(x));
        Assert.Single(Ui.Get<DataGridView[]>(x, "grid"));
        End(x);
    }

    // ---------------------------------------------------------------- Text prompt of the tab menu

    [Fact]
    public void PromptHandsItsTextToTheCallerAndRefusesAnEmptyText()
    {
        XSheet x = Ui.Start();
        Form prompt = Ui.Get<Form>(x, "prompt");
        var seen = new List<string>();
        DialogResult result = DialogResult.None;
        Modal(() => result = prompt.ShowDialog(), f =>
        {
            TextBox box = Ui.Controls<TextBox>(f)[0];
            box.Text = "";
            Ui.Find<Button>(f, "OK").PerformClick();
            // An empty text is refused, and the prompt stays open.
            seen.Add("" + f.Visible);
            box.Text = "Budget 2";
            Ui.Find<Button>(f, "OK").PerformClick();
        }, box => { seen.Add(Ui.Texts(box)); box.Close(); });
        Assert.Contains("Argument required", seen[0]);
        Assert.Equal("True", seen[1]);
        Assert.Equal(DialogResult.OK, result);
        // The accepted text is handed to the caller through the prompt form's Name.
        Assert.Equal("Budget 2", prompt.Name);
        End(x);
    }

    // ---------------------------------------------------------------- Fill (job 10)

    static void Fill(XSheet x, string direction, string xstep, string ystep, string start)
    {
        Modal(() => Ui.Menu(x, "Edit", "Fill").PerformClick(), f =>
        {
            Ui.Find<RadioButton>(f, direction).Checked = true;
            List<TextBox> boxes = Ui.Controls<TextBox>(f);
            List<CheckBox> checks = Ui.Controls<CheckBox>(f);
            // A null value leaves its check box off; the boxes come in the order x step, y step,
            // start value.
            checks[0].Checked = xstep != null; boxes[0].Text = xstep;
            checks[1].Checked = ystep != null; boxes[1].Text = ystep;
            checks[2].Checked = start != null; boxes[2].Text = start;
            Ui.Find<Button>(f, "OK").PerformClick();
            if (f.Visible) Ui.Find<Button>(f, "Cancel").PerformClick();
        });
    }

    [Fact]
    public void FillWritesTheSeriesOverTheSelectionAndUndoTakesItBack()
    {
        XSheet x = Ui.Start();
        DataGridView g = Ui.Grid(x, 0);
        Ui.Select(g, 1, 1, 3, 4);                      // B2:D5
        Fill(x, "Down", "10", "2", "1");
        // Row 2 from start 1 with x step 10 gives 1, 11, 21; column B with y step 2 gives 3, 5, 7.
        Assert.Equal(new[] { "1", "11", "21" }, new[] { Ui.V(g, 1, 1), Ui.V(g, 2, 1), Ui.V(g, 3, 1) });
        Assert.Equal(new[] { "3", "5", "7" }, new[] { Ui.V(g, 1, 2), Ui.V(g, 1, 3), Ui.V(g, 1, 4) });
        // D5 = 1 + 2 × 10 + 3 × 2 = 27.
        Assert.Equal("27", Ui.V(g, 3, 4));
        // Cells outside B2:D5 are left untouched.
        Assert.Equal("", Ui.V(g, 1, 5));
        Assert.Equal("", Ui.V(g, 4, 1));

        Ui.Menu(x, "Edit", "Undo").PerformClick();
        Assert.Equal("", Ui.V(g, 1, 1));
        Assert.Equal("", Ui.V(g, 3, 4));
        End(x);
    }

    [Fact]
    public void FillUpAndLeftStartFromTheLastCellOfTheSelection()
    {
        XSheet x = Ui.Start();
        DataGridView g = Ui.Grid(x, 0);
        g[0, 3].Value = "2.5";
        Ui.Select(g, 0, 0, 0, 3);                      // A1:A4, seed in A4
        // Going up from the seed 2.5 with y step 1 gives 3.5, 4.5 and 5.5.
        Fill(x, "Up", null, "1", null);
        Assert.Equal(new[] { "5.5", "4.5", "3.5", "2.5" }, new[] { Ui.V(g, 0, 0), Ui.V(g, 0, 1), Ui.V(g, 0, 2), Ui.V(g, 0, 3) });

        Ui.Select(g, 1, 5, 3, 5);                      // B6:D6, seed given for D6
        // The start value 0 is given for D6, and each step left adds the x step of -5.
        Fill(x, "Left", "-5", null, "0");
        Assert.Equal(new[] { "-10", "-5", "0" }, new[] { Ui.V(g, 1, 5), Ui.V(g, 2, 5), Ui.V(g, 3, 5) });
        End(x);
    }

    [Fact]
    public void FillLeavesTheSheetAloneForATextSeedOrABadStep()
    {
        XSheet x = Ui.Start();
        DataGridView g = Ui.Grid(x, 0);
        g[0, 0].Value = "name";
        Ui.Select(g, 0, 0, 0, 2);
        // With no start value given, the seed is the text "name", which is not a number, so
        // nothing is written.
        Fill(x, "Down", null, "1", null);
        Assert.Equal(new[] { "name", "", "" }, new[] { Ui.V(g, 0, 0), Ui.V(g, 0, 1), Ui.V(g, 0, 2) });
        // A y step that is not a number is refused just the same, and the sheet is left unchanged.
        Fill(x, "Down", null, "x", "1");
        Assert.Equal(new[] { "name", "", "" }, new[] { Ui.V(g, 0, 0), Ui.V(g, 0, 1), Ui.V(g, 0, 2) });
        End(x);
    }
}
