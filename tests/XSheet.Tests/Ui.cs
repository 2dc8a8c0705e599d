// Helpers for driving the program's own XSheet form in tests: reflection on its private members,
// and answering the modal dialogs that a job opens (Form.ShowDialog, MessageBox.Show).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Ui
{
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>A new main window, shown, as `mono XSheet.exe` builds it.</summary>
    public static XSheet Start()
    {
        var x = new XSheet();
        x.Show();
        Application.DoEvents();
        return x;
    }

    public static object Get(object o, string name)
    {
        Type t = o as Type ?? o.GetType();
        object target = o is Type ? null : o;
        for (; t != null; t = t.BaseType)
        {
            FieldInfo f = t.GetField(name, All);
            if (f != null) return f.GetValue(target);
            PropertyInfo p = t.GetProperty(name, All);
            if (p != null) return p.GetValue(target);
        }
        throw new MissingMemberException(name);
    }

    public static T Get<T>(object o, string name) { return (T)Get(o, name); }

    public static void Set(object o, string name, object value)
    {
        for (Type t = o.GetType(); t != null; t = t.BaseType)
        {
            FieldInfo f = t.GetField(name, All);
            if (f != null) { f.SetValue(o, value); return; }
        }
        throw new MissingMemberException(name);
    }

    /// <summary>Calls a private method by name, chosen by its argument count.</summary>
    public static object Call(object o, string name, params object[] args)
    {
        foreach (MethodInfo m in o.GetType().GetMethods(All))
            if (m.Name == name && m.GetParameters().Length == args.Length)
            {
                try { return m.Invoke(o, args); }
                catch (TargetInvocationException e) { throw e.InnerException; }
            }
        throw new MissingMethodException(name);
    }

    /// <summary>A menu item of the main menu, as File > New.</summary>
    public static ToolStripMenuItem Menu(XSheet x, string top, string item)
    {
        foreach (ToolStripItem t in x.MainMenuStrip.Items)
            if (t.Text == top)
                foreach (ToolStripItem i in ((ToolStripMenuItem)t).DropDownItems)
                    if (i.Text == item) return (ToolStripMenuItem)i;
        throw new ArgumentException(item);
    }

    /// <summary>Selects the block from (x1, y1) to (x2, y2), the first cell current.</summary>
    public static void Select(DataGridView g, int x1, int y1, int x2, int y2)
    {
        g.ClearSelection();
        g.CurrentCell = g[x1, y1];
        for (int i = x1; i <= x2; i++)
            for (int j = y1; j <= y2; j++) g[i, j].Selected = true;
    }

    public static string V(DataGridView g, int col, int row) { return "" + g[col, row].Value; }

    public static string[] Tabs(XSheet x)
    {
        TabControl tabs = Get<TabControl>(x, "tabcontrol");
        string[] names = new string[tabs.TabCount];
        for (int i = 0; i < names.Length; i++) names[i] = tabs.TabPages[i].Text;
        return names;
    }

    public static DataGridView Grid(XSheet x, int sheet) { return Get<DataGridView[]>(x, "grid")[sheet]; }

    /// <summary>
    /// Runs trigger, which opens modal dialogs; each dialog that comes up is handed, in turn, to
    /// the next of the steps (on the UI thread, inside the dialog's own loop). A step closes its
    /// dialog, e.g. by a button's PerformClick. Returns the captions of the dialogs seen. A step
    /// that fails closes its dialog, and the failure is thrown once the trigger has returned,
    /// instead of hanging the test run.
    /// </summary>
    public static List<string> Modal(Action trigger, params Action<Form>[] steps)
    {
        Exception failure = null;
        var seen = new List<string>();
        var handled = new HashSet<Form>();
        int next = 0;
        var timer = new Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            foreach (Form f in Application.OpenForms)
            {
                if (!f.Modal || !f.Visible || handled.Contains(f)) continue;
                handled.Add(f);
                seen.Add(f.Text + ": " + Texts(f));
                // Posted, so that a step whose click opens a further dialog does not block
                // this timer.
                Form target = f;
                Action<Form> step = next < steps.Length ? steps[next++] : (Action<Form>)(d => d.Close());
                target.BeginInvoke((Action)(() =>
                {
                    try { step(target); }
                    catch (Exception ex) { failure = failure ?? ex; target.Close(); }
                }));
                return;
            }
        };
        timer.Start();
        try { trigger(); }
        finally { timer.Stop(); timer.Dispose(); }
        if (failure != null) throw new Exception("in a dialog step", failure);
        return seen;
    }

    /// <summary>The texts of a form's controls, and a MessageBox's message.</summary>
    public static string Texts(Control c)
    {
        // Mono's MessageBox draws its message itself and keeps it in msgbox_text.
        FieldInfo message = c.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
        string s = message == null ? "" : message.GetValue(c) + " ";
        foreach (Control child in c.Controls) s += child.Text + " " + Texts(child);
        return s;
    }

    /// <summary>A key message as the message loop hands it to a control: to PreProcessMessage
    /// (shortcuts and dialog keys), and unless that takes it, to the control's window procedure.</summary>
    public static void Key(Control c, int msg, int wParam)
    {
        Message m = Message.Create(c.Handle, msg, (IntPtr)wParam, IntPtr.Zero);
        if (!c.PreProcessMessage(ref m))
            typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { m });
    }

    /// <summary>Enter typed in a control: key-down, character, key-up.</summary>
    public static void Enter(Control c)
    {
        c.Focus();
        Application.DoEvents();
        Key(c, 0x100, (int)Keys.Enter);
        Key(c, 0x102, '\r');
        Key(c, 0x101, (int)Keys.Enter);
    }

    /// <summary>The controls of type T inside c, at any depth, in the order of the form's tree.</summary>
    public static List<T> Controls<T>(Control c) where T : Control
    {
        var list = new List<T>();
        foreach (Control child in c.Controls)
        {
            if (child is T) list.Add((T)child);
            list.AddRange(Controls<T>(child));
        }
        return list;
    }

    /// <summary>A control of a form found by its Text (a button's caption, say).</summary>
    public static T Find<T>(Control c, string text) where T : Control
    {
        foreach (Control child in c.Controls)
        {
            if (child is T && child.Text == text) return (T)child;
            T t = Find<T>(child, text);
            if (t != null) return t;
        }
        return null;
    }
}
