using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.IO.Compression;

internal sealed class InstallOptions {
    /// <summary>
    /// Defaults to a per-user folder under local application data, resolved when each instance is
    /// created.
    /// </summary>
    internal string BaseDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MalayScreenshotTranslator");
    /// <summary>
    /// Has no default and stays null until set.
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
    /// <summary>
    /// Arguments take size before hash, unlike the field order, so callers must pass them in this
    /// order.
    /// </summary>
    internal Component(string name, string fileName, string url, long size, string hash) { Name = name; FileName = fileName; Url = url; Size = size; Sha256 = hash; }
}
internal sealed class ProgressInfo {
    internal string Status; internal string Detail; internal int Percent;
    internal ProgressInfo(string status, string detail, int percent) { Status = status; Detail = detail; Percent = percent; }
}
