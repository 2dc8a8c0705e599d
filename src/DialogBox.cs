using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// A small in-window input box: a title, one labelled text box and an OK button, drawn on
/// the inner colour inside a frame of the outer colour. The caller places it, adds it to a
/// form's controls and removes it in its okclicked handler.
/// </summary>
class DialogBox : Panel
{
	public TextBox textbox;
	public event EventHandler okclicked;

	public void Initialise(int mode, string title, string label, string text, int w = 250, int h = 65, int textw = 150,
		Font font = null, Color textcolor = default(Color), Color innercolor = default(Color), Color outtercolor = default(Color))
	{
		Controls.Clear();
		Size = new Size(w, h);
		BackColor = outtercolor;
		Panel inner = new Panel();
		inner.SetBounds(2, 2, w - 4, h - 4);
		inner.BackColor = innercolor;
		Label caption = new Label();
		caption.Text = title;
		caption.ForeColor = textcolor;
		caption.SetBounds(5, 3, w - 10, 18);
		if (font != null) caption.Font = new Font(font, FontStyle.Bold);
		Label name = new Label();
		name.Text = label;
		name.ForeColor = textcolor;
		name.SetBounds(5, 27, w - textw - 55, 20);
		textbox = new TextBox();
		textbox.Text = text;
		textbox.SetBounds(w - textw - 50, 25, textw, 20);
		Button ok = new Button();
		ok.Text = "OK";
		ok.SetBounds(w - 45, 24, 38, 22);
		ok.Click += delegate(object sender, EventArgs e)
		{
			if (okclicked != null) okclicked(this, e);
		};
		inner.Controls.Add(caption);
		inner.Controls.Add(name);
		inner.Controls.Add(textbox);
		inner.Controls.Add(ok);
		Controls.Add(inner);
	}
}
