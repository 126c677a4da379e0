/*
 * Stand-in for the Windows Shell's Shell.Application COM object and for an iPhone, compiled into
 * the tests only. NameSpace(17), "This PC", lists each folder under pc as a device, not file
 * system, so a folder named like an iPhone acts as the phone with its storage tree inside;
 * NameSpace(path) gives a file-system folder whose CopyHere really copies the file into it.
 * Types are public because PhoneCopy binds to them through dynamic.
 */
using System.Collections;
using System.IO;
using System.Linq;

public class Shell
{
    string pc;
    public Shell(string pc) { this.pc = pc; }
    public Folder NameSpace(object where) { return where is int ? new Folder(pc, false) : new Folder((string)where, true); }
}

public class Folder
{
    string dir;
    bool fs;
    public Folder(string dir, bool fs) { this.dir = dir; this.fs = fs; }
    public Items Items() { return new Items(Directory.GetFileSystemEntries(dir).OrderBy(p => p).Select(p => new FolderItem(p, fs)).ToArray()); }
    public void CopyHere(FolderItem item, int flags) { File.Copy(item.Path, System.IO.Path.Combine(dir, item.Name)); }
}

public class Items : IEnumerable
{
    FolderItem[] all;
    public Items(FolderItem[] all) { this.all = all; }
    public int Count { get { return all.Length; } }
    public FolderItem Item(int i) { return all[i]; }
    public IEnumerator GetEnumerator() { return all.GetEnumerator(); }
}

public class FolderItem
{
    public FolderItem(string path, bool fs) { Path = path; IsFileSystem = fs; }
    public string Path { get; }
    public bool IsFileSystem { get; }
    public string Name { get { return System.IO.Path.GetFileName(Path); } }
    public bool IsFolder { get { return Directory.Exists(Path); } }
    public Folder GetFolder { get { return new Folder(Path, IsFileSystem); } }
    public long Size { get { return new FileInfo(Path).Length; } }
    public object ExtendedProperty(string name) { return name == "System.FileName" ? Name : name == "System.Size" ? (object)Size : null; }
}
