/*
 * Runs the installation on a background task and shows its progress and outcome in this window:
 * the status label, the detail box and the progress bar. The install button calls BeginInstall,
 * which runs Installer.Install on a worker thread. Progress reports come back to the UI thread
 * through Progress<T>. The running and completed flags and the per-run CancellationTokenSource are
 * shared by the button handlers, the closing handler and BeginInstall, so while a run is active,
 * Cancel and closing the window request cancellation instead of closing.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
sealed class InstallerForm:Form{
 readonly InstallOptions options;
 readonly Label status=new Label();
 readonly TextBox detail=new TextBox();
 readonly ProgressBar progress=new ProgressBar();
 readonly Button install=new Button(),cancel=new Button();
 /// <summary>
 /// Created at the start of each run, then disposed and set to null in BeginInstall's finally
 /// block, so it is only non-null while running is true.
 /// </summary>
 CancellationTokenSource cancellation;
 /// <summary>
 /// running blocks a second start and turns Cancel and closing into cancellation; completed makes
 /// the install button close the form.
 /// </summary>
 bool running,completed;
 internal InstallerForm(InstallOptions options){
  this.options=options;
  Text="马来文截图音译 · 安装";ClientSize=new Size(650,415);MinimumSize=new Size(666,454);
  StartPosition=FormStartPosition.CenterScreen;Font=new Font("Microsoft YaHei UI",10);
  BackColor=Color.FromArgb(246,248,251);
  AutoScaleMode=AutoScaleMode.Dpi;
  TableLayoutPanel l=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(26,22,26,22),ColumnCount=1,RowCount=8};
  // Eight fixed-height rows; row 6 (10 px) gets no control and only adds space above the buttons.
  foreach(int h in new[]{44,62,42,22,86,45,10,42})l.RowStyles.Add(new RowStyle(SizeType.Absolute,h));
  Controls.Add(l);
  l.Controls.Add(new Label{Text="马来文截图音译",Font=new Font(Font.FontFamily,19,FontStyle.Bold),Dock=DockStyle.Fill},0,0);
  l.Controls.Add(new Label{Text="首次安装自动下载本地识别模型和发音组件（约 87 MB）。\r\n准备完成后打开启动窗口，按提示激活即可使用。",Dock=DockStyle.Fill},0,1);
  status.Text="准备安装";status.Dock=DockStyle.Fill;status.Font=new Font(Font.FontFamily,12,FontStyle.Bold);
  status.ForeColor=Color.FromArgb(38,89,174);l.Controls.Add(status,0,2);
  progress.Dock=DockStyle.Fill;progress.Minimum=0;progress.Maximum=100;l.Controls.Add(progress,0,3);
  detail.Text="安装位置："+options.BaseDirectory+"\r\n缺少显示组件时，会自动安装 Microsoft WebView2。";
  detail.Multiline=true;detail.ReadOnly=true;detail.Dock=DockStyle.Fill;
  detail.BorderStyle=BorderStyle.None;detail.BackColor=BackColor;
  detail.ScrollBars=ScrollBars.Vertical;detail.Margin=new Padding(0,12,0,0);l.Controls.Add(detail,0,4);
  LinkLabel notices=new LinkLabel{Text="组件来源、许可与源码",Dock=DockStyle.Fill,
   Padding=new Padding(0,8,0,0)};
  notices.LinkClicked+=(s,e)=>ShowNotices();
  l.Controls.Add(notices,0,5);
  FlowLayoutPanel buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft};
  cancel.Text="取消";cancel.Size=new Size(100,34);
  // While a run is active the button disables itself after one press, and BeginInstall's finally
  // block enables it again.
  cancel.Click+=delegate{if(running){cancel.Enabled=false;cancellation.Cancel();status.Text="正在取消…";}else Close();};
  install.Text="安装并启动";install.Size=new Size(140,34);install.Click+=async delegate{await BeginInstall();};
  buttons.Controls.Add(cancel);buttons.Controls.Add(install);l.Controls.Add(buttons,0,7);
  // Closing is refused while running; the user must close again after the task ends.
  FormClosing+=delegate(object sender,FormClosingEventArgs e){if(!running)return;
   e.Cancel=true;cancellation.Cancel();status.Text="正在取消…";};
 }
 async Task BeginInstall(){
  if(running)return;
  if(completed){Close();return;}
  running=true;install.Enabled=false;cancel.Enabled=true;
  cancellation=new CancellationTokenSource();
  status.ForeColor=Color.FromArgb(38,89,174);
  try{
   // The callback sets the status and detail texts and moves the bar. A negative Percent switches
   // the bar to marquee; other values are clamped to 0..100, so 130 shows as 100.
   var ui=new Progress<ProgressInfo>(delegate(ProgressInfo info){
    status.Text=info.Status;detail.Text=info.Detail;
    if(info.Percent<0)progress.Style=ProgressBarStyle.Marquee;
    else{progress.Style=ProgressBarStyle.Continuous;
     progress.Value=Math.Max(0,Math.Min(100,info.Percent));}
   });
   // The installer runs off the UI thread; the delegate passes each report on to the Progress
   // object, which hands it to the UI thread.
   await Task.Run(delegate{return Installer.Install(options,delegate(ProgressInfo p){((IProgress<ProgressInfo>)ui).Report(p);},cancellation.Token);});
   completed=true;status.ForeColor=Color.FromArgb(23,121,79);
   install.Text="完成";cancel.Visible=false;
  }catch(OperationCanceledException){
    // Cancellation can arrive after the files are already in place. The presence of installed.json
    // for the current Version decides whether to offer continuing instead of reinstalling.
    bool installed=File.Exists(Path.Combine(options.BaseDirectory,"versions",
     Installer.Version,"installed.json"));
   status.Text=installed?"安装已完成，后续启动已取消":"已取消安装";
   detail.Text=installed
    ?"完整安装已保留。可以重新点击按钮继续启动。"
    :"已下载并通过校验的文件会保留，稍后可继续安装。";
    install.Text=installed?"继续启动":"重新安装";
   progress.Style=ProgressBarStyle.Continuous;progress.Value=installed?100:0;
  }catch(Exception ex){
   status.Text="安装未完成";status.ForeColor=Color.FromArgb(181,57,57);
   detail.Text=ex.Message+"\r\n日志："+Path.Combine(options.BaseDirectory,"install.log");
   install.Text="重试安装";progress.Style=ProgressBarStyle.Continuous;progress.Value=0;
  }finally{running=false;install.Enabled=true;cancel.Enabled=true;cancellation.Dispose();
   cancellation=null;}
 }
 void ShowNotices() {
  MessageBox.Show(
   "本安装程序从官方来源下载 LunaTranslator、PaddleOCR 模型和 eSpeak NG，并校验文件。\r\n\r\nLunaTranslator：GPL v3\r\neSpeak NG：GPL v3 或更高版本，另含 BSD 许可\r\nPaddleOCR：Apache 2.0\r\nMicrosoft WebView2：Microsoft 许可\r\n\r\n安装后的 support\\source\\installer 提供安装器源码、构建脚本和许可文本；Luna 的 LICENSES 保留原组件许可。\r\n官方源码：github.com/HIllya51/LunaTranslator、github.com/espeak-ng/espeak-ng、github.com/PaddlePaddle/PaddleOCR。",
   "组件与源码", MessageBoxButtons.OK, MessageBoxIcon.Information);
 }
}
