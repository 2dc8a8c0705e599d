/*
 * Builds and runs the program's modal dialogs for options, currency rates, sheet management and
 * fill series, plus a text prompt and an error box, all on the XSheet form. Each show method
 * builds its form the first time it is called, keeps it in a field, and then calls ShowDialog, so
 * later openings reuse the same controls and the handlers that capture them. The options dialog
 * passes its controls to an OptionsDialog object, which checks them and applies the result. The
 * currency dialog reads the shared currency list that loadCurrency fills from a web feed. The
 * sheet and fill dialogs act on tabcontrol and grid through the form's sheet and cell helpers, and
 * report bad input through showChildError.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Text;
using System.IO;
using System.Net;

public partial class XSheet : Form {

  /// <summary>
  /// The controls and set0 are filled from settings only while the form is being built, so a later
  /// opening shows the controls as they were last left and does not read settings again.
  /// </summary>
  void showOptionsFrame() {
    if (optionsframe == null) {
      optionsframe = new Form();
      optionsframe.Size = new Size(500, 425);
      optionsframe.Text = "Options";
      optionsframe.MaximizeBox = false;
      optionsframe.FormBorderStyle = FormBorderStyle.FixedDialog;

      // Fills in the controls. The handlers of OptionsDialog edit this clone, and OK hands a
      // copy of it to settings.
      Settings set0 = settings.Clone();
      OptionsDialog optionsDialog = new OptionsDialog();

      var tabctrl = new TabControl();
      tabctrl.SetBounds(5, 5, 480, 350);
      optionsframe.Controls.Add(tabctrl);

      var page0 = new TabPage("Start Up");
      tabctrl.TabPages.Add(page0);

      var colbox = new TextBox();
      var rowbox = new TextBox();
      var sheetbox = new ComboBox();

      // SHEET NAME INTERFACE
      addLabel(page0, new Rectangle(5, 12, 45, 20), "Sheets:");
      sheetbox.SetBounds(55, 10, 50, 20);
      page0.Controls.Add(sheetbox);
      // Items are the numbers 1 to 32, so a count maps to index count - 1: three sheets select
      // index 2, which shows "3". A count outside 1..32 makes the SelectedIndex setter throw.
      for (int a = 0; a < 32; a++) sheetbox.Items.Add(a + 1);
      sheetbox.SelectedIndex = set0.sheets - 1;
      sheetbox.KeyUp += keepSelection;

      // NUMBER OF COLUMNS AND ROWS INTERFACE
      addLabel(page0, new Rectangle(120, 12, 55, 20), "Columns:");
      colbox.SetBounds(175, 10, 50, 20);
      page0.Controls.Add(colbox);
      colbox.Text = "" + set0.columns;

      addLabel(page0, new Rectangle(245, 12, 40, 20), "Rows:");
      rowbox.SetBounds(290, 10, 50, 20);
      page0.Controls.Add(rowbox);
      rowbox.Text = "" + set0.rows;

      // INITIAL SHEET NAMES INTERFACE
      var namegroup = new GroupBox();
      namegroup.SetBounds(5, 40, 200, 275);
      page0.Controls.Add(namegroup);
      namegroup.Text = "Sheet Names";

      var namepanel = new Panel();
      namepanel.SetBounds(5, 15, 190, 255);
      namegroup.Controls.Add(namepanel);
      namepanel.AutoScroll = true;

      // There is one box for each of the 32 possible sheets, so set0.sheetnames needs at least 32
      // entries. Row a sits at y = 5 + 22a, which puts the last row at 687, well below the
      // 255-pixel panel; AutoScroll makes the rest reachable.
      var namesbox = new TextBox[32];
      for (int a = 0; a < namesbox.Length; a++) {
        addLabel(namepanel, new Rectangle(7, 5 + 22 * a, 20, 20), (a + 1) + ":");
        namesbox[a] = new TextBox();
        namesbox[a].SetBounds(30, 5 + a * 22, 130, 20);
        namepanel.Controls.Add(namesbox[a]);
        namesbox[a].Text = set0.sheetnames[a];
      }

      // PER SHEET STYLE INTERFACE
      var stylegroup = new GroupBox();
      stylegroup.Text = "Style";
      stylegroup.SetBounds(215, 40, 250, 275);
      page0.Controls.Add(stylegroup);

      var t_colwidth = new TextBox();
      var t_rowheight = new TextBox();

      addLabel(stylegroup, new Rectangle(5, 17, 80, 20), "Column Width:");
      t_colwidth.SetBounds(85, 15, 35, 20);
      stylegroup.Controls.Add(t_colwidth);
      t_colwidth.Text = "" + set0.colwidth;

      addLabel(stylegroup, new Rectangle(130, 17, 70, 20), "Row Height:");
      t_rowheight.SetBounds(205, 15, 35, 20);
      stylegroup.Controls.Add(t_rowheight);
      t_rowheight.Text = "" + set0.rowheight;

      // TEXT COLOR INTERFACE
      var textR = new TextBox();
      var textG = new TextBox();
      var textB = new TextBox();

      addLabel(stylegroup, new Rectangle(5, 67, 70, 20), "Text Color:");
      addLabel(stylegroup, new Rectangle(80, 47, 40, 17), "Red");
      addLabel(stylegroup, new Rectangle(120, 47, 40, 17), "Green");
      addLabel(stylegroup, new Rectangle(160, 47, 40, 17), "Blue");

      textR.SetBounds(80, 65, 30, 20);
      stylegroup.Controls.Add(textR);
      textR.Text = "" + set0.textcolor.R;

      textG.SetBounds(120, 65, 30, 20);
      stylegroup.Controls.Add(textG);
      textG.Text = "" + set0.textcolor.G;

      textB.SetBounds(160, 65, 30, 20);
      stylegroup.Controls.Add(textB);
      textB.Text = "" + set0.textcolor.B;

      var textP = new Panel();
      textP.SetBounds(200, 55, 40, 30);
      stylegroup.Controls.Add(textP);
      // The panel shows the text colour that the three boxes describe, starting from the saved
      // colour.
      textP.BackColor = set0.textcolor;
      // OptionsDialog's handlers: a hand cursor over the panel, and Click opens a colour dialog
      // that fills the three boxes. The inline handlers below are not hooked.
      textP.MouseEnter += optionsDialog.TextColorMouseEnter;
      textP.MouseLeave += optionsDialog.TextColorMouseLeave;
      textP.Click += optionsDialog.TextColorClick;
      EventHandler textenter = (a, e) => {
        Panel p = (Panel)a;
        p.BackColor = Color.FromArgb(p.BackColor.A, 255 - p.BackColor.R, 255 - p.BackColor.G, 255 - p.BackColor.B);
      };
      EventHandler textleave = (a, e) => {
        Panel p = (Panel)a;
        p.BackColor = Color.FromArgb(p.BackColor.A, 255 - p.BackColor.R, 255 - p.BackColor.G, 255 - p.BackColor.B);
      };
      EventHandler textclick = (a, e) => {
        ColorDialog cd = new ColorDialog();
        if (cd.ShowDialog() == DialogResult.OK) {
          Panel p = (Panel)a;
          p.BackColor = cd.Color;
          textR.Text = "" + cd.Color.R; textG.Text = "" + cd.Color.G; textB.Text = "" + cd.Color.B;
        }
      };
      EventHandler textrgb = (a, e) => {
        int r, g, b;
        if (int.TryParse(textR.Text, out r) && int.TryParse(textG.Text, out g) && int.TryParse(textB.Text, out b) && 0 <= r && r <= 255 && 0 <= g && g <= 255 && 0 <= b && b <= 255) {
          textP.BackColor = Color.FromArgb(r, g, b);
        }
      };
      // All three channel boxes report their edits to the same OptionsDialog handler.
      textR.TextChanged += optionsDialog.TextColorChanged;
      textG.TextChanged += optionsDialog.TextColorChanged;
      textB.TextChanged += optionsDialog.TextColorChanged;

      // CELL COLOR INTERFACE
      var cellR = new TextBox();
      var cellG = new TextBox();
      var cellB = new TextBox();

      addLabel(stylegroup, new Rectangle(5, 117, 70, 20), "Cell Color:");
      addLabel(stylegroup, new Rectangle(80, 97, 40, 17), "Red");
      addLabel(stylegroup, new Rectangle(120, 97, 40, 17), "Green");
      addLabel(stylegroup, new Rectangle(160, 97, 40, 17), "Blue");

      cellR.SetBounds(80, 115, 30, 20);
      stylegroup.Controls.Add(cellR);
      cellR.Text = "" + set0.cellcolor.R;

      cellG.SetBounds(120, 115, 30, 20);
      stylegroup.Controls.Add(cellG);
      cellG.Text = "" + set0.cellcolor.G;

      cellB.SetBounds(160, 115, 30, 20);
      stylegroup.Controls.Add(cellB);
      cellB.Text = "" + set0.cellcolor.B;

      var cellP = new Panel();
      cellP.SetBounds(200, 105, 40, 30);
      stylegroup.Controls.Add(cellP);
      cellP.BackColor = set0.cellcolor;
      // As for the text colour, OptionsDialog's handlers are hooked and the inline ones are not.
      cellP.MouseEnter += optionsDialog.CellColorMouseEnter;
      cellP.MouseLeave += optionsDialog.CellColorMouseLeave;
      cellP.Click += optionsDialog.CellColorClick;
      EventHandler cellenter = (a, e) => {
        Panel p = (Panel)a;
        p.BackColor = Color.FromArgb(p.BackColor.A, 255 - p.BackColor.R, 255 - p.BackColor.G, 255 - p.BackColor.B);
      };

      EventHandler cellleave = (a, e) => {
        Panel p = (Panel)a;
        p.BackColor = Color.FromArgb(p.BackColor.A, 255 - p.BackColor.R, 255 - p.BackColor.G, 255 - p.BackColor.B);
      };

      EventHandler cellclick = (a, e) => {
        ColorDialog cd = new ColorDialog();
        if (cd.ShowDialog() == DialogResult.OK) {
          Panel p = (Panel)a;
          p.BackColor = cd.Color;
          cellR.Text = "" + cd.Color.R; cellG.Text = "" + cd.Color.G; cellB.Text = "" + cd.Color.B;
        }
      };
      EventHandler cellrgb = (a, e) => {
        int r, g, b;
        if (int.TryParse(cellR.Text, out r) && int.TryParse(cellG.Text, out g) && int.TryParse(cellB.Text, out b) && 0 <= r && r <= 255 && 0 <= g && g <= 255 && 0 <= b && b <= 255) {
          cellP.BackColor = Color.FromArgb(r, g, b);
        }
      };
      cellR.TextChanged += optionsDialog.CellColorChanged;
      cellG.TextChanged += optionsDialog.CellColorChanged;
      cellB.TextChanged += optionsDialog.CellColorChanged;

      // FONT SETTING INTERFACE
      var fontbox = new ComboBox();
      var fontsizebox = new ComboBox();
      var fontstylebox = new ComboBox();

      fontbox.SetBounds(5, 145, 100, 20);
      stylegroup.Controls.Add(fontbox);
      // The list holds the font families installed on this machine, in the order the collection
      // returns them.
      InstalledFontCollection installedFontCollection = new InstalledFontCollection();
      for (int a = 0; a < installedFontCollection.Families.Length; a++) {
        fontbox.Items.Add(installedFontCollection.Families[a].Name);
      }
      // A saved font that is not installed falls back to Arial. If Arial is missing too, IndexOf
      // returns -1 and the box is left with no selection.
      if (fontbox.Items.Contains(set0.font)) fontbox.SelectedIndex = fontbox.Items.IndexOf(set0.font);
      else fontbox.SelectedIndex = fontbox.Items.IndexOf("Arial");

      fontsizebox.SetBounds(110, 145, 50, 20);
      stylegroup.Controls.Add(fontsizebox);
      int[] options = { 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24 };
      for (int a = 0; a < options.Length; a++)
        fontsizebox.Items.Add(options[a]);
      // The boxed int is matched against the listed sizes, so a saved size such as 13 matches no
      // item and this new box stays unselected.
      fontsizebox.SelectedItem = (int)set0.fontsize;
      fontsizebox.KeyUp += keepSelection;

      fontstylebox.SetBounds(165, 145, 80, 20);
      stylegroup.Controls.Add(fontstylebox);
      fontstylebox.Items.AddRange(new String[] {"Regular", "Italic", "Bold", "Underline"});
      // Only the four single styles match an item. A combined value such as Bold with Italic
      // prints as "Bold, Italic" and leaves the box unselected.
      fontstylebox.SelectedItem = set0.fontstyle.ToString();

      // ALIGNMENT SETTING INTERFACE
      var aligngroup = new GroupBox();
      aligngroup.SetBounds(10, 175, 85, 90);
      aligngroup.Text = "Alignment";
      stylegroup.Controls.Add(aligngroup);

      // The nine buttons form a 3 by 3 grid whose index is row * 3 + column, so top-left is 0, the
      // centre is 4 and bottom-right is 8. Because they share one GroupBox, checking one unchecks
      // the rest.
      var rb_align = new RadioButton[9];
      for (int a = 0; a < rb_align.Length; a++) {
        rb_align[a] = new RadioButton();
        rb_align[a].Size = new Size(20, 20);
        aligngroup.Controls.Add(rb_align[a]);
      }
      rb_align[0].Location = new Point(10, 15);
      rb_align[1].Location = new Point(35, 15);
      rb_align[2].Location = new Point(60, 15);
      rb_align[3].Location = new Point(10, 40);
      rb_align[4].Location = new Point(35, 40);
      rb_align[5].Location = new Point(60, 40);
      rb_align[6].Location = new Point(10, 65);
      rb_align[7].Location = new Point(35, 65);
      rb_align[8].Location = new Point(60, 65);
      // set0.alignment must lie in 0..8, or the array index throws.
      rb_align[set0.alignment].Checked = true;

      // OptionsDialog checks and applies the settings from these controls.
      optionsDialog.set0 = set0; optionsDialog.colbox = colbox; optionsDialog.rowbox = rowbox; optionsDialog.sheetbox = sheetbox; optionsDialog.names = namesbox;
      optionsDialog.t_colwidth = t_colwidth; optionsDialog.t_rowheight = t_rowheight;
      optionsDialog.textR = textR; optionsDialog.textG = textG; optionsDialog.textB = textB; optionsDialog.textP = textP;
      optionsDialog.cellR = cellR; optionsDialog.cellG = cellG; optionsDialog.cellB = cellB; optionsDialog.cellP = cellP;
      optionsDialog.fontbox = fontbox; optionsDialog.fontsizebox = fontsizebox; optionsDialog.fontstylebox = fontstylebox;
      optionsDialog.rb_align = rb_align; optionsDialog.sheet0 = this;

      // OK AND CANCEL BUTTONS
      Button cancel = new Button(), ok = new Button();
      cancel.SetBounds(360, 365, 60, 25);
      cancel.Text = "Cancel";
      optionsframe.Controls.Add(cancel);
      ok.SetBounds(425, 365, 60, 25);
      ok.Text = "OK";
      optionsframe.Controls.Add(ok);

      // A form shown with ShowDialog is hidden on Close and not disposed, so the next
      // showOptionsFrame call reuses it.
      cancel.Click += (a, e) => { optionsframe.Close(); };
      ok.Click += optionsDialog.ApplySettings;
      // Not hooked: OptionsDialog.ApplySettings above has the fuller checks and marks the settings
      // modified.
      // Checks run in order, and the first failure shows an error and returns with the dialog
      // still open. settings is replaced only after every field has passed.
      EventHandler okinline = (o, e) => {
        int n;
        Settings set = new Settings();

        if (int.TryParse(colbox.Text, out n) && n >= 0 && n <= 256) {
          set.columns = n;
        } else {
          showChildError("Number of columns is invalid.");
          return;
        }

        if (int.TryParse(rowbox.Text, out n) && n >= 0 && n <= 4096) {
          set.rows = n;
        } else {
          showChildError("Number of rows is invalid.");
          return;
        }

        for (int a = 0; a < set.sheetnames.Length; a++)
          set.sheetnames[a] = namesbox[a].Text;

        int w, h;
        string w_val = t_colwidth.Text, h_val = t_rowheight.Text;
        if (!int.TryParse(w_val, out w) || w < 0 || w > 2055) {
          showChildError("Column width value is invalid.");
          return;
        }

        if (!int.TryParse(h_val, out h) || h < 0 || h > 2055) {
          showChildError("Row height value is invalid.");
          return;
        }

        set.colwidth = (ushort)w;
        set.rowheight = (ushort)h;

        int r, g, b;
        string rval = textR.Text, gval = textG.Text, bval = textB.Text;
        if (int.TryParse(rval, out r) && int.TryParse(gval, out g) && int.TryParse(bval, out b)) {
          if (0 <= r && r <= 255 && 0 <= g && g <= 255 && 0 <= b && b <= 255) {
            set.textcolor = Color.FromArgb(r, g, b);
          } else {
            showChildError("Text color value is out of range.");
            return;
          }
        } else {
          showChildError("Text color value is invalid.");
          return;
        }

        int c_r, c_g, c_b;
        string c_rval = cellR.Text, c_gval = cellG.Text, c_bval = cellB.Text;
        if (int.TryParse(c_rval, out c_r) && int.TryParse(c_gval, out c_g) && int.TryParse(c_bval, out c_b)) {
          if (0 <= c_r && c_r <= 255 && 0 <= c_g && c_g <= 255 && 0 <= c_b && c_b <= 255) {
            set.cellcolor = Color.FromArgb(c_r, c_g, c_b);
          } else {
            showChildError("Cell color value is out of range.");
            return;
          }
        } else {
          showChildError("Cell color value is invalid.");
          return;
        }

        if (fontbox.SelectedItem != null) {
          set.font = (string)fontbox.SelectedItem;
        } else {
          showChildError("Font for the sheet has to be selected.");
          return;
        }

        if (fontstylebox.SelectedItem != null) {
          set.fontstyle = FontStyle.Regular;
          switch ((string)fontstylebox.SelectedItem) {
            case "Regular": set.fontstyle = FontStyle.Regular; break;
            case "Italic": set.fontstyle = FontStyle.Italic; break;
            case "Bold": set.fontstyle = FontStyle.Bold; break;
            case "Underline": set.fontstyle = FontStyle.Underline; break;
          }
        } else {
          showChildError("Font style for the sheet has to be selected.");
          return;
        }

        if (fontsizebox.SelectedItem != null) {
          set.fontsize = (int)fontsizebox.SelectedItem;
        } else {
          showChildError("Font size for the sheet has to be selected.");
          return;
        }

        set.alignment = 0;
        for (int a = 0; a < rb_align.Length; a++) {
          if (rb_align[a].Checked) set.alignment = a;
        }

        settings = set;
        optionsframe.Close();
      };
    }
    // The call blocks until the dialog closes. It runs on every call, including the first, right
    // after the form is built.
    optionsframe.ShowDialog();
  }

  void showCurrencyFrame() {
    if (currframe == null) {
      // The list is loaded only when it is missing or empty. If loading fails, the table is built
      // from whatever loadCurrency managed to add, which may be nothing.
      if (currency == null || currency.Count == 0) loadCurrency();

      currframe = new Form();
      currframe.Size = new Size(500, 500);
      currframe.Text = "Currency";
      currframe.MinimumSize = new Size(500, 500);
      currframe.MaximumSize = new Size(500, 1000);

      var table = new DataGridView();
      table.Columns.Add("Symbol", "Symbol");
      table.Columns[0].Width = 50;
      table.Columns.Add("Description", "Description");
      table.Columns[1].Width = 240;
      table.Columns.Add("Price", "Price");
      table.Columns[2].Width = 120;
      table.SetBounds(5, 60, 480, 400);
      // Row headers number the rows from 1, and each row copies one Currency in list order.
      for (int a = 0; a < currency.Count; a++) {
        table.Rows.Add();
        table.Rows[a].HeaderCell.Value = "" + (a + 1);
        Currency c = (Currency)currency[a];
        table[0, a].Value = c.symbol;
        table[1, a].Value = c.name;
        table[2, a].Value = printDouble(c.price);
      }
      // With Programmatic mode, a header click does not sort anything by itself; the handler below
      // reorders the cell values.
      for (int a = 0; a < 3; a++)
        table.Columns[a].SortMode = DataGridViewColumnSortMode.Programmatic;
      // There is one flag per column, and each starts false, so the first click on a column sorts
      // it descending and later clicks alternate.
      bool[] ascend = new bool[3];

      // The clicked column is copied and sorted. Then each row is rebuilt by finding the first row
      // in the table whose cell in that column holds the sorted value. If two rows share a value,
      // both rebuilt rows take the other cells of the first match; for example, two prices both
      // shown as 1 end up with the same symbol and name.
      table.ColumnHeaderMouseClick += (o, e) => {
        int ind = e.ColumnIndex;

        // Rows.Count includes the empty new-row line at the end that DataGridView shows by
        // default, so one is taken off. An empty table gives a length of 0.
        object[] records = new object[table.Rows.Count - 1];
        string[] sym = new string[records.Length], name = new string[records.Length], price = new string[records.Length];

        for (int a = 0; a < records.Length; a++) {
          sym[a] = (string)table[0, a].Value;
          name[a] = (string)table[1, a].Value;
          price[a] = (string)table[2, a].Value;
        }

        // The price column is compared as numbers with double.Parse, so every price cell must hold
        // text that parses in the current culture. The other columns compare as strings.
        IComparer<object> ascCompare = Comparer<object>.Create((a, b) => {
          string sa = (string)a, sb = (string)b;
          return ind == 2 ? double.Parse(sa).CompareTo(double.Parse(sb)) : sa.CompareTo(sb);
        });

        IComparer<object> descCompare = Comparer<object>.Create((a, b) => {
          string sa = (string)a, sb = (string)b;
          return ind == 2 ? double.Parse(sb).CompareTo(double.Parse(sa)) : sb.CompareTo(sa);
        });

        switch (ind) {
          case 0: for (int a = 0; a < records.Length; a++) records[a] = sym[a]; break;
          case 1: for (int a = 0; a < records.Length; a++) records[a] = name[a]; break;
          case 2: for (int a = 0; a < records.Length; a++) records[a] = price[a]; break;
        }

        if (ascend[ind]) {
          Array.Sort(records, ascCompare);
        } else {
          Array.Sort(records, descCompare);
        }

        // The lookups read the table while it still holds the old order. No row is written until
        // the loop below, so every match is made against the unchanged rows.
        switch (ind) {
          case 0: for (int a = 0; a < records.Length; a++) {
              sym[a] = (string)records[a];
              for (int b = 0; b < records.Length; b++) {
                if ((string)table[0, b].Value == sym[a]) {
                  name[a] = (string)table[1, b].Value;
                  price[a] = (string)table[2, b].Value;
                  break;
                }
              }
            }
            break;
          case 1:
            for (int a = 0; a < records.Length; a++) {
              name[a] = (string)records[a];
              for (int b = 0; b < records.Length; b++) {
                if ((string)table[1, b].Value == name[a]) {
                  sym[a] = (string)table[0, b].Value;
                  price[a] = (string)table[2, b].Value;
                  break;
                }
              }
            }
            break;
          case 2:
            for (int a = 0; a < records.Length; a++) {
              price[a] = (string)records[a];
              for (int b = 0; b < records.Length; b++) {
                if ((string)table[2, b].Value == price[a]) {
                  sym[a] = (string)table[0, b].Value;
                  name[a] = (string)table[1, b].Value;
                  break;
                }
              }
            }
            break;
        }

        for (int a = 0; a < records.Length; a++) {
          table[0, a].Value = sym[a];
          table[1, a].Value = name[a];
          table[2, a].Value = price[a];
        }

        ascend[ind] = !ascend[ind];
      };

      table.RowHeadersWidth = 50;

      // Users cannot type into cells; only code writes them.
      table.EditMode = DataGridViewEditMode.EditProgrammatically;

      // The table keeps its set bounds until the Resize handler below changes them.
      table.AutoSize = false;
      currframe.Controls.Add(table);

      addLabel(currframe, new Rectangle(5, 5, 50, 20), "Time:");
      var tlabel = new Label();
      tlabel.SetBounds(65, 5, 240, 20);
      // "F" is the culture's full date and time pattern. The label shows when the dialog was built
      // or last reloaded.
      tlabel.Text = DateTime.Now.ToString("F");
      currframe.Controls.Add(tlabel);

      addLabel(currframe, new Rectangle(5, 30, 90, 20), "Base currency:");
      var currbox = new ComboBox();
      currbox.SetBounds(100, 30, 50, 20);
      // Filled again on Reload, keeping the chosen base where it is still there.
      Action fillBase = () => {
      object chosen = currbox.SelectedItem;
      string[] names = new string[currency.Count];
      for (int a = 0; a < currency.Count; a++) names[a] = ((Currency)currency[a]).symbol;
      Array.Sort(names);
      currbox.Items.Clear();
      currbox.Items.AddRange(names);
      // On the first fill nothing is chosen yet, so USD is picked. loadCurrency appends USD itself
      // whenever the download finishes without error.
      currbox.SelectedItem = chosen ?? "USD";
      };
      fillBase();
      currframe.Controls.Add(currbox);

      var reload = new Button();
      var calc = new Button();
      reload.Text = "Reload";
      reload.SetBounds(185, 30, 60, 25);
      currframe.Controls.Add(reload);
      calc.Text = "Calculate";
      calc.SetBounds(250, 30, 60, 25);
      currframe.Controls.Add(calc);

      var rb_perbase = new RadioButton();
      var rb_basein = new RadioButton();
      rb_perbase.SetBounds(330, 5, 160, 20);
      rb_perbase.Text = "Base currency per unit";
      currframe.Controls.Add(rb_perbase);
      rb_basein.SetBounds(330, 30, 160, 20);
      rb_basein.Text = "Units per base currency";
      currframe.Controls.Add(rb_basein);
      // This runs before recalc is hooked, so building the form does not trigger a calculation.
      // The two buttons share currframe, which makes them exclusive.
      rb_perbase.Checked = true;

      // calcrate is the price of the selected base symbol, and stays 1 if it is not found.
      // Prices are US dollars per unit. Example: with a base price of 2 and a unit price of 5,
      // "base per unit" shows 2.5 and "units per base" shows 0.4.
      var recalc = new EventHandler((o, e) => {
        double calcrate = 1;

        // The loop does not stop at the first match, so if a symbol appears twice, the last
        // entry's price is used.
        for (int b = 0; b < currency.Count; b++) {
          if (((Currency)currency[b]).symbol == (string)currbox.SelectedItem) {
            // A price of 0 gives infinity or NaN in the divisions below rather than an exception,
            // since they are double divisions.
            calcrate = ((Currency)currency[b]).price;
          }
        }

        // Every row is written again in the list's order, as sorting by a column moves rows.
        if (rb_perbase.Checked) {
          for (int a = 0; a < currency.Count; a++) {
            table[0, a].Value = ((Currency)currency[a]).symbol;
            table[1, a].Value = ((Currency)currency[a]).name;
            table[2, a].Value = printDouble(((Currency)currency[a]).price / calcrate);
          }
        } else {
          for (int a = 0; a < currency.Count; a++) {
            table[0, a].Value = ((Currency)currency[a]).symbol;
            table[1, a].Value = ((Currency)currency[a]).name;
            table[2, a].Value = printDouble(calcrate / ((Currency)currency[a]).price);
          }
        }
      });
      // Switching modes raises CheckedChanged on both buttons, one unchecking and one checking, so
      // recalc runs twice with the same result.
      calc.Click += recalc;
      rb_perbase.CheckedChanged += recalc;
      rb_basein.CheckedChanged += recalc;

      // Rebuilds every row and the base currency list from freshly loaded data, then re-runs
      // Calculate so the chosen base and mode apply again.
      reload.Click += (a, e) => {
        loadCurrency();
        table.Rows.Clear();
        for (int n = 0; n < currency.Count; n++) {
          table.Rows.Add();
          table.Rows[n].HeaderCell.Value = "" + (n + 1);
          Currency c = (Currency)currency[n];
          table[0, n].Value = c.symbol;
          table[1, n].Value = c.name;
          table[2, n].Value = printDouble(c.price);
        }
        tlabel.Text = DateTime.Now.ToString("F");
        fillBase();
        // PerformClick raises calc's Click, which runs recalc against the new list.
        calc.PerformClick();
      };

      // The limits hold the width at 500 and the height between 500 and 1000, so the table is 475
      // pixels wide and 400 to 800 pixels high: 500 * 0.95 and 500 * 0.8 up to 1000 * 0.8.
      currframe.Resize += (a, e) => {
        table.Width = checked((int)((a as Form).Width * 0.95));
        table.Height = checked((int)((a as Form).Height * 0.8));
      };
    }
    currframe.ShowDialog();
  }

  /// <summary>
  /// The list is replaced before the download starts, so a failure leaves the new list with only
  /// the entries read so far. In that case USD is not added and Currency.time is not updated.
  /// </summary>
  void loadCurrency() {
    currency = new ArrayList();

    try {
      WebClient wc = new WebClient();
      Stream s = wc.OpenRead("http://rates.example/XSheet/currency.php");
      StreamReader sr = new StreamReader(s);
      string line;
      char[] chartab = { '~' };
      // Each line holds a symbol, a name and a price separated by '~'. For example, "EUR~Euro~0.9"
      // gives symbol EUR, name Euro and price 0.9 when the current culture uses a dot as the
      // decimal separator. Lines that do not split into exactly three fields are skipped.
      while ((line = sr.ReadLine()) != null) {
        // Reading stops at the first line that contains the end marker. Any lines after it are
        // ignored.
        if (line.IndexOf("#end#") >= 0) {
          break;
        }
        string[] data = line.Split(chartab);
        if (data.Length != 3) {
          continue;
        }
        Currency c = new Currency(data[0]);
        c.name = data[1];
        double num;
        // A price that does not parse leaves c.price as the constructor set it.
        if (double.TryParse(data[2], out num))
          c.price = num;
        currency.Add(c);
      }

      // USD is added with price 1 because the feed's prices are in dollars, which makes USD the
      // reference for every rate.
      Currency usd = new Currency("USD");
      usd.name = "United States Dollar";
      usd.price = 1;
      currency.Add(usd);
      Currency.time = DateTime.Now;
    }
    catch (Exception) {
      // Any exception, whether from the network or from reading, is only written to the console,
      // and the caller goes on with the partial list.
      System.Console.WriteLine("Error loading currency data!");
    }
  }

  /// <summary>
  /// The form is built once. The sheet lists are filled each time the Shown event runs sheetadder.
  /// </summary>
  void showSheetFrame() {
    if (sheetframe == null) {
      sheetframe = new Form();
      sheetframe.Size = new Size(300, 230);
      sheetframe.Text = "Sheet";
      sheetframe.MaximizeBox = false;
      sheetframe.FormBorderStyle = FormBorderStyle.FixedDialog;

      addLabel(sheetframe, new Rectangle(5, 5, 40, 20), "Sheet:");
      var sheetbox = new ComboBox();
      sheetbox.SetBounds(50, 5, 80, 20);
      sheetframe.Controls.Add(sheetbox);
      addLabel(sheetframe, new Rectangle(135, 5, 65, 20), "New name:");

      var t_newname = new TextBox();
      t_newname.SetBounds(205, 5, 80, 20);
      sheetframe.Controls.Add(t_newname);

      addSeparator(sheetframe, 5, 35, 280, true);
      // Each row sits 25 pixels below the last: Insert at 45, Move at 70, Swap at 95, Copy at 120,
      // the Delete, Clear and Rename row at 145, and the buttons at 170, which fits the 230-pixel
      // form.
      int offset = 45;

      // Index 0 means Before and index 1 means After; both combos start on After.
      var options = new string[] { "Before", "After" };
      var rb_insert = new RadioButton();
      var rb_delete = new RadioButton();
      var rb_clear = new RadioButton();
      var rb_move = new RadioButton();
      var rb_copy = new RadioButton();
      var rb_rename = new RadioButton();
      var rb_swap = new RadioButton();
      // All seven radio buttons sit directly on sheetframe, so they are exclusive, and Insert is
      // chosen at the start.
      rb_insert.Checked = true;

      rb_insert.Text = "Insert";
      rb_insert.SetBounds(5, offset, 60, 20);
      sheetframe.Controls.Add(rb_insert);
      var cb_insert = new ComboBox();
      var insertbox = new ComboBox();
      cb_insert.SetBounds(70, offset, 80, 20);
      cb_insert.Items.AddRange(options);
      sheetframe.Controls.Add(cb_insert);
      cb_insert.SelectedIndex = 1;
      insertbox.SetBounds(160, offset, 80, 20);
      sheetframe.Controls.Add(insertbox);

      offset = checked(offset + 25);
      rb_move.Text = "Move";
      rb_move.SetBounds(5, offset, 60, 20);
      sheetframe.Controls.Add(rb_move);
      var cb_move = new ComboBox();
      var movebox = new ComboBox();
      cb_move.SetBounds(70, offset, 80, 20);
      cb_move.Items.AddRange(options);
      sheetframe.Controls.Add(cb_move);
      cb_move.SelectedIndex = 1;
      movebox.SetBounds(160, offset, 80, 20);
      sheetframe.Controls.Add(movebox);

      offset = checked(offset + 25);
      rb_swap.Text = "Swap";
      rb_swap.SetBounds(5, offset, 60, 20);
      sheetframe.Controls.Add(rb_swap);
      var swapbox = new ComboBox();
      swapbox.SetBounds(70, offset, 80, 29);
      sheetframe.Controls.Add(swapbox);

      offset = checked(offset + 25);
      rb_copy.Text = "Copy";
      rb_copy.SetBounds(5, offset, 60, 20);
      sheetframe.Controls.Add(rb_copy);
      var copybox = new ComboBox();
      copybox.SetBounds(70, offset, 80, 20);
      sheetframe.Controls.Add(copybox);

      offset = checked(offset + 25);
      rb_delete.Text = "Delete";
      rb_delete.SetBounds(5, offset, 80, 20);
      sheetframe.Controls.Add(rb_delete);
      rb_clear.Text = "Clear";
      rb_clear.SetBounds(90, offset, 80, 20);
      sheetframe.Controls.Add(rb_clear);
      rb_rename.Text = "Rename";
      rb_rename.SetBounds(175, offset, 80, 20);
      sheetframe.Controls.Add(rb_rename);

      offset = checked(offset + 25);
      Button ok = new Button(), cancel = new Button();
      ok.SetBounds(130, offset, 70, 25);
      ok.Text = "OK";
      sheetframe.Controls.Add(ok);
      cancel.SetBounds(210, offset, 70, 25);
      cancel.Text = "Cancel";
      sheetframe.Controls.Add(cancel);

      var sheetadder = new EventHandler((a, e) => {
        sheetbox.Items.Clear();
        // activesheets holds the tab names in tab order.
        ArrayList activesheets = new ArrayList();
        foreach (TabPage page in tabcontrol.TabPages) activesheets.Add(page.Text);
        object[] arr = new object[activesheets.Count];
        activesheets.CopyTo(arr);
        // The combos list the names in sorted order, not tab order. The OK handler therefore maps
        // each chosen name back to a tab index through activesheets.IndexOf.
        Array.Sort(arr);
        sheetbox.Items.AddRange(arr);
        insertbox.Items.Clear(); insertbox.Items.AddRange(arr);
        // By default the first name is chosen for the action and the last name as the insert
        // target.
        sheetbox.SelectedIndex = 0; insertbox.SelectedIndex = sheetbox.Items.Count - 1;
        movebox.Items.Clear(); movebox.Items.AddRange(arr); movebox.SelectedIndex = 0;
        swapbox.Items.Clear(); swapbox.Items.AddRange(arr); swapbox.SelectedIndex = 0;
        copybox.Items.Clear(); copybox.Items.AddRange(arr); copybox.SelectedIndex = 0;
        t_newname.ResetText();
      });
      sheetframe.Shown += sheetadder;

      cancel.Click += (a, e) => { sheetframe.Close(); };
      // The tab names are read again in tab order on every OK. A rejected input shows an error and
      // returns with the dialog still open and no tab changed.
      ok.Click += (o, e) => {
        ArrayList activesheets = new ArrayList();
        foreach (TabPage page in tabcontrol.TabPages) activesheets.Add(page.Text);
        if (sheetbox.Items.Count == 0) {
          showChildError("There are no sheets to modify.");
          return;
        }

        if (rb_insert.Checked) {
          if (t_newname.TextLength > 0 && !activesheets.Contains(t_newname.Text)) {
            for (int a = 0; a < sheetbox.Items.Count; a++) {
              if (t_newname.Text.CompareTo(sheetbox.Items[a]) < 0)
                continue;
              if (t_newname.Text.Equals(sheetbox.Items[a])) {
                showChildError("A sheet with this name already exists.");
                return;
              }
              break;
            }

            // Both branches give the same value: the new sheet goes one place after the chosen
            // sheet in activesheets.
            int index = 1 + (cb_insert.SelectedIndex == 0 ?
              activesheets.IndexOf((string)insertbox.SelectedItem) : activesheets.IndexOf((string)insertbox.SelectedItem));
            // Before puts the new tab at the chosen sheet's own place, After one place later.
            insertSheetBefore(cb_insert.SelectedIndex == 0 ? index - 1 : index, t_newname.Text);

            activesheets.Insert(index, t_newname.Text);

            sheetbox.SelectedItem = t_newname.Text;
          } else if (activesheets.Contains(t_newname.Text)) {
            showChildError("A sheet with such name already exists.");
            return;
          } else {
            showChildError("Sheet name has to be specified.");
            return;
          }
        } else if (rb_move.Checked) {
          string sheetName = (string)sheetbox.SelectedItem, operation;
          if (cb_move.SelectedIndex == 0) {
            operation = "Before";
            // Before needs the moved sheet's name to sort at or after the target's, and After
            // needs it at or before. Moving "B" before "A" passes, while moving "A" before "B" is
            // rejected.
            if (((string)sheetbox.SelectedItem).CompareTo(movebox.SelectedItem) < 0) {
              showChildError("Move before has to be later in name ordering.");
              return;
            }
          } else {
            operation = "After";
            if (((string)sheetbox.SelectedItem).CompareTo(movebox.SelectedItem) > 0) {
              showChildError("Move after has to be earlier in name ordering.");
              return;
            }
          }

          // ind is 2 plus the target's tab index, taken before the moved name leaves the list, so
          // ind - 2 is the target's place in the original tab order.
          int ind = checked(2 + (operation.Equals("Before") ? activesheets.IndexOf(movebox.SelectedItem) :
            activesheets.IndexOf(movebox.SelectedItem)));
          // src is read before the removal, so it is also an index in the original tab order.
          int src = activesheets.IndexOf(sheetName);

          activesheets.RemoveAt(activesheets.IndexOf(sheetName));

          // ind goes above 32 when the target's tab index is 31 or more; for example, index 31
          // gives 33 and is rejected. This check returns before any tab moves; only the local list
          // has lost the name, and it is rebuilt on the next OK.
          if (ind > 32 || ind < 1) {
            showChildError("The selected sheet movement results into exceeding sheet limit.");
            return;
          }

          if (operation.Equals("Before"))
            moveSheetBefore(src, ind - 2);
          else
            moveSheetAfter(src, ind - 2);

          // The moved sheet is the selected tab, at its new place.
          activesheets.Insert(tabcontrol.SelectedIndex, (string)sheetbox.SelectedItem);
        } else if (rb_delete.Checked) {
          // If the sheet being deleted is the one shown, another tab is selected first. The name's
          // position in the sorted list is used as the tab index: the last name selects tab 0, the
          // first selects tab 1, and any other selects its position minus one.
          if (tabcontrol.SelectedTab.Text.Equals(sheetbox.SelectedItem)) {
            if (sheetbox.SelectedIndex == sheetbox.Items.Count - 1)
              tabcontrol.SelectTab(0);
            else
              tabcontrol.SelectTab(checked((int)(sheetbox.SelectedIndex == 0 ?
                sheetbox.SelectedIndex + 1 : sheetbox.SelectedIndex - 1)));
          }

          int index = activesheets.IndexOf((string)sheetbox.SelectedItem);
          deleteSheet(index);
          activesheets.RemoveAt(activesheets.IndexOf((string)sheetbox.SelectedItem));

          // The tab count should be one less than before and equal the local list. If not, an
          // error is shown and the dialog stays open.
          if (tabcontrol.TabPages.Count != activesheets.Count) {
            showChildError("Sheet could not be removed properly.");
            return;
          }
        } else if (rb_clear.Checked) {
          int index = activesheets.IndexOf((string)sheetbox.SelectedItem);
          // The whole sheet is cleared, from cell 0,0 to its last column and row.
          clear(grid[index], 0, 0, grid[index].ColumnCount - 1, grid[index].RowCount - 1);
        } else if (rb_copy.Checked) {
          if (t_newname.TextLength > 0 && !activesheets.Contains(t_newname.Text)) {
            // The new sheet goes one place after the source, so the source stays at index - 1.
            // With the source at 2, the copy lands at 3, and copy is given grid[3] and grid[2].
            int index = checked(activesheets.IndexOf((string)copybox.SelectedItem) + 1);

            insertSheetBefore(index, t_newname.Text);
            copy(grid[index], grid[index - 1], false);

            activesheets.Insert(index, t_newname.Text);

            sheetbox.SelectedItem = t_newname.Text;
          } else if (activesheets.Contains(t_newname.Text)) {
            showChildError("A sheet with such name already exists.");
            return;
          } else {
            showChildError("A sheet name has to be specified.");
            return;
          }
        } else if (rb_rename.Checked) {
          string newname;
          if (t_newname.TextLength == 0) {
            showChildError("New name has to be specified.");
            return;
          } else if (activesheets.Contains(newname = t_newname.Text)) {
            showChildError("A sheet with such name already exists.");
            return;
          } 

          // The shown tab is renamed directly. The loop below renames every tab that still carries
          // the old name.
          if (tabcontrol.SelectedTab.Text.Equals(sheetbox.SelectedItem)) {
            tabcontrol.SelectedTab.Text = newname;
          }

          activesheets[activesheets.IndexOf(sheetbox.SelectedItem)] = newname;
          
          foreach (TabPage page in tabcontrol.TabPages) if (page.Text.Equals(sheetbox.SelectedItem)) page.Text = newname;
        } else if (rb_swap.Checked) {
          // swapSheet swaps the two sheets' cells, as the tab menu's Swap does; the tabs keep their names.
          swapSheet(activesheets.IndexOf((string)sheetbox.SelectedItem), activesheets.IndexOf((string)swapbox.SelectedItem));

          int ind1 = checked(2 + activesheets.IndexOf((string)sheetbox.SelectedItem)),
            ind2 = checked(2 + activesheets.IndexOf((string)swapbox.SelectedItem));

          // The local list swaps the two names to match. Nothing reads it before the dialog
          // closes.
          activesheets[checked(ind1 - 2)] = (string)swapbox.SelectedItem;
          activesheets[checked(ind2 - 2)] = (string)sheetbox.SelectedItem;
        }

        // This runs after every operation that passes its checks. It uses the tab selected now,
        // which may differ from before for Move and Delete.
        scroll(grid[tabcontrol.SelectedIndex]);
        sheetframe.Close();
      };
    }
    sheetframe.ShowDialog();
  }

  /// <summary>
  /// The prompt accepts any text that is not empty and keeps it in prompt.Name, where its callers
  /// read it. Integers must lie in 0..columns and not above 255.
  /// Non-integers such as 3.5 skip the range check.
  /// </summary>
  void loadPromptDialog() {
    // A new form replaces the prompt field on every call, so the handlers below close over this
    // instance only.
    prompt = new Form();
    prompt.Size = new Size(400, 95);
    prompt.MaximizeBox = false;
    prompt.FormBorderStyle = FormBorderStyle.FixedDialog;

    var textbox = new TextBox();
    textbox.SetBounds(5, 5, 380, 20);
    prompt.Controls.Add(textbox);
    // Name is updated on every keystroke, so it holds the last typed text even after Cancel.
    // Callers should check DialogResult before reading it.
    textbox.TextChanged += (a, e) => { prompt.Name = textbox.Text; };

    var ok = new Button(); var cancel = new Button();
    ok.SetBounds(260, 35, 60, 25);
    prompt.Controls.Add(ok);
    ok.Text = "OK";
    cancel.SetBounds(325, 35, 60, 25);
    cancel.Text = "Cancel";
    prompt.Controls.Add(cancel);

    ok.Click += (a, e) => {
      int index; double num;
      if (textbox.Text.Length == 0) {
        showChildError("Err #VALUE1: Argument required.");
        return;
      }

      // Text that is not an integer passes the ternary as false. With columns at 10, the value 11
      // is rejected; with columns at 300, 256 is rejected by the 255 cap; -1 is always rejected.
      if ((!int.TryParse(textbox.Text, out index)) ? false : (index < 0 || index > settings.columns || index > 255)) {
        showChildError("Err #VALUE2: Value out of limit.");
        return;
      }
      // Setting DialogResult to OK makes ShowDialog return OK to the caller.
      prompt.DialogResult = DialogResult.OK;
      prompt.Close();
    };
    // Enter runs the same checks as OK, so the prompt can be confirmed from the keyboard.
    textbox.KeyDown += (a, k) => {
      int index; double num;
      if (k.KeyCode == Keys.Enter) {
        if (textbox.Text.Length == 0) {
          showChildError("Err #VALUE1: Argument required.");
          return;
        }

        if ((!int.TryParse(textbox.Text, out index)) ? false : (index < 0 || index > settings.columns || index > 255)) {
          showChildError("Err #VALUE2: Value out of limit.");
          return;
        }
        prompt.DialogResult = DialogResult.OK;
        prompt.Close();
      }
    };

    // OK closes the prompt itself once the text has passed the checks.
    cancel.DialogResult = DialogResult.Cancel;
  }

  /// <summary>
  /// Reports a mistake found by a dialog, as the program's other errors are shown.
  /// </summary>
  void showChildError(string msg) {
    // The box is modal, so the calling handler's return runs only after the user dismisses it.
    MessageBox.Show(msg, "Error");
  }


  /// <summary>
  /// The form is built once, and the chosen direction, boxes and texts persist between fills.
  /// </summary>
  void showFillFrame() {
    if (fillframe == null) {
      fillframe = new Form();
      fillframe.Size = new Size(200, 230);
      fillframe.Text = "Fill";
      fillframe.MaximizeBox = false;
      fillframe.FormBorderStyle = FormBorderStyle.FixedDialog;

      var direction = new GroupBox();
      direction.SetBounds(5, 5, 180, 70);
      direction.Text = "Direction";
      var rb_down = new RadioButton(); var rb_up = new RadioButton();
      var rb_right = new RadioButton(); var rb_left = new RadioButton();
      rb_down.Text = "Down";
      rb_down.SetBounds(10, 20, 70, 20);
      direction.Controls.Add(rb_down);
      rb_up.Text = "Up";
      rb_up.SetBounds(10, 45, 70, 20);
      direction.Controls.Add(rb_up);
      rb_right.Text = "Right";
      rb_right.SetBounds(90, 20, 70, 20);
      direction.Controls.Add(rb_right);
      rb_left.Text = "Left";
      rb_left.SetBounds(90, 45, 70, 20);
      direction.Controls.Add(rb_left);
      rb_down.Checked = true;
      fillframe.Controls.Add(direction);

      var cb_ystep = new CheckBox(); var cb_xstep = new CheckBox();
      var cb_start = new CheckBox();
      cb_xstep.Text = "Horizontal Step:";
      cb_xstep.SetBounds(5, 85, 115, 20);
      fillframe.Controls.Add(cb_xstep);
      cb_ystep.Text = "Vertical Step:";
      cb_ystep.SetBounds(5, 110, 115, 20);
      fillframe.Controls.Add(cb_ystep);
      cb_start.Text = "Initial Value:";
      cb_start.SetBounds(5, 135, 115, 20);
      fillframe.Controls.Add(cb_start);
      cb_start.Checked = false;
      cb_xstep.Checked = true;
      cb_ystep.Checked = true;
      var tb_ystep = new TextBox(); var tb_xstep = new TextBox();
      var tb_start = new TextBox();
      tb_xstep.SetBounds(120, 85, 50, 20);
      fillframe.Controls.Add(tb_xstep);
      tb_ystep.SetBounds(120, 110, 50, 20);
      fillframe.Controls.Add(tb_ystep);
      tb_start.SetBounds(120, 135, 50, 20);
      fillframe.Controls.Add(tb_start);
      tb_start.Enabled = false;

      var ok = new Button(); var cancel = new Button();
      ok.Text = "OK";
      ok.SetBounds(30, 165, 70, 25);
      fillframe.Controls.Add(ok);
      cancel.Text = "Cancel";
      cancel.SetBounds(110, 165, 70, 25);
      fillframe.Controls.Add(cancel);

      // Each handler flips Enabled instead of copying Checked. The pairs stay in step only because
      // they start matched: the start box is unchecked and disabled, and the step boxes are
      // checked and enabled.
      cb_xstep.CheckedChanged += (a, e) => { tb_xstep.Enabled = !tb_xstep.Enabled; };
      cb_ystep.CheckedChanged += (a, e) => { tb_ystep.Enabled = !tb_ystep.Enabled; };
      cb_start.CheckedChanged += (a, e) => { tb_start.Enabled = !tb_start.Enabled; };
      cancel.Click += (a, e) => { fillframe.Close(); };
      ok.Click += (o, e) => {
        // The series fills the selection of the shown sheet and is logged for undo, as the Insert
        // menu's edits are. Down and Right start from its top-left cell, Up and Left from its
        // bottom-right cell; each cell adds the horizontal step per column and the vertical step
        // per row it lies away from that cell.
        DataGridView g = grid[tabcontrol.SelectedIndex];
        // u is taken before any cell is written, so logChange receives the sheet's earlier
        // content.
        string[,] u = getData(g);
        // s bounds the columns with s[0]..s[2] and the rows with s[1]..s[3]. With no selection
        // (null), the click does nothing and the dialog stays open.
        int[] s = getSelection(g);
        if (s == null) return;
        int sx = rb_down.Checked || rb_right.Checked ? s[0] : s[2];
        int sy = rb_down.Checked || rb_right.Checked ? s[1] : s[3];
        int xstep, ystep;
        double startval;
        // A step whose box is unchecked stays 0, so the series does not change along that axis.
        xstep = 0; ystep = 0;
        if (rb_down.Checked || rb_up.Checked) {
          int b;
          b = sy;
          if (cb_ystep.Checked) {
            // A step that is not an integer returns silently, with the dialog still open and
            // nothing written.
            if (!int.TryParse(tb_ystep.Text, out ystep)) return;
          }
          if (cb_start.Checked) {
            if (!double.TryParse(tb_start.Text, out startval)) return;
            // The initial value replaces whatever the start cell held, and the series is built
            // from it.
            g[sx, sy].Value = printDouble(startval);
          }
          double num;
          // A start cell that is not numeric ends the fill silently.
          if (!double.TryParse("" + g[sx, sy].Value, out num)) return;
          // Down walks to higher row numbers and Up to lower ones. The loop stops at the first row
          // outside the selection.
          int step = rb_down.Checked ? 1 : -1;
          while (true) {
            if (b < s[1] || b > s[3])
              break;

            int xoffset = 0;

            if (cb_xstep.Checked) {
              if (!int.TryParse(tb_xstep.Text, out xstep)) return;
            }

            while (true) {
              int x = sx + xoffset;

              if (x < s[0] || x > s[2])
                break;

              // With s = {2,5,3,7}, start value 10, vertical step 1 and horizontal step 100, Down
              // starts at (2,5), and cell (3,6) gets 10 + 1 * (1*1 + 1*100) = 111. Up starts at
              // (3,7) with step -1, and cell (2,6) gets 10 - ((-1)*1 + (-1)*100) = 111, so values
              // grow away from the start cell in both directions.
              g[x, b].Value = printDouble(num + step * ((b - sy) * ystep + xoffset * xstep));
              // The column offset runs right for Down and left for Up, so each row is walked from
              // the start column to the far edge of the selection.
              xoffset += (int)(rb_down.Checked ? 1 : -1);
            }
            b += (int)(rb_down.Checked ? 1 : -1);
          }
        } else if (rb_right.Checked || rb_left.Checked) {
          int a = 1;
          a = sx;
          if (cb_xstep.Checked) {
            if (!int.TryParse(tb_xstep.Text, out xstep)) return;
          }
          if (cb_start.Checked) {
            if (!double.TryParse(tb_start.Text, out startval)) return;
            g[sx, sy].Value = printDouble(startval);
          }
          double num;
          if (!double.TryParse("" + g[sx, sy].Value, out num)) return;
          int step = rb_right.Checked ? 1 : -1;
          while (true) {
            if (a < s[0] || a > s[2])
              break;
            int yoffset = 0;
            // The vertical step is parsed again for every column. A bad value ends the fill there,
            // without logging the cells already written.
            if (cb_ystep.Checked)
              if (!int.TryParse(tb_ystep.Text, out ystep)) return;

            while (true) {
              int y = sy + yoffset;

              if (y < s[1] || y > s[3])
                break;

              // This mirrors the vertical case with the axes swapped. With s = {2,5,3,7}, start
              // value 10, horizontal step 100 and vertical step 1, Right gives cell (3,6) the
              // value 10 + 1 * (1*100 + 1*1) = 111.
              g[a, y].Value = printDouble(num + step * ((a - sx) * xstep + yoffset * ystep));
              yoffset += (int)(rb_right.Checked ? 1 : -1);
            }
            a += rb_right.Checked ? 1 : -1;
          }
        }
        // Only a fill that runs to the end is logged and closes the dialog; every early return
        // skips both.
        logChange(g, u);
        fillframe.Close();
      };
    }
    fillframe.ShowDialog();
  }
}
