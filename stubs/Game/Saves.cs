// Stand-in for the game's saves: a save file holds the save data as plain UTF-8 JSON (the stand-in's own format),
// the save data holds the player data with the scene to resume in, and loading a save from the menu plays it in
// the given save slot. Plain; only the members the suite calls.
using System.Text;
using System.Text.Json;
using UnityEngine;

public class SaveGameData
{
    public PlayerData playerData;
}

public partial class PlayerData
{
    /// <summary>The scene a loaded save resumes in.</summary>
    public string respawnScene;
}

public static class SaveDataUtility
{
    public static T DeserializeSaveData<T>(string json) => JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { IncludeFields = true });
}

public partial class GameManager
{
    public string GetJsonForSaveBytes(byte[] fileBytes) => Encoding.UTF8.GetString(fileBytes);

    /// <summary>Plays the save in the slot: its player data, then its scene.</summary>
    public void LoadGameFromUI(int saveSlot, SaveGameData saveGameData)
    {
        profileID = saveSlot;
        playerData = PlayerData.instance = saveGameData.playerData;
        Debug.Log($"[Game] save loaded in slot {saveSlot}, permadeath={playerData.permadeathMode}");
        LoadScene(playerData.respawnScene);
    }
}
