/*
 * Starts the game with the mod two ways and checks each. In-process alongside the host mod, it
 * must print its ready line, own a Harmony prefix on NPC damage and list itself as not started in
 * the app. As a separate loader process without the host mod, it must report the missing
 * dependency and build nothing.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using GameStandIn;
using HarmonyLib;
using Il2CppScheduleOne.NPCs;
using Xunit;

namespace EndOfTheWorld.Tests
{
    public class StartupTests
    {
        [Fact]
        public void WithTheHostModItIsReadyPatchedAndInTheFortApp()
        {
            Play.Start();
            Assert.Contains(Out.Lines, l => l.StartsWith("[End Of The World] End Of The World 1.0.2 ready (Fortify Your Base"));
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(NPCHealth), "TakeDamage")).Prefixes, p => p.owner == "End Of The World");
            Assert.Contains("End Of The World  [BEGIN]  Not started in this save.", Play.Do("app"));
        }

        [Fact]
        public void WithoutTheHostModItSaysSoAndStaysIdle()
        {
            // Only the mod and S1API are copied into the fresh folder, so the host mod's assembly
            // is absent when the loader scans it.
            string dir = Directory.CreateTempSubdirectory().FullName;
            File.Copy(Play.Mod, Path.Combine(dir, "EndOfTheWorld.dll"));
            File.Copy(typeof(S1API.Money.Money).Assembly.Location, Path.Combine(dir, "S1API.dll"));
            var loader = typeof(MelonLoader.Loader).Assembly.Location;
            var p = Process.Start(new ProcessStartInfo("dotnet", $"\"{loader}\" \"{Path.Combine(dir, "EndOfTheWorld.dll")}\"")
            { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = dir });
            // Closing stdin after the script lets the loader reach end of input and quit. Reading
            // all output before WaitForExit keeps a full pipe from stalling the child.
            p.StandardInput.Write("wait 2\nlook\nquit\n");
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Contains("[End Of The World] [Error] End Of The World needs Fortify Your Base (HoldTheFort.dll) in your Mods folder.", output);
            Assert.DoesNotContain("[MelonLoader] [Error]", output);
            Assert.DoesNotContain("EOTW_", output);
        }
    }
}
