// The start, doing the host game's part: it creates the stand-in world, loads the plug-ins found
// beside it the way BepInEx does, and runs typed commands, one a line, until quit (see README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

static class Program
{
    private static readonly Dictionary<GameObject, string> Seen = new Dictionary<GameObject, string>();

    private static int Main(string[] args)
    {
        string root = ".";
        int seed = 0;
        for (int i = 0; i < args.Length; i += 2)
        {
            if (i + 1 < args.Length && args[i] == "--root") root = args[i + 1];
            else if (i + 1 < args.Length && args[i] == "--seed") seed = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
            else { Console.Error.WriteLine("usage: Host [--root DIR] [--seed N]"); return 2; }
        }
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        UnityEngine.Random.InitState(seed);
        // Plug-ins are loaded from the host's own folder, not from BepInEx/plugins as BepInEx
        // loads them; only the config folder goes under the given root.
        Chainloader.Start(AppContext.BaseDirectory, Path.Combine(root, "BepInEx"));
        World.Build();
        Engine.Frame();
        string line;
        while ((line = Console.ReadLine()) != null && (line = line.Trim()) != "quit")
        {
            if (line.Length == 0) continue;
            Console.WriteLine("> " + line);
            int sp = line.IndexOf(' ');
            try { Run(sp < 0 ? line : line.Substring(0, sp), sp < 0 ? "" : line.Substring(sp + 1).Trim()); }
            catch (Exception e) { Console.WriteLine("[host] " + line + ": " + e.Message); }
        }
        Console.WriteLine("> quit");
        Engine.Quit();
        Console.WriteLine("[host] game closed, methods still patched: " + Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m)?.Owners.Count > 0));
        return 0;
    }

    private static void Run(string cmd, string arg)
    {
        var player = Player.m_localPlayer;
        string[] words = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var dino = Nearest(Dinos().Where(d => d.GetComponent<ZNetView>().IsOwner()));
        switch (cmd)
        {
            case "wait":
                Engine.Run(float.Parse(arg, CultureInfo.InvariantCulture), WatchPeer);
                break;
            case "status":
                Status(player);
                break;
            case "player":
                var at = new Vector3(float.Parse(words[0], CultureInfo.InvariantCulture), 0f, float.Parse(words[1], CultureInfo.InvariantCulture));
                ZoneSystem.instance.GetGroundHeight(at, out at.y);
                player.transform.position = at;
                Console.WriteLine("[host] player at " + at.ToString("F1"));
                break;
            case "time":
                EnvMan.instance.SetDayFraction(arg == "night" ? 0.85f : 0.35f);
                break;
            case "rain":
                EnvMan.instance.m_rain = arg == "on";
                break;
            case "look":
                var hover = Need(dino).GetComponent<Hoverable>();
                Console.WriteLine("[hud] " + hover.GetHoverName());
                foreach (var l in hover.GetHoverText().Split('\n')) Console.WriteLine("[hud] " + l);
                break;
            case "pet":
                Console.WriteLine("[host] pet: " + Need(dino).GetComponent<Interactable>().Interact(player, arg == "hold", arg == "alt"));
                break;
            case "bed":
                var dream = ZNetScene.instance.GetComponent<DreamTexts>().GetRandomDreamText();
                Console.WriteLine(dream == null ? "[bed] no dream" : "[bed] dream: " + Localization.instance.Localize(dream.m_text));
                break;
            case "hit":
            case "rpchit":
                var target = arg.Length > 0 ? Named(arg) : Need(dino);
                float before = target.GetHealth();
                var hit = new HitData { m_damage = 10f };
                if (cmd == "hit") target.Damage(hit);
                else target.GetComponent<ZNetView>().InvokeRPC("RPC_Damage", hit);
                Console.WriteLine("[host] " + cmd + " " + target.name + ": health " + before + " -> " + target.GetHealth());
                break;
            case "enemy":
                Character a = dino != null ? dino : player, b = arg.Length > 0 ? Named(arg) : player;
                Console.WriteLine("[host] IsEnemy(" + a.name + ", " + b.name + ") = " + BaseAI.IsEnemy(a, b));
                break;
            case "peer":
                var mods = Chainloader.Plugins.ToDictionary(p => p.Info.GUID,
                    p => p is Jotunn.Main || arg.Length == 0 ? p.Info.Version : new Version(arg));
                var refused = World.JoinPeer(mods);
                Console.WriteLine(refused.Count == 0 ? "[peer] joined" : "[peer] refused: " + string.Join("; ", refused));
                break;
            case "error":
                new GameObject("_Trouble").AddComponent<Trouble>().Text = arg;
                Engine.Frame();
                break;
            case "destroy":
                UnityEngine.Object.Destroy(Need(dino).gameObject);
                Console.WriteLine("[host] destroyed " + dino.name);
                break;
            default:
                Console.WriteLine("[host] unknown command: " + cmd);
                break;
        }
    }

    /// <summary>Throws its text during the next frame, as a fault in the game would.</summary>
    private sealed class Trouble : MonoBehaviour
    {
        public string Text;
        private void Update()
        {
            Destroy(gameObject);
            throw new Exception(Text);
        }
    }

    private static IEnumerable<Character> Dinos() => Character.GetAllCharacters().Where(c => c && c.GetComponent("DinoBrain") != null);

    private static T Nearest<T>(IEnumerable<T> all) where T : Component
        => all.OrderBy(c => Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position)).FirstOrDefault();

    private static Character Need(Character dino) => dino != null ? dino : throw new InvalidOperationException("no dino yet");

    private static Character Named(string name)
        => Nearest(Character.GetAllCharacters().Where(c => c && c.name.StartsWith(name, StringComparison.OrdinalIgnoreCase)))
           ?? throw new InvalidOperationException("no character called " + name);

    private static string Clip(GameObject go)
    {
        var anim = go.GetComponent("DinoAnimator");
        return anim == null ? "" : (string)anim.GetType().GetProperty("Current").GetValue(anim);
    }

    private static string MaterialName(GameObject go)
    {
        var r = go.GetComponentInChildren<SkinnedMeshRenderer>();
        return r != null && r.sharedMaterial != null ? r.sharedMaterial.name : "none";
    }

    private static void Status(Player player)
    {
        float day = EnvMan.instance.GetDayFraction();
        Console.WriteLine("[status] time of day " + day.ToString("F3") + (EnvMan.IsNight() ? " night" : " day") + (EnvMan.IsWet() ? ", rain" : ", dry"));
        var effects = player.GetSEMan().Effects.Select(e => e.Key.m_name + " " + e.Value.ToString("F0") + " s").ToList();
        Console.WriteLine("[status] player at " + player.transform.position.ToString("F1") + ", effects: " + (effects.Count == 0 ? "none" : string.Join(", ", effects))
                          + ", stats: " + string.Join(", ", Game.instance.m_stats.Select(s => s.Key + " " + s.Value)));
        var dinos = Dinos().ToList();
        if (dinos.Count == 0) Console.WriteLine("[status] no dino yet");
        foreach (var d in dinos)
        {
            var view = d.GetComponent<ZNetView>();
            Console.WriteLine("[status] " + d.name + " at " + d.transform.position.ToString("F1") + " clip " + Clip(d.gameObject)
                              + " material " + MaterialName(d.gameObject) + " health " + d.GetHealth() + " owner " + view.GetZDO().GetOwner()
                              + (view.IsOwner() ? " (local)" : " (peer copy)"));
        }
    }

    // What the joined peer sees of its copies: a changed clip or material is printed.
    private static void WatchPeer()
    {
        foreach (var copy in World.PeerCopies)
        {
            if (!copy) continue;
            string clip = "clip " + Clip(copy), mat = "material " + MaterialName(copy);
            Seen.TryGetValue(copy, out var was);
            if (was != null && was.StartsWith(clip + "|") && was.EndsWith("|" + mat)) continue;
            if (was == null || !was.StartsWith(clip + "|")) Console.WriteLine("[peer] " + copy.name + " " + clip);
            if (was == null || !was.EndsWith("|" + mat)) Console.WriteLine("[peer] " + copy.name + " " + mat);
            Seen[copy] = clip + "|" + mat;
        }
    }
}
