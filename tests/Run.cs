/*
 * Runs the built program under Mono against the stand-ins in stubs/, as stubs/start does: the game
 * stand-in, the Steam stand-in's registry value in a temporary HOME, and libkernel32.so on
 * LD_LIBRARY_PATH, with a fresh copy of the exe's folder so that sets/ and backups/ start empty.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Transmog.Tests
{
    sealed class Run
    {
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        public static readonly string Stubs = Path.Combine(Root, "stubs");

        /// <summary>
        /// What the program printed, with carriage returns dropped.
        /// </summary>
        public string Output = "";
        /// <summary>
        /// What the game stand-in printed: one line per slot each time a slot changed.
        /// </summary>
        public string Game = "";
        /// <summary>
        /// The copy of the exe's folder that the program ran from.
        /// </summary>
        public readonly string App;
        public bool Exited;

        /// <param name="steamId">The id the game stand-in maps steam_api64.dll with; null maps none.</param>
        /// <param name="steamPath">Whether the Steam stand-in's SteamPath is in the registry.</param>
        /// <param name="save">Whether the Steam stand-in's save file stays for the program to back up.</param>
        public Run(string input, string args = "", string? steamId = "4242", bool steamPath = true, string? sets = null, bool save = true)
        {
            // Tests run one after another, so each run replaces the folder of the one before.
            var temp = Path.Combine(Path.GetTempPath(), "transmog-tests");
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
            var home = Path.Combine(temp, "home");
            App = Path.Combine(temp, "app");
            Directory.CreateDirectory(home);
            Directory.CreateDirectory(App);
            foreach (var file in Directory.GetFiles(Path.Combine(Root, "src/bin/Debug/net48")))
                File.Copy(file, Path.Combine(App, Path.GetFileName(file)));
            if (sets != null)
            {
                Directory.CreateDirectory(Path.Combine(App, "sets"));
                File.WriteAllText(Path.Combine(App, "sets/ItemSets.json"), sets);
            }
            if (steamPath) Start(Path.Combine(Stubs, "steam"), steamId ?? "4242", home).WaitForExit();
            if (!save) File.Delete(Path.Combine(Stubs, $"bin/steam/userdata/{steamId}/582010/remote/SAVEDATA1000"));

            using var game = Start(Path.Combine(Stubs, "bin/MonsterHunterWorld"), steamId ?? "", home);
            var gameOutput = game.StandardOutput.ReadToEndAsync();
            try
            {
                using var program = Start("mono", $"{Path.Combine(App, "Transmog.exe")} {args}", home);
                var output = program.StandardOutput.ReadToEndAsync();
                program.StandardInput.Write(input);
                program.StandardInput.Close();
                Exited = program.WaitForExit(60000);
                if (!Exited) program.Kill();
                Output = output.Result.Replace("\r", "");
            }
            finally
            {
                game.Kill();
                Game = gameOutput.Result;
            }
        }

        private static Process Start(string file, string args, string home)
        {
            var info = new ProcessStartInfo(file, args)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            info.Environment["HOME"] = home;
            info.Environment["LD_LIBRARY_PATH"] = Path.Combine(Stubs, "bin");
            return Process.Start(info)!;
        }

        public string[] Backups => Directory.Exists(Path.Combine(App, "backups"))
            ? Directory.GetFiles(Path.Combine(App, "backups"))
            : new string[0];

        public string Sets => File.ReadAllText(Path.Combine(App, "sets/ItemSets.json"));
    }
}
