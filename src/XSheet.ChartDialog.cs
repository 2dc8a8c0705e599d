/*
 * Drives a chart-building dialog over worksheet data. The public fields hold its controls and the
 * per-series style state in slabels and scolors, which is shared with the owning XSheet through
 * owner. AddSeriesStyles and AddPieStyles rebuild the style panel with one label box and one color
 * swatch for each column in the chosen range (line and bar) or each row (pie), and write user
 * edits back into slabels and scolors. ChartTypeChanged switches the style options and which
 * controls are enabled for the chosen chart type. LoadChart, ResetStyles and DomainChanged refill
 * or reset state and then rebuild the panel through the styleadder or piestyleadder delegates, so
 * those delegates must be assigned first.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Web;
using System.Runtime.InteropServices;
using System.Drawing.Printing;
using HtmlAgilityPack;
using Microsoft.Win32;
using LumenWorks.Framework.IO.Csv;

public partial class XSheet: Form
{
	private sealed partial class ChartDialog
	{
		public TabControl tabchart;
		public TabPage preview;
		public StatusBarPanel sbpanel1;
		public RadioButton rb_line;
		public RadioButton rb_bar;
		public RadioButton rb_pie;
		public TextBox tb_name;
		public ComboBox sheetbox;
		public ComboBox col1box;
		public ComboBox col2box;
		public ComboBox namebox;
		public TextBox row1box;
		public TextBox row2box;
		public TextBox x1box;
		public TextBox x2box;
		public TextBox y1box;
		public TextBox y2box;
		public CheckBox cb_domain;
		public ComboBox domainbox;
		public CheckBox cb_xlabel;
		public ComboBox xlabelbox;
		public TextBox piebox;
		public Panel stylepanel;
		public TextBox tb_title;
		public TextBox tb_xlabel;
		public TextBox tb_ylabel;
		public CheckBox cb_xaxis;
		public CheckBox cb_yaxis;
		public CheckBox cb_grid;
		public ComboBox style1box;
		public ComboBox style2box;
		public TextBox[] labelbox;
		public Panel[] colorbox;
		/// <summary>
		/// For line and bar charts these arrays are indexed by absolute column index; for pie
		/// charts, by offset within the chosen row range.
		/// </summary>
		public string[] slabels;
		public Color[] scolors;
		/// <summary>
		/// Called with owner as sender and null event args by DomainChanged, ResetStyles and
		/// LoadChart to rebuild the style panel.
		/// </summary>
		public EventHandler styleadder;
		public EventHandler piestyleadder;
		public PictureBox plot;
		public int w1;
		public int h1;
		public Button reset;
		public Button cancel;
		public Button ok;
		public MouseEventHandler mouser;
		public Font font1;
		public Font font2;
		public Font font3;
		public EventHandler plotter;
		public XSheet owner;

		public ChartDialog()
		{
		}

		/// <summary>
		/// Lays out one row per column between the two column selections, 25 pixels apart, with a
		/// label, a series-name box and a clickable color swatch.
		/// </summary>
		public void AddSeriesStyles(object sender, EventArgs e)
		{
			int first, last, swap, y, i;
			EventHandler labelChanged = null;
			EventHandler colorClicked = null;
			// Pie charts get their panel from AddPieStyles, so the existing panel is left as it
			// is.
			if (rb_pie.Checked) return;
			stylepanel.Controls.Clear();
			first = col1box.SelectedIndex;
			last = col2box.SelectedIndex;
			// SelectedIndex is -1 when a box has no selection.
			if (first == -1 || last == -1) return;
			// A reversed selection is allowed: columns 5 to 2 become 2 to 5, giving four rows.
			if (first > last) {
				swap = first;
				first = last;
				last = swap;
			}
			labelbox = new TextBox[last - first + 1];
			colorbox = new Panel[labelbox.Length];
			y = 5;
			for (i = 0; i < labelbox.Length; i++) {
				// The domain column is not a series; its array slots stay null and y does not
				// advance, so no gap is left.
				if (domainbox.SelectedIndex == i + first && cb_domain.Checked) continue;
				owner.addLabel(stylepanel, new Rectangle(5, y, 30, 20), owner.colnames[i + first] + ":");
				labelbox[i] = new TextBox();
				labelbox[i].SetBounds(35, y, 150, 20);
				// The Tag holds the absolute column index, so with first = 2 the box at i = 1
				// writes slabels[3].
				labelbox[i].Tag = i + first;
				// One handler is created on first use and shared by every box; it finds its slot
				// through the sender's Tag.
				if (labelChanged == null) labelChanged = delegate(object s, EventArgs args) {
					TextBox box = (TextBox)s;
					// Only typing by the user is written back; the assignment below runs on an
					// unfocused box and so does not write back.
					if (!box.Focused) return;
					int index = (int)box.Tag;
					slabels[index] = box.Text;
				};
				labelbox[i].TextChanged += labelChanged;
				// slabels must be longer than the last selected column index, or this indexing
				// throws.
				if (slabels[i + first] != null) labelbox[i].Text = slabels[i + first];
				stylepanel.Controls.Add(labelbox[i]);
				colorbox[i] = new Panel();
				colorbox[i].SetBounds(200, y, 40, 24);
				colorbox[i].Tag = i + first;
				// The color is stored and shown only when the dialog returns OK.
				if (colorClicked == null) colorClicked = delegate(object s, EventArgs args) {
					Panel panel = (Panel)s;
					int index = (int)panel.Tag;
					ColorDialog dialog = new ColorDialog();
					dialog.Color = scolors[index];
					if (dialog.ShowDialog() == DialogResult.OK) {
						scolors[index] = dialog.Color;
						panel.BackColor = dialog.Color;
					}
				};
				colorbox[i].Click += colorClicked;
				colorbox[i].BackColor = scolors[i + first];
				stylepanel.Controls.Add(colorbox[i]);
				y += 25;
			}
		}

		public void DomainChanged(object sender, EventArgs e)
		{
			if (cb_domain.Checked) styleadder(owner, null);
		}

		public void AddPieStyles(object sender, EventArgs e)
		{
			int first, last, swap;
			DataGridView sheet;
			int y, i;
			EventHandler labelChanged = null;
			EventHandler colorClicked = null;
			if (!rb_pie.Checked) return;
			stylepanel.Controls.Clear();
			first = -1;
			last = -1;
			// Both row boxes must parse as integers; they hold 1-based row numbers.
			if (!int.TryParse(row1box.Text, out first) || !int.TryParse(row2box.Text, out last)) return;
			sheet = owner.grid[sheetbox.SelectedIndex];
			// Out-of-range rows return after the panel was already cleared, leaving it empty.
			if (first < 1 || first > sheet.RowCount || last < 1 || last > sheet.RowCount) return;
			if (first > last) {
				swap = first;
				first = last;
				last = swap;
			}
			labelbox = new TextBox[last - first + 1];
			colorbox = new Panel[labelbox.Length];
			y = 5;
			for (i = 0; i < labelbox.Length; i++) {
				owner.addLabel(stylepanel, new Rectangle(5, y, 30, 20), (i + first) + ":");
				labelbox[i] = new TextBox();
				labelbox[i].SetBounds(35, y, 150, 20);
				// Here the Tag is the offset, not the row number: rows 3 to 5 get tags 0, 1 and 2.
				labelbox[i].Tag = i;
				if (labelChanged == null) labelChanged = delegate(object s, EventArgs args) {
					TextBox box = (TextBox)s;
					if (!box.Focused) return;
					int index = (int)box.Tag;
					slabels[index] = box.Text;
				};
				labelbox[i].TextChanged += labelChanged;
				if (slabels[i] != null) labelbox[i].Text = slabels[i];
				stylepanel.Controls.Add(labelbox[i]);
				colorbox[i] = new Panel();
				colorbox[i].SetBounds(200, y, 40, 24);
				colorbox[i].Tag = i;
				if (colorClicked == null) colorClicked = delegate(object s, EventArgs args) {
					int index = (int)((Panel)s).Tag;
					ColorDialog dialog = new ColorDialog();
					dialog.Color = scolors[index];
					if (dialog.ShowDialog() == DialogResult.OK) {
						scolors[index] = dialog.Color;
						// The swatch is updated through the colorbox field as it stands at click
						// time, not through the sender.
						colorbox[index].BackColor = dialog.Color;
					}
				};
				colorbox[i].Click += colorClicked;
				colorbox[i].BackColor = scolors[i];
				stylepanel.Controls.Add(colorbox[i]);
				y += 25;
			}
		}

		public void ChartTypeChanged(object sender, EventArgs e)
		{
			// Selections and text are cleared before the lists are refilled so no stale choice
			// survives a type change.
			style1box.Items.Clear();
			style2box.Items.Clear();
			style1box.SelectedIndex = -1;
			style2box.SelectedIndex = -1;
			style1box.Text = "";
			style2box.Text = "";
			if (rb_line.Checked) {
				style1box.Items.AddRange(new object[] { "No Line", "Solid Line", "Dashed Line" });
				style2box.Items.AddRange(new object[] { "Circle", "Filled Circle", "Square", "Filled Square", "Triangle", "Filled Triangle", "None" });
				y1box.Enabled = true;
				y2box.Enabled = true;
				x1box.Enabled = true;
				x2box.Enabled = true;
				cb_domain.Enabled = true;
				domainbox.Enabled = true;
				cb_xlabel.Text = "Label column:";
				piebox.Visible = false;
				xlabelbox.Visible = true;
				tb_xlabel.Enabled = true;
				tb_ylabel.Enabled = true;
				cb_grid.Enabled = true;
				cb_xaxis.Enabled = true;
				cb_yaxis.Enabled = true;
			} else if (rb_bar.Checked) {
				style1box.Items.AddRange(new object[] { "Filled", "Outline", "Etched", "Fade In", "Fade Out", "Lines" });
				// Bar and pie add a single empty item so that index 0 exists for the selection at
				// the end.
				style2box.Items.Add("");
				x1box.Enabled = true;
				x2box.Enabled = true;
				y1box.Enabled = false;
				y2box.Enabled = false;
				cb_domain.Enabled = false;
				domainbox.Enabled = false;
				cb_xlabel.Text = "Label column:";
				piebox.Visible = false;
				xlabelbox.Visible = true;
				tb_xlabel.Enabled = true;
				tb_ylabel.Enabled = true;
				cb_grid.Enabled = true;
				cb_xaxis.Enabled = true;
				cb_yaxis.Enabled = true;
			} else if (rb_pie.Checked) {
				style1box.Items.AddRange(new object[] { "Filled", "Etched", "Fade In", "Fade Out" });
				style2box.Items.Add("");
				y1box.Enabled = false;
				y2box.Enabled = false;
				x1box.Enabled = false;
				x2box.Enabled = false;
				cb_domain.Enabled = false;
				domainbox.Enabled = false;
				cb_xlabel.Text = "Pie name row:";
				piebox.Visible = true;
				xlabelbox.Visible = false;
				tb_xlabel.Enabled = false;
				tb_ylabel.Enabled = false;
				cb_grid.Enabled = false;
				cb_xaxis.Enabled = false;
				cb_yaxis.Enabled = false;
			}
			// Each branch adds at least one item to both boxes, so index 0 is valid after any of
			// them.
			style1box.SelectedIndex = 0;
			style2box.SelectedIndex = 0;
		}

		public void PrintChart(object sender, EventArgs e)
		{
			if (plot.Image == null) return;
			PrintDialog dialog = new PrintDialog();
			PrintDocument document = new PrintDocument();
			document.PrintPage += delegate(object s, PrintPageEventArgs args) {
				Rectangle bounds = args.PageBounds;
				// The margin is 5 percent of page width, used on all four sides.
				int margin = (int)(bounds.Width * 0.05);
				Bitmap scaled = null;
				// Compares aspect ratios to pick the limiting side. For an 800x600 image on an
				// 850x1100 page, margin is 42 and the usable area 766x1016; 0.75 is not above
				// 1.33, so the image is fitted to width 766 and height 600*766/800 = 574 after
				// integer division.
				if ((double)plot.Image.Height / (double)plot.Image.Width > (double)(bounds.Height - margin * 2) / (double)(bounds.Width - margin * 2)) {
					scaled = new Bitmap(plot.Image, plot.Image.Width * (bounds.Height - margin * 2) / plot.Image.Height, bounds.Height - 2 * margin);
				} else {
					scaled = new Bitmap(plot.Image, bounds.Width - 2 * margin, plot.Image.Height * (bounds.Width - 2 * margin) / plot.Image.Width);
				}
				Console.WriteLine(scaled.Width + "," + scaled.Height);
				Graphics g = args.Graphics;
				g.DrawImage(scaled, margin, margin);
			};
			dialog.Document = document;
			if (dialog.ShowDialog() == DialogResult.OK) document.Print();
		}

		public void SaveChart(object sender, EventArgs e)
		{
			if (plot.Image == null) return;
			SaveFileDialog dialog = new SaveFileDialog();
			dialog.Filter = "PNG image (*.png)|*.png|JPEG image (*.jpg)|*.jpg|GIF image (*.gif)|*.gif|BMP image (*.bmp)|*.bmp";
			if (dialog.ShowDialog() == DialogResult.OK) plot.Image.Save(dialog.FileName);
		}

		public void ResetStyles(object sender, EventArgs e)
		{
			rb_line.Checked = true;
			tb_title.Text = "";
			tb_xlabel.Text = "";
			tb_ylabel.Text = "";
			cb_xaxis.Checked = true;
			cb_yaxis.Checked = true;
			int i;
			// The first colors come from the owner's color list and any remaining slots become
			// black.
			for (i = 0; i < owner.colorlist.Count; i++) scolors[i] = (Color)owner.colorlist[i];
			for (i = owner.colorlist.Count; i < scolors.Length; i++) scolors[i] = Color.Black;
			for (i = 0; i < slabels.Length; i++) slabels[i] = "";
			// Rebuilds the panel so the boxes show the cleared labels and default colors.
			styleadder(owner, null);
		}

		public void LoadChart(object sender, EventArgs e)
		{
			// Concatenating with an empty string turns a null selection into "", which matches no
			// named chart here unless one is named "".
			string name = "" + namebox.SelectedItem;
			ChartArgs chart = null;
			int i;
			for (i = 0; i < owner.chartlist.Count; i++) {
				ChartArgs candidate = (ChartArgs)owner.chartlist[i];
				if (candidate.name.Equals(name)) {
					// The dialog works on the result of Clone rather than on the stored list
					// entry.
					chart = candidate.Clone();
					break;
				}
			}
			if (chart == null) return;
			DataGridView sheet = owner.grid[0];
			// Saved column and row indices are checked before any control is changed, so a failed
			// load leaves the dialog untouched.
			if (chart.col1 >= sheet.ColumnCount || chart.col2 >= sheet.ColumnCount || chart.row1 >= sheet.RowCount || chart.row2 >= sheet.RowCount) {
				MessageBox.Show("Current configuration has invalid worsheet dimensions!", "Error");
				return;
			}
			tb_name.Text = chart.name;
			sheetbox.SelectedIndex = chart.sheet;
			if (chart.type == ChartArgs.Line) rb_line.Checked = true;
			else if (chart.type == ChartArgs.Bar) rb_bar.Checked = true;
			else if (chart.type == ChartArgs.Pie) rb_pie.Checked = true;
			if (chart.style1idx >= 0) style1box.SelectedIndex = chart.style1idx;
			if (chart.style2idx >= 0) style2box.SelectedIndex = chart.style2idx;
			col1box.SelectedIndex = chart.col1;
			col2box.SelectedIndex = chart.col2;
			// Rows are stored 0-based and shown 1-based: a stored row1 of 4 is shown as "5".
			row1box.Text = "" + (chart.row1 + 1);
			row2box.Text = "" + (chart.row2 + 1);
			// Each bound is written only when its flag is set; otherwise the box keeps whatever
			// text it had.
			if (chart.isxmin) x1box.Text = "" + chart.xmin;
			if (chart.isxmax) x2box.Text = "" + chart.xmax;
			if (chart.isymin) y1box.Text = "" + chart.ymin;
			if (chart.isymax) y2box.Text = "" + chart.ymax;
			// The domain column is restored only for line charts, the only type that enables it.
			if (chart.type == ChartArgs.Line) {
				if (chart.domaincol >= 0) {
					domainbox.SelectedIndex = chart.domaincol;
					cb_domain.Checked = true;
				} else cb_domain.Checked = false;
			}
			if (chart.type == ChartArgs.Pie) {
				if (chart.labelrow >= 0) {
					piebox.Text = "" + (chart.labelrow + 1);
					cb_xlabel.Checked = true;
				} else cb_xlabel.Checked = false;
			} else {
				if (chart.labelcol >= 0) {
					xlabelbox.SelectedIndex = chart.labelcol;
					cb_xlabel.Checked = true;
				} else cb_xlabel.Checked = false;
				cb_xaxis.Checked = chart.xaxis;
				cb_yaxis.Checked = chart.yaxis;
				cb_grid.Checked = chart.grid;
				tb_xlabel.Text = chart.xlabel;
				tb_ylabel.Text = chart.ylabel;
			}
			tb_title.Text = chart.title;
			// The style arrays are replaced with copies sized to the saved chart, so the panel
			// rebuild below reads the loaded values.
			scolors = new Color[chart.colors.Length];
			for (i = 0; i < scolors.Length; i++) scolors[i] = chart.colors[i];
			slabels = new string[chart.labels.Length];
			for (i = 0; i < slabels.Length; i++) slabels[i] = "" + chart.labels[i];
			// Pie charts use the row-based panel; line and bar use the column-based one.
			if (chart.type == ChartArgs.Pie) piestyleadder(owner, null);
			else styleadder(owner, null);
		}

		/// <summary>
		/// Removes the first saved chart whose name matches the selection, from both the owner's
		/// list and the name box.
		/// </summary>
		public void DeleteChart(object sender, EventArgs e)
		{
			string name = "" + namebox.SelectedItem;
			ChartArgs chart = null;
			for (int i = 0; i < owner.chartlist.Count; i++) {
				if (((ChartArgs)owner.chartlist[i]).name.Equals(name)) {
					chart = (ChartArgs)owner.chartlist[i];
					break;
				}
			}
			if (chart == null) return;
			owner.chartlist.Remove(chart);
			namebox.Items.Remove(name);
		}
	}
}
