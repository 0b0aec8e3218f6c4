/*
 * Gives each test class a fresh Level and captures everything written to the console while the
 * test runs. The constructor redirects the console before building the Level, then records the
 * value of every Plugin config entry; Dispose writes those values back and restores the console.
 * Console.SetOut is process-wide, which is why the assembly turns off parallel test runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using SCP939.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SCP939.Tests
{
    /// <summary>
    /// Each test plays the example's level through the plug-in, reading what it prints; the config
    /// a test changes is put back afterwards.
    /// </summary>
    public abstract class Scene : IDisposable
    {
        /// <summary>
        /// Picks Plugin's static fields whose type name starts with ConfigEntry, matching the
        /// generic ConfigEntry of any value type.
        /// </summary>
        private static readonly FieldInfo[] Entries = typeof(Plugin).GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType.Name.StartsWith("ConfigEntry")).ToArray();
        private readonly object[] saved;
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter output = new StringWriter();
        protected readonly Level Level;

        protected Scene()
        {
            Console.SetOut(output);
            Level = new Level();
            // Each entry's Value is read by reflection because each entry has its own value type.
            saved = Entries.Select(Value).ToArray();
        }

        private static object Value(FieldInfo f) { var e = f.GetValue(null); return e.GetType().GetProperty("Value").GetValue(e); }

        public void Dispose()
        {
            for (var i = 0; i < Entries.Length; i++) { var e = Entries[i].GetValue(null); e.GetType().GetProperty("Value").SetValue(e, saved[i]); }
            Console.SetOut(console);
        }

        /// <summary>Runs the commands and gives what they printed.</summary>
        protected string Play(params string[] lines)
        {
            // Cleared first, so Play returns only what this call printed, while the Level itself
            // keeps everything from earlier calls.
            output.GetStringBuilder().Clear();
            Level.Run(lines);
            return output.ToString();
        }

        protected AI939 Scp => Level.Scp;
        protected PlayerAvatar Player(string name) => Level.Players[name];
        /// <summary>
        /// Distance on the ground plane, ignoring height: (0, 5, 0) to (3, 0, 4) gives 5.
        /// </summary>
        protected static float Flat(Vector3 a, Vector3 b) => Mathf.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));
    }
}
