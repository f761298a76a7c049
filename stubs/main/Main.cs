// Stand-in for main.exe, the ValdaRia MU game client: records in main.log in
// its working folder that it was started, and exits.
using System;
using System.IO;

namespace ValdaRia.Stub {
    internal static class GameClient {
        static void Main(string[] args) {
            File.AppendAllText("main.log", DateTime.Now.ToString("s") + " main.exe started " +
                string.Join(" ", args) + Environment.NewLine);
        }
    }
}
