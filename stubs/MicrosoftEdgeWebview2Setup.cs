// Stand-in for Microsoft's WebView2 setup: given /silent /install it sets the per-user pv value that the real one leaves.
class MicrosoftEdgeWebview2Setup{static int Main(string[] a){
 if(string.Join(" ",a)!="/silent /install")return 1;
 Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}","pv","1.0.0.0");return 0;}}
