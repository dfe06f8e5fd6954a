/*
 * Builds the dino's visuals and sounds at runtime from an AssetDef and plays them. Build needs
 * Asset, and optionally DonorMaterial and DonorMixer, set first. It creates a bone hierarchy, a
 * skinned mesh with matching bindposes, a textured material, a DinoAnimator driver and two 3D
 * audio sources. Each frame, Update plays a footstep when the walk or run loop phase crosses a
 * contact point. On clients that do not own the object, Update also polls a ZDO counter so that a
 * sound started by the owner plays there too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace DinoValheim
{
    public class DinoRig : MonoBehaviour
    {
        public Transform Root;
        public DinoAnimator Driver;
        public AudioSource Audio;
        public AudioSource StepAudio;
        public AssetDef Asset;
        public Material DonorMaterial;
        public DinoPlugin.AudioMixerGroupHolder DonorMixer;

        /// <summary>
        /// Per-instance clip lists; the static caches below hold the clips from the latest Build,
        /// so Start can refill lists that are empty.
        /// </summary>
        public readonly List<AudioClip> Clips = new List<AudioClip>();
        public readonly List<AudioClip> StepClips = new List<AudioClip>();
        private static List<AudioClip> _audioCache;
        private static List<AudioClip> _stepCache;
        private const float StepVolume = 0.55f;
        /// <summary>
        /// A value of -1 means no previous phase sample, so the next sample only seeds it and
        /// cannot trigger a step.
        /// </summary>
        private float _lastPhase = -1f;

        /// <summary>
        /// ZDO key of a counter that the owner increments for each random sound; other clients
        /// compare it with _lastSoundSeq.
        /// </summary>
        private const string SoundKey = "dv_snd";
        private ZNetView _nview;
        private int _lastSoundSeq;
        private bool _soundSynced;
        private float _nextSoundPoll;

        /// <summary>
        /// Requires Asset.mesh to be present and clears it at the end, so Build runs once per
        /// AssetDef.
        /// </summary>
        public void Build()
        {
            var bones = Asset.bones;
            int characterLayer = LayerMask.NameToLayer("character");

            var visual = new GameObject("Visual");
            visual.transform.SetParent(transform, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            visual.transform.localScale = Vector3.one;

            var skeleton = new GameObject("DinoArmature");
            skeleton.transform.SetParent(visual.transform, false);
            skeleton.transform.localPosition = Vector3.zero;
            skeleton.transform.localRotation = Quaternion.identity;
            skeleton.transform.localScale = Vector3.one;

            var byName = new Dictionary<string, Transform>();
            var boneXforms = new Transform[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                var b = bones[i];
                var t = new GameObject(b.name).transform;
                // Bones must be listed parent before child, because each parent is looked up by
                // name among bones already created; a repeated name makes later children attach to
                // the last bone with that name.
                t.SetParent(b.parent >= 0 ? byName[bones[b.parent].name] : skeleton.transform, false);
                t.localPosition = new Vector3(b.pos[0], b.pos[1], b.pos[2]);
                t.localRotation = new Quaternion(b.quat[0], b.quat[1], b.quat[2], b.quat[3]);
                t.localScale = Vector3.one;
                byName[b.name] = t;
                boneXforms[i] = t;
            }

            var m = Asset.mesh;
            int n = m.verts.Length;
            var verts = new Vector3[n];
            var norms = new Vector3[n];
            var uvs = new Vector2[n];
            var weights = new BoneWeight[n];
            var colours = new Color32[n];
            for (int i = 0; i < n; i++)
            {
                verts[i] = new Vector3(m.verts[i][0], m.verts[i][1], m.verts[i][2]);
                norms[i] = new Vector3(m.normals[i][0], m.normals[i][1], m.normals[i][2]);
                uvs[i] = new Vector2(m.uvs[i][0], m.uvs[i][1]);
                var wt = m.weights[i];
                var bw = new BoneWeight();
                // Weights arrive as flat index/weight pairs, and up to four pairs are read; e.g.
                // [3, 0.7, 5, 0.3] gives bone 3 at 0.7 and bone 5 at 0.3. A missing or shorter
                // array leaves a default BoneWeight.
                if (wt != null && wt.Length >= 2)
                {
                    bw.boneIndex0 = (int)wt[0]; bw.weight0 = wt[1];
                    if (wt.Length >= 4) { bw.boneIndex1 = (int)wt[2]; bw.weight1 = wt[3]; }
                    if (wt.Length >= 6) { bw.boneIndex2 = (int)wt[4]; bw.weight2 = wt[5]; }
                    if (wt.Length >= 8) { bw.boneIndex3 = (int)wt[6]; bw.weight3 = wt[7]; }
                }
                weights[i] = bw;
                colours[i] = new Color32(255, 255, 255, 255);
            }

            var mesh = new Mesh { name = "DinoMesh" };
            mesh.vertices = verts;
            mesh.normals = norms;
            mesh.uv = uvs;
            mesh.boneWeights = weights;
            // Bindposes come from the same bone data as the transforms above, so the rest pose
            // shows the mesh undeformed.
            mesh.bindposes = BuildBindposes(bones);
            mesh.triangles = m.tris;
            mesh.colors32 = colours;
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();

            var pngBytes = DinoAssets.ReadResource("DinoValheim.assets.dinotexture.png");
            // LoadImage replaces the 2x2 placeholder size with the PNG's own size; mipmaps are
            // enabled, and the last argument makes the texture linear rather than sRGB.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, false);
            ImageConversion.LoadImage(tex, pngBytes);
            tex.wrapMode = TextureWrapMode.Repeat;

            Material mat = null;
            // A copy of the donor material is preferred; otherwise the first of three shaders
            // found is used, and if none exists the renderer gets no material.
            if (DonorMaterial != null) mat = new Material(DonorMaterial);
            else
            {
                var sh = Shader.Find("Standard");
                if (sh == null) sh = Shader.Find("Custom/Lit");
                if (sh == null) sh = Shader.Find("Unlit/Texture");
                if (sh != null) mat = new Material(sh);
            }
            if (mat != null)
            {
                mat.name = "BabyDinoMat";
                // Each float, colour and vector property is reset to its shader default so values
                // inherited from the donor do not carry over. Vectors go through SetVector, since
                // SetColor would convert them as colours in linear colour space.
                int propCount = mat.shader.GetPropertyCount();
                for (int i = 0; i < propCount; i++)
                {
                    var pt = mat.shader.GetPropertyType(i);
                    var pn = mat.shader.GetPropertyName(i);
                    if (pt == UnityEngine.Rendering.ShaderPropertyType.Float || pt == UnityEngine.Rendering.ShaderPropertyType.Range)
                        mat.SetFloat(pn, mat.shader.GetPropertyDefaultFloatValue(i));
                    else if (pt == UnityEngine.Rendering.ShaderPropertyType.Color)
                        mat.SetColor(pn, mat.shader.GetPropertyDefaultVectorValue(i));
                    else if (pt == UnityEngine.Rendering.ShaderPropertyType.Vector)
                        mat.SetVector(pn, mat.shader.GetPropertyDefaultVectorValue(i));
                }
                // Assigning mainTexture binds the texture to the shader's main property; the loops
                // then find which property that is and clear every other texture slot, so textures
                // inherited from the donor do not apply.
                mat.mainTexture = tex;

                string atlasProp = null;
                var texProps = mat.GetTexturePropertyNames();
                foreach (var tp in texProps)
                    if (mat.GetTexture(tp) == tex) { atlasProp = tp; break; }
                foreach (var tp in texProps)
                    if (tp != atlasProp && mat.HasProperty(tp)) mat.SetTexture(tp, null);

                if (DinoPlugin.Log != null)
                {
                    var names = new System.Text.StringBuilder();
                    for (int i = 0; i < propCount; i++) names.Append(mat.shader.GetPropertyName(i)).Append(',');
                    DinoPlugin.Log.LogDebug("dino material props: " + names + " shader=" + mat.shader.name);
                    foreach (var pn in new[] { "_Value", "_Saturation", "_Hue", "_Cutoff" })
                        if (mat.HasProperty(pn)) DinoPlugin.Log.LogDebug("dino tint " + pn + "=" + mat.GetFloat(pn));
                }

                // These overrides run after the reset and the logging, so they take precedence
                // over the shader defaults.
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
                if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.15f);
                if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
                if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);
                if (mat.HasProperty("_EmissionMap")) mat.SetTexture("_EmissionMap", null);
            }
            else
            {
                DinoPlugin.Log.LogError("no usable shader found for dino material");
            }

            var smr = visual.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = boneXforms;
            smr.rootBone = skeleton.transform;
            if (mat != null) smr.sharedMaterial = mat;

            var bounds = mesh.bounds;
            // The bounds are enlarged by 60% so that limbs reaching past the rest-pose mesh are
            // not culled, since updateWhenOffscreen is off and the bounds are never recomputed.
            bounds.size *= 1.6f;
            smr.localBounds = bounds;
            smr.updateWhenOffscreen = false;

            Driver = gameObject.AddComponent<DinoAnimator>();
            Driver.Initialise(Asset, boneXforms);

            Root = skeleton.transform;

            Audio = ConfigureSource(gameObject.AddComponent<AudioSource>());
            StepAudio = ConfigureSource(gameObject.AddComponent<AudioSource>());
            StepAudio.volume = StepVolume;
            // The static caches are replaced on each Build, so they hold only the latest rig's
            // clips.
            _audioCache = new List<AudioClip>();
            LoadClips(DinoAssets.SoundResourceNames(), Clips, _audioCache);
            _stepCache = new List<AudioClip>();
            LoadClips(DinoAssets.StepResourceNames(), StepClips, _stepCache);

            if (characterLayer >= 0) SetLayerRecursive(visual, characterLayer);

            // Dropping the parsed mesh arrays after upload frees them; the Unity mesh keeps its
            // own data.
            Asset.mesh = null;
        }

        private AudioSource ConfigureSource(AudioSource src)
        {
            src.playOnAwake = false;
            // Fully 3D sound that fades linearly from full volume at 2 m to silence at 40 m, with
            // no Doppler or reverb zone effect.
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.maxDistance = 40f;
            src.minDistance = 2f;
            src.reverbZoneMix = 0f;
            src.dopplerLevel = 0f;
            if (DonorMixer != null) src.outputAudioMixerGroup = DonorMixer.Group;
            return src;
        }

        private static void LoadClips(IEnumerable<string> resources, List<AudioClip> into, List<AudioClip> cache)
        {
            foreach (var resource in resources)
            {
                try
                {
                    var clip = WavDecoder.Decode(DinoAssets.ReadResource(resource), Path.GetFileNameWithoutExtension(resource));
                    if (clip != null) { into.Add(clip); cache.Add(clip); }
                }
                catch (Exception e) { DinoPlugin.Log.LogWarning("sound decode failed " + resource + ": " + e.Message); }
            }
        }

        private static void SetLayerRecursive(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform t in go.transform) SetLayerRecursive(t.gameObject, layer);
        }

        private void Start()
        {
            DinoGuard.Stage("DinoRig.Start");
            if (Clips.Count == 0 && _audioCache != null && _audioCache.Count > 0) Clips.AddRange(_audioCache);
            if (StepClips.Count == 0 && _stepCache != null && _stepCache.Count > 0) StepClips.AddRange(_stepCache);
        }

        private static Matrix4x4[] BuildBindposes(BoneDef[] bones)
        {
            var world = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                var b = bones[i];
                var local = Matrix4x4.TRS(new Vector3(b.pos[0], b.pos[1], b.pos[2]),
                                          new Quaternion(b.quat[0], b.quat[1], b.quat[2], b.quat[3]),
                                          Vector3.one);
                // Each bone's local matrix is composed with its parent's, which relies on parents
                // preceding children; the inverse of each resulting rest matrix is that bone's
                // bindpose.
                world[i] = b.parent >= 0 ? world[b.parent] * local : local;
            }
            var bind = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++) bind[i] = world[i].inverse;
            return bind;
        }

        public void PlayLoop(string name, float fade = DinoAnimator.DefaultFade) { if (Driver != null) Driver.Play(name, true, fade); }
        public void PlayOnce(string name, float fade = 0.20f) { if (Driver != null) Driver.Play(name, false, fade); }

        public void PlayRandomSound()
        {
            if (Audio == null || Clips.Count == 0) return;
            PlayLocalSound();

            var view = NView;
            // Only the owner bumps the ZDO counter; e.g. moving it from 4 to 5 lets every other
            // client's Update see the change and play its own random clip.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            var zdo = view.GetZDO();
            if (zdo != null) zdo.Set(SoundKey, zdo.GetInt(SoundKey, 0) + 1);
        }

        private void PlayLocalSound()
        {
            if (Audio == null || Clips.Count == 0) return;
            Audio.pitch = DinoPlugin.SoundPitch.Value * UnityEngine.Random.Range(0.95f, 1.05f);
            // Stop cuts off the previous one-shot on this source, so repeated calls do not
            // overlap.
            Audio.Stop();
            Audio.PlayOneShot(Clips[UnityEngine.Random.Range(0, Clips.Count)]);
        }

        /// <summary>
        /// Loop phases, as fractions of one cycle, at which a foot lands in each animation.
        /// </summary>
        private static readonly float[] WalkContacts = { 0.275f, 0.725f };
        private static readonly float[] RunContacts = { 0.25f, 0.75f };

        private void TickSteps()
        {
            if (Driver == null) { _lastPhase = -1f; return; }
            float[] contacts = Driver.Current == "walk" ? WalkContacts : Driver.Current == "run" ? RunContacts : null;
            float raw = contacts == null ? -1f : Driver.LoopPhase;
            if (raw < 0f) { _lastPhase = -1f; return; }

            float prev = _lastPhase;
            _lastPhase = raw;
            // A phase that goes down means the loop wrapped; that sample only updates _lastPhase,
            // so a contact crossed during the wrap plays no step. E.g. prev 0.70 and raw 0.74
            // crosses 0.725 in walk and plays one step.
            if (prev < 0f || raw < prev) return;

            for (int i = 0; i < contacts.Length; i++)
            {
                // At most one step plays per frame, even if a long frame crosses both contacts.
                if (prev < contacts[i] && raw >= contacts[i]) { PlayStepSound(); return; }
            }
        }

        private void PlayStepSound()
        {
            if (StepAudio == null || StepClips.Count == 0) return;
            StepAudio.pitch = DinoPlugin.SoundPitch.Value * UnityEngine.Random.Range(0.90f, 1.10f);
            StepAudio.PlayOneShot(StepClips[UnityEngine.Random.Range(0, StepClips.Count)]);
        }

        private ZNetView NView => _nview != null ? _nview : (_nview = GetComponent<ZNetView>());

        private void Update()
        {
            TickSteps();
            if (Time.time < _nextSoundPoll) return;
            var view = NView;
            // The owner skips polling because it already played the sound locally; other clients
            // poll every 0.25 s.
            if (view == null || !view.IsValid() || view.IsOwner()) return;
            _nextSoundPoll = Time.time + 0.25f;
            var zdo = view.GetZDO();
            if (zdo == null) return;
            int seq = zdo.GetInt(SoundKey, 0);
            // The first read only records the current counter, so a client that joins later does
            // not replay an earlier sound.
            if (!_soundSynced) { _soundSynced = true; _lastSoundSeq = seq; return; }
            if (seq == _lastSoundSeq) return;
            _lastSoundSeq = seq;
            PlayLocalSound();
        }
    }
}
