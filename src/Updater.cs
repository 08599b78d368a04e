using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;

// Cập nhật trong app (kiểu Epic/Riot: tải về có tiến trình, kiểm tra sha256 trước khi cài — không cần tải lại installer).
//
// Mỗi bản vá chỉ chứa file thay đổi, và chỉ các bản chưa cài mới tải.
//
// Manifest:
// {"launcher":{"version":"v1.9.0","url":"...exe","sha256":"..."},
//  "patches":[{"id":"2.5.0","title":"...","url":"...zip","size":123,"sha256":"..."}]}
// game_version = id bản vá cuối cùng đã cài (patches.txt).
//
// Tải bằng HttpWebRequest, hash từng khối ngay trong lúc ghi ra đĩa.
internal class Updater
{
  public const string DefaultManifest = "https://updates.example/files/update.json";

  static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
  readonly string dir, gameDir, manifest;
  readonly Action<string, string> progress; // (chi tiết, nhãn nút)
  public string NewLauncher;                // phiên bản app mới (nếu có)
  public List<Dictionary<string, object>> All = new List<Dictionary<string, object>>(); // mọi bản vá hợp lệ trong manifest
  public List<Dictionary<string, object>> Pending = new List<Dictionary<string, object>>(); // bản vá cần tải
  public bool AutoLauncher = true; // false: chỉ thông báo, không tự thay app

  public Updater(string dir, string gameDir, string manifest, Action<string, string> progress)
  {
    this.dir = dir; this.gameDir = gameDir; this.manifest = manifest; this.progress = progress;
  }

  /// <summary>
  /// Splits a version into numeric parts after dropping a leading v or V, so "v1.9.0" gives
  /// [1,9,0]. Non-numeric parts count as 0, and null gives [0].
  /// </summary>
  static int[] Ver(string v) { return (v ?? "").TrimStart('v', 'V').Split('.').Select(delegate (string x) { int n; return int.TryParse(x, out n) ? n : 0; }).ToArray(); }
  /// <summary>
  /// Strictly greater only. Missing trailing parts count as 0, so "2.5" against "2.5.0" is false,
  /// while "2.10" against "2.9" is true.
  /// </summary>
  public static bool Newer(string a, string b)
  {
    var x = Ver(a); var y = Ver(b);
    for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
    {
      int u = i < x.Length ? x[i] : 0, v = i < y.Length ? y[i] : 0;
      if (u != v) return u > v;
    }
    return false;
  }
  static string Get(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v != null ? v.ToString() : ""; }

  // true: đã tự chuyển sang app mới → thoát.
  public bool Run()
  {
    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
    // Leftovers from an earlier self-replacement. The running exe could only be renamed then, so
    // it is deleted on the next start. Files still locked are skipped.
    foreach (var old in Directory.GetFiles(dir, "*.old-launcher")) try { File.Delete(old); } catch { }
    Dictionary<string, object> manifestData;
    using (var wc = new WebClient())
    {
      wc.Encoding = System.Text.Encoding.UTF8;
      // The tick query string makes each URL unique, so caches cannot serve an older manifest.
      try { manifestData = Json.Deserialize<Dictionary<string, object>>(wc.DownloadString(manifest + "?t=" + DateTime.UtcNow.Ticks)); }
      catch (WebException) { throw new Exception("không tải được danh sách cập nhật (kiểm tra mạng)"); }
    }
    object lauObj;
    var lau = manifestData.TryGetValue("launcher", out lauObj) ? lauObj as Dictionary<string, object> : null;
    // Replaces the launcher only when the manifest version is strictly above v1.8.3 and a URL is
    // given. An equal or unreadable version keeps the running one.
    if (lau != null && Newer(Get(lau, "version"), "v1.8.3") && Get(lau, "url") != "")
    {
      NewLauncher = Get(lau, "version");
      if (!AutoLauncher) return false; // chỉ thông báo, không rời app đang chạy
      string self = Application.ExecutablePath, newExe = self + ".new";
      // Download and verify before touching the running exe. A failed hash throws here and leaves
      // the current launcher in place.
      Download(Get(lau, "url"), newExe, Get(lau, "sha256"), "launcher " + Get(lau, "version"));
      // Windows lets a running exe be renamed but not overwritten. The ticks in the name keep
      // repeated updates from colliding.
      string old = Path.Combine(dir, Path.GetFileNameWithoutExtension(self) + "." + DateTime.Now.Ticks + ".old-launcher");
      File.Move(self, old); File.Move(newExe, self);
      Process.Start(new ProcessStartInfo(self) { WorkingDirectory = dir, UseShellExecute = false });
      // Tells the caller to exit, so the new process is the only launcher left running.
      return true;
    }
    object patObj;
    var arr = manifestData.TryGetValue("patches", out patObj) ? patObj as ArrayList : null;
    if (arr == null) arr = new ArrayList();
    // Entries without an id are dropped. Manifest order is kept, and InstallPending depends on it.
    All = arr.OfType<Dictionary<string, object>>().Where(delegate (Dictionary<string, object> p) { return Get(p, "id") != ""; }).ToList();
    // Without a game folder Pending stays empty. Only launcher and patch info are reported.
    if (gameDir == null) return false; // chưa chọn game thì chỉ dừng ở mức thông báo
    var have = new HashSet<string>(Installed(gameDir));
    Pending = All.Where(delegate (Dictionary<string, object> p) { return !have.Contains(Get(p, "id")); }).ToList();
    return false;
  }

  public static string Id(Dictionary<string, object> p) { return Get(p, "id"); }
  public static string Title(Dictionary<string, object> p) { return Get(p, "title"); }
  public static long Size(Dictionary<string, object> p) { long n; return long.TryParse(Get(p, "size"), out n) ? n : 0; }

  public static string[] Installed(string gameDir)
  {
    var f = Path.Combine(gameDir, "patches.txt");
    return File.Exists(f) ? File.ReadAllLines(f).Select(delegate (string l) { return l.Trim(); }).Where(delegate (string l) { return l != ""; }).ToArray() : new string[0];
  }
  /// <summary>
  /// The last line of patches.txt is the game version. With no file or no lines it falls back to
  /// "v1.0.0".
  /// </summary>
  public static string GameVersion(string gameDir) { var have = gameDir == null ? new string[0] : Installed(gameDir); return have.Length > 0 ? have[have.Length - 1] : "v1.0.0"; }

  // Ghi nhận bản vá đã cài
  public static void MarkInstalled(string gameDir, IEnumerable<string> ids)
  {
    var have = new HashSet<string>(Installed(gameDir));
    var add = ids.Where(delegate (string i) { return !have.Contains(i); }).ToList();
    // Appends only ids not already listed, so the file keeps install order without repeats.
    if (add.Count > 0) File.AppendAllLines(Path.Combine(gameDir, "patches.txt"), add);
  }

  // Tải + cài TUẦN TỰ (mỗi bản vá đã mang sẵn thay đổi của bản trước nên phải theo thứ tự)
  public void InstallPending()
  {
    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
    for (int n = 0; n < Pending.Count; n++)
    {
      var p = Pending[n];
      var label = "bản cập nhật game " + Id(p) + (Pending.Count > 1 ? " (" + (n + 1) + "/" + Pending.Count + ")" : "");
      // The same temp path is reused for every patch. File.Create overwrites a leftover from an
      // interrupted run.
      var zip = Path.Combine(gameDir, "_update.zip");
      Download(Get(p, "url"), zip, Get(p, "sha256"), label);
      progress("Đang cài " + label + "…", "Đang cài…");
      Extract(zip);
      File.Delete(zip);
      // Marked right after its own extraction, so after an interruption the next run resumes at
      // the first unfinished patch.
      MarkInstalled(gameDir, new[] { Id(p) });
    }
  }

  void Download(string url, string path, string sha256, string label)
  {
    var req = (HttpWebRequest)WebRequest.Create(url);
    req.Timeout = 30000;
    req.ReadWriteTimeout = 60000;
    using (var resp = (HttpWebResponse)req.GetResponse())
    using (var src = resp.GetResponseStream())
    using (var dst = File.Create(path))
    using (var sha = SHA256.Create())
    {
      long total = resp.ContentLength, got = 0;
      // Starts one second in the past so the first chunk reports progress at once. Later reports
      // come at most every 200 ms.
      int tick = Environment.TickCount - 1000;
      var buf = new byte[65536];
      int n;
      while ((n = src.Read(buf, 0, buf.Length)) > 0)
      {
        dst.Write(buf, 0, n);
        sha.TransformBlock(buf, 0, n, null, 0);
        got += n;
        if (Environment.TickCount - tick > 200)
        {
          tick = Environment.TickCount;
          // ContentLength is -1 without a header. Then the percent shows 0 and no total is
          // printed. The MB figures are whole mebibytes, e.g. 5,500,000 bytes shows 5.
          int pct = total > 0 ? (int)(got * 100 / total) : 0;
          progress("Đang tải " + label + ": " + (got >> 20) + (total > 0 ? " / " + (total >> 20) : "") + " MB", "Đang cập nhật " + pct + "%");
        }
      }
      sha.TransformFinalBlock(buf, 0, 0);
      var h = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
      // The file is still open inside the using block, so it is closed before delete. An empty
      // sha256 skips the comparison.
      if (sha256 != "" && h != sha256.ToLowerInvariant()) { dst.Close(); File.Delete(path); throw new Exception("file tải về bị lỗi, thử lại"); }
    }
  }

  // Giải nén đè file cũ lên thư mục game — chỉ file trong gói, không đụng dữ liệu người dùng
  void Extract(string zip)
  {
    // The trailing separator stops a sibling such as "Game2" from passing the prefix check for
    // "Game".
    var root = Path.GetFullPath(gameDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    using (var za = ZipFile.OpenRead(zip))
    {
      foreach (var e in za.Entries)
      {
        var target = Path.GetFullPath(Path.Combine(root, e.FullName));
        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue; // chống zip-slip
        // Entries with an empty Name are directory records.
        if (e.Name == "") { Directory.CreateDirectory(target); continue; }
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        e.ExtractToFile(target, true);
      }
    }
  }
}
