// Stand-in for the game's other pop-up prefabs (the crest-evolve message is in Bundles.cs): in prompts_assets_all
// the got-item message, the melody message and the tool-crest message; the heart-piece message in its own bundle
// localpoolprefabs_assets_areamemory; and the power-up message, which the game holds in memory from the start, with
// each skill's art (blank sprites named after the skill's player-data flag). The game loads both bundles, with what
// they need, when a gameplay room loads. Placeholders: the child names, the "Msg Control" FSM, its states and
// variables that the code looks up.
using System.Collections.Generic;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

public static partial class GameBundles
{
    public const string AreaMemory = "localpoolprefabs_assets_areamemory";
    private const string Messages = "Assets/Prefabs/UI/Messages/";

    /// <summary>The skills' art on the power-up message, by PowerUpGetMsg.PowerUps value.</summary>
    private static readonly string[] PowerUpArts = { "hasDash", "hasWalljump", "hasHarpoonDash", "hasDoubleJump", "hasSuperJump", "hasBrolly" };
    private static bool s_popups;

    /// <summary>Stand-in only (Register calls it): the heart bundle, the power-up message, the pop-up bundles loaded with a gameplay room.</summary>
    private static void RegisterPopups()
    {
        Ship(AreaMemory, () => new Dictionary<string, Object> { [Messages + "UI Msg Get Item Heart.prefab"] = Msg("UI Msg Get Item Heart", "Piece 1", "Piece 2", "Piece 3", "Piece 4").gameObject });
        if (s_popups) return;
        s_popups = true;
        var power = new GameObject("Power Up Msg");
        Child(power, "Item Name").AddComponent<TextMeshPro>();
        Shows(Child(power, "Prompt_Art"), PowerUpArts[0]);
        power.AddComponent<PowerUpGetMsg>().arts = System.Array.ConvertAll(PowerUpArts, Blank);
        power.MakeAsset();
        SceneManager.sceneLoaded += (scene, mode) =>
        {
            if (scene.name == GameScenes.Title || scene.name == GameScenes.Opening) return;
            foreach (var b in new[] { Prompts, AreaMemory }) Addressables.LoadAssetAsync<IAssetBundleResource>(Key(b));
        };
    }

    /// <summary>The got-item message: an icon, the name and two message lines; Msg Control holds the Item and the silk heart's state with its player-data test.</summary>
    private static void AddGetItem(Dictionary<string, Object> assets)
    {
        var fsm = Msg("UI Msg Get Item");
        fsm.FsmVariables.Add<FsmString>("Item");
        fsm.Fsm.States.Add(new FsmState { Name = "Set Silk Heart", Actions = new FsmStateAction[] { new PlayerDataVariableTest() } });
        fsm.Fsm.GetState("Idle").Transitions["SilkHeart"] = "Set Silk Heart";
        Shows(Child(fsm.gameObject, "Icon"), "UI_msg_item_icon");
        foreach (var n in new[] { "Item Name", "Msg 1", "Msg 2" }) Child(fsm.gameObject, n).AddComponent<TextMeshPro>();
        assets[Messages + "UI Msg Get Item.prefab"] = fsm.gameObject;
    }

    private static void AddMelody(Dictionary<string, Object> assets)
        => assets[Messages + "UI Msg Get Item Melody.prefab"] = Msg("UI Msg Get Item Melody", "Melody 1", "Melody 2", "Melody 3").gameObject;

    /// <summary>The tool-crest message: the message itself draws the crest it is given.</summary>
    private static void AddToolCrest(Dictionary<string, Object> assets)
        => assets[Messages + "Tool Crest UI Msg.prefab"] = new GameObject("Tool Crest UI Msg");

    /// <summary>A message whose "Msg Control" FSM waits in "Idle" and takes each event to the state of that name; it plays and closes as a got-item message does.</summary>
    private static PlayMakerFSM Msg(string name, params string[] events)
    {
        var root = new GameObject(name);
        var fsm = root.AddComponent<PlayMakerFSM>();
        fsm.FsmName = "Msg Control";
        fsm.Fsm.StartState = "Idle";
        var idle = new FsmState { Name = "Idle" };
        fsm.Fsm.States.Add(idle);
        foreach (var e in events)
        {
            idle.Transitions[e] = e;
            fsm.Fsm.States.Add(new FsmState { Name = e });
        }
        root.AddComponent<UIMsgDisplay>();
        return fsm;
    }
}
