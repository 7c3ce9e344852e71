/*
 * Installs a program from components listed in components.json beside the executable, either
 * through InstallerForm or, with --cli, in the console. Install downloads each component into a
 * cache, checking size and SHA-256, then runs the WebView2 setup if it is listed, unpacks zip
 * components, writes shortcuts and copies embedded resources. The installed.json record is written
 * last, so later runs that find it skip straight to launching. Progress goes to a caller-supplied
 * callback, and every step is appended to install.log.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;

internal sealed class InstallOptions {
    internal string BaseDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MalayScreenshotTranslator");
    /// <summary>
    /// When null, Install uses a "downloads" folder under BaseDirectory.
    /// </summary>
    internal string CacheDirectory;
    internal bool NoShortcuts;
    internal bool NoLaunch;
    internal bool Cli;
}
internal sealed class Component {
    internal string Name;
    internal string FileName;
    internal string Url;
    internal string Sha256;
    internal long Size;
    internal Component(string name, string fileName, string url, long size, string hash) { Name = name; FileName = fileName; Url = url; Size = size; Sha256 = hash; }
}
internal sealed class ProgressInfo {
    internal string Status; internal string Detail; internal int Percent;
    internal ProgressInfo(string status, string detail, int percent) { Status = status; Detail = detail; Percent = percent; }
}
static class Installer{
 internal const string Version="1.0.3";
 [STAThread]
 internal static int Main(string[] args){
  InstallOptions o=new InstallOptions();
  for(int i=0;i<args.Length;i++){string a=args[i];
   // An unknown argument, or --base-dir or --cache-dir without a following value, prints usage and
   // exits with code 2.
   if(a=="--cli")o.Cli=true;else if(a=="--no-shortcuts")o.NoShortcuts=true;else if(a=="--no-launch")o.NoLaunch=true;
   else if(a=="--base-dir"&&i+1<args.Length)o.BaseDirectory=args[++i];else if(a=="--cache-dir"&&i+1<args.Length)o.CacheDirectory=args[++i];
   else{Console.Error.WriteLine("用法：Installer.exe [--cli] [--no-shortcuts] [--no-launch] [--base-dir 目录] [--cache-dir 目录]");return 2;}}
  // The GUI path returns 0 once the form closes, whatever happened inside it.
  if(!o.Cli){Application.EnableVisualStyles();Application.Run(new InstallerForm(o));return 0;}
  // Ctrl+C is intercepted so the process keeps running; the token makes the next cancellation
  // check throw, which the catch below reports with exit code 1.
  CancellationTokenSource c=new CancellationTokenSource();Console.CancelKeyPress+=delegate(object s,ConsoleCancelEventArgs e){e.Cancel=true;c.Cancel();};
  // A negative Percent marks a step with no measurable progress, so no percentage is printed.
  try{Install(o,delegate(ProgressInfo p){Console.WriteLine((p.Percent<0?"":p.Percent+"% ")+p.Status+" "+p.Detail.Replace("\r\n"," "));},c.Token);return 0;}
  catch(Exception e){Console.Error.WriteLine(e.Message);return 1;}
 }
 internal static Process Install(InstallOptions o,Action<ProgressInfo> report,CancellationToken token){
  string dir=Path.Combine(o.BaseDirectory,"versions",Version),record=Path.Combine(dir,"installed.json"),exe=Path.Combine(dir,"LunaTranslator","LunaTranslator.exe"),log=Path.Combine(o.BaseDirectory,"install.log");
  Directory.CreateDirectory(dir);
  Action<string> Log=delegate(string s){File.AppendAllText(log,DateTime.Now.ToString("s")+" "+s+Environment.NewLine);};
  try{
   // An interrupted run repeats all steps next time, but cached files that still verify are not
   // downloaded again.
   if(!File.Exists(record)){
    string cache=o.CacheDirectory??Path.Combine(o.BaseDirectory,"downloads"),key=@"Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";Directory.CreateDirectory(cache);
    // WebView2 counts as present when its client key has a non-empty "pv" value in either hive; it
    // is then dropped from the component list.
    bool webView=new[]{@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\"+key,@"HKEY_CURRENT_USER\Software\"+key}.Any(k=>!string.IsNullOrEmpty(Registry.GetValue(k,"pv",null) as string));
    List<Component> list=new JavaScriptSerializer().Deserialize<Dictionary<string,object>[]>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"components.json")))
     .Select(d=>new Component((string)d["name"],(string)d["file"],(string)d["url"],Convert.ToInt64(d["size"]),(string)d["sha256"])).Where(c=>c.Name!="WebView2"||!webView).ToList();
    // Percent is done*100/total; for example 50 MB done of 200 MB gives 25.
    long total=list.Sum(c=>c.Size),done=0;
    foreach(Component c in list){
     // Saving start lets done be reset to start+c.Size after each component, so a cached file
     // counts as fully done and download totals never drift from the declared sizes.
     string file=Path.Combine(cache,c.FileName),part=file+".part";long start=done;token.ThrowIfCancellationRequested();
     if(!Verified(file,c)){Log("下载 "+c.Name+" "+c.Url);
      try{
       // Data goes to a .part file first, so the real cache file is replaced only after the
       // download verifies.
       using(Stream s=WebRequest.Create(c.Url).GetResponse().GetResponseStream(),w=File.Create(part)){byte[] b=new byte[81920];
        for(int n;(n=s.Read(b,0,b.Length))>0;){token.ThrowIfCancellationRequested();w.Write(b,0,n);done+=n;
         report(new ProgressInfo("正在下载 "+c.Name,c.Url+"\r\n"+MB(done)+" / "+MB(total)+" MB",(int)(done*100/total)));}}
       report(new ProgressInfo("正在校验 "+c.Name,c.FileName,(int)(done*100/total)));
       if(!Verified(part,c))throw new InvalidDataException(c.Name+" 校验失败："+c.FileName);
       File.Delete(file);File.Move(part,file);
      }finally{File.Delete(part);}}
     done=start+c.Size;}
    Component setup=list.FirstOrDefault(c=>c.Name=="WebView2");
    if(setup!=null){token.ThrowIfCancellationRequested();report(new ProgressInfo("正在安装 Microsoft WebView2",setup.FileName,-1));Log("安装 WebView2");
     // Any nonzero exit code from the silent setup aborts the install.
     using(Process p=Process.Start(Path.Combine(cache,setup.FileName),"/silent /install")){p.WaitForExit();
      if(p.ExitCode!=0)throw new Exception("Microsoft WebView2 安装失败，退出代码 "+p.ExitCode);}}
    foreach(Component c in list.Where(c=>c.FileName.EndsWith(".zip",StringComparison.OrdinalIgnoreCase))){token.ThrowIfCancellationRequested();
     report(new ProgressInfo("正在解压 "+c.Name,c.FileName,-1));Log("解压 "+c.Name);
     // The old folder is removed first because ExtractToDirectory throws when a target file
     // already exists.
     string to=Path.Combine(dir,c.Name);if(Directory.Exists(to))Directory.Delete(to,true);
     ZipFile.ExtractToDirectory(Path.Combine(cache,c.FileName),to);}
    if(!o.NoShortcuts)foreach(Environment.SpecialFolder f in new[]{Environment.SpecialFolder.DesktopDirectory,Environment.SpecialFolder.Programs}){
     // Folders the system reports as empty paths are skipped.
     string d=Environment.GetFolderPath(f);if(d=="")continue;Directory.CreateDirectory(d);
     // An Internet Shortcut file pointing at the executable's file URI stands in for a .lnk
     // shortcut.
     File.WriteAllText(Path.Combine(d,"马来文截图音译.url"),"[InternetShortcut]\r\nURL="+new Uri(exe).AbsoluteUri+"\r\n");}
    string source=Path.Combine(o.BaseDirectory,"support","source","installer");Directory.CreateDirectory(source);
    Assembly a=typeof(Installer).Assembly;
    // Each embedded resource is written out under its manifest resource name.
    foreach(string n in a.GetManifestResourceNames())using(Stream r=a.GetManifestResourceStream(n),w=File.Create(Path.Combine(source,n)))r.CopyTo(w);
    File.WriteAllText(record,new JavaScriptSerializer().Serialize(new{version=Version,components=list.Select(c=>new{name=c.Name,file=c.FileName,sha256=c.Sha256})}));
    Log("已写入 "+record);}
   token.ThrowIfCancellationRequested();Process launched=null;
   if(!o.NoLaunch){report(new ProgressInfo("正在启动",exe,-1));Log("启动 "+exe);launched=Process.Start(new ProcessStartInfo(exe){WorkingDirectory=Path.GetDirectoryName(exe)});}
   report(new ProgressInfo("安装完成","安装位置："+o.BaseDirectory,100));Log("安装完成");
   return launched;
  }catch(Exception e){Log(e.ToString());throw;}
 }
 static bool Verified(string file,Component c){
  // The size check comes first, so a file of the wrong length is rejected without hashing.
  if(!File.Exists(file)||new FileInfo(file).Length!=c.Size)return false;
  // The hash is formatted as hex without dashes and compared case-insensitively with the listed
  // value.
  using(Stream s=File.OpenRead(file))using(SHA256 h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").Equals(c.Sha256,StringComparison.OrdinalIgnoreCase);
 }
 /// <summary>
 /// Divides by 1024*1024; for example 1572864 bytes gives "1.5".
 /// </summary>
 static string MB(long bytes){return (bytes/1048576.0).ToString("0.0");}
}
