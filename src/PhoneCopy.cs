/*
 * Copies a connected phone's media tree through the Windows Shell COM object into a matching
 * folder tree, driven by a small Windows Forms window. Start launches Run on a background thread;
 * Run finds the device with Phone, then calls Walk twice over the same folder, first only counting
 * files into total, then calling Fetch for each file. State lives in static fields shared across
 * threads: the worker writes counters, message and flags, a 200 ms UI timer reads them, and the
 * buttons set paused and stop, which Check polls between items.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections.Generic;
using System.Diagnostics;

internal class PhoneCopy {
 /// <summary>
 /// saved holds every destination path used in one attempt, compared case-insensitively, so two
 /// phone items mapping to one file become an error instead of an overwrite; Run clears it before
 /// each attempt.
 /// </summary>
 static bool test=false;static HashSet<string> saved=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
 static string pref=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"iPhoneCopy","destination.txt");
 static volatile string message="Подключите iPhone по USB и разрешите доступ к фото.";
 static Stopwatch watch=new Stopwatch();
 static Color ink=Color.FromArgb(31,39,68),purple=Color.FromArgb(97,65,195),muted=Color.FromArgb(90,99,126),light=Color.FromArgb(239,236,253);
 static Form win=new Form();
 [DllImport("kernel32.dll")] static extern uint SetThreadExecutionState(uint flags);
 /// <summary>
 /// Stores the parent of root, not root itself, so the next launch offers the same parent folder.
 /// </summary>
 static void Remember(){if(test)return;try{Directory.CreateDirectory(Path.GetDirectoryName(pref));File.WriteAllText(pref,Path.GetDirectoryName(root));}catch{}}
 static volatile bool ready;
 static void Say(string s){message=s;}
 /// <summary>
 /// Throws for blank names, trailing spaces or dots and characters Windows forbids, so the caller
 /// counts the item as failed.
 /// </summary>
 static string Safe(string name){if(string.IsNullOrWhiteSpace(name)||name.TrimEnd(' ','.')!=name||name.IndexOfAny(Path.GetInvalidFileNameChars())>=0)throw new IOException("Некорректное имя файла");return name;}
 static dynamic shell;static string root,device;static int copied,skipped,failed;static volatile bool paused,stop,scan,active;static int total;
 static void Fetch(dynamic item,string dir){
  // Prefers the System.FileName and System.Size shell properties, falling back to Name and Size
  // when they are missing.
  string fileName=item.ExtendedProperty("System.FileName") as string;string leaf=Safe(string.IsNullOrEmpty(fileName)?(string)item.Name:fileName);object sizeValue=item.ExtendedProperty("System.Size");long size=sizeValue!=null?Convert.ToInt64(sizeValue):Convert.ToInt64(item.Size);
  if(size<=0)throw new IOException("Не удалось определить размер "+leaf);
  Directory.CreateDirectory(dir);string dst=Path.Combine(dir,leaf);if(!saved.Add(dst))throw new IOException("Повтор имени "+leaf);
  // An existing destination file counts as skipped only if its length matches; a different length
  // fails the item instead of overwriting it.
  if(File.Exists(dst)){if(new FileInfo(dst).Length!=size)throw new IOException("Другой размер существующего файла "+dst);skipped++;return;}
  Say(Path.GetFileName(dir)+"   /   "+leaf+"   •   "+(size/1048576.0).ToString("N1")+" МБ");
  // Each copy lands in its own new folder under root\.partial, so a half-written file never
  // carries its final path and polling sees only this one file.
  string src=Path.Combine(root,".partial",Guid.NewGuid().ToString("N"));Directory.CreateDirectory(src);string srcFile=Path.Combine(src,leaf);
  dynamic ns=shell.NameSpace(src);ns.CopyHere(item,1556);
  long last=-1;Stopwatch wait=Stopwatch.StartNew();
  // Polls every 100 ms; wait restarts whenever the length changes, so 75 s limits time without
  // progress, not the whole copy.
  while(wait.Elapsed.TotalSeconds<75){
   Thread.Sleep(100);FileInfo f=new FileInfo(srcFile);
    // If the expected name never appears, a lone file named leaf plus a further extension is
    // accepted and dst takes its name, e.g. leaf A.HEIC arriving as A.HEIC.jpg.
    if(!f.Exists){var found=Directory.GetFiles(src);if(found.Length!=1||!Path.GetFileName(found[0]).StartsWith(leaf+".",StringComparison.OrdinalIgnoreCase))continue;srcFile=found[0];dst=Path.Combine(dir,Path.GetFileName(srcFile));}
    else{
     if(f.Length!=last){last=f.Length;wait.Restart();}
      if(last==size){
       // Opening with FileShare.None fails while the file is still held open, so reaching the
       // expected size alone does not count as done.
       try{using(FileStream fs=File.Open(srcFile,FileMode.Open,FileAccess.Read,FileShare.None))if(fs.Length!=size)continue;}catch(IOException){continue;}
      // With a renamed arrival, dst can already exist with the right size; the temporary copy is
      // then discarded and the item counts as skipped.
      if(File.Exists(dst)&&new FileInfo(dst).Length==size){skipped++;File.Delete(srcFile);Directory.Delete(src);return;}
      File.Move(srcFile,dst);
      copied++;try{Directory.Delete(src);}catch(IOException){}return;
     }
     // A file larger than the reported size cannot become valid, so the item fails.
     if(last>size)break;
    }
  }
  throw new IOException("Копирование прервано или размер изменился. Выберите «Переносить оригиналы» на iPhone.");
 }
 static void Walk(dynamic folder,string dir,int depth){
  // depth is 0 at the device root; more than 12 levels aborts the attempt.
  if(depth>12)throw new IOException("Слишком много вложенных папок");
  // An empty device root, or an empty DCIM directly under it, is treated as access denied rather
  // than as no photos.
  dynamic items=folder.Items();int count=items.Count;if(count==0&&(depth==0||depth==1&&Path.GetFileName(dir).ToUpperInvariant()=="DCIM"))throw new IOException("Нет доступа к памяти iPhone");
  for(int i=0;i<count;i++){
   Check();dynamic item=items.Item(i);if(item==null)throw new IOException("Потеряна связь");
   if(item.IsFolder){string n;try{n=Safe((string)item.Name);}catch(IOException){failed++;throw;}Say("Папка "+n);Walk(item.GetFolder,Path.Combine(dir,n),depth+1);}
   else{
   if(scan){total++;continue;}
   // Per-file errors go to errors.log in root and the walk continues; the third failure in an
   // attempt aborts it.
   try{Fetch(item,dir);}catch(Exception ex){failed++;string msg=dir+" / "+item.Name+" — "+ex.Message;Say(msg);Directory.CreateDirectory(root);File.AppendAllText(Path.Combine(root,"errors.log"),DateTime.Now+" "+msg+Environment.NewLine);
    if(failed>=3)throw new IOException("Несколько ошибок. Проверьте подключение и свободное место.");}
   }
   // Runs a full garbage collection after indexes 199, 399 and so on.
   if(i%200==199)GC.Collect();
  }
  // A changed item count means the listing shifted during the walk, so the attempt fails and Run
  // starts over.
  if(items.Count!=count)throw new IOException("Список файлов изменился");
 }
 /// <summary>
 /// Accepts a non-file-system item whose path contains vid_05ac or whose name contains iphone, and
 /// only the remembered device path once one is set; two matches is an error.
 /// </summary>
 static dynamic Phone(){dynamic phone=null;foreach(dynamic d in shell.NameSpace(17).Items()){string p=d.Path;if(p.IndexOf("vid_05ac",StringComparison.OrdinalIgnoreCase)<0){string dn=d.Name;if(dn.IndexOf("iphone",StringComparison.OrdinalIgnoreCase)<0)continue;}if((bool)d.IsFileSystem)continue;if(device!=null&&p!=device)continue;if(phone!=null)throw new IOException("Оставьте подключённым один iPhone");phone=d;}
  if(phone==null)throw new IOException("Ожидаю iPhone. Подключите его, разблокируйте и разрешите доступ.");
  // The phone must show exactly one top-level folder, otherwise it is treated as locked; device is
  // remembered only here and reset by Run, so retries stay on one phone.
  dynamic f=phone.GetFolder.Items();if(f.Count!=1)throw new IOException("Разблокируйте iPhone и разрешите доступ к фото.");device=phone.Path;return f.Item(0).GetFolder;} 
 /// <summary>
 /// The stopwatch halts while paused so the time-left estimate ignores pauses; stop also ends a
 /// pause and unwinds Walk by exception.
 /// </summary>
 static void Check(){if(paused){bool r=watch.IsRunning;watch.Stop();while(paused&&!stop)Thread.Sleep(100);if(r)watch.Start();}if(stop)throw new OperationCanceledException();}
 /// <summary>
 /// Returns 0 on success, 1 on file errors or giving up, 2 when stopped; source is used only in
 /// test mode.
 /// </summary>
 static int Run(string source){
  device=null;
  int failedTries=0;
  try{SetThreadExecutionState(0x80000001u);
   while(true){
    // Each attempt resets counters, saved and the stopwatch and creates a new Shell.Application
    // object.
    try{Check();saved.Clear();scan=true;failed=skipped=copied=total=0;watch.Reset();message="Поиск устройства…";shell=Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
     object it=test?shell.NameSpace(source):Phone();
     Walk(it,root,0);if(total==0)throw new IOException("Файлов не видно. Разблокируйте iPhone.");
     scan=false;watch.Start();Walk(it,root,0);watch.Stop();
     // Every counted file must end as copied, skipped or failed; otherwise the listing changed
     // between passes.
     if(copied+skipped+failed!=total)throw new IOException("Список изменился. Проверяю заново.");
     message=failed==0?"Готово. Проверьте копии перед удалением оригиналов.":"Есть ошибки. Подробности в errors.log в папке копий.";
     ready=failed==0&&saved.Count==total&&!stop;return failed==0?0:1;
    }catch(OperationCanceledException){message="Остановлено. Готовые копии сохранены.";return 2;}catch(Exception ex){message=ex.Message;if(test)return 1;
     // Копии сохранены — переподключайте и пробуйте продолжить. Инкрементальный режим сам их пропустит.
     if(copied>0)failedTries=0;
     // failedTries rises only for attempts with file failures and is cleared by any attempt that
     // copied something, so three such attempts in a row end the run.
     if(failed>0&&++failedTries>=3){return 1;}
     // Waits 8 s in 100 ms steps so Stop takes effect quickly; Check then raises the cancellation.
     message+="  Повтор через 8 с.";for(int i=0;i<80&&!stop;i++)Thread.Sleep(100);
    }
   }
  }finally{watch.Stop();SetThreadExecutionState(0x80000000u);active=false;}
 }
 static Label L(string s,int x,int y,int w,int h,int sz,Color c,bool bold=false){Label b=new Label{Text=s,Bounds=new Rectangle(x,y,w,h),Font=new Font("Segoe UI",sz,bold?FontStyle.Bold:FontStyle.Regular,GraphicsUnit.Pixel),ForeColor=c,BackColor=Color.Transparent,AutoEllipsis=true,TextAlign=ContentAlignment.MiddleLeft};win.Controls.Add(b);return b;}
 static Button B(string s,int x,int y,int w,bool main=false){Button b=new Button{Text=s,Bounds=new Rectangle(x,y,w,46),Font=new Font("Segoe UI",16,FontStyle.Bold,GraphicsUnit.Pixel),BackColor=main?purple:light,ForeColor=main?Color.White:purple,FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand};b.FlatAppearance.BorderSize=0;win.Controls.Add(b);return b;}
 [STAThread]public static int Main(string[] args){
  Application.EnableVisualStyles();win.Text="PhotoManager PRO   •   iPhone → Windows";win.ClientSize=new Size(690,510);
  win.StartPosition=FormStartPosition.CenterScreen;win.FormBorderStyle=FormBorderStyle.FixedSingle;win.MaximizeBox=false;win.BackColor=Color.White;
  win.Paint+=delegate(object o,PaintEventArgs e){Graphics g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;using(LinearGradientBrush br=new LinearGradientBrush(new Rectangle(0,0,690,114),ink,purple,12f))g.FillRectangle(br,0,0,690,114);
   using(Pen pn=new Pen(Color.FromArgb(67,255,255,255),2)){for(int i=0;i<7;i++)g.DrawEllipse(pn,484+i*13,-68+i*6,210,210);}
   g.FillEllipse(Brushes.PeachPuff,570,31,44,44);g.DrawLine(Pens.Gainsboro,32,219,658,219);};
  L("iPhoneCopy",30,15,400,49,35,Color.White,true);L("Все фото и видео с iPhone на компьютер",33,63,490,31,16,Color.White);
  L("ПАПКА ДЛЯ КОПИЙ",33,130,400,24,13,muted,true);
  string parent=Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
  // Falls back to My Pictures when the saved folder is unreadable or no longer exists.
  try{string last=File.ReadAllText(pref);if(Directory.Exists(last))parent=last;}catch{}
  Label path=L(Path.Combine(parent,"iPhone-Photos"),32,156,470,45,16,ink,true);Button select=B("Выбрать…",514,145,144);
  select.Click+=delegate{using(FolderBrowserDialog d=new FolderBrowserDialog{Description="Внутри выбранной папки появится iPhone-Photos. Для каждого телефона выберите отдельное место.",SelectedPath=parent})if(d.ShowDialog()==DialogResult.OK){ready=false;parent=d.SelectedPath;path.Text=Path.Combine(parent,"iPhone-Photos");}};
  Label title=L("Готово к запуску",30,232,500,40,23,ink,true),pct=L("0 %",537,232,121,40,23,purple,true);pct.TextAlign=ContentAlignment.MiddleRight;
  Panel back=new Panel{Bounds=new Rectangle(33,283,625,10),BackColor=light};win.Controls.Add(back);Panel fill=new Panel{Height=10,Width=0,BackColor=purple};back.Controls.Add(fill);
  Label stats=L("",32,300,630,30,15,ink);Label info=L(message,32,332,626,54,15,muted);
  Button start=B("Начать",32,399,281,true),pause=B("Пауза",325,399,158),cancel=B("Остановить",495,399,163);
  L("Копирование сохраняет оригиналы. Пауза и остановка сработают после текущей операции.",32,455,635,40,14,muted);
  // scan and active are set before the thread starts so the next timer tick already shows the
  // search state; the thread is STA for the Shell COM calls.
  start.Click+=delegate{if(active)return;ready=false;root=path.Text;Remember();scan=active=true;paused=stop=false;start.Enabled=select.Enabled=false;Thread t=new Thread(()=>Run(null));t.IsBackground=true;t.SetApartmentState(ApartmentState.STA);t.Start();};
  // Stop also clears paused so a paused worker leaves its wait in Check.
  pause.Click+=delegate{paused=!paused;};cancel.Click+=delegate{stop=true;paused=false;};
  // Closing is refused while active; it requests stop, and the window can close once Run's finally
  // clears active.
  win.FormClosing+=delegate(object o,FormClosingEventArgs e){if(active){stop=true;paused=false;e.Cancel=true;message="Дождитесь остановки и закройте окно ещё раз.";}};
  // Progress is copied plus skipped over total, e.g. 50 of 200 gives w 0.25, a 156-pixel bar and
  // 25 %.
  System.Windows.Forms.Timer tm=new System.Windows.Forms.Timer{Interval=200};Action refresh=delegate{bool r=active;select.Enabled=start.Enabled=!r;pause.Enabled=cancel.Enabled=r&&!stop;pause.Text=paused&&r?"Продолжить":"Пауза";int done=copied+skipped;double w=total>0&&!scan?Math.Min(1,done/(double)total):0;fill.Width=(int)(back.Width*w);pct.Text=r&&scan?"…":((int)(100*w))+" %";title.Text=r?(stop?"Остановка…":paused?"Пауза":scan?"Поиск файлов…":"Копирование"):(root==null?"Готово к запуску":stop?"Остановлено":failed==0&&w==1?"Готово":"Проверьте результат");
   // Time left scales elapsed copy time by remaining over done files: 10 minutes for 50 of 200
   // gives ceil(10*150/50) = 30 min, shown after three files and one real copy.
   string rem="Осталось ≈ —";if(r&&!scan&&done>=3&&copied>0)rem="Осталось ≈ "+Math.Max(1,Math.Ceiling(watch.Elapsed.TotalMinutes*(total-done)/done))+" мин";stats.Text=scan&&r?"Найдено файлов   "+total:done+" из "+total+"    •    Новых "+copied+"    •    Уже было "+skipped+"    •    "+(r?rem:"Ошибок "+failed);info.Text=message;};refresh();tm.Tick+=delegate{refresh();};tm.Start();
  Application.Run(win);return 0;}}
