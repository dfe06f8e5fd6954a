/*
 * Plays baked keyframe animation on a creature's bones and keeps the clip in step across networked
 * peers. DinoAssets deserialises the embedded JSON asset, and Initialise stores it in a static
 * field that every animator shares. Bones are looked up by name under the armature. Play samples
 * keyframes by linear and spherical interpolation and eases in from the pose captured when the
 * clip changed. The owner writes the clip name, loop flag and a rising sequence number to the ZDO;
 * other peers poll it every 0.2 s and switch when the sequence changes.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using Newtonsoft.Json;
using UnityEngine;

namespace DinoValheim
{

// Keyframe assets, embedded as JSON resources.
[System.Serializable]
public class BoneDef { public string name; public int parent; public float[] pos; public float[] quat; }
[System.Serializable]
public class ClipDef { public string name; public int start; public int end; public float fps; public float[][][] frames; }
[System.Serializable]
public class AssetDef { public MetaDef meta; public BoneDef[] bones; public MeshDef mesh; public ClipDef[] clips; }
[System.Serializable]
public class MetaDef { public float fps; public int fur_from; }
[System.Serializable]
public class MeshDef { public float[][] verts; public float[][] normals; public float[][] uvs;
                       public float[][] weights; public int[] tris; }

/// <summary>
/// Plays baked keyframe clips on a dino's bones. The owner writes the current clip
/// to the creature's ZDO; other peers poll it and follow.
/// </summary>
public class DinoAnimator : MonoBehaviour
{
    public Transform[] Bones;                      // bone-table order
    /// <summary>
    /// Because this is static, each Initialise call replaces the asset for every DinoAnimator at
    /// once.
    /// </summary>
    private static AssetDef _sharedAsset;           // shared by every dino

    public bool HasAsset => _sharedAsset != null && Bones != null;
    public string Current => _clip != null ? _clip.name : "";

    public void Initialise(AssetDef asset, Transform[] bones)
    {
        _sharedAsset = asset;
        Bones        = bones;
    }

    /// Resolves bones by name from the armature, independent of child order.
    /// Re-resolves until the bone array matches the asset.
    private void EnsureBones()
    {
        var asset = _sharedAsset;
        if (asset == null) return;
        // Resolution is skipped once the bone count matches the asset and the first slot is
        // filled; a null first slot triggers a new lookup on a later call.
        if (Bones != null && Bones.Length == asset.bones.Length && Bones[0] != null) return;
        var armature = transform.Find("Visual/DinoArmature");
        if (armature == null)
        {
            if (!_loggedBones) { _loggedBones = true; DinoPlugin.Log.LogError("[anim] armature not found"); }
            return;
        }
        var byName = new Dictionary<string, Transform>();
        // Inactive children are included too; if two transforms share a name, the one visited
        // later wins.
        foreach (Transform t in armature.GetComponentsInChildren<Transform>(true))
            byName[t.name] = t;
        var arr = new Transform[asset.bones.Length];
        int found = 0;
        for (int i = 0; i < arr.Length; i++)
        {
            if (byName.TryGetValue(asset.bones[i].name, out var t)) { arr[i] = t; found++; }
        }
        // Bones that were not found stay null; StartFade and Apply skip null slots.
        Bones = arr;
        if (found != arr.Length)
            DinoPlugin.Log.LogWarning($"[anim] resolved {found}/{arr.Length} bones on {name}");
    }

    private void Start()
    {
        DinoGuard.Stage("DinoAnimator.Start");
        EnsureBones();
    }

    private ClipDef _clip;
    private float _time;
    private bool _loop;
    private bool _playing;
    private float _fps = 30f;
    /// <summary>
    /// Starts at -1, so the first poll reads the ZDO even when its sequence is still the default 0.
    /// </summary>
    private int _lastSeq = -1;

    private void LateUpdate()
    {
        if (_sharedAsset == null) return;
        // Without a valid net view the creature counts as owner, so it plays locally and never
        // polls.
        if (!IsOwner) PollRemote();
        if (!_playing || _clip == null) return;
        EnsureBones();
        if (Bones == null) return;
        int frames = _clip.frames.Length;
        if (frames < 2) return;
        // Duration example: 31 frames at 30 fps gives (31 - 1) / 30 = 1 s, so the last frame lands
        // exactly at the end.
        float dur = (frames - 1) / _fps;
        _time += Time.deltaTime;
        if (_time >= dur)
        {
            // Looping subtracts whole durations: at 2.3 s with a 1 s clip, time becomes 0.3 s, so
            // a long frame hitch cannot push time past the clip. A one-shot clip instead clamps to
            // its final frame and stops, and that final pose is still applied below.
            if (_loop) _time -= dur * Mathf.Floor(_time / dur);
            else { _time = dur; _playing = false; }
        }
        Apply(_time, true);
    }

    // Transition sampling — records the current pose, then eases into the new
    // clip over `fade` seconds.
    public const float DefaultFade = 0.15f;
    private Vector3[] _fromPos;
    private Quaternion[] _fromRot;
    private float _fadeLeft;
    private float _fadeTotal;

    /// True when `name` is the current clip and it is playing.
    public bool IsPlaying(string name) { return _playing && _clip != null && _clip.name == name; }
    /// 0..1 through the current clip's loop, or -1 when nothing is playing.
    public float LoopPhase
    {
        get
        {
            if (!_playing || _clip == null || _clip.frames.Length < 2) return -1f;
            float dur = (_clip.frames.Length - 1) / _fps;
            // Repeat keeps the phase in [0, 1), so a time exactly at the end reads as 0.
            return dur > 0f && _fps > 0f ? Mathf.Repeat(_time / dur, 1f) : -1f;
        }
    }

    public void Play(string name, bool loop, float fade = DefaultFade)
    {
        DinoLog.DebugEvery("play:" + name, 2f, "anim: " + name + " loop=" + loop + " fade=" + fade);
        if (_sharedAsset == null) return;
        EnsureBones();
        if (Bones == null) return;
        // If the same clip is already playing, only the loop flag changes: there is no restart, no
        // fade and no ZDO push. If that clip has stopped, it restarts from frame 0 with a fade.
        if (_clip != null && _clip.name == name)
        {
            if (_playing)
            {
                _loop = loop;
                return;
            }
            _loop = loop; _time = 0f; _playing = true;
            StartFade(fade);
            Apply(0f, false);
            PushState(name, loop);
            return;
        }
        ClipDef cd = null;
        for (int i = 0; i < _sharedAsset.clips.Length; i++)
            if (_sharedAsset.clips[i].name == name) { cd = _sharedAsset.clips[i]; break; }
        if (cd == null) { DinoPlugin.Log.LogWarning($"[anim] no clip named '{name}'"); return; }
        StartFade(fade);
        // The frame rate falls back to 30 when the clip gives zero or a negative value.
        _clip = cd; _fps = cd.fps > 0f ? cd.fps : 30f; _time = 0f; _loop = loop; _playing = true;
        Apply(0f, false);
        PushState(name, loop);
    }

    private void StartFade(float fade)
    {
        // A fade of zero or less turns blending off, so Apply snaps straight to the clip.
        if (Bones == null || fade <= 0f) { _fadeLeft = 0f; return; }
        if (_fromPos == null || _fromPos.Length != Bones.Length)
        {
            _fromPos = new Vector3[Bones.Length];
            _fromRot = new Quaternion[Bones.Length];
        }
        for (int b = 0; b < Bones.Length; b++)
            if (Bones[b] != null) { _fromPos[b] = Bones[b].localPosition; _fromRot[b] = Bones[b].localRotation; }
        _fadeTotal = fade; _fadeLeft = fade;
    }

    private void Apply(float seconds, bool advanceFade)
    {
        int frames = _clip.frames.Length;
        float f = seconds * _fps;
        // Example: at 0.5 s and 30 fps, f is 15, i0 is 15, i1 is 16 and t is 0. At the end, i1 is
        // clamped to the last frame.
        int i0 = Mathf.Clamp(Mathf.FloorToInt(f), 0, frames - 1);
        int i1 = Mathf.Min(i0 + 1, frames - 1);
        float t = Mathf.Clamp01(f - i0);
        // The fade only advances on per-frame updates, not on the initial sample.
        float k = 1f;
        if (_fadeLeft > 0f)
        {
            if (advanceFade) _fadeLeft -= Time.deltaTime;
            k = _fadeTotal > 0f ? Mathf.Clamp01(1f - _fadeLeft / _fadeTotal) : 1f;
            // Smoothstep eases both ends of the blend: k = 0.25 becomes 0.15625, while 0.5 stays
            // 0.5.
            k = k * k * (3f - 2f * k);
        }
        var ka = _clip.frames[i0];
        var kb = _clip.frames[i1];
        // Bones past the shortest of the bone array and the two frame rows are left untouched.
        int n = Mathf.Min(Bones.Length, Mathf.Min(ka.Length, kb.Length));
        for (int b = 0; b < n; b++)
        {
            var bone = Bones[b];
            if (bone == null) continue;
            var a = ka[b]; var c = kb[b];
            Vector3 p = Vector3.Lerp(new Vector3(a[0], a[1], a[2]), new Vector3(c[0], c[1], c[2]), t);
            Quaternion q = Quaternion.Slerp(new Quaternion(a[3], a[4], a[5], a[6]),
                                            new Quaternion(c[3], c[4], c[5], c[6]), t);
            // When k reaches 1 the stored pose is ignored; _fadeLeft then stays at or below zero,
            // so later frames skip the fade block.
            if (k < 1f && _fromPos != null && b < _fromPos.Length)
            {
                p = Vector3.Lerp(_fromPos[b], p, k);
                q = Quaternion.Slerp(_fromRot[b], q, k);
            }
            bone.localPosition = p;
            bone.localRotation = q;
        }
    }

    private const string ClipKey = "dv_clip";
    private const string LoopKey = "dv_loop";
    private const string SeqKey = "dv_seq";

    private ZNetView _nview;
    private float _nextPoll;
    private bool _loggedBones;

    private ZNetView NView { get { if (_nview == null) _nview = GetComponent<ZNetView>(); return _nview; } }
    private bool IsOwner { get { var n = NView; return n == null || !n.IsValid() ? true : n.IsOwner(); } }

    private void PushState(string name, bool loop)
    {
        var nv = NView;
        if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
        var zdo = nv.GetZDO();
        if (zdo == null) return;
        zdo.Set(ClipKey, name);
        zdo.Set(LoopKey, loop);
        // The sequence is raised on every push, so peers notice it even when the clip and loop
        // flag are unchanged.
        zdo.Set(SeqKey, zdo.GetInt(SeqKey, 0) + 1);
    }

    private void PollRemote()
    {
        var nv = NView;
        if (nv == null || !nv.IsValid()) return;
        if (Time.time < _nextPoll) return;
        // Polling runs at most five times a second, so a peer may start a new clip up to 0.2 s
        // late.
        _nextPoll = Time.time + 0.2f;
        var zdo = nv.GetZDO();
        if (zdo == null) return;
        int seq = zdo.GetInt(SeqKey, 0);
        if (seq == _lastSeq) return;
        _lastSeq = seq;
        string want = zdo.GetString(ClipKey, "");
        if (string.IsNullOrEmpty(want)) return;
        // A missing loop flag is treated as looping.
        bool loop = zdo.GetBool(LoopKey, true);
        // A peer already on this clip only updates the loop flag and restarts it, without a fade,
        // if it had stopped.
        if (_clip != null && _clip.name == want) { _loop = loop; if (!_playing) { _time = 0f; _playing = true; } return; }
        for (int i = 0; i < _sharedAsset.clips.Length; i++)
            if (_sharedAsset.clips[i].name == want)
            {
                // There is no immediate sample here; the new clip's first pose is applied later in
                // the same LateUpdate. A clip name not found in the asset is ignored without a
                // warning.
                StartFade(DefaultFade);
                _clip = _sharedAsset.clips[i];
                _fps = _clip.fps > 0f ? _clip.fps : 30f;
                _time = 0f; _loop = loop; _playing = true;
                break;
            }
    }
}

/// <summary>
/// Reads resources embedded in the plugin assembly by their manifest names.
/// </summary>
public static class DinoAssets
{
    public static AssetDef Load()
    {
        DinoGuard.Stage("asset: load");
        // The JSON is deserialised directly from the resource stream, without reading the whole
        // text into a string first.
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("DinoValheim.assets.dino_asset.json"))
        using (var sr = new StreamReader(s))
        using (var jr = new Newtonsoft.Json.JsonTextReader(sr))
            return new Newtonsoft.Json.JsonSerializer().Deserialize<AssetDef>(jr);
    }

    public static byte[] ReadResource(string name)
    {
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        using (var ms = new MemoryStream())
        { s.CopyTo(ms); return ms.ToArray(); }
    }

    /// Names of the embedded voice wav resources.
    public static IEnumerable<string> SoundResourceNames()
    {
        return ResourceNames("DinoValheim.assets.sounds_wav.");
    }

    /// Names of the embedded footstep wav resources.
    public static IEnumerable<string> StepResourceNames()
    {
        return ResourceNames("DinoValheim.assets.sounds_step.");
    }

    private static IEnumerable<string> ResourceNames(string prefix)
    {
        var asm = Assembly.GetExecutingAssembly();
        // The iterator is lazy, so the manifest is scanned again each time the result is
        // enumerated.
        foreach (string n in asm.GetManifestResourceNames())
            if (n.StartsWith(prefix) && n.EndsWith(".wav")) yield return n;
    }
}

}
