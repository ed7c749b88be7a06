/*
 * File logger keyed by tag: For returns one shared instance per tag, and each instance buffers
 * timestamped lines and writes them to its own tag.log in a logs folder under the BepInEx config
 * path. The file is opened, and truncated, on the first flush, which happens once the buffer
 * reaches the threshold or on every ERROR line. If opening or writing throws, the instance
 * switches for good to the fallback ManualLogSource set by SetFallback. Shutdown, also hooked to
 * process exit and domain unload, flushes and closes every instance and makes all later writes
 * return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Logging;

namespace NativeUIMaker
{
    /// <summary>
    /// 文件日志门面。
    ///
    /// 写到 BepInEx/config/SilksongItemRandomizer/logs/{tag}.log，每个 tag 一个文件。
    ///
    /// 缓冲长度到阈值 / 每次 ERROR 即 flush。每次会话覆盖写（新会话从空开始）。
    /// 文件打不开 / 写失败 → 自动回退写 BepInEx.ManualLogSource，绝不让日志故障掀翻业务。
    /// </summary>
    public sealed class ModLog
    {
        /// <summary>
        /// Measured in buffered characters, not bytes; a line that pushes the buffer to 4096 or
        /// more triggers a write.
        /// </summary>
        private const int FlushThreshold = 4096;

        static ModLog()
        {
            try
            {
                // Runs on first use of ModLog, so the hooks exist before any instance is created.
                AppDomain.CurrentDomain.ProcessExit += (s, e) => Shutdown();
                AppDomain.CurrentDomain.DomainUnload += (s, e) => Shutdown();
            }
            catch { /* best-effort */ }
        }

        /// <summary>
        /// Level tags are five characters wide, padded with a space, so columns line up; LevelOf
        /// matches these exact padded strings.
        /// </summary>
        public void LogInfo(object message)    => Write("INFO ", message);
        public void LogWarning(object message) => Write("WARN ", message);
        public void LogError(object message)   => Write("ERROR", message);
        public void LogDebug(object message)   => Write("DEBUG", message);
        public void LogMessage(object message) => Write("INFO ", message);

        // ---- 静态转发：ModLog.Info/Warning/Error/Debug 写入默认 tag ----

        /// <summary>静态入口用的默认 tag：Mod 程序集简单名。</summary>
        private static ModLog DefaultInstance
        {
            get
            {
                var d = _default;
                if (d != null) return d;
                // Two threads racing here both end up with the same instance, because For hands
                // back the one already registered.
                d = For(typeof(ModLog).Assembly.GetName().Name);
                _default = d;
                return d;
            }
        }

        public static void Info(object message)    => DefaultInstance.LogInfo(message);
        public static void Warning(object message) => DefaultInstance.LogWarning(message);
        public static void Error(object message)   => DefaultInstance.LogError(message);
        public static void Debug(object message)   => DefaultInstance.LogDebug(message);

        // ---- 实现 ----

        private readonly object _gate = new object();
        private readonly string _tag;
        private readonly StringBuilder _buffer = new StringBuilder(5120);

        private StreamWriter _writer;
        private bool _broken;

        /// <summary>tag 注册表：多次 For(tag) 返回同一实例（单例，避免多开句柄撕坏写入）。</summary>
        private static readonly Dictionary<string, ModLog> _byTag = new Dictionary<string, ModLog>(4);
        private static readonly object _registryGate = new object();

        /// <summary>按 tag 取（按需创建）。tag 即文件名（不含 .log）。</summary>
        public static ModLog For(string tag)
        {
            lock (_registryGate)
            {
                ModLog log;
                if (_byTag.TryGetValue(tag, out log)) return log;
                log = new ModLog(tag);
                // After Shutdown, For still creates and registers new instances, but their writes
                // stop at the _closed check.
                _byTag[tag] = log;
                return log;
            }
        }

        /// <summary>文件日志打不开时的底线出口（Plugin 初始化时传 base.Logger）。</summary>
        public static void SetFallback(ManualLogSource source) => _fallback = source;

        /// <summary>冲刷并关闭全部段。</summary>
        public static void Shutdown()
        {
            lock (_registryGate)
            {
                _closed = true;
                foreach (var kv in _byTag) kv.Value.Close();
                _byTag.Clear();
            }
        }

        private static ManualLogSource _fallback;
        private static bool _closed;

        /// <summary>静态入口目标：Mod 程序集默认 tag。</summary>
        private static ModLog _default;

        private ModLog(string tag)
        {
            _tag = tag;
        }

        private void Write(string level, object message)
        {
            if (message == null) return;
            // A message whose ToString returns null or empty is dropped, the same as a null
            // message.
            string text = message as string ?? message.ToString();
            if (string.IsNullOrEmpty(text)) return;

            lock (_gate)
            {
                if (_closed) return;
                if (_broken)
                {
                    // Without a fallback, messages on a broken instance are dropped.
                    if (_fallback != null) _fallback.Log(LevelOf(level), text);
                    return;
                }
                // Each line is HH:mm:ss.fff local time, the level in brackets, the text and a
                // newline.
                _buffer.Append(DateTime.Now.ToString("HH:mm:ss.fff"));
                _buffer.Append(" [").Append(level).Append("] ");
                _buffer.Append(text);
                _buffer.Append('\n');

                if (_buffer.Length >= FlushThreshold || level == "ERROR")
                    FlushLocked();
            }
        }

        private void FlushLocked()
        {
            if (_buffer.Length == 0) return;
            try
            {
                if (_writer == null) OpenLocked();
                _writer.Write(_buffer.ToString());
                _writer.Flush();
                // The buffer is cleared only after a successful write and flush; on failure the
                // catch clears it, and that content is lost rather than sent to the fallback.
                _buffer.Length = 0;
            }
            catch (Exception ex)
            {
                _broken = true;
                _buffer.Length = 0;
                if (_fallback != null)
                    _fallback.LogWarning($"[ModLog] 写入日志文件失败，后续日志回退到 BepInEx 日志: {ex.Message}");
            }
        }

        /// <summary>打开段文件（覆盖写）。目录 = BepInEx/config/SilksongItemRandomizer/logs，文件名 = tag.log。</summary>
        private void OpenLocked()
        {
            string dir = Path.Combine(BepInEx.Paths.ConfigPath, "SilksongItemRandomizer", "logs");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, _tag + ".log");

            // FileMode.Create truncates any log left from an earlier session, and
            // FileShare.ReadWrite lets other processes read the file while it is open.
            var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            _writer = new StreamWriter(stream, new UTF8Encoding(false)); // 无 BOM
            _writer.AutoFlush = false;
        }

        private void Close()
        {
            lock (_gate)
            {
                // FlushLocked can mark the instance broken; the writer is still disposed
                // afterwards.
                if (_buffer.Length > 0 && !_broken) FlushLocked();
                if (_writer != null)
                {
                    try { _writer.Flush(); _writer.Dispose(); } catch { }
                    _writer = null;
                }
                _buffer.Length = 0;
            }
        }

        private static LogLevel LevelOf(string level)
        {
            switch (level)
            {
                case "ERROR": return LogLevel.Error;
                case "WARN ": return LogLevel.Warning;
                case "DEBUG": return LogLevel.Debug;
                default:      return LogLevel.Info;
            }
        }
    }
}
