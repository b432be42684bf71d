using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using StandInGame;
using UniversalCooldownUI;
using Xunit;

// The plug-in keeps static state and Harmony patches are global: one load, tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UniversalCooldownUI.Tests
{
    // Loads the plug-in once for the run as BepInEx would, and plays the game for each test.
    // A new game is a new menu and a new World, so the hooks Rebind and ResetSession for it.
    public abstract class Stage : IDisposable
    {
        protected static readonly string Dir = Path.Combine(Path.GetTempPath(), "ucui-tests-" + Environment.ProcessId);
        protected static readonly StringWriter Log = new StringWriter();
        private static int _stamp;

        static Stage()
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, "UniversalCooldownUI.cfg"),
                "[UI]\nBloodTab = true\nLanguage = en\n\n[Sync]\n# seconds between polls\nPollSeconds = 30\n");
            Paths.ConfigPath = Dir;
            Console.SetOut(Log);
            new Plugin().Load();
        }

        protected static string DataFile(string suffix = "")
        {
            return Path.Combine(Dir, "universalcooldown_buffs" + suffix + ".txt");
        }

        // Each write gets a later time stamp than the one before, as a real rewrite would.
        protected static void WriteData(string path, params string[] lines)
        {
            File.WriteAllText(path, string.Join("\n", lines));
            File.SetLastWriteTimeUtc(path, new DateTime(2030, 1, 1).AddSeconds(++_stamp));
        }

        // The character menu shown on a tab, and half a second of frames: the tab is built.
        protected static Game NewGame(int tab = 0, string reply = null, ulong platformId = 0)
        {
            Game game = new Game(platformId) { ServerReply = reply };
            game.ShowMenu(tab);
            game.RunSeconds(0.5f);
            return game;
        }

        protected static void Open(Game game)
        {
            game.Click(game.SlotCenter(4));
            game.RunSeconds(0.1f);
        }

        protected static List<string> LinesFor(string payload)
        {
            Game game = NewGame();
            BuffsTab.OnRemotePayload(payload);
            Open(game);
            return game.ShownLines();
        }

        protected static int Requests(Game game)
        {
            return game.ServerReceived.Count(t => t == ".ucui d");
        }

        public void Dispose()
        {
            foreach (string file in Directory.GetFiles(Dir, "universalcooldown_buffs*.txt"))
            {
                File.Delete(file);
            }
        }
    }
}
