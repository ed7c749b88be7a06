// Stand-in for the room randomizer plug-in (outside code that the suite calls): its on/off switch, the room seed
// and the scene it reports, and travel to a scene. Plain data; only the members the suite calls.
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

        public static void TeleportToScene(string sceneName, string entryGate)
        {
            Debug.Log($"[RoomRandomizer] to {sceneName} ({entryGate})");
            SceneManager.LoadScene(sceneName);
        }
    }
}
