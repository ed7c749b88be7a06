// Stand-in for the game's shipped asset bundles and their catalog: the UI pop-up bundle prompts_assets_all with
// its placeholder prefabs, animator controllers and clips, and the two bundles it depends on (the sprites, and
// the texture they are cut from). Each bundle file is registered with the engine stand-in's bundle registry
// under its plain file name and listed in the addressables catalog under a hashed key (name_<32 hex>.bundle).
// No art: blank 4x4 sprites named as the code looks them up. Also the game's collectable asset class and the
// 2D sprite toolkit's classes that the code names.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using HutongGames.PlayMaker;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Object = UnityEngine.Object;

public static partial class GameBundles
{
    public const string Prompts = "prompts_assets_all", Sprites = "ui_sprites_assets_all", Textures = "ui_textures_assets_all";

    /// <summary>The sprites the pop-ups show; the sprite bundle holds them, and the prefabs' renderers show these same objects.</summary>
    private static readonly List<string> SpriteNames = new List<string>
    {
        "UI_tool_slot_extra_sockets_single", "UI_tool_slot_extra_sockets_0000_filled_tiny",
        "UI_tool_slot_extra_sockets_0000_filled_glow", "hornet_prompts_tool_sockets_0001_explorer_socket",
        "UI_tool_slot_icon_glow", "UI_msg_white_flash", "UI_msg_backdrop",
        "UI_msg_item_icon",
    };

    private static Texture2D s_atlas;
    private static readonly Dictionary<string, Sprite> s_sprites = new Dictionary<string, Sprite>();

    /// <summary>Stand-in only: registers the bundle files and lists them in the catalog (GameScenes.Register calls it).</summary>
    public static void Register()
    {
        Ship(Textures, () => new Dictionary<string, Object> { ["Assets/Sprites/UI/" + Atlas.name + ".png"] = Atlas });
        Ship(Sprites, SpriteAssets, Textures);
        Ship(Prompts, PromptAssets, Sprites, Textures);
        RegisterPopups();
    }

    /// <summary>The pop-up bundle's assets by asset path: one line per prefab.</summary>
    private static Dictionary<string, Object> PromptAssets()
    {
        var assets = new Dictionary<string, Object>();
        AddCrestEvolve(assets);
        AddGetItem(assets);
        AddMelody(assets);
        AddToolCrest(assets);
        return assets;
    }

    /// <summary>
    /// The crest-evolve message: the socket level (a pivot with icon, crest and their glows; a flash; burst and loop
    /// particles), a backdrop and the message FSM. Its Animators come without their controllers, as a prefab loaded
    /// on its own does; the controllers, named after their objects, are in the bundle.
    /// </summary>
    private static void AddCrestEvolve(Dictionary<string, Object> assets)
    {
        var root = new GameObject("UI Msg Crest Evolve");
        var fsm = root.AddComponent<PlayMakerFSM>();
        fsm.FsmName = "Msg Control";
        fsm.FsmVariables.Add<FsmString>("Item");
        var lvl = Child(root, "Tool_Socket_Evolve_lvl1");
        var pivot = Child(lvl, "Pivot");
        Shows(Child(pivot, "Icon"), "hornet_prompts_tool_sockets_0001_explorer_socket");
        Shows(Child(pivot, "Icon_Glow"), "UI_tool_slot_icon_glow");
        Shows(Child(pivot, "Crest"), "UI_tool_slot_extra_sockets_single");
        Shows(Child(pivot, "Crest_Glow"), "UI_tool_slot_extra_sockets_0000_filled_glow");
        Shows(Child(lvl, "white_flash"), "UI_msg_white_flash");
        Child(lvl, "evolve_burst").AddComponent<ParticleSystem>();
        Child(lvl, "evolve_loop").AddComponent<ParticleSystem>();
        Shows(Child(root, "BG"), "UI_msg_backdrop");
        Animated(assets, lvl, Clip("Tool Socket Evolve", 1.5f, ("Burst", 0.6f), ("Flash", 0.72f)));
        Animated(assets, pivot, Clip("Tool Socket Pivot Grow", 0.42f));
        assets["Assets/Prefabs/UI/Messages/UI Msg Crest Evolve.prefab"] = root;
    }

    /// <summary>The hashed catalog key of a bundle: name_&lt;32 hex&gt;.bundle.</summary>
    private static string Key(string bundle)
        => bundle + "_" + Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(bundle))).ToLowerInvariant() + ".bundle";

    private static void Ship(string bundle, Func<Dictionary<string, Object>> assets, params string[] dependencies)
    {
        AssetBundle.RegisterFile(bundle + ".bundle", () => new AssetBundle(bundle + ".bundle", assets()));
        Addressables.RegisterBundle(Key(bundle), bundle + ".bundle", Array.ConvertAll(dependencies, Key));
    }

    private static Dictionary<string, Object> SpriteAssets()
    {
        var assets = new Dictionary<string, Object>();
        foreach (var n in SpriteNames) assets["Assets/Sprites/UI/" + n + ".png"] = Blank(n);
        return assets;
    }

    private static Texture2D Atlas => s_atlas ??= new Texture2D(4, 4) { name = "ui_prompts_atlas" };

    /// <summary>The blank sprite of this name, one object per name.</summary>
    private static Sprite Blank(string name)
    {
        if (!s_sprites.TryGetValue(name, out var sprite))
        {
            s_sprites[name] = sprite = Sprite.Create(Atlas, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
            sprite.name = name;
        }
        return sprite;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    private static void Shows(GameObject go, string sprite) => go.AddComponent<SpriteRenderer>().sprite = Blank(sprite);

    /// <summary>An Animator without a controller on the object; the controller named after it, with its clip, goes into the bundle.</summary>
    private static void Animated(Dictionary<string, Object> assets, GameObject go, AnimationClip clip)
    {
        go.AddComponent<Animator>();
        assets["Assets/Animation/UI/" + go.name + ".controller"] = new RuntimeAnimatorController { name = go.name, animationClips = new[] { clip } };
        assets["Assets/Animation/UI/" + clip.name + ".anim"] = clip;
    }

    private static AnimationClip Clip(string name, float length, params (string function, float time)[] events)
        => new AnimationClip { name = name, length = length, events = Array.ConvertAll(events, e => new AnimationEvent { functionName = e.function, time = e.time }) };
}

/// <summary>A collectable that a prefab carries; it counts as a saved item.</summary>
public class PrefabCollectable : SavedItem { }

/// <summary>A sprite collection of the 2D sprite toolkit: its sprite definitions, found by name.</summary>
public class tk2dSpriteCollectionData : Object
{
    public tk2dSpriteDefinition[] spriteDefinitions = new tk2dSpriteDefinition[0];
    public int Count => spriteDefinitions.Length;
    public int GetSpriteIdByName(string name) => Array.FindIndex(spriteDefinitions, d => d != null && d.name == name);
}

public class tk2dSpriteDefinition
{
    public string name;
}

/// <summary>A sprite of the 2D sprite toolkit: shows one definition of a collection.</summary>
public class tk2dSprite : MonoBehaviour
{
    public tk2dSpriteCollectionData Collection;
    public int spriteId;

    public void SetSprite(tk2dSpriteCollectionData newCollection, int newSpriteId)
    {
        Collection = newCollection;
        spriteId = newSpriteId;
    }
}
