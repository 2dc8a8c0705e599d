/*
 * Opens the Help menu's Contents and About windows and checks what they show. The topic tree,
 * split container and text boxes are fields of the main window x, read by name while the help
 * window is open. The Contents test opens every topic but Function Reference and checks that the
 * text box sits in the split's right panel and starts with that topic's title. The About test
 * presses License twice, widening the box to 600 to show the notice and narrowing it back to 300.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class HelpAboutTests
{
    /// <summary>A submenu item of the main window's menu bar, found by the captions.</summary>
    [Fact]
    public void HelpContentsShowsTopicTreeAndOpensEachTopicPage()
    {
        XSheet x = Ui.Start();
        var pages = new List<string>();
        string afterRoot = null;
        Ui.Modal(() => Ui.Menu(x, "Help", "Contents").PerformClick(), f =>
        {
            TreeView tree = Ui.Get<TreeView>(x, "tree");
            SplitContainer split = Ui.Get<SplitContainer>(x, "split");
            RichTextBox docbox = Ui.Get<RichTextBox>(x, "docbox");
            foreach (TreeNode n in tree.Nodes[0].Nodes)
            {
                if (n.Text == "Function Reference") continue;
                tree.SelectedNode = n;
                // each page is shown in the text box and opens with its own title
                pages.Add(split.Panel2.Controls.Contains(docbox) + "|" + n.Text + "|" + docbox.Text.Split('\n')[0]);
            }
            // the XSS root names no page: the current one stays
            tree.SelectedNode = tree.Nodes[0];
            afterRoot = docbox.Text.Split('\n')[0];
            f.Close();
        });
        // Twelve topics besides Function Reference are opened.
        Assert.Equal(12, pages.Count);
        foreach (string p in pages)
        {
            string[] s = p.Split('|');
            Assert.Equal("True|" + s[1], s[0] + "|" + s[2]);
        }
        // Examples, the last topic the loop opened, stays shown after the root is selected.
        Assert.Equal("Examples", afterRoot);
        x.Hide();
    }

    [Fact]
    public void AboutShowsBoxWithLogoAndLicenseShowsAndHidesNotice()
    {
        XSheet x = Ui.Start();
        var seen = new List<string>();
        bool logo = false;
        Ui.Modal(() => Ui.Menu(x, "Help", "About XSheet").PerformClick(), f =>
        {
            logo = f.Controls.OfType<PictureBox>().Any(p => p.Image != null);
            Button license = Ui.Find<Button>(f, "License");
            RichTextBox lbox = Ui.Get<RichTextBox>(x, "lbox");
            license.PerformClick();
            // The license box must fit inside the widened client area, and the button's caption
            // changes to show it can close again.
            seen.Add(f.Width + " " + (lbox.Right <= f.ClientSize.Width) + " " + license.Text);
            seen.Add(lbox.Text.Split('\n')[0]);
            license.PerformClick();
            seen.Add(f.Width + " " + license.Text);
            f.Close();
        });
        Assert.True(logo);
        Assert.Equal(new[] { "600 True License <<", "XSheet.NET is licensed under GPL.", "300 License" }, seen);
        x.Hide();
    }
}
