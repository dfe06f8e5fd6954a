using System;
using BepInEx.Configuration;
using UnityEngine;

namespace DinoValheim
{
    /// <summary>
    /// Output gate for the plugin. Loading and rare events always speak with
    /// a single line, and everything that may fire more than once a second
    /// stays behind Verbose. A per frame LogInfo is the classic way to stutter
    /// a session that is busy with physics, AI and rendering at the same time.
    /// </summary>
    internal static class DinoLog
    {
        internal const bool IsDevBuild = false;

        internal static bool Verbose;

        internal static void Init(ConfigEntry<bool> entry)
        {
            // A missing config entry means verbose is off, unless the environment variable turns
            // it on.
            Verbose = entry != null && entry.Value;
            string env = Environment.GetEnvironmentVariable("DINO_VERBOSE");
            // Any non-empty value other than "0" forces verbose on. The variable can turn verbose
            // on but never off.
            if (!string.IsNullOrEmpty(env) && env != "0")
            {
                Verbose = true;
            }

            if (DinoPlugin.Log != null)
            {
                DinoPlugin.Log.LogInfo("[dino] build = " + (IsDevBuild ? "DEV" : "RELEASE") +
                    ", verbose logging " + (Verbose ? "ON" : "off"));
            }
        }

        /// <summary>Gated. Rare events only, never something that repeats every frame.</summary>
        internal static void Debug(string message)
        {
            if (!Verbose || DinoPlugin.Log == null)
            {
                return;
            }
            DinoPlugin.Log.LogInfo("[dbg] " + message);
        }

        /// <summary>
        /// At most one line per key per window, for state that only changes a
        /// handful of times but can be polled every frame.
        /// </summary>
        internal static void DebugEvery(string key, float seconds, string message)
        {
            if (!Verbose || DinoPlugin.Log == null)
            {
                return;
            }

            // Uses unscaled time, so pausing or time scaling does not stretch or freeze the
            // window.
            float now = Time.unscaledTime;
            float next;
            if (NextAt.TryGetValue(key, out next) && now < next)
            {
                return;
            }
            // The window has a floor of 0.1 s. A seconds value of zero or less still limits a key
            // to ten lines per second.
            NextAt[key] = now + Mathf.Max(0.1f, seconds);
            DinoPlugin.Log.LogInfo("[dbg] " + message);
        }

        /// <summary>Always on, exactly once per session. For things a player may need to quote in a bug report.</summary>
        internal static void Once(string key, string message)
        {
            if (DinoPlugin.Log == null)
            {
                return;
            }

            float now;
            // The "once:" prefix keeps these keys apart from DebugEvery keys in the same
            // dictionary.
            if (NextAt.TryGetValue("once:" + key, out now) && now > 0f)
            {
                return;
            }
            NextAt["once:" + key] = 1f; // any non-zero value marks it as done, never expires within a session
            DinoPlugin.Log.LogInfo("[dino] " + message);
        }

        private static readonly System.Collections.Generic.Dictionary<string, float> NextAt =
            new System.Collections.Generic.Dictionary<string, float>();
    }
}
