// The job tests' harness: each scenario runs in a new host process, started in a fresh copy of the test output
// (the host's plug-ins and stand-ins), so each game starts anew with its own BepInEx tree.
// Rule tests run in the test process itself.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Host;
using Xunit;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public static class Program
    {
        /// <summary>In a scenario's process: starts the host and runs the scenario against it.</summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2 || args[0] != "--scenario") return 2;
            try
            {
                if (args.Length == 4) Find(args[3]).Invoke(null, null);
                var session = HostSession.Start();
                Find(args[1]).Invoke(null, new object[] { session });
            }
            catch (TargetInvocationException ex) { Console.Error.WriteLine(ex.InnerException); return 1; }
            return 0;
        }

        private static MethodInfo Find(string name)
        {
            int dot = name.LastIndexOf('.');
            return typeof(Program).Assembly.GetType(name.Substring(0, dot))
                .GetMethod(name.Substring(dot + 1), BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        }
    }

    public static class Scenario
    {
        /// <summary>
        /// Runs the scenario in its own host process and returns what it printed; fails when it fails.
        /// beforeStart runs in that process before the host starts (as another plug-in's early call would);
        /// leaveOut names files of the host's folder that this game goes without.
        /// </summary>
        public static string Run(Action<HostSession> scenario, Action beforeStart = null, params string[] leaveOut)
        {
            string source = AppContext.BaseDirectory;
            string folder = Path.Combine(Path.GetTempPath(), "suite-host-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                Copy(source, folder, leaveOut.Concat(new[] { "BepInEx", "PageConfigs", "NativeUIMaker_Config.json" }).ToArray());
                var psi = new ProcessStartInfo("dotnet")
                {
                    WorkingDirectory = folder,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8,
                };
                psi.ArgumentList.Add(Path.Combine(folder, "Tests.dll"));
                psi.ArgumentList.Add("--scenario");
                psi.ArgumentList.Add(Name(scenario.Method));
                if (beforeStart != null) { psi.ArgumentList.Add("--before"); psi.ArgumentList.Add(Name(beforeStart.Method)); }
                using var p = Process.Start(psi);
                var stderr = p.StandardError.ReadToEndAsync();
                string stdout = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(180_000)) { p.Kill(true); throw new XunitException("scenario timed out:\n" + stdout); }
                if (p.ExitCode != 0) throw new XunitException($"scenario failed:\n{stderr.Result}\n--- output ---\n{Tail(stdout)}");
                return stdout;
            }
            finally
            {
                try { Directory.Delete(folder, true); } catch (IOException) { }
            }
        }

        /// <summary>A copy, not links: the runtime resolves links, and the game must see its own folder.</summary>
        private static void Copy(string from, string to, string[] skip)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.EnumerateFiles(from))
                if (!skip.Contains(Path.GetFileName(file))) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var dir in Directory.EnumerateDirectories(from))
                if (!skip.Contains(Path.GetFileName(dir))) Copy(dir, Path.Combine(to, Path.GetFileName(dir)), skip);
        }

        private static string Name(MethodInfo m) => m.DeclaringType.FullName + "." + m.Name;

        private static string Tail(string text) => string.Join("\n", text.Split('\n').TakeLast(60));
    }
}
