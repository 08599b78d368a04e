using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

// JSON calls to the game's server: GET without a body, POST with one. Network errors throw.
static class Api
{
    /// <summary>
    /// Read once when Api is first used; a non-null root argument to Call replaces it for that call
    /// only.
    /// </summary>
    public static string Base = Engine.E14.Api;

    public static Dictionary<string, object> Call(string path, Dictionary<string, object> body = null, string root = null)
    {
        var json = new JavaScriptSerializer();
        using (var wc = new WebClient())
        {
            wc.Encoding = Encoding.UTF8;
            string url = (root ?? Base) + path;
            // No body means a GET; a body switches to a POST of that body serialized as JSON.
            if (body == null) return json.Deserialize<Dictionary<string, object>>(wc.DownloadString(url));
            wc.Headers[HttpRequestHeader.ContentType] = "application/json";
            return json.Deserialize<Dictionary<string, object>>(wc.UploadString(url, json.Serialize(body)));
        }
    }

    /// <summary>
    /// JavaScriptSerializer turns a JSON true into a bool, whose ToString is "True". A missing,
    /// null or false "ok" is not ok.
    /// </summary>
    public static bool Ok(Dictionary<string, object> r) { return Str(r, "ok") == "True"; }
    /// <summary>
    /// Never returns null: a null reply, a missing key or a null value all give "".
    /// </summary>
    public static string Str(Dictionary<string, object> r, string k) { object v; return r != null && r.TryGetValue(k, out v) && v != null ? v.ToString() : ""; }
}

// Tells the server how an install, update or repair goes. Never blocks or fails the download.
class InstallReport
{
    readonly string account, ikey, kind;
    int lastProgress = System.Environment.TickCount;

    public InstallReport(string account, string ikey, string kind) { this.account = account; this.ikey = ikey; this.kind = kind; }

    public void Send(string stage, long got, long total, string err = null)
    {
        lock (this)
        {
            // Progress at most once every 5 s.
            if (stage == "progress" && System.Environment.TickCount - lastProgress < 5000) return;
            if (stage == "progress") lastProgress = System.Environment.TickCount;
        }
        var body = new Dictionary<string, object> { { "username", account }, { "ikey", ikey }, { "kind", kind },
            { "stage", stage }, { "got", got }, { "total", total }, { "error", err } };
        new Thread(() => { try { Api.Call("/launcher/report", body); } catch { } }) { IsBackground = true }.Start();
    }
}
