// Stand-in for the game (fifazf.exe): writes the arguments it was started with to fifazf-args.txt in
// its working folder, then exits after a few seconds, as a game window would when closed.
using System;
using System.IO;
using System.Threading;

static class Game
{
    static void Main(string[] args)
    {
        File.WriteAllText("fifazf-args.txt", string.Join(" ", args) + Environment.NewLine);
        Thread.Sleep(4000);
    }
}
