using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace DinoValheim
{
    /// <summary>
    /// Funny little things your dino dreams about while he sleeps in his bed.
    /// When the vanilla dream pick comes back empty, one of these is used at a
    /// settable chance.
    ///
    /// Every string is English only, nothing here is tied to a language.
    /// </summary>
    internal static class DinoDreams
    {
        /// <summary>
        /// A localization token paired with its English text. Register sends the text to the
        /// localization manager and Pick uses only the token.
        /// </summary>
        private sealed class Dream
        {
            public readonly string Token;
            public readonly string Text;
            public Dream(string token, string text)
            {
                Token = token;
                Text = text;
            }
        }

        /// <summary>
        /// Localization tokens and their English texts.
        /// </summary>
        private static readonly Dream[] All = new Dream[]
        {
            new Dream("$dream_dino1",
                "You dream of a tiny dino asleep in an upturned mushroom cap. The cap rocks gently with every snore."),
            new Dream("$dream_dino2",
                "Little Baby Dino trots after you through the whole dream, a single berry held carefully in his mouth for later."),
            new Dream("$dream_dino3",
                "You dream of Dino chasing a butterfly across the meadow. He never catches it, and he does not seem to mind at all."),
            new Dream("$dream_dino4",
                "A small warm dino curls up against your feet in your dream. Every time you shift, he shuffles a little closer."),
            new Dream("$dream_dino5",
                "You dream of Dino stomping through a puddle, splashing with both front feet, then shaking the water off onto you."),
            new Dream("$dream_dino6",
                "In your dream Dino brings you a stone. It is not a good stone. It is the best stone he has ever found.")
        };

        /// <summary>
        /// Built on the first Pick and reused after that. Until then it stays null.
        /// </summary>
        private static DreamTexts.DreamText[] _pool;

        /// <summary>
        /// Call once from plugin Awake.
        /// </summary>
        internal static void Register()
        {
            // Every token gets an English translation, so a picked "$dream_dinoN" resolves to
            // readable text when it is localized for display.
            var loc = LocalizationManager.Instance.GetLocalization();
            foreach (var d in All)
            {
                loc.AddTranslation("English", d.Token, d.Text);
            }
        }

        internal static DreamTexts.DreamText Pick()
        {
            // The pool is built lazily, which keeps DreamTexts.DreamText instances from being
            // created during plugin load.
            if (_pool == null)
            {
                _pool = new DreamTexts.DreamText[All.Length];
                for (int i = 0; i < All.Length; i++)
                {
                    // m_text holds the token, not the English text, so the text is resolved
                    // through localization. Chance 1 and empty key lists are used, not nulls.
                    _pool[i] = new DreamTexts.DreamText
                    {
                        m_text = All[i].Token,
                        m_chanceToDream = 1f,
                        m_trueKeys = new List<string>(),
                        m_falseKeys = new List<string>(),
                    };
                }
            }
            // Range with int arguments excludes the upper bound, so any of the six entries can
            // come back, each with equal odds.
            return _pool[UnityEngine.Random.Range(0, _pool.Length)];
        }
    }

    /// <summary>
    /// Only ours runs when the vanilla pick came back empty, so vanilla dream
    /// odds are untouched and every ordinary sleep still costs nothing but one
    /// branch.
    /// </summary>
    [HarmonyPatch(typeof(DreamTexts), nameof(DreamTexts.GetRandomDreamText))]
    internal static class DinoDreamPatch
    {
        [HarmonyPostfix]
        private static void AddDinoDream(ref DreamTexts.DreamText __result)
        {
            // A dream that vanilla already chose is left as it is. Only an empty pick can become a
            // dino dream.
            if (__result != null)
            {
                return;
            }

            var entry = DinoPlugin.DinoDreamChance;
            // A missing config entry, or a chance of zero or less, turns the dino dream off
            // completely.
            if (entry == null || entry.Value <= 0f)
            {
                return;
            }

            // The config value is a percentage. At 25, the roll passes when Random.value is at
            // most 0.25. At 100 or more it always passes.
            if (UnityEngine.Random.value > entry.Value / 100f)
            {
                return;
            }

            __result = DinoDreams.Pick();
        }
    }
}
