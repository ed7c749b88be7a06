// Stand-in for the game's item data and world state: saved items (collectables and tools) as assets the player
// can get, tool crests and the crest list, the gameplay settings that name a crest, and the world's pickups.
// Plain: a few made-up item assets are made once, when the hero first starts.
using System.Collections.Generic;
using UnityEngine;

public partial class SavedItem : ScriptableObject
{
    /// <summary>The player gets one more of it, counted in PlayerData under the item's name.</summary>
    public void Get()
    {
        var pd = PlayerData.instance;
        pd.SetInt(name, pd.GetInt(name) + 1);
        Debug.Log($"[Game] got {name} ({pd.GetInt(name)})");
    }
}

public class CollectableItem : SavedItem { }
public class ToolBase : SavedItem { }

internal static class GameItems
{
    private static bool s_made;

    internal static void EnsureMade()
    {
        if (s_made) return;
        s_made = true;
        foreach (var n in new[] { "Simple Key", "Coin Pouch" }) ScriptableObject.CreateInstance<CollectableItem>().name = n;
        foreach (var n in new[] { "Pin Tool", "Spike Tool" }) ScriptableObject.CreateInstance<ToolBase>().name = n;
    }
}

public enum ToolItemType { Red, Blue, Yellow }

public class ToolCrest : ScriptableObject
{
    public bool IsBaseVersion { get; set; } = true;
}

public static class ToolItemManager
{
    public static IEnumerable<ToolCrest> GetAllCrests() => Resources.FindObjectsOfTypeAll<ToolCrest>();
}

public static class GlobalSettings
{
    public static class Gameplay
    {
        public static ToolCrest HunterCrest3;
    }
}

/// <summary>The world's pickups that have been taken, by room and object.</summary>
public class SceneData
{
    public static SceneData instance { get; } = new SceneData();
    public HashSet<string> pickedUp = new HashSet<string>();

    public void ResetPickups()
    {
        pickedUp.Clear();
        Debug.Log("[Game] world pickups reset");
    }
}
