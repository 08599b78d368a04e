/*
 * Test harness. StandIn copies a sample data folder from stubs to a temp directory, starts
 * stubs/server.py on a free loopback port with that folder, waits until it accepts connections,
 * then trusts its certificate. Launcher writes the settings file beside the test binary and
 * reaches Program.Main and MainForm's private members by reflection. Tests create a StandIn, call
 * Launcher.Settings so the launcher points at it, drive the program, and dispose the StandIn to
 * stop the server and delete its copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One stand-in server (stubs/server.py) on a fresh copy of a sample data folder.
sealed class StandIn : IDisposable
{
    public static readonly string Root = FindRoot();
    public readonly string Data;
    public readonly int Port;
    readonly Process proc;
    readonly StringBuilder log = new StringBuilder();
    static readonly HashSet<string> certs = new HashSet<string>();

    public StandIn(string sample, string options = "", Action<string> prepare = null)
    {
        Data = Path.Combine(Path.GetTempPath(), "o3s-" + Path.GetRandomFileName());
        Copy(Path.Combine(Root, "stubs", sample), Data);
        prepare?.Invoke(Data);
        // Binding to port 0 lets the OS choose a free port. The listener is then stopped so the
        // server can bind the same number.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); Port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        proc = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" --port {1} --data \"{2}\" {3}",
            Path.Combine(Root, "stubs", "server.py"), Port, Data, options)) { UseShellExecute = false, RedirectStandardError = true });
        proc.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
        proc.BeginErrorReadLine();
        // Polls up to 300 times, 100 ms apart, about 30 s in all. The first successful connection
        // means the server is listening, so its certificate is trusted and the constructor
        // returns.
        for (int i = 0; i < 300; i++)
        {
            try { using (new TcpClient("127.0.0.1", Port)) { Trust(); return; } } catch (SocketException) { Thread.Sleep(100); }
        }
        throw new Exception("stand-in did not start");
    }

    // The launcher asks for HTTPS: the tests trust each stand-in's own certificate, as stubs/run has Mono do.
    void Trust()
    {
        lock (certs) certs.Add(new X509Certificate2(Path.Combine(Data, "cert.pem")).GetCertHashString());
        ServicePointManager.ServerCertificateValidationCallback = (o, c, chain, e) => e == SslPolicyErrors.None || certs.Contains(c.GetCertHashString());
    }

    /// <summary>
    /// Filled from the server's standard error by the handler set up in the constructor. It is
    /// locked because that handler runs on another thread.
    /// </summary>
    public string Log { get { lock (log) return log.ToString(); } }     // the requests, one line each
    public string Addr { get { return "127.0.0.1:" + Port; } }
    public string Files { get { return "https://" + Addr + "/files/"; } }

    /// <summary>
    /// Kills the server before deleting its folder. Any failure in these steps is ignored.
    /// </summary>
    public void Dispose() { try { proc.Kill(); proc.WaitForExit(); Directory.Delete(Data, true); } catch { } }

    static string FindRoot()
    {
        string d = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "stubs", "server.py"))) d = Path.GetDirectoryName(d.TrimEnd('/', '\\'));
        return d;
    }

    public static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
        // Recurses into each subdirectory, so the whole tree is copied. Existing files are
        // overwritten.
        foreach (string d in Directory.GetDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
    }

    public static string Md5(string file)
    {
        // Lowercase hex with the dashes removed, 32 characters for MD5's 16 bytes.
        using (var md5 = MD5.Create()) return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
    }

    public static string TempDir() { string d = Path.Combine(Path.GetTempPath(), "o3t-" + Path.GetRandomFileName()); Directory.CreateDirectory(d); return d; }
}

// The launcher as the program starts it: FO3Play.ini beside the exe, then Program.Main or MainForm.
static class Launcher
{
    public static string Ini { get { return Program.SettingsFile(AppDomain.CurrentDomain.BaseDirectory); } }

    public static void Settings(StandIn s14, StandIn s11 = null, string user = null, string password = null, params string[] more)
    {
        var sb = new StringBuilder();
        sb.AppendLine("server=" + s14.Addr).AppendLine("home=https://" + s14.Addr);
        if (s11 != null) sb.AppendLine("server11=" + s11.Addr);
        // The password is encrypted with DPAPI for the current user and stored as Base64.
        if (user != null) sb.AppendLine("username=" + user).AppendLine("password=" + Convert.ToBase64String(
            ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser)));
        foreach (string m in more) sb.AppendLine(m);
        File.WriteAllText(Ini, sb.ToString());
    }

    public static void Main(params string[] args)
    {
        // Program.Main is non-public, so it is found and invoked by reflection. The args array is
        // wrapped as the single argument.
        typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args });
    }

    // --selftest: signs in with the saved name and password; returns the report.
    public static string SelfTest(string email = null)
    {
        string png = Path.Combine(StandIn.TempDir(), "self.png");
        Main(email == null ? new[] { "--selftest", png } : new[] { "--selftest", png, email });
        // The report is read from the snapshot path with ".txt" appended.
        return File.ReadAllText(png + ".txt");
    }

    // The main window with its handle, not shown, so that private steps can be run one at a time.
    public static MainForm Form()
    {
        Program.TestMode = true;
        var f = new MainForm(false);
        f.CreateControl();
        // Reading Handle forces the window handle to be created without showing the form.
        IntPtr h = f.Handle;
        return f;
    }

    public static object Field(object o, string name)
    {
        // Walks up the base types because GetField on a derived type does not return private
        // fields declared in a base class.
        for (Type t = o.GetType(); t != null; t = t.BaseType)
        {
            FieldInfo fi = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (fi != null) return fi.GetValue(o);
        }
        throw new MissingFieldException(name);
    }

    public static void Call(object o, string method, params object[] args)
    {
        for (Type t = o.GetType(); t != null; t = t.BaseType)
        {
            MethodInfo m = t.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly)
                .FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length);
            if (m != null) { m.Invoke(o, args); return; }
        }
        throw new MissingMethodException(method);
    }

    // Runs the message loop until done() holds, for at most 20 s.
    public static void Until(Func<bool> done)
    {
        DateTime t0 = DateTime.UtcNow;
        while (!done() && (DateTime.UtcNow - t0).TotalSeconds < 20) { Application.DoEvents(); Thread.Sleep(20); }
        // Asserting afterwards fails the test if the 20 s limit ran out before done() held.
        Assert.True(done());
    }
}
