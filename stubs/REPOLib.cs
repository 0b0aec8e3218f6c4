// A small working replacement for REPOLib's enemy registration: the content's spawn objects become
// its setup's spawn prefabs, and the setup joins the director's list for its tier, now and in
// every later level's director.
using System.Collections.Generic;
using System.Linq;
using REPOLib.Objects.Sdk;
using UnityEngine;

namespace REPOLib
{
    public static class MyPluginInfo { public const string PLUGIN_GUID = "REPOLib"; }
}

namespace REPOLib.Objects.Sdk
{
    public class EnemyContent : ScriptableObject
    {
        [SerializeField] private EnemySetup _setup;
        [SerializeField] private List<GameObject> _spawnObjects = new List<GameObject>();
        public EnemySetup Setup => _setup;
        public IReadOnlyList<GameObject> SpawnObjects => _spawnObjects;
    }
}

namespace REPOLib.Modules
{
    public static class Enemies
    {
        private static readonly List<EnemySetup> registered = new List<EnemySetup>();

        public static void RegisterEnemy(EnemyContent content)
        {
            var setup = content.Setup;
            setup.spawnObjects = content.SpawnObjects.Select(o => new PrefabRef { Prefab = o }).ToList();
            registered.Add(setup);
            if (EnemyDirector.instance) Join(EnemyDirector.instance);
        }

        internal static void Join(EnemyDirector director)
        {
            foreach (var setup in registered)
            {
                var parent = setup.spawnObjects.Select(r => r.Prefab.GetComponent<EnemyParent>()).First(p => p);
                var tier = parent.difficulty == EnemyParent.Difficulty.Difficulty1 ? director.enemiesDifficulty1
                    : parent.difficulty == EnemyParent.Difficulty.Difficulty2 ? director.enemiesDifficulty2 : director.enemiesDifficulty3;
                if (!tier.Contains(setup)) tier.Add(setup);
            }
        }
    }
}
