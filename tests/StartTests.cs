/*
 * Checks how the plug-in starts up: run as its own process, the example writes a full config file
 * and uses a value already in it; the director's tiers get a built SCP-939 setup with its model,
 * head, clips and colliders; and a build that finds no Robe throws the first time and does nothing
 * the next. The last check loads a second copy of the plug-in, so that copy's build has not been
 * tried yet.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Loader;
using Xunit;

namespace SCP939.Tests
{
    public class StartTests : Scene
    {
        [Fact]
        public void ConfigIsWrittenAndAnEditedValueIsTheOneUsed()
        {
            // A new temporary folder serves as the example's working directory, and the config
            // file is written beneath it before the example starts.
            var dir = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            var cfg = Path.Combine(dir, "BepInEx", "config", Plugin.Guid + ".cfg");
            // Difficulty is written as 3 under the SCP-939 section; the example has to print tier
            // 3 and keep the value when it adds the other keys.
            File.WriteAllText(cfg, "[SCP-939]\nDifficulty = 3\n");
            var start = new ProcessStartInfo("dotnet", Path.Combine(System.AppContext.BaseDirectory, "Example.dll")) { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
            using var example = Process.Start(start);
            // Standard input is closed at once so the example gets no commands; ReadToEnd then
            // returns only when it has finished writing.
            example.StandardInput.Close();
            var printed = example.StandardOutput.ReadToEnd();
            example.WaitForExit();

            Assert.Contains("Registered SCP-939 (tier 3, 14 animations", printed);
            var text = File.ReadAllText(cfg);
            // Every one of the fourteen settings has to be written to the file.
            foreach (var key in new[] { "HearingRange", "Health", "Height", "Difficulty", "Rarity", "RunSpeed", "LungeRange", "LungeSpeed", "LungeDamage", "ClawDamage", "LungeKills", "Mimic", "LureChance", "CloudChance" })
                Assert.Contains(key + " = ", text);
            Assert.Contains("Difficulty = 3", text);
        }

        [Fact]
        public void WakingTheDirectorRegistersHimOnTheConfiguredTier()
        {
            // Difficulty 1 to 3 picks the list at Difficulty - 1, and that list must hold exactly
            // one setup with his name.
            var tiers = new[] { Level.Director.enemiesDifficulty1, Level.Director.enemiesDifficulty2, Level.Director.enemiesDifficulty3 };
            var setup = Assert.Single(tiers[Plugin.Difficulty.Value - 1], s => s.name == "Enemy - SCP-939");
            Assert.Equal(Plugin.Rarity.Value, setup.rarityPreset.chance);
            var prefab = setup.spawnObjects.Single().Prefab;
            Assert.Null(prefab.GetComponentInChildren<EnemyRobe>(true));
            var ai = prefab.GetComponentInChildren<AI939>(true);
            Assert.Equal("DEF-Head", ai.head.name);
            Assert.Equal(6, ai.contacts.Length);
            Assert.Equal(14, ai.anim.GetClipCount());
            Assert.All(new[] { "939_idle", "939_lunge", "939_slash2", "939_sprint" }, c => Assert.NotNull(ai.anim[c]));
            var skin = Assert.Single(ai.model.GetComponentsInChildren<UnityEngine.SkinnedMeshRenderer>(true));
            Assert.NotNull(skin.sharedMaterial.GetTexture("_AlbedoTexture"));
            Assert.Contains(prefab.GetComponentsInChildren<UnityEngine.CapsuleCollider>(true), c => c.name == "Grab DEF-Shin.L");
        }

        [Fact]
        public void WithoutTheRobeTheBuildThrowsOnceAndIsNotTriedAgain()
        {
            // A fresh copy of the plug-in, so its build has not been tried yet.
            var fresh = new AssemblyLoadContext("fresh", true);
            // Dependencies are taken from the default context, so the fresh copy works with the
            // same engine and game types as the test.
            fresh.Resolving += (context, name) => AssemblyLoadContext.Default.LoadFromAssemblyName(name);
            var build = fresh.LoadFromAssemblyPath(typeof(Plugin).Assembly.Location).GetType("SCP939.Builder939").GetMethod("BuildAndRegister");
            // With the second tier emptied, the build finds no Robe on this director.
            var empty = new UnityEngine.GameObject("Empty Director").AddComponent<EnemyDirector>();
            empty.enemiesDifficulty2.Clear();

            // Invoke wraps what the method throws in a TargetInvocationException, so the message
            // is read from its InnerException.
            var thrown = Assert.Throws<System.Reflection.TargetInvocationException>(() => build.Invoke(null, new object[] { empty }));
            Assert.Contains("Could not find REPO's Robe", thrown.InnerException.Message);
            // A second call must return without throwing, or the test fails.
            build.Invoke(null, new object[] { empty });
        }
    }
}
