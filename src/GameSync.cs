using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

// Đồng bộ file game vào thư mục cài theo manifest (danh sách file + kích thước + MD5) trên server.
static class GameSync
{
    public static string Base = Engine.BaseUrl.Files;

    public class Item { public string Path; public long Size; public string Md5; }

    /// <summary>
    /// Paths are matched in lower case with forward slashes. This only protects files that already
    /// exist, because a missing file is queued before this check is reached.
    /// </summary>
    static bool KeepIfPresent(string p)
    {
        string l = p.ToLowerInvariant();
        if (l.StartsWith("_cache/") || l.StartsWith("log/")) return true;     // bộ nhớ đệm, log
        if (l == "data/ui/external/languagestring_tha.json") return true;
        if (!l.Contains("/")) {                                               // file ở thư mục gốc game:
            if (l.EndsWith(".ini") || l == "fo3legacy.exe" || l == "patches.txt") return true; // tùy chỉnh của người chơi
        }
        return false;
    }

    // ---------- gói (pack) ----------
    public class Pack { public string Url, Sha256; public long Size; public Dictionary<string, string> Files; }

    // Tải danh sách gói từ server (trả null nếu không lấy được - khi đó cứ dùng chế độ tải từng file).
    public static List<Pack> Packs()
    {
        byte[] gz;
        try {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // The ticks query string keeps caches from serving an older list.
            using (var wc = new WebClient()) gz = wc.DownloadData(Base + "game-packs.json.gz?t=" + DateTime.UtcNow.Ticks);
            string json;
            using (var ms = new MemoryStream(gz))
            using (var gzs = new GZipStream(ms, CompressionMode.Decompress))
            using (var rdr = new StreamReader(gzs, Encoding.UTF8)) json = rdr.ReadToEnd();
            var ser = new JavaScriptSerializer(); ser.MaxJsonLength = int.MaxValue;
            var o = ser.Deserialize<Dictionary<string, object>>(json);
            var list = new List<Pack>();
            foreach (Dictionary<string, object> p in (System.Collections.ArrayList)o["packs"])
                list.Add(new Pack {
                    Url = (string)p["url"], Sha256 = (string)p["sha256"],
                    Size = Convert.ToInt64(p["size"]),
                    Files = ((Dictionary<string, object>)p["files"]).ToDictionary(kv => kv.Key, kv => (string)kv.Value) });
            return list;
        } catch (Exception) { return null; }
    }

    // Lập kế hoạch: chọn các gói cần dùng + những file còn lại tải lẻ.
    // Một gói được chọn nếu có ÍT NHẤT một file cần tải trùng MD5 với bản trong gói.
    public static void PlanPacks(List<Item> todo, List<Pack> packs, out List<Pack> use, out List<Item> rest)
    {
        var need = todo.ToDictionary(i => i.Path, i => i.Md5);
        // A pack is used if even one of its files matches a needed path and MD5. For example, a
        // pack with 100 files where only 1 is needed is still downloaded whole.
        use = packs.Where(p => p.Files.Any(kv => need.TryGetValue(kv.Key, out string md5) && md5 == kv.Value)).ToList();
        // Only files whose pack MD5 equals the target MD5 count as covered. Every other file stays
        // in `rest` for single download.
        var covered = new HashSet<string>(use.SelectMany(p => p.Files.Where(kv => need.TryGetValue(kv.Key, out string md5) && md5 == kv.Value).Select(kv => kv.Key)));
        rest = todo.Where(i => !covered.Contains(i.Path)).ToList();
    }

    // Tải các gói, giải nén đúng các file cần tải trùng MD5, xóa gói tạm sau mỗi gói.
    // Trả về những file còn thiếu sau khi giải sạch: một file thiếu => cứ tải lẻ.
    public static List<Item> FetchPacks(string dir, List<Item> todo, List<Pack> use, Action<long, int, int> progress, Func<bool> stop)
    {
        var need = todo.ToDictionary(i => i.Path, i => i); // path -> bản mục tiêu
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string tmp = Path.Combine(dir, "_o3pack.tmp");
        long done = 0;      // byte gói đã tải xong (cộng dồn qua các gói)
        try {
            for (int n = 0; n < use.Count; n++) {
                var pk = use[n];
                for (int attempt = 1; ; attempt++) {
                    long mine = 0; // byte đã tải trong lần thử này
                    try {
                        // Progress is `done` (declared sizes of earlier packs) plus the bytes of
                        // this attempt. `mine` restarts at 0 on each retry.
                        DownloadTo(pk.Url, tmp, pk.Sha256, k => { mine += k; progress(done + mine, n + 1, use.Count); }, stop);
                        break; // tải thành công
                    } catch (Exception) {
                        // Up to 5 attempts, with waits of 3, 6, 9 and 12 s. The cap of 15 s is
                        // never reached within 5 attempts.
                        if (attempt >= 5 || stop()) throw;
                        Thread.Sleep(Math.Min(15000, 3000 * attempt)); // backoff trước khi thử lại
                    }
                }
                // Advance by the declared pack size, not by the bytes counted.
                done += pk.Size;
                using (var ar = ZipFile.OpenRead(tmp))
                    foreach (var ent in ar.Entries) {
                        if (ent.Name == "") continue; // thư mục
                        Item it;
                        // Entries keyed by full path with forward slashes, the same form as the
                        // manifest paths.
                        if (!need.TryGetValue(ent.FullName, out it)) continue; // không cần file này
                        string fileMd5;
                        // Extract only if the pack's MD5 for this entry equals the target.
                        // Otherwise the file stays in `need` and is fetched on its own later.
                        if (!pk.Files.TryGetValue(ent.FullName, out fileMd5) || fileMd5 != it.Md5) continue;
                        string dest = Path.GetFullPath(Path.Combine(root, ent.FullName.Replace('/', '\\')));
                        // Entries resolving outside the game folder are skipped. The trailing
                        // separator on `root` keeps a sibling folder with the same prefix from
                        // matching.
                        if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue; // chặn "../" trong tên file của gói
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        // Clear read-only so ExtractToFile can overwrite the file.
                        if (File.Exists(dest)) File.SetAttributes(dest, FileAttributes.Normal);
                        ent.ExtractToFile(dest, true);
                        // Removed from `need` only after a successful extract. What remains
                        // becomes the return value.
                        need.Remove(ent.FullName);
                        if (stop()) throw new Exception("đã dừng");
                    }
                // Delete each pack before the next one, so at most one pack sits on disk at a
                // time.
                File.Delete(tmp);
                progress(done, n + 1, use.Count);
            }
        } finally {
            // Also cleans up after a failed download, a checksum error or a stop.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch (Exception) { }
        }
        return todo.Where(i => need.ContainsKey(i.Path)).ToList();
    }

    // Tải một gói về file tạm, kiểm SHA256 trong lúc tải (gói rất lớn, không dựng trong RAM).
    static void DownloadTo(string url, string path, string sha256, Action<long> add, Func<bool> stop)
    {
        var req = (HttpWebRequest)WebRequest.Create(url);
        req.Timeout = 120000; req.ReadWriteTimeout = 180000;
        using (var resp = (HttpWebResponse)req.GetResponse())
        using (var stream = resp.GetResponseStream())
        using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
        using (SHA256 sha = SHA256.Create()) {
            var buf = new byte[1 << 20]; int k;
            while ((k = stream.Read(buf, 0, buf.Length)) > 0) {
                // Checked once per 1 MB read, so a stop can lag by one block or by a stalled read.
                if (stop()) throw new Exception("đã dừng");
                fs.Write(buf, 0, k); sha.TransformBlock(buf, 0, k, null, 0); add(k);
            }
            // A zero-length final block closes the hash after the streamed blocks.
            sha.TransformFinalBlock(buf, 0, 0);
            string got = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            if (got != sha256.ToLowerInvariant()) throw new Exception("gói tải về bị lỗi, thử lại");
        }
    }

    // TEST: tải các gói (giới hạn số gói, gói nhỏ trước) rồi kiểm MD5 file ở thư mục game, ghi kết quả ra packtest.txt
    public static void PackTest(string dir, int max)
    {
        var sb = new StringBuilder();
        try {
            Directory.CreateDirectory(dir);
            var manifest = Manifest();
            var todo = Missing(dir, manifest, false, null, () => false);
            var packs = Packs();
            List<Pack> use; List<Item> rest;
            PlanPacks(todo, packs, out use, out rest);
            sb.AppendLine("packs " + packs.Count + ", needed " + use.Count + ", single files " + rest.Count);
            // Smallest packs first, capped at `max`, to keep the test short.
            use = use.OrderBy(p => p.Size).Take(max).ToList();
            var t0 = DateTime.UtcNow;
            var left = FetchPacks(dir, todo, use, (g, i, n) => { }, () => false);
            double sec = (DateTime.UtcNow - t0).TotalSeconds;
            var done = use.SelectMany(p => p.Files.Keys).ToList();
            var byPath = manifest.ToDictionary(i => i.Path);
            int ok = 0, bad = 0;
            foreach (string path in done) {
                string mine = Path.Combine(dir, path.Replace('/', '\\'));
                Item want;
                if (byPath.TryGetValue(path, out want) && File.Exists(mine) && Md5Of(mine) == want.Md5) ok++; else bad++;
            }
            sb.AppendLine("fetched " + use.Count + " pack(s), " + (use.Sum(p => p.Size) >> 20) + " MB in " + sec.ToString("0") + " s; files ok " + ok + ", bad " + bad + "; still missing " + left.Count);
        } catch (Exception x) { sb.AppendLine("ERROR " + x); }
        File.WriteAllText(Path.Combine(dir, "packtest.txt"), sb.ToString(), Encoding.UTF8);
    }

    // Tải manifest (game-manifest.json.gz) từ server
    public static List<Item> Manifest()
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        byte[] gz;
        using (var wc = new WebClient())
            gz = wc.DownloadData(Base + "game-manifest.json.gz?t=" + DateTime.UtcNow.Ticks);
        string json;
        using (var ms = new MemoryStream(gz))
        using (var gzs = new GZipStream(ms, CompressionMode.Decompress))
        using (var rdr = new StreamReader(gzs, Encoding.UTF8)) json = rdr.ReadToEnd();
        var ser = new JavaScriptSerializer();
        ser.MaxJsonLength = int.MaxValue;
        var o = ser.Deserialize<Dictionary<string, object>>(json);
        var list = new List<Item>();
        // Each entry is an array of [path, size, md5].
        foreach (System.Collections.ArrayList f in (System.Collections.ArrayList)o["files"])
            list.Add(new Item { Path = (string)f[0], Size = Convert.ToInt64(f[1]), Md5 = (string)f[2] });
        return list;
    }

    static string Md5Of(string file)
    {
        using (var md5 = MD5.Create())
        using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1048576))
            return BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
    }

    // Các file còn thiếu hoặc sai (kích thước trước; MD5 chỉ khi deep=true - tự sửa file hỏng trong game)
    public static List<Item> Missing(string dir, List<Item> m, bool deep, Action<int, int> progress, Func<bool> stop)
    {
        var todo = new List<Item>();
        int done = 0, lastTick = Environment.TickCount - 1000;
        foreach (var it in m) {
            if (stop()) throw new Exception("đã dừng");
            done++;
            string full = Path.Combine(dir, it.Path.Replace('/', '\\'));
            var fi = new FileInfo(full);
            // Checking existence first means a kept file that has been deleted is still restored.
            if (!fi.Exists) todo.Add(it);
            else if (KeepIfPresent(it.Path)) {}
            else if (fi.Length != it.Size) todo.Add(it);
            else if (deep && Md5Of(full) != it.Md5) todo.Add(it);
            // Progress is reported only in deep mode, where hashing is slow, and at most every 250
            // ms.
            if (deep && progress != null && Environment.TickCount - lastTick > 250) {
                lastTick = Environment.TickCount; progress(done, m.Count);
            }
        }
        return todo;
    }

    // Nhiều luồng (6) đồng thời, tải tiếp theo file .part
    public static void Fetch(string dir, List<Item> todo, Action<long, int> progress, Func<bool> stop)
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // Allow more connections per host than the 6 worker threads, so none of them waits on the
        // pool.
        ServicePointManager.DefaultConnectionLimit = 12;
        int next = -1, files = 0, lastTick = Environment.TickCount - 1000;
        long got = 0;
        Exception fail = null;
        var threads = new List<Thread>();
        for (int t = 0; t < 6; t++) {
            var th = new Thread(delegate () {
                for (;;) {
                    if (fail != null || stop()) break;
                    // Each index goes to exactly one thread. `next` starts at -1, so the first
                    // item handed out is 0.
                    int i = Interlocked.Increment(ref next);
                    if (i >= todo.Count) break;
                    for (int attempt = 1; ; attempt++) {
                        long mine = 0; // byte đã cộng vào got trong lần này (để hủy được khi lỗi/dừng)
                        try { FetchOne(dir, todo[i], n => { mine += n; Interlocked.Add(ref got, n); }); break; }
                        catch (Exception x) {
                            // Take back this attempt's bytes, so a retry or a failure does not
                            // count them twice in `got`.
                            Interlocked.Add(ref got, -mine);
                            // The first failure stored here makes every thread stop taking new
                            // items.
                            if (attempt >= 6 || stop()) { fail = x; break; }
                            // Backoff of 1.5, 3, 4.5, 6 and 7.5 s between the six attempts.
                            Thread.Sleep(1500 * attempt); // backoff trước khi thử lại
                        }
                    }
                    // Counted whether the item succeeded or ended in failure.
                    Interlocked.Increment(ref files);
                    if (Environment.TickCount - lastTick > 300) { lastTick = Environment.TickCount; progress(Interlocked.Read(ref got), files); }
                }
            });
            th.IsBackground = true; threads.Add(th); th.Start();
        }
        // Join with a 500 ms timeout, so progress is still reported about twice a second while
        // workers run.
        while (threads.Any(tt => tt.IsAlive)) { threads.First(tt => tt.IsAlive).Join(500); progress(Interlocked.Read(ref got), files); }
        if (stop()) throw new Exception("đã dừng");
        if (fail != null) throw new Exception(fail is WebException ? "lỗi mạng (" + fail.Message + ")" : fail.Message);
        progress(Interlocked.Read(ref got), files);
    }

    // Đường dẫn file trong thư mục game; báo lỗi nếu đường dẫn trỏ ra ngoài thư mục game.
    static string InDir(string dir, string path)
    {
        string full = Path.Combine(dir, path.Replace('/', '\\'));
        // An empty `dir` means the current folder. The trailing separator stops "Game" from
        // matching "Game2".
        string root = Path.GetFullPath(string.IsNullOrEmpty(dir) ? "." : dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(full).StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new Exception("đường dẫn nằm ngoài thư mục game: " + path);
        return full;
    }

    static void FetchOne(string dir, Item it, Action<long> add)
    {
        string full = InDir(dir, it.Path);
        string part = full + ".part";
        Directory.CreateDirectory(Path.GetDirectoryName(full));
        // Escape each path segment separately so the slashes stay as separators.
        string url = Base + "game/" + string.Join("/", it.Path.Split('/').Select(Uri.EscapeDataString));
        long have = File.Exists(part) ? new FileInfo(part).Length : 0;
        // A .part file as long as the target or longer cannot be resumed, because the range would
        // start at or past the end. Drop it and download the whole file.
        if (have >= it.Size) { File.Delete(part); have = 0; }
        var req = (HttpWebRequest)WebRequest.Create(url);
        req.Timeout = 120000; req.ReadWriteTimeout = 180000;
        req.KeepAlive = true;
        if (have > 0) req.AddRange(have);
        using (var resp = (HttpWebResponse)req.GetResponse())
        using (var stream = resp.GetResponseStream())
        using (MD5 md5 = MD5.Create()) {
            // Resume only when a range was asked for and the server answered 206. A 200 reply
            // carries the whole file, so the .part file is recreated and written from byte zero.
            bool resumed = have > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
            var buf = new byte[1 << 16];
            using (var fs = new FileStream(part, resumed ? FileMode.Open : FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1 << 16)) {
                if (resumed) {
                    // MD5 cần tính lại phần đã tải - đọc lại từ đĩa (thỉnh thoảng mới xảy ra, chấp nhận được)
                    long rem = have;
                    int r;
                    // Re-hash the bytes already on disk so the final MD5 covers the whole file. At
                    // most `have` bytes are read, and the stream then sits at the resume point.
                    while (rem > 0 && (r = fs.Read(buf, 0, (int)Math.Min(buf.Length, rem))) > 0) { md5.TransformBlock(buf, 0, r, null, 0); rem -= r; }
                    fs.Seek(have, SeekOrigin.Begin);
                    // Count the resumed bytes toward progress, so the reported total still adds up
                    // to the file size.
                    add(have);
                }
                int k;
                while ((k = stream.Read(buf, 0, buf.Length)) > 0) { fs.Write(buf, 0, k); md5.TransformBlock(buf, 0, k, null, 0); add(k); }
                md5.TransformFinalBlock(buf, 0, 0);
            }
            string got = BitConverter.ToString(md5.Hash).Replace("-", "").ToLowerInvariant();
            // Delete the .part file on a checksum mismatch, so the next attempt starts clean
            // instead of resuming bad data.
            if (got != it.Md5) { File.Delete(part); throw new Exception("file lỗi khi tải: " + it.Path); }
        }
        // Clear read-only first. File.Move does not overwrite, so the old file must be gone before
        // the .part file is renamed.
        if (File.Exists(full)) { File.SetAttributes(full, FileAttributes.Normal); File.Delete(full); }
        File.Move(part, full);
    }

    // TEST: tải một file bằng Fetch, MỌI lần gọi tiến trình ghi ra fetchprogress.txt
    // (có khóa giữ việc ghi tiến trình từ nhiều luồng)
    public static void FetchProgressTest(string dir, string path)
    {
        var log = new StringBuilder();
        try {
            var it = Manifest().First(i => i.Path == path);
            var t0 = DateTime.UtcNow;
            // Lock because the callback runs on worker threads and on the waiting thread at the
            // same time.
            Fetch(dir, new List<Item> { it }, (got, files) => { lock (log) log.AppendLine((DateTime.UtcNow - t0).TotalSeconds.ToString("0.0") + " s  " + (got >> 20) + " MB  files " + files); }, () => false);
            log.AppendLine("done " + (it.Size >> 20) + " MB in " + (DateTime.UtcNow - t0).TotalSeconds.ToString("0.0") + " s");
        } catch (Exception x) { log.AppendLine("ERROR " + x.Message); }
        File.WriteAllText(Path.Combine(dir, "fetchprogress.txt"), log.ToString(), Encoding.UTF8);
    }

    // TEST: tải cả + tải tiếp (giả lập tải giữa chừng), kiểm MD5, ghi kết quả ra fetchtest.txt
    public static void FetchTest(string dir, string path)
    {
        var sb = new StringBuilder();
        try {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var it = Manifest().First(i => i.Path == path);
            long got = 0;
            var t0 = DateTime.UtcNow;
            FetchOne(dir, it, k => got += k);
            sb.AppendLine("full: " + got + " bytes in " + (DateTime.UtcNow - t0).TotalSeconds.ToString("0.0") + " s, md5 ok");
            string file = Path.Combine(dir, it.Path.Replace('/', '\\'));
            var all = File.ReadAllBytes(file);
            // Leave half the file as .part and delete the full file, so the next call to FetchOne has
            // to resume.
            File.WriteAllBytes(file + ".part", all.Take(all.Length / 2).ToArray());
            File.Delete(file);
            got = 0;
            t0 = DateTime.UtcNow;
            FetchOne(dir, it, k => got += k);
            sb.AppendLine("resumed from " + (all.Length / 2) + ": counted " + got + " bytes in " + (DateTime.UtcNow - t0).TotalSeconds.ToString("0.0") + " s, md5 ok, file " + new FileInfo(file).Length + " bytes");
        } catch (Exception x) { sb.AppendLine("ERROR " + x.Message); }
        File.WriteAllText(Path.Combine(dir, "fetchtest.txt"), sb.ToString(), Encoding.UTF8);
    }
}
