/*
 * Runs a Windows Forms media gallery with background jobs for scanning, exact and approximate
 * duplicate search, and verified copying. Main checks Gate.Active(), then opens the form, which
 * rescans the folder saved in pref. Scan, Duplicates, SimilarView and Export each go through Job,
 * which sets busy and cancel, runs the work on a pool thread and calls a finish callback back on
 * the UI thread. Finish callbacks replace or mark the shared `all` list, and Filter derives `view`
 * from it for Draw to paint. Draw fetches thumbnails through LoadTile into the bounded `cache`,
 * and Scan clears that cache. Background loops read the volatile `cancel` flag and send progress
 * through Report, which Post marshals to the UI thread.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

class Gallery : Form
{
    /// <summary>
    /// Read matches a file's lowercased extension against these arrays, checking video first; a
    /// file whose extension is in neither array is skipped.
    /// </summary>
    static readonly string[] vids = { ".mp4", ".mov", ".avi", ".mkv", ".m4v", ".webm", ".3gp", ".mts" };
    static readonly string[] pics = { ".jpg", ".jpeg", ".jpe", ".heic", ".heif", ".avif", ".png", ".webp", ".bmp", ".tif", ".tiff", ".gif", ".dng", ".cr2", ".nef", ".arw" };
    /// <summary>
    /// Height in pixels of one tile row; Draw paints 191-pixel tiles, which leaves a gap, and
    /// MaxScroll, Index and the first painted tile all step in this unit.
    /// </summary>
    const int row = 202;
    /// <summary>
    /// Holds the last scanned folder: Scan's finish writes it, the Shown handler reads it, and
    /// Import resolves a sibling iPhoneCopy folder from its directory.
    /// </summary>
    static readonly string pref = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PhotoManagerPRO", "folder.txt");

    string root = "", notice = "Выберите папку с фотографиями или подключите iPhone.", error = "";
    List<Photo> all = new List<Photo>(), view = new List<Photo>();
    Dictionary<string, Bitmap> cache = new Dictionary<string, Bitmap>();
    Queue<string> order = new Queue<string>();
    HashSet<string> loading = new HashSet<string>();
    Color bg, card, ink, sub, accent, nav = Color.FromArgb(29, 32, 56);
    /// <summary>
    /// dups becomes true once hashes are computed for the current `all`, and Scan resets it; while
    /// it is true, tab 4 only switches the view instead of rehashing.
    /// </summary>
    bool dark, busy, dups;
    /// <summary>
    /// Written on the UI thread by Stop and FormClosing, and read by loops on pool threads.
    /// </summary>
    volatile bool cancel;
    int mode, errors;
    Canvas area = new Canvas(), side = new Canvas();
    VScrollBar scroll = new VScrollBar();
    Label headline = new Label(), summary = new Label(), status = new Label();
    TextBox search = new TextBox();
    ComboBox year = new ComboBox();
    Button[] tabs = new Button[6];
    Button open, phone, sort, backup, theme, refresh, stop;
    ToolTip tip = new ToolTip();
    string[] titles = { "Все файлы", "Фотографии", "Видео", "Скриншоты", "Дубликаты", "Похожие кадры" };

    static Font F(int n, bool bold = false) { return new Font("Segoe UI", n, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel); }
    /// <summary>
    /// BeginInvoke queues the action on the UI thread; calls made before the handle exists or after
    /// disposal are dropped.
    /// </summary>
    void Post(Action a) { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); }
    static void Safe(Action a) { try { a(); } catch { } }

    Button Btn(Control parent, string t, Action act)
    {
        var b = new Button { Text = t, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Font = F(14, true), Height = 41, ForeColor = Color.White, BackColor = Color.FromArgb(97, 75, 209) };
        b.FlatAppearance.BorderSize = 0;
        // Any exception from a button's action ends in a message box rather than propagating out
        // of the click event.
        b.Click += delegate { try { act(); } catch (Exception e) { MessageBox.Show(this, e.Message, "PhotoManager"); } };
        parent.Controls.Add(b); return b;
    }

    /// <summary>
    /// Sets theme.Text, so it can only run after the constructor has created the theme button.
    /// </summary>
    void Colors()
    {
        bg = dark ? Color.FromArgb(24, 26, 40) : Color.FromArgb(245, 246, 251);
        ink = dark ? Color.White : nav;
        card = dark ? Color.FromArgb(43, 46, 68) : Color.White;
        sub = dark ? Color.Lavender : Color.FromArgb(84, 92, 120);
        accent = dark ? Color.FromArgb(186, 169, 255) : Color.FromArgb(89, 67, 192);
        area.BackColor = BackColor = bg; headline.ForeColor = ink; summary.ForeColor = status.ForeColor = sub;
        search.BackColor = year.BackColor = card; search.ForeColor = year.ForeColor = ink;
        theme.Text = dark ? "Светлая тема" : "Тёмная тема";
        area.Invalidate();
    }

    [STAThread]
    public static int Main(string[] args)
    {
        // Import relaunches this executable with --phone, and that process runs PhoneCopy.Main and
        // returns its code; it returns 1 without running when Gate.Active() is false.
        if (args.Length == 1 && args[0] == "--phone") return Gate.Active() ? PhoneCopy.Main(new string[0]) : 1;
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        // If the first check fails, Gate.Ask is shown; when no activation follows, the program
        // exits with code 0.
        if (!Gate.Active() && !Gate.Ask()) return 0;
        // Any failure here, including a missing pref file, is swallowed, so the form simply opens
        // empty.
        var form = new Gallery(); form.Shown += delegate { try { string p = File.ReadAllText(pref); if (Directory.Exists(p)) form.Scan(p); } catch { } };
        Application.Run(form);
        return 0;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    static extern void SHCreateItemFromParsingName(string path, IntPtr ctx, [In] ref Guid id, [MarshalAs(UnmanagedType.Interface)] out Factory f);
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
    interface Factory { [PreserveSig] int GetImage(Sz size, uint flags, out IntPtr bmp); }
    struct Sz { public int w; public int h; }
    [DllImport("gdi32.dll")]
    static extern bool DeleteObject(IntPtr h);

    /// <summary>
    /// Asks the Windows shell for a bitmap of the file at up to 320×220 through a COM interface,
    /// then builds a managed Bitmap from the returned handle. The finally block deletes the GDI
    /// handle and releases the COM object on every path. Any failure returns null, and callers
    /// treat null as "no thumbnail".
    /// </summary>
    static Bitmap Thumb(string path)
    {
        Factory f = null; IntPtr h = IntPtr.Zero;
        try
        {
            Guid id = typeof(Factory).GUID;
            SHCreateItemFromParsingName(path, IntPtr.Zero, ref id, out f);
            if (f.GetImage(new Sz { w = 320, h = 220 }, 8, out h) == 0 && h != IntPtr.Zero) return Image.FromHbitmap(h);
        }
        catch { }
        finally
        {
            if (h != IntPtr.Zero) DeleteObject(h);
            if (f != null) Marshal.ReleaseComObject(f);
        }
        return null;
    }

    /// <summary>
    /// Fingerprint of one picture: a 64-bit brightness-gradient hash plus red, green and blue sums
    /// for each quarter of an 8×8 sample.
    /// </summary>
    class Preview
    {
        public Photo p;
        public ulong bits;
        public int[] rgb = new int[12];

        public Preview(Photo photo, Bitmap b)
        {
            p = photo;
            // The 9×8 size lets each of the 8 columns compare with its right neighbour. For the
            // colour sums, i = 3*(y/4*2 + x/4), so pixel x=5, y=2 goes to quadrant 1 with R at
            // index 3, G at 4 and B at 5. Each sum covers 16 pixels, so it stays within 0..4080.
            using (Bitmap s = new Bitmap(b, 9, 8))
                for (int y = 0; y < 8; y++)
                    for (int x = 0; x < 8; x++)
                    {
                        Color c = s.GetPixel(x, y);
                        int i = 3 * (y / 4 * 2 + x / 4);
                        rgb[i] += c.R;
                        rgb[i + 1] += c.G;
                        rgb[i + 2] += c.B;
                        // A bit is 1 when a pixel is brighter than its right neighbour; shifting
                        // left puts pixel (0,0) at bit 63.
                        bits = (bits << 1) | (c.GetBrightness() >
                            s.GetPixel(x + 1, y).GetBrightness() ? 1ul : 0ul);
                    }
        }

        /// <summary>
        /// Counts differing hash bits by clearing the lowest set bit in each pass and gives up as
        /// soon as the count passes 7. It then requires the summed absolute difference of the 12
        /// colour sums to stay below 3840. If every sum differs by 300, the total is 3600 and the
        /// pictures match; at 320 each, the total reaches 3840 and they do not.
        /// </summary>
        public bool Close(Preview other)
        {
            ulong d = bits ^ other.bits; int n = 0;
            while (d != 0) { if (++n > 7) return false; d &= d - 1; }
            int e = 0;
            for (int i = 0; i < 12; i++) e += Math.Abs(rgb[i] - other.rgb[i]);
            return e < 3840;
        }
    }

    /// <summary>
    /// Buckets each stored fingerprint under its 8 bytes, using a key per byte position. With at
    /// most 7 differing bits, at least one of the 8 bytes is identical, so a close stored
    /// fingerprint always shares a bucket with the new one. Only the newest 300 entries of each
    /// bucket are checked, and videos and pictures without a thumbnail are skipped.
    /// </summary>
    string Similar()
    {
        var hashes = new Dictionary<int, List<Preview>>();
        int gid = 0, n = 0, failed = 0;
        foreach (Photo p in all)
        {
            if (cancel) return "";
            if (p.video) continue;
            if (++n % 20 == 0) Report("Сравнение миниатюр: " + n);
            Bitmap b = Thumb(p.path);
            try
            {
                if (b == null) { failed++; continue; }
                Preview q = new Preview(p, b);
                bool found = false;
                for (int band = 0; band < 8 && !found; band++)
                {
                    // Example: band 2 with byte value 58 gives key 2*256+58 = 570, so keys range
                    // over 0..2047.
                    int key = band * 256 + (int)((q.bits >> (8 * band)) & 0xff);
                    List<Preview> list;
                    if (!hashes.TryGetValue(key, out list)) continue;
                    // Walks backwards from the last entry and stops after 300 entries or at index
                    // 0.
                    for (int i = list.Count - 1; i >= 0 && i > list.Count - 301; i--)
                    {
                        Preview seed = list[i];
                        if (!q.Close(seed)) continue;
                        // A group id is created on the first match of a seed, and the matched
                        // photo joins the seed's group.
                        if (seed.p.group == 0) seed.p.group = ++gid;
                        p.group = seed.p.group; found = true; break;
                    }
                }
                // Only unmatched photos become seeds, so a later picture can join a group only by
                // matching its first member.
                if (!found) for (int band = 0; band < 8; band++)
                {
                    int key = band * 256 + (int)((q.bits >> (8 * band)) & 0xff);
                    if (!hashes.ContainsKey(key)) hashes[key] = new List<Preview>(); hashes[key].Add(q);
                }
            }
            finally { if (b != null) b.Dispose(); }
        }
        return "Групп: " + gid + "   •   Без миниатюры: " + failed + ". Приблизительное сравнение, включая точные копии.";
    }

    void SimilarView()
    {
        // Groups are cleared before the job so that stale ids never show. A cancelled run leaves
        // partial groups, but finish, and therefore the switch to mode 5, does not run.
        foreach (Photo p in all) p.group = 0;
        Job("Ищу похожие кадры…", delegate { return Similar(); }, delegate
        {
            mode = 5; search.Clear(); year.SelectedIndex = 0; Filter();
        });
    }

    /// <summary>
    /// Finds the licence button by the Name "lic" that the constructor gave it.
    /// </summary>
    void RefreshEdition()
    {
        bool on = Gate.Active();
        side.Controls["lic"].Text = on ? "Лицензия PRO" : "Активировать PRO";
        Text = "PhotoManager PRO  •  " + (on ? "Полная версия" : "Демо");
    }

    /// <summary>
    /// When inactive, shows Gate.Ask once, refreshes the title and button, and then reports the new
    /// state.
    /// </summary>
    bool Allowed()
    {
        if (Gate.Active()) return true;
        Gate.Ask();
        RefreshEdition();
        return Gate.Active();
    }

    /// <summary>
    /// Runs the phone import as a second process of this executable. SynchronizingObject makes
    /// Exited run on the UI thread, and the button stays disabled until the process ends.
    /// Afterwards it reads destination.txt from the sibling iPhoneCopy folder and offers to scan
    /// its iPhone-Photos subfolder. It skips that offer while a job is running, and any read
    /// failure is ignored.
    /// </summary>
    void Import()
    {
        if (!Allowed()) return;
        var copy = new Process
        {
            StartInfo = new ProcessStartInfo(Application.ExecutablePath, "--phone"),
            EnableRaisingEvents = true, SynchronizingObject = this
        };
        copy.Exited += delegate
        {
            phone.Enabled = true; copy.Dispose();
            if (busy || IsDisposed) return;
            try
            {
                string cfg = Path.Combine(Path.GetDirectoryName(pref), @"..\iPhoneCopy\destination.txt");
                var target = Path.Combine(File.ReadAllText(cfg), "iPhone-Photos");
                if (Directory.Exists(target) && MessageBox.Show(this, "Открыть папку импорта?\n" + target, "PhotoManager", MessageBoxButtons.YesNo) == DialogResult.Yes) Scan(target);
            }
            catch { }
        };
        copy.Start(); phone.Enabled = false;
    }

    /// <summary>
    /// Returns the SHA-256 digest as dash-separated hex text; equal strings serve as the equality
    /// test for duplicates and copy checks.
    /// </summary>
    static string Hash(string p) { using (var f = File.OpenRead(p)) using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(f)); }
    /// <summary>
    /// Below 1 MiB the size is rounded up to whole kilobytes, so 1500 bytes gives 2 КБ and 0 bytes
    /// gives 0 КБ. From 1 GiB up it shows gigabytes; 5,242,880 bytes gives 5 МБ.
    /// </summary>
    static string SizeText(long b) { return b < 1048576 ? Math.Ceiling(b / 1024.0) + " КБ" : b >= 1073741824 ? (b / 1073741824.0).ToString("0.##") + " ГБ" : (b / 1048576.0).ToString("0.##") + " МБ"; }

    Gallery()
    {
        Text = "PhotoManager PRO   /   Фотоархив";
        ClientSize = new Size(1110, 720);
        MinimumSize = new Size(990, 700);
        StartPosition = FormStartPosition.CenterScreen;
        Font = F(14);

        side.BackColor = nav; Controls.Add(side);
        side.Paint += delegate(object s, PaintEventArgs e)
        {
            Graphics g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.FillEllipse(Brushes.MediumSlateBlue, 21, 29, 30, 30); g.FillEllipse(Brushes.PeachPuff, 33, 25, 17, 17);
            using (Font t = F(19, true)) g.DrawString("PhotoManager", t, Brushes.White, 57, 30);
            using (Font l = F(12, true)) { g.DrawString("МЕДИАТЕКА", l, Brushes.LightSteelBlue, 21, 102); g.DrawString("ИНСТРУМЕНТЫ", l, Brushes.LightSteelBlue, 21, 384); }
        };
        for (int i = 0; i < tabs.Length; i++)
        {
            // x copies the loop variable so each handler keeps its own index. Tabs 4 and 5 require
            // Allowed(). Tab 5 always reruns the similar search, while tab 4 hashes only when dups
            // is false and otherwise switches to the stored hashes.
            int x = i; tabs[i] = Btn(side, titles[i], delegate { if (x >= 4 && !Allowed()) return; if (x == 5) SimilarView(); else if (x == 4 && !dups) Duplicates(); else { mode = x; Filter(); } }); tabs[i].SetBounds(13, 127 + 41 * i, 193, 38); tabs[i].TextAlign = ContentAlignment.MiddleLeft; tabs[i].Padding = new Padding(10, 0, 0, 0);
        }
        phone = Btn(side, "Импорт с iPhone", Import);
        sort = Btn(side, "Копии по датам", delegate { Export(true); });
        backup = Btn(side, "Резервная копия", delegate { Export(false); });
        var license = Btn(side, Gate.Active() ? "Лицензия PRO" : "Активировать PRO", delegate { Gate.Ask(); RefreshEdition(); });
        license.Name = "lic"; license.SetBounds(13, 550, 193, 39);
        theme = Btn(side, "", delegate { dark = !dark; Colors(); });
        // Tool buttons are stacked 45 pixels apart from y=414; LayoutUI later moves the theme
        // button to the bottom edge.
        int y = 414; foreach (Button b in new[] { phone, sort, backup, theme }) { b.SetBounds(13, y, 193, 40); y += 45; if (b != phone) b.BackColor = Color.FromArgb(52, 56, 88); }

        foreach (Label L in new[] { headline, summary, status }) { Controls.Add(L); L.AutoEllipsis = true; L.TextAlign = ContentAlignment.MiddleLeft; }
        headline.Font = F(27, true); summary.Font = F(14); status.Font = F(13);
        open = Btn(this, "Открыть папку", Pick);
        refresh = Btn(this, "Обновить", delegate { Scan(root); });
        stop = Btn(this, "Стоп", delegate { cancel = true; });
        Controls.AddRange(new Control[] { search, year, area, scroll });
        search.Font = F(16); year.DropDownStyle = ComboBoxStyle.DropDownList; year.Items.Add("Все годы"); year.SelectedIndex = 0;
        search.TextChanged += delegate { Filter(); }; year.SelectedIndexChanged += delegate { Filter(); };
        Controls.Add(new Label { Name = "find", Text = "Поиск", Font = F(14, true), ForeColor = Color.SlateGray });
        scroll.ValueChanged += delegate { area.Invalidate(); };
        area.Paint += Draw;
        area.MouseEnter += delegate { area.Focus(); };
        // Subtracting Delta scrolls up on a forward wheel turn, and the result is clamped to
        // 0..MaxScroll().
        area.MouseWheel += delegate(object s, MouseEventArgs e) { scroll.Value = Math.Max(0, Math.Min(MaxScroll(), scroll.Value - e.Delta)); };
        area.MouseClick += delegate(object s, MouseEventArgs e)
        {
            int i = Index(e.X, e.Y); if (i < 0 || i >= view.Count) return;
            // A right click opens Explorer with the file selected; any other click opens the file
            // with its associated program.
            try { if (e.Button == MouseButtons.Right) Process.Start("explorer.exe", "/select,\"" + view[i].path + "\""); else Process.Start(new ProcessStartInfo(view[i].path) { UseShellExecute = true }); }
            catch (Exception x) { MessageBox.Show(x.Message); }
        };
        FormClosing += delegate(object s, FormClosingEventArgs e)
        {
            // While a job runs, closing is refused and the job is cancelled, so the user closes
            // again once it stops.
            if (!busy) return; cancel = true; e.Cancel = true; notice = "Остановка после текущего файла…"; UpdateStatus();
        };
        Resize += delegate { LayoutUI(); };

        RefreshEdition();
        Colors(); LayoutUI(); Filter();
        tip.SetToolTip(sort, "Вся медиатека → год / месяц. Скриншоты отдельно.");
        tip.SetToolTip(backup, "Скопировать все фото и видео с сохранением структуры папок.");
        tip.SetToolTip(tabs[3], "Определяются по имени файла.");
    }

    /// <summary>
    /// Tiles are at least 207 pixels wide, and cell spreads the spare width across them: a
    /// 1000-pixel area gives 4 columns of 250.
    /// </summary>
    int cols { get { return Math.Max(1, area.Width / 207); } }
    int cell { get { return Math.Max(1, area.Width / cols); } }
    /// <summary>
    /// Rows are ceil(count/cols). For example, 10 files in 4 columns make 3 rows × 202 = 606
    /// pixels, and with a 500-pixel area the limit is 106.
    /// </summary>
    int MaxScroll() { return Math.Max(0, (view.Count + cols - 1) / cols * row - area.Height); }
    /// <summary>
    /// Returns -1 to the right of the last column; the click handler also rejects indexes past
    /// view.Count.
    /// </summary>
    int Index(int x, int y) { return x / cell >= cols ? -1 : (y + scroll.Value) / row * cols + x / cell; }

    void LayoutUI()
    {
        int w = ClientSize.Width, h = ClientSize.Height;
        side.SetBounds(0, 0, 219, h); theme.Top = h - 53;
        headline.SetBounds(245, 17, w - 560, 40); summary.SetBounds(246, 59, w - 266, 26);
        // Stop shares Refresh's bounds, and UpdateStatus shows only one of the two, depending on
        // busy.
        open.SetBounds(w - 183, 19, 158, 40); refresh.SetBounds(w - 303, 19, 110, 40); stop.Bounds = refresh.Bounds;
        Controls["find"].SetBounds(247, 102, 61, 27); search.SetBounds(310, 98, w - 510, 28); year.SetBounds(w - 183, 98, 158, 28);
        area.SetBounds(241, 145, w - 282, Math.Max(10, h - 196));
        scroll.SetBounds(w - 40, 145, 17, area.Height); status.SetBounds(246, h - 47, w - 260, 41);
        Bar();
    }

    /// <summary>
    /// The reachable scroll Value tops out at Maximum − LargeChange + 1, so this Maximum makes the
    /// top equal MaxScroll(). The Value is clamped so that shrinking the list cannot leave it out
    /// of range.
    /// </summary>
    void Bar()
    {
        scroll.LargeChange = Math.Max(1, area.Height);
        scroll.Maximum = MaxScroll() + scroll.LargeChange - 1;
        scroll.Value = Math.Min(scroll.Value, MaxScroll());
        scroll.Visible = MaxScroll() > 0;
        area.Invalidate();
    }

    void UpdateStatus()
    {
        status.Text = notice; tip.SetToolTip(status, notice);
        stop.Visible = busy; refresh.Visible = !busy; open.Enabled = !busy; refresh.Enabled = root != "";
        sort.Enabled = backup.Enabled = !busy && all.Count > 0;
        tabs[5].Enabled = tabs[4].Enabled = !busy && all.Count > 0;
    }

    /// <summary>
    /// Rebuilds `view` from `all` by tab, year and name, sorts it by group, hash or newest date,
    /// and resets the scroll position to the top.
    /// </summary>
    void Filter()
    {
        for (int i = 0; i < tabs.Length; i++) tabs[i].BackColor = i == mode ? Color.FromArgb(97, 75, 209) : nav;
        var files = all.Where(p => mode == 0 || (mode == 1 && !p.video) || (mode == 2 && p.video) || (mode == 3 && p.screen) || (mode == 4 && p.hash != null) || (mode == 5 && p.group > 0));
        // Index 0 is the all-years entry; the other entries are compared as text with each file's
        // year.
        if (year.SelectedIndex > 0) files = files.Where(p => p.date.Year.ToString() == year.Text);
        if (search.Text.Length > 0) files = files.Where(p => p.name.IndexOf(search.Text, StringComparison.OrdinalIgnoreCase) >= 0);
        view = (mode == 5 ? files.OrderBy(p => p.group) : mode == 4 ? files.OrderBy(p => p.hash) : files.OrderByDescending(p => p.date)).ToList();
        headline.Text = titles[mode] + "   " + view.Count.ToString("N0");
        summary.Text = SizeText(view.Sum(p => p.size)) + "    •    " + (root == "" ? "Локальный архив" : root);
        tip.SetToolTip(summary, root);
        scroll.Value = 0; Bar(); UpdateStatus();
    }

    /// <summary>
    /// Allows up to 4 loads at once and ignores paths that are already loading. A dropped request
    /// is retried on the next paint because the path is still missing from the cache. A null result
    /// is cached as well, so that tile shows its extension until the entry is evicted or Scan
    /// clears the cache.
    /// </summary>
    async void LoadTile(string path)
    {
        if (loading.Count >= 4 || !loading.Add(path)) return;
        Bitmap b = await Task.Run(() => Thumb(path));
        loading.Remove(path);
        if (IsDisposed) { if (b != null) b.Dispose(); return; }
        // At 240 entries, the oldest entry is disposed and removed before the new one is added.
        if (cache.Count >= 240)
        {
            string first = order.Dequeue();
            if (cache[first] != null) cache[first].Dispose();
            cache.Remove(first);
        }
        cache[path] = b; order.Enqueue(path);
        area.Invalidate();
    }

    void Draw(object sender, PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        using (Font small = F(14, true), meta = F(13), empty = F(24, true))
        using (SolidBrush brush = new SolidBrush(card))
        {
            if (view.Count == 0)
            {
                g.FillRectangle(brush, new Rectangle(5, 4, area.Width - 10, area.Height - 8));
                int y = area.Height / 2 - 66;
                TextRenderer.DrawText(g, busy ? "Обработка файлов…" : root == "" ? "Соберите фотографии в одном месте" : "Нет подходящих файлов", empty,
                    new Rectangle(0, y, area.Width, 50), ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(g, root == "" ? "Нажмите «Открыть папку» — вложенные папки добавятся автоматически." : "Попробуйте изменить фильтр или обновить папку.", small,
                    new Rectangle(0, y + 59, area.Width, 55), sub, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
                return;
            }
            // Starts at the first tile of the top visible row and stops once a tile begins below
            // the area.
            for (int i = scroll.Value / row * cols; i < view.Count; i++)
            {
                int left = i % cols * cell + 5, top = i / cols * row - scroll.Value, w = cell - 10;
                if (top > area.Height) break;
                Photo p = view[i];
                g.FillRectangle(brush, left, top, w, 191);
                Bitmap b;
                if (!cache.TryGetValue(p.path, out b)) LoadTile(p.path);
                if (b != null)
                {
                    // Fits the bitmap within w−12 by 129 pixels, keeping its aspect ratio. For a
                    // 320×220 bitmap with w=207, z = min(195/320, 129/220) ≈ 0.586, which draws it
                    // at 187×129.
                    double z = Math.Min((w - 12.0) / b.Width, 129.0 / b.Height);
                    int dw = (int)(b.Width * z), dh = (int)(b.Height * z);
                    g.DrawImage(b, left + (w - dw) / 2, top + 5 + (129 - dh) / 2, dw, dh);
                }
                else TextRenderer.DrawText(g, Path.GetExtension(p.path).ToUpperInvariant(), empty,
                    new Rectangle(left, top, w, 133), accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(g, p.name, small, new Rectangle(left + 7, top + 138, w - 14, 22), ink, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
                // Mode 4 shows the first 8 hex digits of the hash with the dashes removed; Filter
                // admits only hashed files in that mode.
                TextRenderer.DrawText(g, (mode == 5 ? "Группа " + p.group : mode == 4 ? "#" + p.hash.Replace("-", "").Substring(0, 8) : p.date.ToString("dd.MM.yyyy")) + "  ·  " + SizeText(p.size) + (p.video ? "  ▶" : ""),
                    meta, new Rectangle(left + 7, top + 163, w - 12, 22), mode == 4 ? accent : sub);
            }
        }
    }

    string Choose(string title)
    {
        using (var dialog = new FolderBrowserDialog { Description = title, SelectedPath = Directory.Exists(root) ? root : Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) })
            return dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : null;
    }
    void Pick() { string p = Choose("Выберите папку с фотографиями и видео"); if (p != null) Scan(p); }

    void Report(string s) { Post(delegate { notice = s; UpdateStatus(); }); }
    /// <summary>
    /// Only the last message is kept; Job resets the count at the start and appends it to the final
    /// notice.
    /// </summary>
    void Issue(Exception ex) { errors++; error = ex.Message; }

    /// <summary>
    /// Ignored while another job runs. Finish runs only when the action completed without cancel
    /// and without an exception, and finally restores busy and redraws on the UI thread.
    /// </summary>
    async void Job(string label, Func<string> action, Action finish)
    {
        if (busy) return;
        busy = true; cancel = false; errors = 0; notice = label; UpdateStatus();
        try { string r = await Task.Run(action); notice = cancel ? "Остановлено. Завершённые копии сохранены." : r; if (!cancel && finish != null) finish(); }
        catch (Exception e) { notice = "Ошибка: " + e.Message; }
        finally { busy = false; if (errors > 0) notice += "  Ошибок: " + errors + ". " + error; UpdateStatus(); area.Invalidate(); }
    }

    /// <summary>
    /// Walks the tree with an explicit stack and skips ".partial" folders and reparse-point
    /// folders. Shell.Application is late-bound to read the taken or encoded date, and
    /// LastWriteTime is used when no usable date is returned. A failure in one file or folder is
    /// counted and the walk continues.
    /// </summary>
    List<Photo> Read(string folder)
    {
        var list = new List<Photo>();
        var pending = new Stack<string>();
        pending.Push(folder);
        object shell = null;
        try { shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application")); }
        catch { }
        while (pending.Count > 0 && !cancel)
        {
            string dir = pending.Pop();
            try
            {
                foreach (string d in Directory.GetDirectories(dir))
                    if (!Path.GetFileName(d).Equals(".partial", StringComparison.OrdinalIgnoreCase) && (File.GetAttributes(d) & FileAttributes.ReparsePoint) == 0) pending.Push(d);
                object ns = null;
                try { if (shell != null) ns = shell.GetType().InvokeMember("NameSpace", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { dir }); }
                catch { }
                foreach (string path in Directory.EnumerateFiles(dir))
                {
                    if (cancel) break;
                    try
                    {
                        string e = Path.GetExtension(path).ToLowerInvariant();
                        bool v = vids.Contains(e); if (!v && !pics.Contains(e)) continue;
                        var info = new FileInfo(path);
                        if ((info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                        DateTime d = info.LastWriteTime;
                        object item = null;
                        try
                        {
                            if (ns != null) item = ns.GetType().InvokeMember("ParseName", System.Reflection.BindingFlags.InvokeMethod, null, ns, new object[] { info.Name });
                            if (item != null)
                            {
                                object meta = item.GetType().InvokeMember("ExtendedProperty", System.Reflection.BindingFlags.InvokeMethod, null, item, new object[] { v ? "System.Media.DateEncoded" : "System.Photo.DateTaken" });
                                // Only a DateTime value with a year of 1800 or later replaces the
                                // file's modification time.
                                if (meta is DateTime && ((DateTime)meta).Year >= 1800) d = (DateTime)meta;
                            }
                        }
                        catch { }
                        finally { if (item != null && Marshal.IsComObject(item)) Marshal.ReleaseComObject(item); }
                        // Only pictures can be flagged as screenshots, and the flag depends solely
                        // on the file name.
                        list.Add(new Photo { path = path, size = info.Length, date = d, video = v,
                            screen = !v && System.Text.RegularExpressions.Regex.IsMatch(info.Name, @"screen[ _-]?shot|снимок экрана|скриншот", System.Text.RegularExpressions.RegexOptions.IgnoreCase) });
                        if (list.Count % 100 == 0) Report("Найдено файлов: " + list.Count);
                    }
                    catch (Exception x) { Issue(x); }
                }
            }
            catch (Exception x) { Issue(x); }
        }
        return list;
    }

    /// <summary>
    /// When cancelled, finish is skipped, so the previous library, root and cache stay as they
    /// were.
    /// </summary>
    void Scan(string folder)
    {
        if (busy || string.IsNullOrEmpty(folder)) return;
        List<Photo> found = null;
        Job("Читаю даты и размеры…", delegate
        {
            found = Read(folder);
            return "Щелчок — открыть файл. Правая кнопка — показать в папке. После импорта нажмите «Обновить».";
        }, delegate
        {
            all = found; root = folder; mode = 0; dups = false; search.Clear();
            // Cached bitmaps are disposed before the cache is cleared, since the new library
            // reuses none of them.
            foreach (Bitmap b in cache.Values) if (b != null) b.Dispose();
            cache.Clear(); order.Clear(); year.Items.Clear(); year.Items.Add("Все годы");
            foreach (int y in all.Select(p => p.date.Year).Distinct().OrderByDescending(x => x)) year.Items.Add(y.ToString());
            year.SelectedIndex = 0;
            try { Directory.CreateDirectory(Path.GetDirectoryName(pref)); File.WriteAllText(pref, root); } catch { }
            Filter();
        });
    }

    /// <summary>
    /// Hashes only files whose non-zero size is shared with another file, then marks each group of
    /// two or more equal hashes. Wasted space counts every copy beyond the first, so three 2 MB
    /// copies add 4 MB. Files that cannot be read are counted as errors and left out of the groups.
    /// </summary>
    string FindDuplicates(List<Photo> files)
    {
        var sizes = (from g in files.GroupBy(p => p.size) where g.Count() > 1 && g.Key > 0 from p in g select p).ToList();
        var groups = new Dictionary<string, List<Photo>>();
        int n = 0;
        foreach (Photo p in sizes)
        {
            if (cancel) return "";
            try { string h = Hash(p.path); if (!groups.ContainsKey(h)) groups[h] = new List<Photo>(); groups[h].Add(p); }
            catch (Exception x) { Issue(x); }
            if (++n % 10 == 0) Report("Сравниваю SHA-256: " + n + " из " + sizes.Count);
        }
        long extra = 0; int count = 0;
        foreach (var g in groups.Where(g => g.Value.Count > 1))
        {
            count++;
            foreach (Photo p in g.Value) p.hash = g.Key;
            extra += g.Value[0].size * (g.Value.Count - 1);
        }
        return "Групп: " + count + "   •   Лишние копии: " + SizeText(extra) + "   •   Одинаковый код объединяет копии. Удаление отключено.";
    }

    void Duplicates()
    {
        Job("Поиск одинаковых файлов…", delegate { return FindDuplicates(all); }, delegate
        {
            mode = 4; dups = true; search.Clear(); year.SelectedIndex = 0; Filter();
        });
    }

    /// <summary>
    /// The single trailing backslash keeps prefix tests exact: "C:\Photos\" is not a prefix of
    /// "C:\Photos2\".
    /// </summary>
    static string DirPath(string p) { return Path.GetFullPath(p).TrimEnd('\\') + "\\"; }

    /// <summary>
    /// The date layout uses a screenshots or library folder, then year, then month, then the file
    /// name; otherwise the path relative to `folder` is kept. Each file is copied to a random .part
    /// name, checked by hash and only then renamed. The finally block deletes the temporary file
    /// after a failure.
    /// </summary>
    string CopyFiles(List<Photo> files, string folder, string dst, bool byDate)
    {
        int copied = 0, same = 0, done = 0; string from = DirPath(folder);
        if (DirPath(dst).StartsWith(from, StringComparison.OrdinalIgnoreCase)) throw new IOException("Выберите место за пределами исходной папки.");
        foreach (Photo p in files)
        {
            if (cancel) break;
            string tmp = null;
            try
            {
                // The Substring assumes each path lies under `folder`, which holds for the files
                // Read collected from root.
                string rel = byDate ? Path.Combine(p.screen ? "Скриншоты" : "Медиатека", p.date.ToString("yyyy"), p.date.ToString("MM"), p.name) : p.path.Substring(from.Length);
                string target = Path.Combine(dst, rel), parent = Path.GetDirectoryName(target);
                Directory.CreateDirectory(parent);
                string hash = Hash(p.path);
                int n = 1; string keep = target;
                while (File.Exists(target) && Hash(target) != hash) target = Path.Combine(parent, Path.GetFileNameWithoutExtension(keep) + " (" + (++n) + ")" + Path.GetExtension(keep));
                if (File.Exists(target)) same++;
                else { tmp = Path.Combine(parent, Guid.NewGuid().ToString("N") + ".part"); File.Copy(p.path, tmp, false); if (Hash(tmp) != hash) throw new IOException("Копия не совпала: " + p.name); File.Move(tmp, target); tmp = null; copied++; }
            }
            catch (Exception x) { Issue(x); }
            finally { if (tmp != null) Safe(() => File.Delete(tmp)); }
            if (++done % 5 == 0) Report("Обработано " + done + " из " + files.Count + "   •   " + p.name);
        }
        return "Скопировано: " + copied + "   •   Уже есть: " + same + "   •   " + dst;
    }

    /// <summary>
    /// Refuses a target inside the library and a library inside the target. It copies all of `all`,
    /// ignoring the current filter, after the user confirms.
    /// </summary>
    void Export(bool sorted)
    {
        if (!Allowed()) return;
        string destination = Choose("Выберите место за пределами исходной папки. Будут скопированы все фото и видео."), folder = root;
        if (destination == null) return;
        string target = Path.Combine(destination, sorted ? "PhotoManager - По датам" : "PhotoManager - Архив");
        if (DirPath(target).StartsWith(DirPath(folder), StringComparison.OrdinalIgnoreCase) || DirPath(folder).StartsWith(DirPath(target), StringComparison.OrdinalIgnoreCase))
        { MessageBox.Show("Выберите отдельную папку вне исходной медиатеки."); return; }
        if (MessageBox.Show(this, "Скопировать всю медиатеку (" + all.Count + " файлов), включая скрытые фильтром?\n\n" + target + "\n\n" + (sorted ? "По году и месяцу съёмки. Если дата неизвестна, используется дата изменения." : "С сохранением исходных папок.") + " Оригиналы сохранятся.", "PhotoManager", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
        Job("Подготовка копий…", delegate { return CopyFiles(all, folder, target, sorted); }, null);
    }

    /// <summary>
    /// group 0 means no similar group; hash stays null unless the file belongs to a duplicate
    /// group.
    /// </summary>
    class Photo { public int group; public string path, hash; public long size; public DateTime date; public bool video, screen; public string name { get { return Path.GetFileName(path); } } }

    /// <summary>
    /// Double buffering makes each repaint appear at once instead of being drawn piece by piece.
    /// </summary>
    class Canvas : Panel { public Canvas() { DoubleBuffered = true; } }
}
