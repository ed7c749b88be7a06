/*
 * Sets the plugin up: it stores the plugin's folder, routes logging through ModLog and listens for
 * scene loads. Each time the scene named Menu_Title loads, a coroutine waits for the UIManager and
 * its canvas, clones the menu templates through PrefabMenuObjects, creates the debug window, then
 * sets TemplatesReady and raises OnTemplatesReady.
 */
using System.Collections;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NativeUIMaker
{
    [BepInPlugin("YourName.NativeUIMaker", "Native UI Maker", "1.0.0")]
    public class NativeUIMakerMod : BaseUnityPlugin
    {
        public static NativeUIMakerMod Instance { get; private set; }
        public static string PluginDirectory { get; private set; }
        /// <summary>Set once the title menu's templates are cloned; layouts can be built from then on.</summary>
        public static bool TemplatesReady { get; private set; }
        /// <summary>
        /// Raised at the end of InitializeWhenReady, which runs on every load of the title scene,
        /// so handlers can be called more than once.
        /// </summary>
        public static event System.Action OnTemplatesReady;

        private void Awake()
        {
            Instance = this;
            ModLog.SetFallback(Logger);
            PluginDirectory = Path.GetDirectoryName(Info.Location);
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnDestroy()
        {
            // Pairs with the subscription in Awake so the static sceneLoaded event stops calling
            // into this destroyed plugin.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            ModLog.Shutdown();
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name == "Menu_Title")
            {
                StartCoroutine(InitializeWhenReady());
            }
        }

        private IEnumerator InitializeWhenReady()
        {
            UIManager uiManager = null;
            // Polls once per frame until a UIManager exists in the loaded scene, then waits the
            // same way for its canvas.
            while (uiManager == null)
            {
                uiManager = FindObjectOfType<UIManager>();
                yield return null;
            }

            while (uiManager.UICanvas == null)
                yield return null;

            // One extra frame passes after the canvas appears before anything is cloned.
            yield return null;

            PrefabMenuObjects.Initialize();
            DebugWindow.Create();
            TemplatesReady = true;
            OnTemplatesReady?.Invoke();

            // 检查是否存在 MenuChangerMod 类型
            System.Type mcType = System.Type.GetType("MenuChanger.MenuChangerMod, MenuChanger");
            // When the reflected type lookup succeeds, the window is created as usual but its
            // private _showWindow field is forced to false; if that field is not found, the window
            // keeps its default visibility.
            if (mcType != null)
            {
                DebugWindow win = DebugWindow.Instance;
                if (win != null)
                {
                    FieldInfo showField = typeof(DebugWindow).GetField("_showWindow", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (showField != null) showField.SetValue(win, false);
                }
                ModLog.Info("[NativeUIMaker] 检测到 MenuChanger 模组，调试窗口已创建但默认隐藏，可按 F9 打开。");
            }
            else
            {
                ModLog.Info("[NativeUIMaker] 未检测到 MenuChanger 模组，调试窗口默认显示。");
            }

            ModLog.Info("[NativeUIMaker] 初始化完成，插件目录: " + PluginDirectory + "，按 F9 打开调试窗口");
        }
    }
}
