using System.Collections.Generic;
using System.IO;

// One game the launcher serves, and the state the game page parks for it while the other is shown.
class Engine
{
    public static class BaseUrl { public const string Files = "https://portal.example/files/"; }

    public static readonly Engine E14 = new Engine("Engine14", true, "play.example", BaseUrl.Files, "game_dir", "O3_Memories", 7, "vn");
    public static readonly Engine E11 = new Engine("Engine11", false, "play11.example", null, "game_dir11", "O3_Engine11", 4, "vn");

    public readonly string Title, IniKey, Folder, Region;
    public readonly bool Is14;
    public readonly int NeedGb;
    public string GameAddr, Api, Files;          // host[:port]; the settings may point them elsewhere

    public string GameDir, PendingInstall, Said = "";
    public List<GameSync.Item> Pending;
    public bool PendingDeep, SaidErr;

    Engine(string title, bool is14, string addr, string files, string iniKey, string folder, int needGb, string region)
    {
        Title = title; Is14 = is14; GameAddr = addr; Api = "https://" + addr; Files = files ?? Api + "/files/";
        IniKey = iniKey; Folder = folder; NeedGb = needGb; Region = region;
    }

    // Both games start from fifazf.exe; only Engine14 ships the Thai string table.
    public bool IsGame(string d)
    {
        return !string.IsNullOrEmpty(d) && File.Exists(Path.Combine(d, "fifazf.exe"))
            && File.Exists(Path.Combine(d, @"data\ui\external\LANGUAGESTRING_THA.json")) == Is14;
    }
}
