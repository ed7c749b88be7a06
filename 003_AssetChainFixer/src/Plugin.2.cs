/*
 * A BepInEx plugin that exposes itself and its logger through static fields on Awake, then checks
 * keys each frame: F5 runs ChainFixer.RunDemoSpawn and F6 flips ManualPlayEnabled.
 */
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.AddressableAssets;
using HutongGames.PlayMaker;

namespace AssetChainFixer
{
    [BepInPlugin("com.assetchain.fixer", "AssetChainFixer", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        internal static Plugin Instance;

        void Awake()
        {
            // Other classes can read Instance and Log statically, but both stay null until Awake
            // runs.
            Instance = this; Log = Logger;
            Logger.LogInfo("[AssetChainFixer] 已加载。");
        }

        void Update()
        {
            if (Input_GetKeyDown_F5()) ChainFixer.RunDemoSpawn();
            if (Input_GetKeyDown_F6()) ManualPlayEnabled = !ManualPlayEnabled;
        }
        static bool Input_GetKeyDown_F5(){ return UnityEngine.Input.GetKeyDown(KeyCode.F5);}
        static bool Input_GetKeyDown_F6(){ return UnityEngine.Input.GetKeyDown(KeyCode.F6);}
        /// <summary>
        /// Starts true, so the first F6 press turns it off.
        /// </summary>
        internal static bool ManualPlayEnabled = true;
    }
}
