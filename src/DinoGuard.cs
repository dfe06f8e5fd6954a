using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using BepInEx;
using UnityEngine;

namespace DinoValheim
{
    /// <summary>
    /// Diagnostics, so a crash leaves evidence on disk.
    ///
    /// 1) A heartbeat ~5 seconds. If the game dies between two beats, the
    ///    file on disk says what each dino was doing at the last time it
    ///    was known alive.
    /// 2) A one line breadcrumb each time the plugin enters a new stage. On a
    ///    logged error we dump the last few, which points at the suspect
    ///    without needing to be on the same thread.
    /// 3) First chance exception logging, since Unity sometimes swallows or
    ///    re-wraps the thing that actually matters.
    ///
    /// Non-dino errors are written at most once a second and non-dino throws
    /// at most once per 250 ms, and the exception log rolls over at 2 MB, so a
    /// crash loop cannot turn this into the thing that fills the disk.
    /// </summary>
    internal static class DinoGuard
    {
        /// <summary>
        /// Set on the first Install, so hooks are subscribed only once and the paths are fixed only
        /// once.
        /// </summary>
        private static bool _installed;
        private static string _exceptionPath;
        private static string _heartbeatPath;
        private static string _throwPath;

        private const int BreadcrumbCount = 8;
        /// <summary>
        /// Ring buffer of the last eight stages. _breadcrumbNext only ever grows, and the slot is
        /// that count modulo 8.
        /// </summary>
        private static readonly string[] Breadcrumbs = new string[BreadcrumbCount];
        private static int _breadcrumbNext;
        private static string _stage = "nothing yet";

        private static readonly object Sync = new object();

        /// <summary>Size at which the exception log is rolled over to a ".1" file.</summary>
        private const long MaxLogBytes = 2 * 1024 * 1024;

        /// <summary>
        /// A value of zero or less turns the periodic tick off. Any positive value below 1 still
        /// gives one write per second.
        /// </summary>
        internal static float HeartbeatSeconds = 5f;

        private static int _mainThreadId;
        private static float _nextHeartbeat;
        private static DateTime _lastBeatAt = DateTime.MinValue;
        private static DateTime _lastErrorWrite = DateTime.MinValue;
        private static int _suppressedErrors;

        /// <summary>
        /// The flag is per thread because the Unity log callback and first-chance events can fire
        /// on any thread. It stops a handler from re-entering when its own writes or logging raise
        /// another event on that thread.
        /// </summary>
        [ThreadStatic]
        private static bool _inHandler;

        internal static void Install()
        {
            if (_installed)
            {
                return;
            }
            _installed = true;

            // Install must run on the main thread, because IsMainThread compares against the id
            // captured here.
            _mainThreadId = Thread.CurrentThread.ManagedThreadId;
            var root = Paths.BepInExRootPath;
            _exceptionPath = Path.Combine(root, "dino-exceptions.log");
            _heartbeatPath = Path.Combine(root, "dino-heartbeat.log");
            _throwPath = Path.Combine(root, "dino-last-throw.log");

            // The threaded variant receives log lines from worker threads too. This is why the
            // handler relies on the per-thread flag and the shared lock.
            Application.logMessageReceivedThreaded += OnUnityLog;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            AppDomain.CurrentDomain.FirstChanceException += OnFirstChanceException;

            Stage("plugin awake");
            Append(_exceptionPath, Environment.NewLine + "=== BabyDino " + DinoPlugin.PluginVersion +
                " loaded " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ===");

            if (DinoPlugin.Log != null)
            {
                DinoPlugin.Log.LogInfo("[guard] dino exceptions -> " + _exceptionPath +
                    " , last known state -> " + _heartbeatPath);
            }
        }

        /// <summary>
        /// Record what the plugin is about to do. Cheap, no Unity API, no
        /// logging, callable from anywhere including worker threads.
        /// </summary>
        internal static void Stage(string stage)
        {
            // Repeating the current stage adds no breadcrumb, so calling this every frame with the
            // same text costs one string compare. The _stage field is set outside the lock.
            if (string.IsNullOrEmpty(stage) || stage == _stage)
            {
                return;
            }
            _stage = stage;
            lock (Sync)
            {
                Breadcrumbs[_breadcrumbNext % BreadcrumbCount] =
                    DateTime.Now.ToString("HH:mm:ss") + " " + stage;
                _breadcrumbNext++;
            }
        }

        /// <summary>
        /// Write the heartbeat now. The main thread postpones the next
        /// scheduled one, so tick spam costs one file write per quiet 5s.
        /// </summary>
        internal static void Beat(string why)
        {
            if (!_installed)
            {
                return;
            }
            // Only the main thread moves the tick schedule, because Time.unscaledTime is read from
            // Unity.
            if (IsMainThread)
            {
                _nextHeartbeat = Time.unscaledTime + Mathf.Max(1f, HeartbeatSeconds);
            }
            _lastBeatAt = DateTime.UtcNow;
            Write(_heartbeatPath, HeartbeatText(why));
            // A beat from inside OnUnityLog can produce a log line here. The _inHandler flag keeps
            // that line from re-entering the handler.
            DinoLog.Debug("heartbeat: " + why + " (stage " + _stage + ", dinos " +
                DinoRegistry.Count + ", exceptions " + _exceptionCount + ")");
        }

        /// <summary>Beat only if the last one is old, so callers can spam safely.</summary>
        internal static void BeatIfStale(string why, float minSeconds)
        {
            if (!_installed || !IsMainThread)
            {
                return;
            }
            // With minSeconds at zero or less, every call beats.
            if (minSeconds > 0f && (DateTime.UtcNow - _lastBeatAt).TotalSeconds < minSeconds)
            {
                return;
            }
            Beat(why);
        }

        private static bool IsMainThread
        {
            get { return Thread.CurrentThread.ManagedThreadId == _mainThreadId; }
        }

        /// <summary>
        /// Cheap per frame guard.
        /// </summary>
        internal static void Tick()
        {
            if (!_installed || HeartbeatSeconds <= 0f)
            {
                return;
            }
            float now = Time.unscaledTime;
            if (now < _nextHeartbeat)
            {
                return;
            }
            // The schedule moves forward even with no dinos, so an empty world skips the file
            // write and also skips the check until the next interval.
            _nextHeartbeat = now + Mathf.Max(1f, HeartbeatSeconds);
            if (DinoRegistry.Count == 0)
            {
                return;
            }
            Write(_heartbeatPath, HeartbeatText("tick"));
        }

        // ------------------------------------------------------------------
        // Errors, asserts and exceptions from the Unity log. Lines that
        // mention the dino are always written; all other lines are dropped
        // after one per second because an update tick that throws 30 times a
        // frame would otherwise become the thing filling the disk.
        // ------------------------------------------------------------------

        private static int _exceptionCount;

        /// <summary>
        /// BadImageFormatException spam is explained once per session instead
        /// of leaving someone to work it out from a stack.
        /// </summary>
        private static bool _staleAssemblyReported;

        private static void OnUnityLog(string condition, string stackTrace, LogType type)
        {
            if (_inHandler)
            {
                return;
            }
            // Only errors, asserts and exceptions are recorded. Warnings and info lines return
            // before the handler flag is set.
            if (type != LogType.Exception && type != LogType.Error && type != LogType.Assert)
            {
                return;
            }

            _inHandler = true;
            try
            {
                bool mentionsDino = MentionsDino(condition) || MentionsDino(stackTrace);
                // The count includes lines that are suppressed below, so it shows the real number
                // of errors and not only the written ones.
                Interlocked.Increment(ref _exceptionCount);

                // Reported only once per session. Later matching lines are still written like any
                // other line.
                if (!_staleAssemblyReported && condition != null &&
                    condition.IndexOf("BadImageFormatException", StringComparison.Ordinal) >= 0)
                {
                    _staleAssemblyReported = true;
                    if (DinoPlugin.Log != null)
                    {
                        DinoPlugin.Log.LogError("[guard] BadImageFormatException spam: a " +
                            "plugin DLL was replaced while this session was running, so mono is " +
                            "reading a half-swapped image. Restart Valheim, and deploy with " +
                            "mod/deploy.sh (rename, never cp over a loaded DLL).");
                    }
                }

                DateTime now = DateTime.UtcNow;
                DateTime nowLocal = DateTime.Now;
                // Lines arrive from several threads, so the window, the suppressed count and the
                // entry that reports them are handled under the shared lock.
                lock (Sync)
                {
                    if (!mentionsDino)
                    {
                        // A non-dino line within one second of the last written line is only counted.
                        // Dino lines skip this check but still restart the window.
                        if ((now - _lastErrorWrite).TotalSeconds < 1d)
                        {
                            _suppressedErrors++;
                            return;
                        }
                    }
                    _lastErrorWrite = now;

                    var sb = new StringBuilder();
                    sb.Append('[').Append(nowLocal.ToString("HH:mm:ss.fff")).Append("] ")
                      .Append(type).Append(mentionsDino ? "  *** DINO ***" : "  other")
                      .Append("   stage: ").Append(_stage).AppendLine();
                    sb.AppendLine(condition);
                    if (!string.IsNullOrEmpty(stackTrace))
                    {
                        sb.AppendLine(stackTrace);
                    }
                    sb.AppendLine("-- dinos alive: " + DinoRegistry.Count + ", exceptions logged: " + _exceptionCount);

                    // The suppressed count is reported with the next written line and then reset, so
                    // each count covers the lines since the previous write.
                    if (_suppressedErrors > 0)
                    {
                        sb.AppendLine("-- suppressed " + _suppressedErrors + " further non-dino lines in the last second");
                        _suppressedErrors = 0;
                    }
                    sb.AppendLine("-- last stages: " + BreadcrumbLine());

                    Append(_exceptionPath, sb.ToString());
                }

                if (mentionsDino && DinoPlugin.Log != null)
                {
                    DinoPlugin.Log.LogError("[guard] DINO EXCEPTION: " + FirstLine(condition) +
                        " (full trace in BepInEx/dino-exceptions.log)");
                }
                // A recorded error refreshes the heartbeat file too, so the state near the error
                // is on disk even between ticks.
                Beat("exception");
            }
            catch
            {
            }
            finally
            {
                // Cleared in finally so that a thrown write or a suppressed early return leaves
                // the thread able to log again.
                _inHandler = false;
            }
        }

        private static DateTime _lastThrowAt = DateTime.MinValue;

        /// <summary>
        /// First chance means the exception object here is the live one,
        /// written before Unity has touched it. The file only ever holds the
        /// latest throw so this cannot fill the disk, and the per-thread
        /// handler flag keeps it from recursing.
        /// </summary>
        private static void OnFirstChanceException(object sender, FirstChanceExceptionEventArgs e)
        {
            // This shares the flag with OnUnityLog, so exceptions thrown while either handler runs
            // on this thread are not recorded.
            if (_inHandler)
            {
                return;
            }
            var ex = e.Exception;
            if (ex == null)
            {
                return;
            }

            _inHandler = true;
            try
            {
                string type = ex.GetType().FullName;
                string msg = ex.Message;
                string site = null;
                // Reading TargetSite uses reflection and can itself throw. A failure just leaves
                // the site unknown.
                try
                {
                    var target = ex.TargetSite;
                    if (target != null && target.DeclaringType != null)
                    {
                        site = target.DeclaringType.FullName + "." + target.Name;
                    }
                }
                catch
                {
                }

                bool match = MentionsDino(type) || MentionsDino(msg) || MentionsDino(site);
                DateTime now = DateTime.UtcNow;
                // Non-dino throws are limited to one per 250 ms. Dino throws always overwrite the
                // file.
                if (!match && (now - _lastThrowAt).TotalMilliseconds < 250d)
                {
                    return;
                }
                _lastThrowAt = now;

                var sb = new StringBuilder();
                sb.Append('[').Append(DateTime.Now.ToString("HH:mm:ss.fff")).Append("] thrown: ")
                  .Append(type).Append(match ? "  *** DINO ***" : "").AppendLine();
                sb.Append("  message: ").AppendLine(msg);
                sb.Append("  site: ").AppendLine(site ?? "(unknown)");
                sb.Append("  stage: ").Append(_stage).Append("   dinos alive: ")
                  .Append(DinoRegistry.Count).AppendLine();
                sb.Append("  last stages: ").Append(BreadcrumbLine()).AppendLine();
                sb.AppendLine("  (first chance: this was written the moment it was thrown, " +
                    "before Unity logged or formatted it)");
                // Write replaces the file, so it always holds only the most recent recorded throw.
                Write(_throwPath, sb.ToString());
            }
            catch
            {
            }
            finally
            {
                _inHandler = false;
            }
        }

        /// <summary>
        /// No handler flag is checked here, because this event is the last chance to record the
        /// crash, whatever else is running.
        /// </summary>
        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append('[').Append(DateTime.Now.ToString("HH:mm:ss.fff"))
                  .Append("] UNHANDLED EXCEPTION  terminating=").Append(e.IsTerminating)
                  .Append("   stage: ").Append(_stage).AppendLine();
                sb.AppendLine(e.ExceptionObject == null ? "(null)" : e.ExceptionObject.ToString());
                sb.AppendLine("-- dinos alive: " + DinoRegistry.Count);
                sb.AppendLine("-- last stages: " + BreadcrumbLine());
                Append(_exceptionPath, sb.ToString());
                // This can run on a worker thread. In that case HeartbeatText leaves out the
                // per-dino lines.
                Write(_heartbeatPath, HeartbeatText("unhandled exception"));
            }
            catch
            {
                // The attempt to record a crash must never turn into a second one.
            }
        }

        // Names that mark a log line or exception as ours.
        private static readonly string[] DinoTokens = new string[]
        {
            "BabyDino", "DinoValheim", "DinoPlugin", "DinoBrain", "DinoAI", "DinoRig",
            "DinoPet", "DinoSleepFx", "DinoAnimator", "DinoAsset", "DinoDreams",
            "DinoLove", "DinoRegistry", "dino.valheim"
        };

        /// <summary>
        /// A case-insensitive substring match. Null or empty text never matches, so a missing stack
        /// or site counts as non-dino.
        /// </summary>
        private static bool MentionsDino(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            for (int i = 0; i < DinoTokens.Length; i++)
            {
                if (text.IndexOf(DinoTokens[i], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        private static string HeartbeatText(string why)
        {
            var sb = new StringBuilder();
            sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"))
              .Append("   dino heartbeat (").Append(why).Append(')').AppendLine();
            sb.Append("stage: ").Append(_stage).AppendLine();
            sb.Append("dinos alive: ").Append(DinoRegistry.Count)
              .Append("   exceptions logged this session: ").Append(_exceptionCount).AppendLine();
            sb.Append("last stages: ").Append(BreadcrumbLine()).AppendLine();

            // Unity objects are read only on the main thread. On other threads the shared counters
            // are written without the dino list.
            if (!IsMainThread)
            {
                sb.AppendLine("  (per-dino state skipped: logged from a worker thread)");
                return sb.ToString();
            }

            // Unity pokes from here are deliberately only the ones that cannot
            // write logs or fire messages, so a capture stays a capture.
            Player local = Player.m_localPlayer;
            var list = DinoRegistry.Snapshot();
            for (int i = 0; i < list.Count; i++)
            {
                Character c = list[i];
                sb.Append("  #").Append(i + 1).Append(' ');
                // This uses Unity's overloaded null check, so a destroyed object still held in the
                // snapshot is listed as destroyed and is not dereferenced.
                if (c == null)
                {
                    sb.Append("(destroyed)").AppendLine();
                    continue;
                }
                sb.Append(c.name)
                  .Append("  pos=").Append(c.transform.position.ToString("F1"));
                if (local != null)
                {
                    sb.Append("  dist=")
                      .Append(Vector3.Distance(local.transform.position, c.transform.position).ToString("F1"));
                }
                ZNetView nview = c.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid())
                {
                    sb.Append(nview.IsOwner() ? "  owner=local" : "  owner=remote");
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }

        private static string BreadcrumbLine()
        {
            var sb = new StringBuilder();
            lock (Sync)
            {
                // The buffer is read from the oldest entry to the newest. After 10 stages, start
                // is 2, so slots 2 through 7 and then 0 and 1 are read.
                int start = _breadcrumbNext > BreadcrumbCount ? _breadcrumbNext - BreadcrumbCount : 0;
                for (int i = start; i < _breadcrumbNext; i++)
                {
                    string b = Breadcrumbs[i % BreadcrumbCount];
                    // Before the buffer fills up, slots that have never been written are null and
                    // are skipped.
                    if (b == null)
                    {
                        continue;
                    }
                    if (sb.Length > 0)
                    {
                        sb.Append(" | ");
                    }
                    sb.Append(b);
                }
            }
            return sb.Length == 0 ? "(none)" : sb.ToString();
        }

        private static string FirstLine(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "(empty)";
            }
            int cut = text.IndexOfAny(new char[] { '\r', '\n' });
            string line = cut < 0 ? text : text.Substring(0, cut);
            // Only the first line is kept, capped at 300 characters. A 500-character line becomes
            // its first 300 characters plus "...".
            return line.Length > 300 ? line.Substring(0, 300) + "..." : line;
        }

        private static void Append(string path, string text)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            try
            {
                // Rollover and append happen under one lock, so two threads cannot both move the
                // file or interleave their entries.
                lock (Sync)
                {
                    var existing = new FileInfo(path);
                    if (existing.Exists && existing.Length > MaxLogBytes)
                    {
                        // One rolled file is enough, this is a crash aid not an archive.
                        string rolled = path + ".1";
                        if (File.Exists(rolled))
                        {
                            // The older .1 file is deleted first because File.Move with two
                            // arguments throws if the destination already exists.
                            File.Delete(rolled);
                        }
                        File.Move(path, rolled);
                    }
                    // Any I/O failure, such as a locked file or a full disk, is swallowed, so
                    // logging a crash can never throw into the caller.
                    File.AppendAllText(path, text + Environment.NewLine);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Replaces the whole file. The heartbeat and last-throw files therefore always show only
        /// the latest state.
        /// </summary>
        private static void Write(string path, string text)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            try
            {
                lock (Sync)
                {
                    File.WriteAllText(path, text);
                }
            }
            catch
            {
            }
        }
    }
}
