// Stand-in for the room randomizer plug-in (outside code that the suite calls): its on/off switch, the room seed
// and the scene it reports, travel to a scene, its on-screen labels and mode, and the room links it writes from a
// seed (a seeded shuffle of a few exits of the seed library's made-up world, in its scene-link line format).
// Plain data; only the members the suite calls.
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HKSilksong_Randomizer
{
    public static class HKSilksong_RandomizerAPI
    {
        private static bool _enabled;
        private static int _roomSeed;

        public static void SetEnabled(bool enabled) => _enabled = enabled;
        public static bool IsSceneRandomEnabled() => _enabled;
        public static int GetCurrentRoomSeed() => _roomSeed;
        public static string GetCurrentSceneName() => SceneManager.GetActiveScene().name;

        public static bool ShowSceneLabel { get; private set; }
        public static bool ShowSeedOnScreen { get; private set; }
        public static int Mode { get; private set; }
        public static void SetShowSceneLabel(bool show) => ShowSceneLabel = show;
        public static void SetShowSeedOnScreen(bool show) => ShowSeedOnScreen = show;
        public static void SetMode(int mode) => Mode = mode;

        private static readonly string[] Exits = { "Tut_01|c", "Bone_11|b1", "Bone_11|r1", "Bone_12|l1", "Bone_12|r1", "Greymoor_21|l1", "Bone_11|l1", "Shellwood_41|r1", "Dock_52|b1", "Slab_61|t1" };

        /// <summary>Pairs the exits in a seeded order and writes the links to roomrando_connections.txt in the plug-in folder.</summary>
        public static void RegenerateWithSeed(int seed)
        {
            _roomSeed = seed;
            var rng = new System.Random(seed);
            var order = Exits.OrderBy(_ => rng.Next()).ToArray();
            var lines = Enumerable.Range(0, order.Length / 2).Select(i => order[2 * i] + "|" + order[2 * i + 1]);
            File.WriteAllLines(Path.Combine(Paths.PluginPath, "roomrando_connections.txt"), lines);
        }

        public static void TeleportToScene(string sceneName, string entryGate)
        {
            Debug.Log($"[RoomRandomizer] to {sceneName} ({entryGate})");
            SceneManager.LoadScene(sceneName);
        }
    }
}
