// Stand-in for the plug-in loader and the game's process: it loads every plug-in assembly in its folder and
// makes one GameObject per [BepInPlugin] class (dependencies first), loads the title scene, runs frames, and
// plays the player through commands: frames N, key KEYCODE, click NAME, set NAME VALUE, quit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text;
using BepInEx;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
    public sealed class HostSession
    {
        private static HostSession s_current;
        private readonly LineRecorder _recorder;

        private HostSession(LineRecorder recorder) { _recorder = recorder; }

        /// <summary>The log lines printed so far (every log source writes to standard output).</summary>
        public IReadOnlyList<string> Log => _recorder.Lines;
        public bool Quit { get; private set; }

        /// <summary>Starts the game process once: the loader's part, then the title scene.</summary>
        public static HostSession Start()
        {
            if (s_current != null) return s_current;
            var recorder = new LineRecorder(Console.Out);
            Console.SetOut(recorder);
            s_current = new HostSession(recorder);

            string folder = AppContext.BaseDirectory;
            Paths.BepInExRootPath = Path.Combine(folder, "BepInEx");
            Directory.CreateDirectory(Paths.PluginPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            Application.RootPath = folder;
            GameScenes.Register();

            foreach (var type in FindPlugins(folder))
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                Console.WriteLine($"[Host] loading plug-in {meta.Name} {meta.Version} ({meta.GUID})");
                var go = new GameObject(meta.Name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent(type);
            }

            UnityEngine.SceneManagement.SceneManager.LoadScene(GameScenes.Title);
            s_current.Frames(5);
            return s_current;
        }

        /// <summary>The [BepInPlugin] classes of the assemblies in the folder, each after the plug-ins it depends on.</summary>
        private static List<Type> FindPlugins(string folder)
        {
            var found = new List<Type>();
            // Only the *.dll files directly in the program's own folder are scanned. BepInEx's
            // chain loader searches its plug-in folder and the folders below it.
            foreach (var path in Directory.GetFiles(folder, "*.dll").OrderBy(p => p, StringComparer.Ordinal))
            {
                if (!ReferencesLoader(path)) continue;
                var asm = Assembly.LoadFrom(path);
                found.AddRange(asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.IsDefined(typeof(BepInPlugin))));
            }

            // Two plug-ins with one GUID make ToDictionary throw, which stops the start here.
            // BepInEx keeps one of them and skips the others.
            var byGuid = found.ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            var ordered = new List<Type>();
            void Visit(Type t, HashSet<Type> path)
            {
                // A dependency cycle ends here without a message. The type already on the path is
                // not visited again, so every member of the cycle is still added and loaded.
                // BepInEx does not load plug-ins caught in a cycle.
                if (ordered.Contains(t) || !path.Add(t)) return;
                foreach (var dep in t.GetCustomAttributes<BepInDependency>())
                    if (byGuid.TryGetValue(dep.DependencyGUID, out var d)) Visit(d, path);
                ordered.Add(t);
            }
            foreach (var t in found) Visit(t, new HashSet<Type>());
            return ordered;
        }

        /// <summary>Whether the assembly file refers to the loader (read from its metadata, without loading it).</summary>
        private static bool ReferencesLoader(string path)
        {
            try
            {
                using var pe = new PEReader(File.OpenRead(path));
                if (!pe.HasMetadata) return false;
                var md = pe.GetMetadataReader();
                return md.AssemblyReferences.Any(h => md.GetString(md.GetAssemblyReference(h).Name) == "BepInEx");
            }
            catch (BadImageFormatException) { return false; }
        }

        /// <summary>Frames run at the game's pace (60 a second) when set, as fast as they can when not.</summary>
        public bool RealTime { get; set; }

        public void Frames(int count)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (int i = 0; i < count; i++)
            {
                EngineLoop.Frame();
                if (!RealTime) continue;
                var ahead = TimeSpan.FromSeconds((i + 1) * Time.Step) - clock.Elapsed;
                if (ahead > TimeSpan.Zero) System.Threading.Thread.Sleep(ahead);
            }
        }

        /// <summary>Runs one command line; key, click and set each take one frame.</summary>
        public void Execute(string line)
        {
            var args = Split(line);
            if (args.Count == 0 || args[0].StartsWith("#")) return;
            Console.WriteLine("[Host] > " + line.Trim());
            string cmd = args[0].ToLowerInvariant();
            try
            {
                if (cmd == "frames" && args.Count == 2) Frames(int.Parse(args[1]));
                else if (cmd == "key" && args.Count == 2) { Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), args[1], true)); Frames(1); }
                else if (cmd == "click" && args.Count == 2) Click(args[1]);
                else if (cmd == "set" && args.Count == 3) Set(args[1], args[2]);
                else if (cmd == "quit") Quit = true;
                else Console.WriteLine("[Host] unknown command: " + line.Trim());
            }
            catch (Exception ex) { Console.WriteLine($"[Host] {line.Trim()}: {ex.Message}"); }
        }

        public void Run(params string[] lines)
        {
            foreach (var l in lines) Execute(l);
        }

        /// <summary>The active object of this name, the most recently made one first.</summary>
        private static GameObject FindActive(string name, Func<GameObject, bool> usable)
            => UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject)
                   .Where(g => g.name == name && usable(g)).OrderByDescending(g => g.GetInstanceID()).FirstOrDefault();

        private void Click(string name)
        {
            var go = FindActive(name, g => g.GetComponents<IPointerClickHandler>().Length > 0);
            if (go != null)
            {
                foreach (var h in go.GetComponents<IPointerClickHandler>()) h.OnPointerClick(new PointerEventData());
                Frames(1);
                return;
            }
            GUI.Click(name);
            Frames(1);
            if (!GUI.LastClickUsed) Console.WriteLine($"[Host] click {name}: nothing to click");
        }

        private void Set(string name, string value)
        {
            var go = FindActive(name, g => g.GetComponentInChildren<Slider>() != null || g.GetComponentInChildren<InputField>() != null
                                           || g.GetComponentInChildren<Toggle>() != null || g.GetComponentInChildren<MenuOptionHorizontal>() != null);
            if (go == null)
            {
                GUI.Set(name, value);
                Frames(1);
                if (!GUI.LastSetUsed) Console.WriteLine($"[Host] set {name}: nothing to set");
                return;
            }
            var slider = go.GetComponentInChildren<Slider>();
            var input = go.GetComponentInChildren<InputField>();
            var toggle = go.GetComponentInChildren<Toggle>();
            var option = go.GetComponentInChildren<MenuOptionHorizontal>();
            if (slider != null) slider.value = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
            else if (input != null) input.text = value;
            else if (toggle != null) toggle.isOn = bool.Parse(value);
            else
            {
                int index = Array.IndexOf(option.optionList, value);
                option.selectedOptionIndex = index >= 0 ? index : int.Parse(value);
            }
            Frames(1);
        }

        /// <summary>Splits a command into words; double quotes keep a name with spaces in one word.</summary>
        private static List<string> Split(string line)
        {
            var words = new List<string>();
            var cur = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line.Trim())
            {
                if (c == '"') { quoted = !quoted; any = true; continue; }
                if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (any) { words.Add(cur.ToString()); cur.Clear(); any = false; }
                    continue;
                }
                cur.Append(c);
                any = true;
            }
            if (any) words.Add(cur.ToString());
            return words;
        }

        /// <summary>Passes standard output through and keeps each line for the session's log.</summary>
        private sealed class LineRecorder : TextWriter
        {
            private readonly TextWriter _inner;
            private readonly StringBuilder _line = new StringBuilder();
            private readonly List<string> _lines = new List<string>();
            public LineRecorder(TextWriter inner) { _inner = inner; }
            public override Encoding Encoding => Encoding.UTF8;
            public IReadOnlyList<string> Lines { get { lock (_lines) return _lines.ToArray(); } }

            public override void Write(char value)
            {
                lock (_lines)
                {
                    _inner.Write(value);
                    if (value == '\n') { _lines.Add(_line.ToString().TrimEnd('\r')); _line.Clear(); }
                    else _line.Append(value);
                }
            }

            public override void Write(string value)
            {
                if (value == null) return;
                lock (_lines) foreach (char c in value) Write(c);
            }

            public override void WriteLine(string value) { lock (_lines) { Write(value); Write('\n'); } }
            public override void Flush() => _inner.Flush();
        }
    }

    public static class Program
    {
        public static void Main()
        {
            Console.OutputEncoding = Encoding.UTF8;
            var session = HostSession.Start();
            session.RealTime = true;
            string line;
            while (!session.Quit && (line = Console.In.ReadLine()) != null) session.Execute(line);
        }
    }
}
