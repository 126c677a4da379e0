/*
 * Builds the activation window on a small form base class and decides at startup whether the app
 * continues. UI creates a fixed-size window with a dark header and provides helpers that add
 * labels, text boxes and buttons at absolute positions; a failure in any button action is shown in
 * a message box. Gate computes the computer code once, shows it with a copy button, and reports
 * the status of any stored license. It also lets the user load a .pmlic file, which is verified
 * before it is written to the per-user application data folder. Ask shows the window modally and
 * reports whether the user chose to continue.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

class UI : Form
{
    public static Color purple = Color.FromArgb(91, 68, 200), navy = Color.FromArgb(30, 33, 60), muted = Color.FromArgb(82, 88, 116);
    public UI(string title, int w, int h)
    {
        Text = title; Font = new Font("Segoe UI", 10);
        ClientSize = new Size(w, h); StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
        BackColor = Color.FromArgb(246, 247, 252); ForeColor = navy;
        // The header spans the full width at the top of the window, is 71 pixels high, and shows
        // the title in 21-point bold.
        var head = LabelAt(title, 0, 0, w, 71, 21, true);
        head.BackColor = navy; head.ForeColor = Color.White; head.Padding = new Padding(21, 0, 0, 0);
    }
    public Label LabelAt(string text, int x, int y, int w, int h, int size = 10, bool bold = false)
    {
        var l = new Label { Text = text, Bounds = new Rectangle(x, y, w, h), TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular), AutoEllipsis = true };
        Controls.Add(l); return l;
    }
    public TextBox Box(int x, int y, int w)
    {
        var t = new TextBox { Left = x, Top = y, Width = w, Font = new Font("Segoe UI", 11) }; Controls.Add(t); return t;
    }
    public Button Btn(string s, int x, int y, int w, Action action, bool main = false)
    {
        var b = new Button
        {
            Text = s, Bounds = new Rectangle(x, y, w, 40), FlatStyle = FlatStyle.Flat,
            BackColor = main ? purple : Color.FromArgb(230, 227, 250),
            ForeColor = main ? Color.White : purple,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        b.FlatAppearance.BorderSize = 0;
        // Keep unexpected errors inside the licensing application rather than crashing it.
        b.Click += delegate { try { action(); } catch (Exception e) { MessageBox.Show(this, e.Message, Text); } };
        Controls.Add(b);
        return b;
    }
}

class Gate : UI
{
    /// <summary>
    /// Path of the stored license under the current user's local application data; Active and the
    /// constructor read it, and the open-license button writes it.
    /// </summary>
    static string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PhotoManagerPRO", "active.pmlic");

    public static bool Active()
    {
        // Any failure, including a missing file or an expired license, counts as not active.
        try { License.Check(License.Read(file), License.Current()); return true; }
        catch { return false; }
    }

    public Gate() : base("PhotoManager PRO", 596, 385)
    {
        var pc = License.Current();
        LabelAt("Активация на этом компьютере", 25, 84, 540, 35, 14, true);
        LabelAt("Отправьте продавцу код Windows. Личные файлы передавать не нужно.", 26, 125, 550, 31);
        var code = Box(26, 168, 360); code.ReadOnly = true; code.Text = pc;
        Btn("Копировать код", 402, 161, 168, delegate { Clipboard.SetText(pc); });
        var status = "Демо включает галерею, поиск, фильтры и просмотр.\nИмпорт, сравнение и копирование доступны после активации.";
        // When a stored file fails the check, its message replaces the demo text so the user sees
        // the reason.
        if (File.Exists(file)) { try { status = "Лицензия активна. " + License.Check(License.Read(file), pc); } catch (Exception e) { status = e.Message; } }
        LabelAt(status, 26, 211, 546, 63).ForeColor = muted;
        Btn("Открыть лицензию .pmlic", 26, 291, 295, delegate
        {
            using (var dialog = new OpenFileDialog { Filter = "Лицензия PhotoManager|*.pmlic" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                var token = License.Read(dialog.FileName);
                // Check runs before anything is written, so a rejected file never replaces the
                // stored one.
                var proof = License.Check(token, pc);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // Writing to a uniquely named temporary file and then replacing or moving it swaps
                // the license in one step, so a failed write leaves the previous file in place.
                var temp = file + Guid.NewGuid().ToString("N");
                File.WriteAllText(temp, token);
                if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
                MessageBox.Show(this, "PRO активирована. " + proof);
                // Setting DialogResult closes the modal window, and Ask then returns true.
                DialogResult = DialogResult.OK;
            }
        }, true);
        // Both captions close the window with OK; only the label depends on whether the stored
        // license currently passes Active.
        Btn(Active() ? "Продолжить" : "Открыть демо", 336, 291, 234, delegate { DialogResult = DialogResult.OK; });
        LabelAt("Активация и проверка лицензии работают без интернета.", 26, 338, 550, 31, 9).ForeColor = muted;
    }

    public static bool Ask()
    {
        // Exceptions from the constructor, such as Current failing to read the machine GUID, are
        // shown to the user and treated as a choice not to continue.
        try { using (var g = new Gate()) return g.ShowDialog() == DialogResult.OK; }
        catch (Exception e) { MessageBox.Show(e.Message); return false; }
    }
}
