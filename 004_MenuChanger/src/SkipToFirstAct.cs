/*
 * Hooks Unity's sceneLoaded event to skip the opening cutscenes and the tutorial. It then rebuilds
 * the music, camera and HUD state that those skipped scenes would have set up. EnableSkip
 * subscribes OnSceneLoaded, which routes by scene name. Opening_Sequence gets SkipCutscenes,
 * Tut_01 gets SkipEntireTutorial, and other gameplay scenes get RestoreSceneMusic. The static
 * flags are shared by the handler and the coroutines, and they stop work from overlapping or
 * repeating. Every coroutine is started on GameManager.instance, so nothing is scheduled while
 * that instance is null.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using HarmonyLib;

namespace MenuChanger;

[HarmonyPatch]
public static class SkipToFirstAct
{
    /// <summary>
    /// True exactly while OnSceneLoaded is subscribed; EnableSkip and DisableSkip check it so the
    /// handler is never added twice and so never runs twice per load.
    /// </summary>
    private static bool _shouldSkip = false;
    /// <summary>
    /// Set while a SkipCutscenes run is in flight, so a repeated Opening_Sequence load during a
    /// skip starts no second coroutine; cleared when the run ends or when no GameManager exists.
    /// </summary>
    private static bool _skipTriggered = false;
    /// <summary>
    /// Set when tut_01 loads so its music restore is held back and started by SkipEntireTutorial
    /// only after flags, FSMs and HUD are handled.
    /// </summary>
    private static bool _tutorialRestorePending = false;
    /// <summary>
    /// Makes the tutorial skip run once per EnableSkip call; it is also set, without skipping, when
    /// bindCutscenePlayed is already true.
    /// </summary>
    private static bool _tutorialSkipped = false;

    /// <summary>
    /// Shared wait object reused by every yield in SkipCutscenes instead of allocating one per
    /// step.
    /// </summary>
    private static readonly WaitForSeconds SkipInterval = new(0.2f);
    /// <summary>
    /// Null when the private method is not found; RestoreSceneMusic then falls back to setting
    /// isHeroInPosition directly.
    /// </summary>
    private static readonly System.Reflection.MethodInfo SendHeroInPositionMethod =
        typeof(HeroController).GetMethod("SendHeroInPosition", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Slots 0 to 4 hold musicCue, musicSnapshot, musicDelayTime, musicTransitionTime and atmosCue;
    /// a slot is null when that field does not exist, and readers use ?. so it reads as null or 0.
    /// </summary>
    private static readonly System.Reflection.FieldInfo[] CsmFields = new System.Reflection.FieldInfo[5];
    private static System.Type _csmCachedType;
    /// <summary>
    /// Re-reflects only when given a type different from the last one cached, so repeated restores
    /// on the same manager type skip the lookups.
    /// </summary>
    private static void EnsureCsmFieldCache(System.Type type)
    {
        if (type == _csmCachedType) return;
        var flags = BindingFlags.NonPublic | BindingFlags.Instance;
        CsmFields[0] = type.GetField("musicCue", flags);
        CsmFields[1] = type.GetField("musicSnapshot", flags);
        CsmFields[2] = type.GetField("musicDelayTime", flags);
        CsmFields[3] = type.GetField("musicTransitionTime", flags);
        CsmFields[4] = type.GetField("atmosCue", flags);
        // Assigned after all slots are filled, so the cached type always matches the slot
        // contents.
        _csmCachedType = type;
    }

    //### 启用/禁用跳过开场模式
    public static void EnableSkip()
    {
        // Reset even when skipping is already on, so a second EnableSkip re-arms the tutorial skip
        // without resubscribing.
        _tutorialSkipped = false;
        if (_shouldSkip) return;
        _shouldSkip = true;
        _skipTriggered = false;
        UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
        Debug.Log("[SkipToFirstAct] 已启用跳过开场模式");
    }

    public static void DisableSkip()
    {
        if (!_shouldSkip) return;
        _shouldSkip = false;
        UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (!_shouldSkip) return;
        // Every scene other than the opening and main menu gets a music restore; tut_01 only marks
        // it pending so it runs after the tutorial skip.
        if (scene.name != "Opening_Sequence" && scene.name != "Main_Menu")
        {
            // Both capitalisations of the tutorial name are accepted here and below.
            if (scene.name == "Tut_01" || scene.name == "tut_01")
            {
                _tutorialRestorePending = true;
            }
            else
            {
                var gmAudio = GameManager.instance;
                if (gmAudio != null) gmAudio.StartCoroutine(RestoreSceneMusic());
            }
        }
        if (scene.name == "Opening_Sequence")
        {
            if (_skipTriggered) return;
            _skipTriggered = true;
            Debug.Log("[SkipToFirstAct] 检测到开场动画，开始跳过...");
            var gm = GameManager.instance;
            if (gm == null)
            {
                // Cleared so a later Opening_Sequence load can try again.
                _skipTriggered = false;
                return;
            }
            gm.StartCoroutine(SkipCutscenes());
        }
        else if (scene.name == "Tut_01" || scene.name == "tut_01")
        {
            if (_tutorialSkipped) return;
            var tutorialGM = GameManager.instance;
            // If reading the flag throws, the empty catch treats the tutorial as unplayed and the
            // skip goes ahead.
            try
            {
                // A save that already played the bind cutscene is left untouched; only the
                // once-per-enable flag is set.
                if (tutorialGM != null && tutorialGM.GetPlayerDataBool("bindCutscenePlayed"))
                {
                    _tutorialSkipped = true;
                    return;
                }
            }
            catch
            {
            }
            var gmRef = GameManager.instance;
            if (gmRef == null) return;
            _tutorialSkipped = true;
            gmRef.StartCoroutine(SkipEntireTutorial());
        }
    }

    /// <summary>
    /// Waits one frame after the scene load before issuing any skip.
    /// </summary>
    private static IEnumerator SkipCutscenes()
    {
        yield return null;
        var gm = GameManager.instance;
        if (gm == null)
        {
            Debug.LogError("[SkipToFirstAct] GameManager 不可用");
            yield break;
        }
        // Five SkipCutscene calls 0.2 s apart, about one second in total.
        for (var i = 0; i < 5; i++)
        {
            gm.SkipCutscene();
            yield return SkipInterval;
        }
        _skipTriggered = false;
        var activeScene = SceneManager.GetActiveScene().name;
        // If the skips have landed the player in the tutorial and OnSceneLoaded did not already
        // skip it, the tutorial skip and its deferred music restore are started from here.
        if (!_tutorialSkipped && (activeScene == "Tut_01" || activeScene == "tut_01"))
        {
            _tutorialRestorePending = true;
            _tutorialSkipped = true;
            gm.StartCoroutine(SkipEntireTutorial());
        }
    }

    //### 整体恢复场景音乐和氛围，跳过开场后调用
    private static IEnumerator RestoreSceneMusic()
    {
        // Polls once per frame for up to 600 frames, about 10 s at 60 fps, until scene entry has
        // finished and an AudioManager exists.
        const int maxRetries = 600;
        GameManager gm = null;
        for (var retry = 0; retry < maxRetries; retry++)
        {
            gm = GameManager.instance;
            if (gm != null && gm.HasFinishedEnteringScene && gm.AudioManager != null) break;
            yield return null;
        }
        // After a timeout the restore still goes on if only HasFinishedEnteringScene is false;
        // only a missing GameManager or AudioManager aborts it.
        if (gm == null || gm.AudioManager == null)
        {
            Debug.LogWarning("[SkipToFirstAct] 场景进入未完成/音频系统不可用，整体音乐恢复中止");
            yield break;
        }
        // One more frame after entry completes before any state is touched.
        yield return null;

        var audioManager = gm.AudioManager;
        // Compared case-insensitively, unlike the exact name checks in OnSceneLoaded.
        var isTutScene = string.Equals(gm.GetSceneNameString(), "tut_01", StringComparison.OrdinalIgnoreCase);

        //### A0. 解锁英雄就位标记
        try
        {
            var hero = HeroController.instance;
            if (hero != null && !hero.isHeroInPosition)
            {
                // The private SendHeroInPosition(true) is tried first; if it is missing or throws,
                // the public field is set instead.
                var invoked = false;
                try
                {
                    if (SendHeroInPositionMethod != null)
                    {
                        SendHeroInPositionMethod.Invoke(hero, new object[] { true });
                        invoked = true;
                    }
                }
                catch (Exception heroEx)
                {
                    Debug.LogWarning($"[SkipToFirstAct] SendHeroInPosition 反射调用失败，走字段兜底: {heroEx.Message}");
                }
                if (!invoked) hero.isHeroInPosition = true;
                Debug.Log("[SkipToFirstAct] HeroController 就位标记已置位（isHeroInPosition=true），解锁音频/相机全链");
            }
        }
        catch (Exception heroEx)
        {
            Debug.LogWarning($"[SkipToFirstAct] HeroController 就位恢复异常: {heroEx.Message}");
        }

        //### A0'. 相机首定位
        try
        {
            var cam = gm.cameraCtrl;
            // Skipped when the camera is already on the hero or a positioning pass is running.
            if (cam != null && !cam.HasBeenPositionedAtHero && !CameraController.IsPositioningCamera)
            {
                cam.PositionToHero(true);
                Debug.Log("[SkipToFirstAct] 相机未定位，主动触发 PositionToHero 解锁音频/相机链");
            }
        }
        catch (Exception camEx)
        {
            Debug.LogWarning($"[SkipToFirstAct] 相机定位恢复异常: {camEx.Message}");
        }

        //### A0''. AudioListener.pause 复位
        try
        {
            if (AudioListener.pause)
            {
                AudioListener.pause = false;
                Debug.Log("[SkipToFirstAct] AudioListener.pause 已复位为 false（Control FSM 静音演出残留）");
            }
        }
        catch (Exception pauseEx)
        {
            Debug.LogWarning($"[SkipToFirstAct] AudioListener.pause 复位异常: {pauseEx.Message}");
        }

        //### A0'''. 相机 FOV offset 复位
        try
        {
            var gc = GameCameras.instance;
            if (gc != null && gc.forceCameraAspect != null)
            {
                // Both offsets are zeroed whatever their current value.
                gc.forceCameraAspect.SetFovOffset(0f, 0f);
                Debug.Log("[SkipToFirstAct] 相机 FOV offset 已复位为 0");
            }
        }
        catch (Exception fovEx)
        {
            Debug.LogWarning($"[SkipToFirstAct] 相机 FOV 复位异常: {fovEx.Message}");
        }

        //### B. 清除开场黑屏
        SilksongItemRandomizer.Plugin.BlackoutHide();

        //### C. tut_01 教程 BGM 重放
        if (isTutScene)
        {
            try
            {
                // Finds the tutorial music FSM by its "Moss Music Up" state and replays that
                // state's cue and snapshot actions directly.
                var fsms = UnityEngine.Object.FindObjectsByType<PlayMakerFSM>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                for (var i = 0; i < fsms.Length; i++)
                {
                    var fsm = fsms[i];
                    if (fsm == null || fsm.FsmStates == null || !HasFsmState(fsm, "Moss Music Up")) continue;
                    var state = fsm.Fsm.GetState("Moss Music Up");
                    if (state == null || state.Actions == null) continue;
                    for (var j = 0; j < state.Actions.Length; j++)
                    {
                        if (state.Actions[j] is HutongGames.PlayMaker.Actions.ApplyMusicCue apply)
                        {
                            var cue = apply.musicCue.Value as MusicCue;
                            if (cue != null)
                            {
                                cue.Preload(fsm.gameObject);
                                // Applied with zero delay and zero transition so the tutorial
                                // music starts at once.
                                audioManager.ApplyMusicCue(cue, 0f, 0f, false);
                                Debug.Log($"[SkipToFirstAct] tut_01 教程 BGM 重放: {cue.name}");
                            }
                        }
                        else if (state.Actions[j] is HutongGames.PlayMaker.Actions.TransitionToAudioSnapshot snap)
                        {
                            var snapAsset = snap.snapshot.Value as UnityEngine.Audio.AudioMixerSnapshot;
                            if (snapAsset != null)
                            {
                                // Unlike the cue, the snapshot keeps the action's own transition
                                // time.
                                audioManager.ApplyMusicSnapshot(snapAsset, 0f, snap.transitionTime.Value);
                                Debug.Log($"[SkipToFirstAct] tut_01 音乐快照恢复: {snapAsset.name}");
                            }
                        }
                    }
                    // Reached only after a matching state has been replayed, so at most one FSM is
                    // used.
                    break;
                }
            }
            catch (Exception tutEx)
            {
                Debug.LogWarning($"[SkipToFirstAct] tut_01 教程 BGM 重放异常: {tutEx.Message}");
            }
        }

        //### D. CustomSceneManager 场景音乐/氛围配置
        try
        {
            var managers = UnityEngine.Object.FindObjectsByType<CustomSceneManager>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            if (managers != null && managers.Length > 0)
            {
                // Only the first manager found is used; with FindObjectsSortMode.None the order is
                // not defined.
                var manager = managers[0];
                EnsureCsmFieldCache(manager.GetType());
                var cue = CsmFields[0]?.GetValue(manager) as MusicCue;
                var snap = CsmFields[1]?.GetValue(manager) as UnityEngine.Audio.AudioMixerSnapshot;
                // A missing field or a non-float value gives 0 for the delay, and the same holds
                // for the transition time below.
                var delay = CsmFields[2]?.GetValue(manager) is float cd ? cd : 0f;
                var transitionTime = CsmFields[3]?.GetValue(manager) is float ct ? ct : 0f;
                // The cue is applied only when nothing is playing, so a tutorial cue set in step C
                // is kept; the snapshot below is applied unconditionally.
                if (cue != null && audioManager.CurrentMusicCue == null)
                {
                    cue.Preload(manager.gameObject);
                    audioManager.ApplyMusicCue(cue, delay, transitionTime, false);
                    Debug.Log($"[SkipToFirstAct] 场景音乐配置恢复: cue={cue.name}");
                }
                if (snap != null)
                {
                    audioManager.ApplyMusicSnapshot(snap, delay, transitionTime);
                }
                var atmos = CsmFields[4]?.GetValue(manager) as AtmosCue;
                if (atmos != null)
                {
                    // Overrides are cleared first so the scene's atmos cue is not masked by
                    // leftovers.
                    audioManager.ClearAtmosOverrides();
                    audioManager.ApplyAtmosCue(atmos, manager.transitionTime, true);
                }
                if (manager.atmosSnapshot != null)
                    AudioManager.TransitionToAtmosOverride(manager.atmosSnapshot, manager.transitionTime);
            }
        }
        catch (Exception sceneEx)
        {
            Debug.LogWarning($"[SkipToFirstAct] 场景音乐配置恢复异常: {sceneEx.Message}");
        }

        //### E. MusicRegion 区域恢复
        try
        {
            var regions = UnityEngine.Object.FindObjectsByType<MusicRegion>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            // Each region's snapshot is applied in turn, so the last one found wins; a cue is
            // applied only while none plays, so the first region with a cue wins if steps C and D
            // set none.
            foreach (var region in regions)
            {
                if (region == null) continue;
                if (region.enterMusicSnapshot != null)
                {
                    audioManager.ApplyMusicSnapshot(region.enterMusicSnapshot, 0f, region.enterTransitionTime);
                }
                if (region.enterMusicCue != null && audioManager.CurrentMusicCue == null)
                {
                    region.enterMusicCue.Preload(region.gameObject);
                    audioManager.ApplyMusicCue(region.enterMusicCue, 0f, 0f, false);
                    Debug.Log($"[SkipToFirstAct] 音乐区域恢复: {region.name}");
                }
            }
        }
        catch (Exception regionEx)
        {
            Debug.LogWarning($"[SkipToFirstAct] 音乐区域恢复异常: {regionEx.Message}");
        }

        Debug.Log("[SkipToFirstAct] 整体音乐恢复完成");
    }

    /// <summary>
    /// 跳过整个 Act1 教程：写入教程完成标志、推进相关 FSM、恢复玩家控制与 HUD，玩家原地留在 tut_01。
    /// </summary>
    private static IEnumerator SkipEntireTutorial()
    {
        // One frame after the scene load, as in SkipCutscenes.
        yield return null;
        var gm = GameManager.instance;
        if (gm == null) { Debug.LogError("[SkipToFirstAct] GameManager 不可用，教程跳过中止"); yield break; }

        //### 1. 写入教程完成标志
        try
        {
            // All four flags share one try, so if one write throws the rest are not written.
            gm.SetPlayerDataBool("bindCutscenePlayed", true);
            gm.SetPlayerDataBool("completedTutorial", true);
            gm.SetPlayerDataBool("enteredTutorialFirstTime", true);
            gm.SetPlayerDataBool("entered_Tut01b", true);
        }
        catch (Exception playerDataEx)
        {
            Debug.LogError($"[SkipToFirstAct] 写入教程标志失败: {playerDataEx}");
        }

        PlayMakerFSM controlFsm = null;
        PlayMakerFSM sawHornetFsm = null;

        //### 2. FSM 瞬跳
        try
        {
            var fsmDescs = UnityEngine.Object.FindObjectsByType<PlayMakerFSM>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);
            // Of FSMs named "Control", the first with a "Hornet Down" state becomes controlFsm and
            // the first other one with "Weak Start" becomes sawHornetFsm; an FSM holding both
            // states fills only controlFsm.
            for (var i = 0; i < fsmDescs.Length; i++)
            {
                if (fsmDescs[i] == null || fsmDescs[i].FsmName != "Control") continue;
                if (controlFsm == null && HasFsmState(fsmDescs[i], "Hornet Down"))
                    controlFsm = fsmDescs[i];
                else if (sawHornetFsm == null && HasFsmState(fsmDescs[i], "Weak Start"))
                    sawHornetFsm = fsmDescs[i];
            }

            // Each FSM is moved straight to its closing state, and only if that state exists.
            if (controlFsm != null && HasFsmState(controlFsm, "End"))
            {
                controlFsm.SetState("End");
            }
            if (sawHornetFsm != null && HasFsmState(sawHornetFsm, "Resume"))
            {
                sawHornetFsm.SetState("Resume");
            }
        }
        catch (Exception fsmEx)
        {
            Debug.LogWarning($"[SkipToFirstAct] FSM 瞬跳异常: {fsmEx.Message}");
        }

        //### 3. 清除可能残留的黑幕
        try
        {
            var currentColor = ScreenFaderUtils.GetColour();
            var clearColor = new Color(0f, 0f, 0f, 0f);
            // Fades from whatever colour the fader now shows to fully transparent over 0.5 s.
            ScreenFaderUtils.Fade(currentColor, clearColor, 0.5f);
            SilksongItemRandomizer.Plugin.BlackoutHide();
        }
        catch (Exception fadeEx)
        {
            Debug.LogWarning($"[SkipToFirstAct] 清除黑幕异常: {fadeEx.Message}");
        }

        //### 4. 夺回控制/回满血
        try
        {
            // Kept in its own try so the health refill below still runs if RegainControl throws.
            if (HeroController.instance != null)
            {
                HeroController.instance.RegainControl();
            }
        }
        catch (Exception regainEx)
        {
            Debug.LogWarning($"[SkipToFirstAct] RegainControl 异常: {regainEx.Message}");
        }
        try
        {
            if (HeroController.instance != null)
            {
                HeroController.instance.RefillHealthToMax();
            }
        }
        catch (Exception refillEx)
        {
            Debug.LogWarning($"[SkipToFirstAct] 回满血异常: {refillEx.Message}");
        }
        //### 4b. HUD 初始化
        try
        {
            // All HUD steps need GameCameras; without it none run.
            var cams = GameCameras.instance;
            if (cams != null)
            {
                //### 信号级初始化
                EventRegister.SendEvent("SHOW HP");
                EventRegister.SendEvent("SPOOL APPEAR");
                try
                {
                    var spool = cams.silkSpool;
                    if (spool != null)
                    {
                        spool.DrawSpool();
                        spool.RefreshSilk();
                    }
                }
                catch (Exception spoolEx)
                {
                    Debug.LogWarning($"[SkipToFirstAct] 丝卷初始化异常: {spoolEx.Message}");
                }
                try
                {
                    var orbFrames = UnityEngine.Object.FindObjectsByType<BindOrbHudFrame>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                    // Every bind orb frame, including inactive ones, is marked as already shown.
                    for (var i = 0; i < orbFrames.Length; i++) orbFrames[i].AlreadyAppeared();
                }
                catch (Exception orbEx)
                {
                    Debug.LogWarning($"[SkipToFirstAct] 纹章框初始化异常: {orbEx.Message}");
                }
                EventRegister.SendEvent("HEALTH UPDATE");
                EventRegister.SendEvent("HERO HEALED TO MAX");
                EventRegister.SendEvent("TOOL EQUIPS CHANGED");
                EventRegister.SendEvent("POST TOOL EQUIPS CHANGED");
                //### 兜底：强制显示 HUD
                cams.HUDIn();
                HudGlobalHide.IsHidden = false;
                HudScalePositioner.IsReduced = false;
                // Only logged; no retry is made.
                if (!cams.IsHudVisible) Debug.LogWarning("[SkipToFirstAct] HUD 初始化完成但 IsHudVisible 仍为 false");
            }
        }
        catch (Exception hudEx)
        {
            Debug.LogWarning($"[SkipToFirstAct] HUD 初始化异常: {hudEx.Message}");
        }

        // Runs the restore queued by OnSceneLoaded after control and HUD are set, so tut_01 gets
        // one restore and only after the skip finishes.
        if (_tutorialRestorePending)
        {
            _tutorialRestorePending = false;
            gm.StartCoroutine(RestoreSceneMusic());
        }

        Debug.Log("[SkipToFirstAct] 教程跳过完成，玩家原地留在 tut_01");
    }

    /// <summary>
    /// Exact, case-sensitive scan of state names; a null FSM, a null state array or null entries
    /// give false.
    /// </summary>
    private static bool HasFsmState(PlayMakerFSM fsm, string stateName)
    {
        if (fsm == null || fsm.FsmStates == null) return false;
        for (var i = 0; i < fsm.FsmStates.Length; i++) if (fsm.FsmStates[i] != null && fsm.FsmStates[i].Name == stateName) return true;
        return false;
    }
}
