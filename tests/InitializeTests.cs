/*
 * Runs Initialize against a BepInEx folder created under the test run's base folder. Each test
 * checks that Initialize throws an InvalidOperationException whose message explains why, and that
 * any installed file is left as it was.
 */
using System;
using System.IO;
using Xunit;

namespace BELROLIA.SouthsilArmorCompatibility.Tests
{
    // One class, so that its tests never run at the same time: both use BepInEx/ under the
    // test run's base folder, which Initialize checks first as the game's folder.
    public class InitializeTests
    {
        private static readonly string BepInEx = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BepInEx");

        [Fact]
        public void InitializeRefusesADllWhoseHashIsNotVerified()
        {
            string folder = Path.Combine(BepInEx, "plugins", "SouthsilArmor");
            string installed = Path.Combine(folder, "ItemManagerModTemplate.dll");
            Directory.CreateDirectory(folder);
            // The copy's hash is not among the verified ones, so Initialize finds zero verified
            // files among the one present.
            File.Copy(PatchTests.StandIn, installed);
            try
            {
                var error = Assert.Throws<InvalidOperationException>(() => SouthsilArmorCompatibilityPatcher.Initialize());
                Assert.Contains("found 0 among 1", error.Message);
                // Equal bytes, and the one file still alone in the folder, show that a refused DLL
                // is neither rewritten nor joined by any new file.
                Assert.Equal(File.ReadAllBytes(PatchTests.StandIn), File.ReadAllBytes(installed));
                Assert.Equal(new[] { installed }, Directory.GetFiles(folder));
            }
            finally { Directory.Delete(BepInEx, true); }
        }

        [Fact]
        public void InitializeNamesWhereItLookedForThePlugins()
        {
            // Only BepInEx exists here, with no plugins folder beneath it.
            Directory.CreateDirectory(BepInEx);
            try
            {
                var error = Assert.Throws<InvalidOperationException>(() => SouthsilArmorCompatibilityPatcher.Initialize());
                Assert.Contains("BepInEx/plugins was not found", error.Message);
                Assert.Contains(Path.Combine(BepInEx, "plugins"), error.Message);
            }
            finally { Directory.Delete(BepInEx, true); }
        }
    }
}
