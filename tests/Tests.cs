/*
 * Tests of Security.exe under Mono and Xvfb. The licence stays in force and no key is made, so
 * the PRO jobs and the iPhone copier are reached behind the gate, by reflection on the program's
 * own classes, and the copier works over stubs/Shell.cs.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Windows.Forms;
using Xunit;

public class Tests
{
    /// <summary>
    /// Assembly.Load resolves Security by simple name, so the program must be loadable from the
    /// test's probing path; every lookup below is by member name, and a renamed member surfaces as
    /// a NullReferenceException in Call, Get or Set.
    /// </summary>
    static Assembly app = Assembly.Load("Security");
    /// <summary>
    /// These types are shared by all tests, and PhoneCopy keeps its state in static fields, which
    /// is why Copy resets them before each run.
    /// </summary>
    static Type gallery = app.GetType("Gallery"), license = app.GetType("License"), phone = app.GetType("PhoneCopy");
    /// <summary>
    /// Public, non-public, static and instance together let the helpers reach private fields and
    /// static methods alike.
    /// </summary>
    const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    // Calls a method or reads a field of an object, or of a type for static members.
    static object Call(object o, string name, params object[] a)
    {
        // Invoke wraps anything the target throws in TargetInvocationException; rethrowing the
        // inner exception through ExceptionDispatchInfo keeps its stack and type, so
        // Assert.Throws<IOException> sees the program's own exception. The bare throw after it is
        // never reached.
        try { return ((o as Type) ?? o.GetType()).GetMethod(name, all).Invoke(o is Type ? null : o, a); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
    }
    /// <summary>
    /// Passing a Type selects a static field and reads it with a null target.
    /// </summary>
    static object Get(object o, string name) { return ((o as Type) ?? o.GetType()).GetField(name, all).GetValue(o is Type ? null : o); }
    static void Set(object o, string name, object v) { ((o as Type) ?? o.GetType()).GetField(name, all).SetValue(o is Type ? null : o, v); }
    /// <summary>
    /// Each call makes a new empty folder under the temp path, named by a GUID in N form with 32
    /// hex digits, so tests never share files.
    /// </summary>
    static string Dir() { var d = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
    static string Put(string dir, string name, string text)
    {
        // Parent folders are created first, so names like "sub/v.mov" put files one level down.
        var p = Path.Combine(dir, name); Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllText(p, text); return p;
    }
    static string Picture(string dir, string name, int w, int h, System.Drawing.Color c)
    {
        var p = Path.Combine(dir, name);
        using (var b = new System.Drawing.Bitmap(w, h)) using (var g = System.Drawing.Graphics.FromImage(b))
        {
            // The white ellipse covers the middle half (20,15 with size 40x30 for an 80x60
            // picture), so each picture has a shape on its coloured background.
            g.Clear(c); g.FillEllipse(System.Drawing.Brushes.White, w / 4, h / 4, w / 2, h / 2);
            // Any name not ending in ".png" is saved as JPEG.
            b.Save(p, name.EndsWith(".png") ? System.Drawing.Imaging.ImageFormat.Png : System.Drawing.Imaging.ImageFormat.Jpeg);
        }
        return p;
    }
    // Runs a gallery job to its end, pumping the messages that carry its finish.
    static void Wait(Form g) { do Application.DoEvents(); while ((bool)Get(g, "busy")); }
    static Form Scanned(string dir)
    {
        // The nonPublic flag lets CreateInstance use a constructor that is not public; the form is
        // shown before Scan, and Wait then pumps until busy clears.
        var g = (Form)Activator.CreateInstance(gallery, true); g.Show(); Call(g, "Scan", dir); Wait(g); return g;
    }
    /// <summary>
    /// view holds what the gallery currently shows after its tab, search and year filters.
    /// </summary>
    static IList View(Form g) { return (IList)Get(g, "view"); }

    /// <summary>
    /// The device folder's name under pc is what Shell lists for NameSpace(17); the storage tree
    /// beneath it mirrors the phone's.
    /// </summary>
    static string Phone(string pc, string name) { var p = Path.Combine(pc, name, "Internal Storage", "DCIM"); Directory.CreateDirectory(p); return p; }
    // Hands the stand-in to the copier and runs its two passes as Run does; gives total, copied,
    // skipped and failed.
    static int[] Copy(string pc, string root)
    {
        // device is cleared so Phone looks for the phone again, and saved is emptied so earlier
        // runs leave no entries behind.
        Set(phone, "shell", new Shell(pc)); Set(phone, "root", root); Set(phone, "device", null); Call(Get(phone, "saved"), "Clear");
        foreach (var f in new[] { "copied", "skipped", "failed", "total" }) Set(phone, f, 0);
        var top = Call(phone, "Phone");
        // The scan pass runs first with scan set, then the same walk runs again with scan cleared,
        // both from depth 0.
        Set(phone, "scan", true); Call(phone, "Walk", top, root, 0);
        Set(phone, "scan", false); Call(phone, "Walk", top, root, 0);
        // The result is in a different order from the zeroing above: total, copied, skipped,
        // failed.
        return new[] { "total", "copied", "skipped", "failed" }.Select(f => (int)Get(phone, f)).ToArray();
    }

    [Fact]
    public void GateShowsCodeCopiesItAndOpensDemo()
    {
        string code = (string)Call(license, "Current"), shown = null;
        // Six groups of four uppercase hex digits joined by dashes, 24 code characters.
        Assert.Matches("^([0-9A-F]{4}-){5}[0-9A-F]{4}$", code);
        // Ask runs a modal loop that blocks this thread, so a timer started beforehand is what
        // drives the gate from inside that loop.
        var timer = new Timer { Interval = 300 };
        timer.Tick += delegate
        {
            // Stopping first keeps the handler from running a second time while the buttons act.
            timer.Stop();
            var gate = Application.OpenForms.Cast<Form>().Single(f => f.GetType().Name == "Gate");
            shown = gate.Controls.OfType<TextBox>().Single().Text;
            gate.Controls.OfType<Button>().Single(b => b.Text == "Копировать код").PerformClick();
            // Pressing the demo button last closes the gate, and Ask then returns true.
            gate.Controls.OfType<Button>().Single(b => b.Text == "Открыть демо").PerformClick();
        };
        timer.Start();
        Assert.True((bool)Call(app.GetType("Gate"), "Ask"));
        Assert.Equal(code, shown);
        Assert.Equal(code, Clipboard.GetText());
    }

    [Fact]
    public void LicenceFilesAreRefusedAndNothingStored()
    {
        string dir = Dir(), pc = (string)Call(license, "Current");
        // Each call overwrites the same l.pmlic, reads it back, checks it against this computer's
        // code and returns the message of whatever was thrown.
        Func<string, string> refused = text => Assert.ThrowsAny<Exception>(() => Call(license, "Check", Call(license, "Read", Put(dir, "l.pmlic", text)), pc)).Message;
        Assert.Equal("Неверный файл лицензии.", refused("garbage"));
        Assert.Equal("Неверный файл лицензии.", refused("a.b.c"));
        // The payload names this computer's code, so this case gets past the format check and
        // fails only on the signature.
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("PMP1|" + pc + "|x|0|0"));
        Assert.Equal("Подпись лицензии не совпадает.", refused(payload + "." + Convert.ToBase64String(new byte[384])));
        // 4097 ASCII characters make a 4097-byte file, refused for size.
        Assert.Equal("Слишком большой файл.", refused(new string('A', 4097)));
        // After every refusal, Gate.Active is still false.
        Assert.False((bool)Call(app.GetType("Gate"), "Active"));
    }

    [Fact]
    public void CodeFormat()
    {
        // Surrounding spaces are trimmed, letters uppercased, and spaces or dashes between groups
        // regrouped into dashed fours.
        Assert.Equal("AB12-CD34-EF56-7890-ABCD-EF12", Call(license, "Format", " ab12-cd34 ef56-7890-abcd-ef12 "));
        Assert.Equal("Проверьте код компьютера. Должно быть 24 символа.", Assert.ThrowsAny<Exception>(() => Call(license, "Format", "AB12-CD34")).Message);
    }

    [Fact]
    public void PhoneNeedsLicence() { Assert.Equal(1, Call(gallery, "Main", (object)new[] { "--phone" })); }

    [Fact]
    public void ScanTabsSearchAndYear()
    {
        var dir = Dir();
        Picture(dir, "a.jpg", 80, 60, System.Drawing.Color.Red); Picture(dir, "Screenshot 1.png", 80, 60, System.Drawing.Color.Green);
        File.SetLastWriteTime(Put(dir, "sub/v.mov", "video"), new DateTime(2019, 5, 1));
        // Only a.jpg, the screenshot and sub/v.mov are counted below: the text file and the file
        // under .partial are not.
        Put(dir, "notes.txt", "x"); Put(dir, ".partial/c.jpg", "x");
        var g = Scanned(dir);
        var found = ((IList)Get(g, "all")).Cast<object>();
        Assert.Equal(3, found.Count());
        // pref is a file whose text is the last scanned folder.
        Assert.Equal(dir, File.ReadAllText((string)Get(gallery, "pref")));
        var tabs = (Button[])Get(g, "tabs");
        // The substring drops the folder, a separator, "sub" and another separator, leaving
        // "v.mov".
        tabs[2].PerformClick(); Assert.Equal("v.mov", Get(View(g)[0], "path").ToString().Substring(dir.Length + 5));
        tabs[3].PerformClick(); Assert.Single(View(g));
        tabs[1].PerformClick(); Assert.Equal(2, View(g).Count);
        // The upper-case "SCREEN" still matches "Screenshot 1.png", so the search ignores case.
        tabs[0].PerformClick(); ((TextBox)Get(g, "search")).Text = "SCREEN"; Assert.Single(View(g));
        ((TextBox)Get(g, "search")).Clear(); ((ComboBox)Get(g, "year")).SelectedItem = "2019"; Assert.Single(View(g));
    }

    [Fact]
    public void ThumbFitsPicture()
    {
        // For 800x600 inside 320x220, the height limit wins: 600 scales to 220 and 800 to about
        // 293.
        using (var b = (System.Drawing.Bitmap)Call(gallery, "Thumb", Picture(Dir(), "a.jpg", 800, 600, System.Drawing.Color.Blue)))
        {
            // A longer side of 219 is allowed for rounding.
            Assert.True(b.Width <= 320 && b.Height <= 220 && Math.Max(b.Width, b.Height) >= 219);
            // The aspect ratio must stay 1.33 to one decimal place.
            Assert.Equal(800 / 600.0, b.Width / (double)b.Height, 1);
        }
        // Past 240 tiles the oldest is dropped, not the one loaded just before.
        var g = (Form)Activator.CreateInstance(gallery, true); var cache = (IDictionary)Get(g, "cache");
        // Each tile load finishes before the next begins, so entries enter the cache in number
        // order; the names are not real files.
        for (int i = 0; i < 242; i++) { Call(g, "LoadTile", "t" + i); while (((System.Collections.Generic.ICollection<string>)Get(g, "loading")).Count > 0) Application.DoEvents(); }
        // After 242 loads the first two are gone and the last two remain, so the cache holds 240
        // and drops the oldest.
        Assert.Equal(new[] { false, false, true, true }, new[] { "t0", "t1", "t240", "t241" }.Select(cache.Contains));
    }

    [Fact]
    public void Duplicates()
    {
        var dir = Dir(); var same = new string('s', 1500);
        Put(dir, "a.jpg", same); Put(dir, "b.jpg", same); Put(dir, "sub/c.jpg", same); Put(dir, "d.jpg", new string('d', 1500));
        // a, b and sub/c share 1500 bytes of content; d has the same size but other bytes; e and f
        // are empty; g is unique.
        Put(dir, "e.jpg", ""); Put(dir, "f.jpg", ""); var alone = Put(dir, "g.jpg", "alone");
        var g = Scanned(dir);
        // g is deleted after the scan, so the duplicate search meets a listed file that is gone.
        File.Delete(alone);
        Call(g, "Duplicates"); Wait(g);
        Assert.Equal(4, Get(g, "mode"));
        // Only the three identical files are shown: the empty pair is not grouped, and the missing
        // g adds no error.
        Assert.Equal(3, View(g).Count);
        Assert.Equal(0, Get(g, "errors"));
        // Two of the three 1500-byte copies are surplus, 3000 bytes, reported as 3 КБ.
        Assert.StartsWith("Групп: 1   •   Лишние копии: 3 КБ", (string)Get(g, "notice"));
    }

    [Fact]
    public void SimilarFrames()
    {
        var dir = Dir();
        // a and b draw the same picture at two sizes and formats; c has another colour and is
        // portrait.
        Picture(dir, "a.jpg", 400, 300, System.Drawing.Color.Navy); Picture(dir, "b.png", 800, 600, System.Drawing.Color.Navy);
        Picture(dir, "c.jpg", 300, 400, System.Drawing.Color.Yellow);
        var g = Scanned(dir);
        Call(g, "SimilarView"); Wait(g);
        Assert.Equal(5, Get(g, "mode"));
        Assert.Equal(new[] { "a.jpg", "b.png" }, View(g).Cast<object>().Select(p => Path.GetFileName((string)Get(p, "path"))).OrderBy(n => n));
    }

    [Fact]
    public void ExportByDatesAndBackup()
    {
        var src = Dir(); var dst = Dir();
        File.SetLastWriteTime(Put(src, "a.jpg", "a"), new DateTime(2020, 3, 5));
        File.SetLastWriteTime(Put(src, "Screenshot 2.png", "s"), new DateTime(2021, 7, 1));
        Put(src, "sub/v.mp4", "v");
        var g = Scanned(src); var files = Get(g, "all");
        // true sorts by date: a.jpg goes under Медиатека/2020/03 and the screenshot under
        // Скриншоты/2021/07.
        Assert.StartsWith("Скопировано: 3", (string)Call(g, "CopyFiles", files, src, Path.Combine(dst, "d"), true));
        Assert.True(File.Exists(Path.Combine(dst, "d", "Медиатека", "2020", "03", "a.jpg")));
        Assert.True(File.Exists(Path.Combine(dst, "d", "Скриншоты", "2021", "07", "Screenshot 2.png")));
        // false keeps the source layout, with sub/v.mp4 staying in sub.
        Assert.StartsWith("Скопировано: 3", (string)Call(g, "CopyFiles", files, src, Path.Combine(dst, "b"), false));
        Assert.Equal("v", File.ReadAllText(Path.Combine(dst, "b", "sub", "v.mp4")));
    }

    [Fact]
    public void CopyRules()
    {
        var src = Dir(); var dst = Path.Combine(Dir(), "b");
        Put(src, "a.jpg", "a"); Put(src, "sub/v.mp4", "v");
        var g = Scanned(src); var files = Get(g, "all");
        Call(g, "CopyFiles", files, src, dst, false);
        File.WriteAllText(Path.Combine(dst, "a.jpg"), "other");
        // v.mp4 is already there and counted once, while the changed a.jpg is copied again beside
        // it under a numbered name.
        Assert.StartsWith("Скопировано: 1   •   Уже есть: 1", (string)Call(g, "CopyFiles", files, src, dst, false));
        Assert.Equal("a", File.ReadAllText(Path.Combine(dst, "a (2).jpg")));
        // Copying into the source folder itself is refused with an IOException.
        Assert.Equal("Выберите место за пределами исходной папки.", Assert.Throws<IOException>(() => Call(g, "CopyFiles", files, src, src, false)).Message);
    }

    [Fact]
    public void CopierDestinationReachesGallery()
    {
        var dir = Dir();
        Set(phone, "root", Path.Combine(dir, "iPhone-Photos")); Call(phone, "Remember");
        // Remember stores root's parent folder in destination.txt, in an iPhoneCopy folder beside
        // the gallery's pref folder.
        Assert.Equal(dir, File.ReadAllText(Path.Combine(Path.GetDirectoryName((string)Get(gallery, "pref")), @"..\iPhoneCopy\destination.txt")));
    }

    [Fact]
    public void CopierCountsCopiesAndSkips()
    {
        var pc = Dir(); var dcim = Phone(pc, "Apple iPhone"); var root = Dir();
        Put(dcim, "100APPLE/IMG_1.JPG", "one"); Put(dcim, "100APPLE/IMG_2.MOV", "two"); Put(dcim, "101APPLE/IMG_3.PNG", "three");
        Assert.Equal(new[] { 3, 3, 0, 0 }, Copy(pc, root));
        Assert.Equal("three", File.ReadAllText(Path.Combine(root, "DCIM", "101APPLE", "IMG_3.PNG")));
        // A second run over the same destination copies nothing and skips all three.
        Assert.Equal(new[] { 3, 0, 3, 0 }, Copy(pc, root));
    }

    [Fact]
    public void CopierRules()
    {
        var pc = Dir(); var root = Dir();
        Assert.StartsWith("Ожидаю iPhone", Assert.Throws<IOException>(() => Copy(pc, root)).Message);
        var dcim = Phone(pc, "Apple iPhone");
        // A phone folder whose DCIM is empty gives this error.
        Assert.Equal("Нет доступа к памяти iPhone", Assert.Throws<IOException>(() => Copy(pc, root)).Message);
        Phone(pc, "iPhone 2");
        Assert.Equal("Оставьте подключённым один iPhone", Assert.Throws<IOException>(() => Copy(pc, root)).Message);
        Directory.Delete(Path.Combine(pc, "iPhone 2"), true);
        // Depth 13 is refused before the folder is used, so a null folder is enough.
        Assert.Equal("Слишком много вложенных папок", Assert.Throws<IOException>(() => Call(phone, "Walk", null, root, 13)).Message);
        // Each name here is refused: empty, blank, ending in a dot or space, or holding a
        // separator.
        foreach (var n in new[] { "", " ", "a.", "a ", "a/b" }) Assert.Throws<IOException>(() => Call(phone, "Safe", n));

        // Each phone file has 3 bytes and its counterpart in the destination has 5, so every pair
        // differs in size.
        foreach (var n in new[] { "A.JPG", "B.JPG", "C.JPG", "D.JPG" }) { Put(dcim, n, "new"); Put(root, "DCIM/" + n, "older"); }
        Assert.StartsWith("Несколько ошибок", Assert.Throws<IOException>(() => Copy(pc, root)).Message);
        // Four conflicts leave three size-mismatch lines in errors.log.
        Assert.Equal(3, File.ReadAllLines(Path.Combine(root, "errors.log")).Count(l => l.Contains("Другой размер")));

        // A failure before any folder exists is still logged in the new destination.
        var fresh = Path.Combine(Dir(), "iPhone-Photos"); var pc2 = Dir(); var dcim2 = Phone(pc2, "Apple iPhone");
        Put(dcim2, "A.JPG", ""); Put(dcim2, "B.JPG", "b");
        // The empty A.JPG fails while B.JPG is copied, giving two total, one copied and one
        // failed.
        Assert.Equal(new[] { 2, 1, 0, 1 }, Copy(pc2, fresh));
        Assert.Contains("Не удалось определить размер A.JPG", File.ReadAllText(Path.Combine(fresh, "errors.log")));

        var item = new FolderItem(Put(pc, "E.JPG", "e"), false);
        Call(phone, "Fetch", item, root);
        // Fetching the same item into the same root a second time fails on the repeated name.
        Assert.StartsWith("Повтор имени", Assert.Throws<IOException>(() => Call(phone, "Fetch", item, root)).Message);
        Set(phone, "stop", true);
        // The finally clears stop, because the flag is static and would make later copier tests
        // cancel.
        try { Assert.Throws<OperationCanceledException>(() => Call(phone, "Check")); }
        finally { Set(phone, "stop", false); }
    }
}
