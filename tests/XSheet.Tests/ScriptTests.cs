using System;
using System.Windows.Forms;
using Xunit;
using Xunit.Abstractions;

public class ScriptTests
{
    readonly ITestOutputHelper o;
    public ScriptTests(ITestOutputHelper o) { this.o = o; }

    [Fact]
    public void Probe()
    {
        XSheet x = Ui.Start();
        string[] lines = System.IO.File.ReadAllLines("/tmp/h6/probe.txt");
        foreach (string l in lines)
        {
            if (l.Length == 0) continue;
            DataGridView g = Ui.Grid(x, 0);
            for (int c = 0; c < 6; c++) for (int r = 0; r < 6; r++) g[c, r].Value = null;
            string[] pre = l.Split('|');
            for (int k = 0; k < pre.Length - 1; k++) { string[] kv = pre[k].Split('='); int[] cell = (int[])Ui.Call(x, "getCell", kv[0]); g[cell[0], cell[1]].Value = kv[1]; }
            string res;
            try
            {
                Ui.Set(x, "sheetdata", new System.Collections.Hashtable());
                res = (string)Ui.Call(x, "execute", pre[pre.Length - 1], 1, true);
            }
            catch (Exception e) { res = "EXC " + e.GetType().Name + " " + e.Message; }
            string cells = "";
            for (int r = 0; r < 3; r++) { for (int c = 0; c < 6; c++) cells += "[" + g[c, r].Value + "]"; cells += " / "; }
            o.WriteLine(l + "  =>  " + res + "  :: " + cells);
        }
        x.Hide();
    }
}
