using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

internal static class Gamepads {
    private const string Oem = @"System\CurrentControlSet\Control\MediaProperties\PrivateProperties\Joystick\OEM";
    private const string XboxName = "Controller (XBOX 360 For Windows)";

    private static HashSet<string> Known(string gameDir) {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A missing ini or null game folder gives an empty set, which makes Fix change nothing.
        string ini = Path.Combine(gameDir ?? "", "buttonDataXenon.ini");
        if (!File.Exists(ini)) return seen;
        foreach (string line in File.ReadAllLines(ini)) {
            var m = Regex.Match(line, @"^\s*AddAlias\s+""([^""]*)""");
            if (m.Success && m.Groups[1].Value.Trim() != "") seen.Add(m.Groups[1].Value.Trim());
        }
        return seen;
    }

    private static List<string> XInputPads() {
        var pads = new List<string>();
        string dev = Environment.GetEnvironmentVariable("O3_TEST_PAD");   // dev only: a pad that isn't here
        if (!string.IsNullOrEmpty(dev)) pads.Add(dev.ToUpperInvariant());
        try {
            using (RegistryKey hid = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\HID")) {
                if (hid == null) return pads;
                foreach (string vidpid in hid.GetSubKeyNames()) {
                    // Only HID entries carrying "&IG_" are counted, and the VID/PID prefix becomes
                    // the OEM subkey name, e.g. "VID_045E&PID_028E".
                    var m = Regex.Match(vidpid, @"^(VID_[0-9A-F]{4}&PID_[0-9A-F]{4}).*&IG_", RegexOptions.IgnoreCase);
                    if (m.Success && !pads.Contains(m.Groups[1].Value.ToUpperInvariant())) pads.Add(m.Groups[1].Value.ToUpperInvariant());
                }
            }
        } catch { }
        return pads;
    }

    private static string Name(RegistryKey root, string vidpid) {
        try {
            using (RegistryKey k = root.OpenSubKey(Oem + @"\" + vidpid))
                return k == null ? "" : ((k.GetValue("OEMName") as string) ?? "").Trim();
        } catch { return ""; }
    }

    private static string Seen(string vidpid) {
        string n = Name(Registry.CurrentUser, vidpid);
        // The per-user name wins over the machine-wide one, matching the order Fix writes to.
        return n != "" ? n : Name(Registry.LocalMachine, vidpid);
    }

    // Returns the names the renamed pads reported before.
    public static List<string> Fix(string gameDir) {
        var changed = new List<string>();
        try {
            HashSet<string> known = Known(gameDir);
            // Renaming only helps if the game's ini lists the Xbox 360 name as an alias.
            if (!known.Contains(XboxName)) return changed;          // no Xbox 360 name, nothing to fix with
            foreach (string vidpid in XInputPads()) {
                string was = Seen(vidpid);
                // A pad with no name at all is still renamed; only a name the ini already lists is
                // skipped.
                if (was != "" && known.Contains(was)) continue;    // the game knows it; leave it alone
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Oem + @"\" + vidpid)) {
                    if (k == null) continue;
                    // The first original is kept once, so a second Fix run does not overwrite it
                    // with the Xbox name; an empty string marks a pad that had no user OEMName.
                    if (k.GetValue("O3OrigOEMName") == null) k.SetValue("O3OrigOEMName", (k.GetValue("OEMName") as string) ?? "");
                    k.SetValue("OEMName", XboxName);
                }
                // The old name is reported; an unnamed pad is listed with a fixed placeholder
                // word.
                changed.Add(was != "" ? was : "mới");
            }
        } catch { }
        return changed;
    }

    // Changes nothing.
    public static string Report(string gameDir) {
        HashSet<string> known = Known(gameDir);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("ini aliases: " + known.Count + (known.Contains(XboxName) ? " (Xbox 360 name listed)" : " (no Xbox 360 name: Fix does nothing)"));
        List<string> pads = XInputPads();
        sb.AppendLine("XInput pads Windows knows: " + pads.Count);
        foreach (string vidpid in pads) {
            string was = Seen(vidpid);
            // Uses the same known-name test as Fix, so the report matches what Fix would do.
            sb.AppendLine(string.Format("  {0}  user OEMName \"{1}\"  machine OEMName \"{2}\"  -> {3}",
                vidpid, Name(Registry.CurrentUser, vidpid), Name(Registry.LocalMachine, vidpid),
                (was != "" && known.Contains(was)) ? "known, left as it is" : "would be renamed"));
        }
        return sb.ToString();
    }

    // Puts back what the launcher changed. Touches only keys it marked.
    public static void Restore() {
        try {
            using (RegistryKey root = Registry.CurrentUser.OpenSubKey(Oem, true)) {
                if (root == null) return;
                foreach (string vidpid in root.GetSubKeyNames()) {
                    using (RegistryKey k = root.OpenSubKey(vidpid, true)) {
                        if (k == null) continue;
                        string orig = k.GetValue("O3OrigOEMName") as string;
                        if (orig == null) continue;
                        // An empty original means the user key had no OEMName, so deleting it lets
                        // the machine-wide name show through again.
                        if (orig == "") k.DeleteValue("OEMName", false); else k.SetValue("OEMName", orig);
                        k.DeleteValue("O3OrigOEMName", false);
                    }
                }
            }
        } catch { }
    }
}
