/*
 * Exercises the installer end to end: command-line runs, the window, cancellation and hash checks.
 * Every test installs into a fresh temp folder. Tests that alter components.json go through
 * WithComponents, which puts the original text back afterwards. Some assertions depend on a local
 * download server listening on 127.0.0.1.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
public class InstallerTests{
 static readonly string Here=AppDomain.CurrentDomain.BaseDirectory,Json=Path.Combine(Here,"components.json"),Shortcut=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"马来文截图音译.url");
 const string Key=@"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
 static string NewFolder(){return Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString());}
 /// <summary>
 /// Polls up to 300 times at 100 ms intervals, about 30 seconds, then asserts the condition once
 /// more so a timeout fails the test.
 /// </summary>
 static void Wait(Func<bool> done){for(int i=0;i<300&&!done();i++)Thread.Sleep(100);Assert.True(done());}
 static void WithComponents(Func<string,string> edit,Action run){string json=File.ReadAllText(Json);
  // The finally block restores the original manifest even when edit or run throws, so later tests
  // read it unchanged.
  try{File.WriteAllText(Json,edit(json));run();}finally{File.WriteAllText(Json,json);}}
 /// <summary>
 /// An unknown argument must make Main return exit code 2 rather than 0.
 /// </summary>
 [Fact] public void CommandLineRefusesUnknownArgument(){Assert.Equal(2,Installer.Main(new[]{"--bogus"}));}
 [Fact] public void CliInstallsRunsWebView2SetupAndLaunches(){
  string d=NewFolder(),v=Path.Combine(d,"versions","1.0.3"),l=Path.Combine(v,"LunaTranslator");
  // Removing the pv value, without throwing if it is absent, leaves the client key looking
  // uninstalled; the first run's downloads are then expected to include the WebView2 setup.
  using(RegistryKey k=Registry.CurrentUser.CreateSubKey(Key)){k.DeleteValue("pv",false);k.Flush();}
  Assert.Equal(0,Installer.Main(new[]{"--cli","--base-dir",d}));
  Assert.True(File.Exists(Path.Combine(v,"eSpeakNG","espeak-ng-data","phontab"))&&File.Exists(Path.Combine(v,"installed.json")));
  // The count of 4 includes that setup download.
  Assert.Equal(4,Directory.GetFiles(Path.Combine(d,"downloads")).Length);
  // A second run in its own process uses --no-launch and --no-shortcuts, so the shortcut checked
  // below can only come from the first run.
  string again=NewFolder();System.Diagnostics.Process.Start(Path.Combine(Here,"Installer.exe"),"--cli --no-launch --no-shortcuts --base-dir "+again).WaitForExit();
  Assert.True(File.Exists(Path.Combine(again,"versions","1.0.3","installed.json"))&&!File.Exists(Path.Combine(again,"downloads","MicrosoftEdgeWebview2Setup.exe")));
  Assert.Contains("URL="+new Uri(Path.Combine(l,"LunaTranslator.exe")).AbsoluteUri,File.ReadAllText(Shortcut));
  // The bundled installer sources must match the repository's src files byte for byte.
  foreach(string f in new[]{"Installer.cs","InstallerForm.cs","Installer.csproj"})
   Assert.Equal(File.ReadAllText(Path.Combine(Here,"../../../../src",f)),File.ReadAllText(Path.Combine(d,"support","source","installer",f)));
  // Launching happens asynchronously, so the test waits for the marker file instead of checking it
  // at once.
  Wait(()=>File.Exists(Path.Combine(l,"started.txt")));
 }
 [Fact] public void WindowShowsLocationAndInstallsWithoutShortcuts(){
  string d=NewFolder();File.Delete(Shortcut);
  // WinForms needs an STA thread, so Main runs on one and the test drives the form through Invoke.
  Thread t=new Thread(()=>Installer.Main(new[]{"--base-dir",d,"--no-launch","--no-shortcuts"}));t.SetApartmentState(ApartmentState.STA);t.Start();
  Wait(()=>Application.OpenForms.Count>0);Form f=Application.OpenForms[0];
  Func<string,Control> field=n=>(Control)typeof(InstallerForm).GetField(n,BindingFlags.NonPublic|BindingFlags.Instance).GetValue(f);
  Func<string,string> text=n=>(string)f.Invoke(new Func<string>(()=>field(n).Text));
  Assert.StartsWith("安装位置："+d,text("detail"));
  f.Invoke(new Action(((Button)field("install")).PerformClick));
  Wait(()=>text("install")=="完成");f.Invoke(new Action(f.Close));t.Join();
  Assert.False(File.Exists(Shortcut));
 }
 [Fact] public void CancelKeepsVerifiedFilesForAnOfflineInstallFromCache(){
  string d=NewFolder(),cache=Path.Combine(d,"cache");CancellationTokenSource c=new CancellationTokenSource();
  // Cancelling when the status reports extraction leaves the downloaded zip in the cache but no
  // installed.json.
  Assert.Throws<OperationCanceledException>(()=>Installer.Install(new InstallOptions{BaseDirectory=d,CacheDirectory=cache,NoLaunch=true},p=>{if(p.Status.StartsWith("正在解压"))c.Cancel();},c.Token));
  Assert.True(File.Exists(Path.Combine(cache,"LunaTranslator.zip"))&&!File.Exists(Path.Combine(d,"versions","1.0.3","installed.json")));
  // Pointing the server at port 9 makes any new download fail, so the exit code 0 shows the
  // install completed from the cache alone.
  WithComponents(j=>Regex.Replace(j,@"127\.0\.0\.1:\d+","127.0.0.1:9"),
   ()=>Assert.Equal(0,Installer.Main(new[]{"--cli","--no-launch","--no-shortcuts","--base-dir",d,"--cache-dir",cache})));
 }
 [Fact] public void HashMismatchFailsNamingTheComponentAndKeepsNoBadFile(){
  string d=NewFolder();
  // Replaces that component's sha256 value with "0" so its download cannot verify.
  WithComponents(j=>Regex.Replace(j,"(PaddleOCR[^}]*sha256\":\")\\w+","${1}0"),()=>{
   Exception e=Assert.ThrowsAny<Exception>(()=>Installer.Install(new InstallOptions{BaseDirectory=d,NoLaunch=true},p=>{},CancellationToken.None));
   Assert.Contains("PaddleOCR",e.Message);});
  Assert.Contains("PaddleOCR 校验失败",File.ReadAllText(Path.Combine(d,"install.log")));
  // Only LunaTranslator.zip may remain, so the file that failed verification is not kept.
  Assert.Equal(new[]{"LunaTranslator.zip"},Directory.GetFiles(Path.Combine(d,"downloads")).Select(Path.GetFileName));
 }
}
