/*
 * A BepInEx plugin that hands its logger to ModLog on load and shuts ModLog down on destroy. Each
 * frame it polls F5 to run ChainFixer.RunDemoSpawn and F6 to flip the static ManualPlayEnabled
 * flag.
 */
using UnityEngine;
using BepInEx;
using NativeUIMaker;

namespace AssetChainFixer
{
    [BepInPlugin("com.assetchain.fixer", "AssetChainFixer", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static Plugin Instance;
        internal static ModLog Log = ModLog.For("AssetChainFixer");
        /// <summary>
        /// Starts true, so the first F6 press turns manual play off.
        /// </summary>
        internal static bool ManualPlayEnabled = true;

        void Awake()
        {
            Instance = this;
            ModLog.SetFallback(Logger);
            Log.LogInfo("[AssetChainFixer] 已加载。");
        }

        void OnDestroy()
        {
            ModLog.Shutdown();
        }

        void Update()
        {
            if (Input_GetKeyDown_F5())
                ChainFixer.RunDemoSpawn();

            // Input.GetKeyDown is true only on the frame the key goes down, so holding F6 flips
            // the flag once rather than every frame.
            if (Input_GetKeyDown_F6())
                ManualPlayEnabled = !ManualPlayEnabled;
        }

        static bool Input_GetKeyDown_F5() { return Input.GetKeyDown(KeyCode.F5); }
        static bool Input_GetKeyDown_F6() { return Input.GetKeyDown(KeyCode.F6); }
    }
}
