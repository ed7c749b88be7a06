using System.Collections;
using System.IO;
using BepInEx;
using HarmonyLib;
using HKSilksong_Randomizer;
using NativeUIMaker;
using SilksongItemRandomizer;
using StartingAbilityPicker;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MenuChanger;

/// <summary>
/// The plug-in: on the title it builds the panel's pages from the shipped layout and sets the panel up;
/// after a save slot is picked, the panel's ModeSelect page shows in place of the game's play-mode menu.
/// It also pushes the shared runtime settings to the settings hub and both randomizers.
/// </summary>
[BepInPlugin(GUID, "MenuChanger", "1.0.0")]
[BepInDependency("YourName.NativeUIMaker")]
[BepInDependency(StartingAbilityPicker.Plugin.GUID)]
[BepInDependency(SilksongItemRandomizer.Plugin.GUID)]
public class MenuChangerMod : BaseUnityPlugin
{
    public const string GUID = "com.menu.changer";
    private const string LayoutFileName = "MenuChanger_Layout.json";

    public static MenuChangerMod Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
        new Harmony(GUID).PatchAll();
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (scene.name == "Menu_Title") StartCoroutine(InitializeWhenReady());
    }

    /// <summary>Waits for the UI canvas, then builds the pages and sets the panel up on them.</summary>
    private IEnumerator InitializeWhenReady()
    {
        while (UIManager.instance == null || UIManager.instance.UICanvas == null)
            yield return null;

        PrefabMenuObjects.Initialize();
        UIManagerEx.InitializeUI(Path.Combine(Path.GetDirectoryName(Info.Location), LayoutFileName));
        NativeConfigPanel.Instance.Initialize();
        NativeConfigPanel.Instance.RefreshPageList();
        ModLog.Info("[MenuChanger] 面板已初始化");
    }

    /// <summary>
    /// Pushes the shared runtime settings, one group a frame, to the settings hub, the item randomizer
    /// and the room randomizer.
    /// </summary>
    public IEnumerator ApplySharedSettingsStaggered()
    {
        for (int step = 0; step < 3; step++)
        {
            ApplyShared(step);
            yield return null;
        }
        ModLog.Info("[MenuChanger] 共享设置已分批应用");
    }

    /// <summary>Once the game is PLAYING with its hero, applies every setting to it.</summary>
    public void StartDelayedFullApply() => StartCoroutine(DelayedFullApply());

    private IEnumerator DelayedFullApply()
    {
        while (GameManager.instance == null || GameManager.instance.GameState != GlobalEnums.GameState.PLAYING || HeroController.instance == null)
            yield return null;
        for (int step = 0; step < 3; step++) ApplyShared(step);
        StartingAbilityPickerAPI.MarkGameReady();
        ModLog.Info("[MenuChanger] 游戏已进入 PLAYING，全部设置已应用");
    }

    private static void ApplyShared(int step)
    {
        switch (step)
        {
            case 0:
                StartingAbilityPickerAPI.SetFullRandomMode(SharedRuntimeSettings.FullRandomMode);
                StartingAbilityPickerAPI.SetMovementPermissions(NativeConfigPanel.BuildCurrentDirectionPermissions());
                StartingAbilityPickerAPI.SetAttackPermissions(SharedRuntimeSettings.AttackUp, SharedRuntimeSettings.AttackLeft, SharedRuntimeSettings.AttackRight);
                StartingAbilityPickerAPI.SetSkillRandomMode(SharedRuntimeSettings.UseTypeMode);
                StartingAbilityPickerAPI.SetSkillCounts(SharedRuntimeSettings.SkillTotal, SharedRuntimeSettings.SkillVertical,
                    SharedRuntimeSettings.SkillHorizontal, SharedRuntimeSettings.SkillSpecial, SharedRuntimeSettings.SkillAttack);
                StartingAbilityPickerAPI.SetStartingItemCount(SharedRuntimeSettings.ItemCount);
                StartingAbilityPickerAPI.SetResetSeedWorld(SharedRuntimeSettings.ResetSeedWorld);
                StartingAbilityPickerAPI.SetForceCompletionDisplay(SharedRuntimeSettings.ForceCompletionDisplay);
                break;
            case 1:
                StartingAbilityPickerAPI.SetItemRandomEnabled(SharedRuntimeSettings.ItemRandomEnabled);
                StartingAbilityPickerAPI.SetTrapRandomEnabled(SharedRuntimeSettings.TrapEnabled);
                StartingAbilityPickerAPI.SetEnemyRandomEnabled(SharedRuntimeSettings.EnemyRandomEnabled);
                SilksongItemRandomizerAPI.SetTrapMovementEnabled(SharedRuntimeSettings.TrapMovementEnabled);
                SilksongItemRandomizerAPI.SetTrapDifficulty(SharedRuntimeSettings.TrapDifficulty);
                SilksongItemRandomizerAPI.SetCrestRandomEnabled(SharedRuntimeSettings.CrestRandomEnabled);
                SilksongItemRandomizerAPI.SetSkillItemRandomEnabled(SharedRuntimeSettings.SkillItemRandomEnabled);
                SilksongItemRandomizerAPI.SetRelicRandomEnabled(SharedRuntimeSettings.RelicRandomEnabled);
                SilksongItemRandomizerAPI.SetSilkRandomEnabled(SharedRuntimeSettings.SilkRandomEnabled);
                SilksongItemRandomizerAPI.SetSkillTriggerRandomEnabled(SharedRuntimeSettings.SkillTriggerEnabled);
                SilksongItemRandomizerAPI.SetCurrencyThresholds(SharedRuntimeSettings.CurrencyFirstThreshold, SharedRuntimeSettings.CurrencySecondThreshold);
                SilksongItemRandomizerAPI.SetSilkSpearPityCount(SharedRuntimeSettings.SilkSpearPityCount);
                break;
            case 2:
                StartingAbilityPickerAPI.SetSceneRandomEnabled(SharedRuntimeSettings.SceneRandomEnabled);
                HKSilksong_RandomizerAPI.SetShowSceneLabel(SharedRuntimeSettings.ShowSceneLabel);
                HKSilksong_RandomizerAPI.SetShowSeedOnScreen(SharedRuntimeSettings.ShowSeedLabel);
                HKSilksong_RandomizerAPI.SetMode(SharedRuntimeSettings.RoomRandomizerMode);
                break;
        }
    }

    /// <summary>
    /// A picked save slot opens the play-mode menu: the slot is kept for the start, and the panel's
    /// ModeSelect page shows in place of that menu.
    /// </summary>
    [HarmonyPatch(typeof(UIManager), nameof(UIManager.UIGoToPlayModeMenu))]
    private static class PlayModeMenuPatch
    {
        private static void Postfix(UIManager __instance)
        {
            ProfileManager.PendingProfile = GameManager.instance.profileID;
            __instance.playModeMenuScreen.gameObject.SetActive(false);
            NativeConfigPanel.Instance.Show();
            NativeConfigPanel.Instance.ShowPage("ModeSelect");
            ModLog.Info("[MenuChanger] 已选存档槽 " + ProfileManager.PendingProfile + "，显示模式选择页");
        }
    }
}
