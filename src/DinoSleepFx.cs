using System;
using BepInEx.Configuration;
using UnityEngine;

namespace DinoValheim
{
    /// Effects that make sleep read as sleep.
    ///
    /// The eyes close and stay shut while the sleep clips play, and a z
    /// drifts up from the head while the dino sleeps. Awake, the eyes
    /// blink now and then.
    ///
    /// Closed eyes are albedo, not geometry: a copy of the dino's own
    /// texture has the eye whites painted over in the surrounding teal,
    /// with a dark crease across each eye, and the renderer swaps to that
    /// material while the eyes are shut.
    ///
    /// It runs in Update so the open/closed pose follows whatever clip the
    /// animator is playing on this client.
    public class DinoSleepFx : MonoBehaviour
    {
        // ---------------------------------------------------------------
        // eyes
        // ---------------------------------------------------------------

        private SkinnedMeshRenderer smr;
        private Material openMaterial;
        private bool eyesResolved;
        /// <summary>
        /// Tracks which material is on the renderer; starts false to match it at resolve.
        /// </summary>
        private bool eyesClosed;

        // ---------------------------------------------------------------
        // blinking (awake)
        // ---------------------------------------------------------------

        private const float BlinkSeconds = 0.12f;

        private float nextBlink;
        private float blinkUntil;

        /// <summary>
        /// Shared by all dinos and built from the first dino's material.
        /// </summary>
        private static Material closedMaterial;
        private static bool eyesTried;

        // ---------------------------------------------------------------
        // zzz
        // ---------------------------------------------------------------

        private DinoAnimator anim;
        private Transform head;

        private const float ZzzInterval = 1.7f;
        private const float ZzzLife = 2.6f;
        private const int ZzzSize = 64;

        /// <summary>
        /// 0 means the next sleeping frame spawns a z at once.
        /// </summary>
        private float nextZzz;

        private static Texture2D zzzTexture;
        private static Material zzzMaterial;
        private static bool materialSearched;

        private void Awake()
        {
            DinoGuard.Stage("DinoSleepFx.Awake");
            anim = GetComponent<DinoAnimator>();
        }

        private void Update()
        {
            UpdateEyes();
            UpdateZzz();
        }

        // ---------------------------------------------------------------
        // the z
        // ---------------------------------------------------------------

        private void UpdateZzz()
        {
            if (anim == null || !anim.IsPlaying("sleep"))
            {
                // Rearm so the next snooze puts the z up right away
                // instead of a drift already under way.
                nextZzz = 0f;
                return;
            }

            if (Time.time < nextZzz) return;
            // One z every 1.7 s, each living 2.6 s, so at most two are in the air at once.
            nextZzz = Time.time + ZzzInterval;
            SpawnZ();
        }

        // ---------------------------------------------------------------
        // eyes
        // ---------------------------------------------------------------

        private void UpdateEyes()
        {
            // Turning the option off mid-sleep puts the open material back.
            if (!DinoPlugin.ClosedEyes.Value)
            {
                SetLids(false);
                return;
            }

            if (!eyesResolved) ResolveEyes();
            if (smr == null || closedMaterial == null || openMaterial == null) return;

            // With no animator the clip is empty, so the dino counts as awake and may blink.
            string clip = anim != null ? anim.Current : "";
            // Both sleep clips shut the eyes, but the z only rises during "sleep".
            bool asleep = clip == "sleep" || clip == "sleep down";
            bool blinking;

            if (asleep)
            {
                // Clearing the clock means waking starts a fresh gap instead of blinking at once.
                nextBlink = 0f;
                blinkUntil = 0f;
                blinking = false;
            }
            else
            {
                blinking = BlinkDue();
            }

            SetLids(asleep | blinking);
        }

        /// Swap between the open material and the one that shows the eyes
        /// shut.
        private void SetLids(bool closed)
        {
            if (smr == null || openMaterial == null) return;
            if (closed && closedMaterial == null) return;
            // Skips reassigning the material every frame when nothing changed.
            if (closed == eyesClosed) return;

            eyesClosed = closed;
            smr.sharedMaterial = closed ? closedMaterial : openMaterial;
        }

        /// True when this awake moment is a blink.
        ///
        /// A blink is drawn by swapping to the shut texture for a few
        /// frames. Random.Range is the engine's, so each client blinks on
        /// its own schedule.
        private bool BlinkDue()
        {
            var cfg = DinoPlugin.BlinkingEnabled;
            if (cfg == null || !cfg.Value) return false;

            float now = Time.time;
            // nextBlink 0 means the clock is not running yet.
            if (nextBlink <= 0f)
            {
                // First awake moment: start the clock, do not blink yet.
                nextBlink = now + NextBlinkGap();
                return false;
            }

            // The gap is at least 0.2 s and a blink lasts 0.12 s, so blinks never merge.
            if (now >= nextBlink)
            {
                blinkUntil = now + BlinkSeconds;
                nextBlink = now + NextBlinkGap();
            }

            return now < blinkUntil;
        }

        /// Seconds to the next blink, from the player's range.
        ///
        /// An inverted range clamps up to the low end, and both ends are
        /// floored at 0.2 seconds so a hand-edited near-zero value cannot
        /// make the dino blink every frame.
        private static float NextBlinkGap()
        {
            float lo = DinoPlugin.BlinkIntervalSecondsMin.Value;
            float hi = DinoPlugin.BlinkIntervalSecondsMax.Value;
            if (hi < lo) hi = lo;

            return UnityEngine.Random.Range(Mathf.Max(0.2f, lo), Mathf.Max(0.2f, hi));
        }

        private void ResolveEyes()
        {
            // Set first so a missing renderer or material is looked up once, not every frame.
            eyesResolved = true;

            Transform visual = transform.Find("Visual");
            smr = visual != null ? visual.GetComponent<SkinnedMeshRenderer>() : null;
            if (smr == null)
            {
                DinoPlugin.Log.LogWarning("[sleep] no SkinnedMeshRenderer on Visual, eyes stay open");
                return;
            }

            // Captured before any swap, while eyesClosed is still false, so this is the open
            // material.
            openMaterial = smr.sharedMaterial;
            if (openMaterial == null)
            {
                DinoPlugin.Log.LogWarning("[sleep] dino has no material, eyes stay open");
                return;
            }

            // Built once and shared by every dino.
            if (!eyesTried)
            {
                // Set before building so a failure is not retried for each dino. closedMaterial
                // then stays null, and every dino keeps its eyes open.
                eyesTried = true;
                closedMaterial = BuildClosedMaterial(openMaterial);
            }

            if (closedMaterial == null && eyesTried)
                DinoPlugin.Log.LogWarning("[sleep] closed-eye texture failed, eyes stay open");
        }

        /// Paint closed lids over a copy of the albedo, one eye at a time.
        private static Material BuildClosedMaterial(Material basis)
        {
            try
            {
                // The eye boxes are texel positions in this image, so they only match this
                // albedo's layout.
                byte[] data = DinoAssets.ReadResource("DinoValheim.assets.dinotexture.png");
                if (data == null || data.Length == 0)
                {
                    DinoPlugin.Log.LogWarning("[sleep] albedo resource missing, eyes stay open");
                    return null;
                }

                Texture2D src = new Texture2D(2, 2, TextureFormat.RGBA32, true, false);
                if (!ImageConversion.LoadImage(src, data))
                {
                    UnityEngine.Object.Destroy(src);
                    DinoPlugin.Log.LogWarning("[sleep] could not decode the albedo, eyes stay open");
                    return null;
                }

                int w = src.width, h = src.height;
                Color32[] px = src.GetPixels32();    // bottom-up; GetPx/SetPx flip the rows
                if (px == null || px.Length != w * h)
                {
                    UnityEngine.Object.Destroy(src);
                    DinoPlugin.Log.LogWarning("[sleep] albedo not readable, eyes stay open");
                    return null;
                }

                int painted = PaintEye(px, w, h, EyeRight);
                painted += PaintEye(px, w, h, EyeLeft);

                src.SetPixels32(px);
                src.wrapMode = TextureWrapMode.Repeat;
                src.filterMode = FilterMode.Bilinear;
                src.Apply(true, false);

                Material m = new Material(basis);
                m.name = "BabyDinoMatSleep";
                m.mainTexture = src;

                DinoGuard.Stage("sleepfx: eye albedo built");
                DinoPlugin.Log.LogInfo("[sleep] closed-eye albedo built: " + painted.ToString() + " px painted");
                return m;
            }
            catch (Exception e)
            {
                DinoPlugin.Log.LogWarning("[sleep] closed-eye albedo failed: " + e.Message);
                return null;
            }
        }

        /// One eye: find the white of the eye inside `box`, take the teal
        /// round it as the lid colour, paint the eye (and a small margin
        /// round it) in that colour, shaded darker towards the bottom, and
        /// draw a dark crease across it. `box` is {xMin, yMin, xMax, yMax}
        /// in texels, y counted down from the top of the texture. Returns
        /// the number of pixels it painted.
        private static int PaintEye(Color32[] px, int w, int h, int[] box)
        {
            int pad = 6;
            // The box is widened by 6 texels and clamped to the texture. A box wholly outside it
            // leaves the loops empty and paints nothing.
            int xMin = Mathf.Max(0, box[0] - pad), yMin = Mathf.Max(0, box[1] - pad);
            int xMax = Mathf.Min(w - 1, box[2] + pad), yMax = Mathf.Min(h - 1, box[3] + pad);

            int minX = int.MaxValue, maxX = int.MinValue, minY = int.MaxValue, maxY = int.MinValue;
            for (int y = yMin; y <= yMax; y++)
                for (int x = xMin; x <= xMax; x++)
                {
                    Color32 c = GetPx(px, w, h, x, y);
                    // White means every channel above 175. If nothing in the padded box passes,
                    // the eye is left untouched.
                    if (c.r <= 175 || c.g <= 175 || c.b <= 175) continue;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            if (minX > maxX) return 0;

            float cx = (minX + maxX) * 0.5f, cy = (minY + maxY) * 0.5f;
            // The +1 keeps a one-texel white from giving a zero radius. With minX 170 and maxX
            // 190, cx = 180 and rx = 11.
            float rx = (maxX - minX) * 0.5f + 1f, ry = (maxY - minY) * 0.5f + 1f;

            // the lid colour is the average teal in a ring just outside
            // the white ellipse
            double r0 = 0, g0 = 0, b0 = 0;
            int n = 0;
            for (int y = yMin; y <= yMax; y++)
                for (int x = xMin; x <= xMax; x++)
                {
                    // The ring is taken on an ellipse 1.4 times the white's radii, between 0.98
                    // and 1.3 of it. With rx = 11 that is about 15 to 20 texels out from cx.
                    float nx = (x - cx) / (rx * 1.4f), ny = (y - cy) / (ry * 1.4f);
                    float d = Mathf.Sqrt(nx * nx + ny * ny);
                    if (d < 0.98f || d > 1.3f) continue;
                    Color32 c = GetPx(px, w, h, x, y);
                    // A pixel counts as teal only when green beats both red and blue by more than
                    // 10.
                    if (c.g <= c.r + 10 || c.g <= c.b + 10) continue;   // teal only
                    r0 += c.r; g0 += c.g; b0 += c.b; n++;
                }
            // With no teal found the eye is left unpainted and counts 0; the material is still
            // built from whatever the other eye got.
            if (n == 0) return 0;
            // The integer cast truncates the average.
            int baseR = (int)(r0 / n), baseG = (int)(g0 / n), baseB = (int)(b0 / n);

            int painted = 0;
            for (int y = yMin; y <= yMax; y++)
                for (int x = xMin; x <= xMax; x++)
                {
                    float nx = (x - cx) / rx, ny = (y - cy) / ry;
                    bool inWhite = nx * nx + ny * ny <= 1f;
                    // Margin ellipse, 3 texels wider than the white on each axis.
                    float tx = (x - cx) / (rx + 3f), ty = (y - cy) / (ry + 3f);
                    bool inTip = tx * tx + ty * ty <= 1f;   // margin round the eye
                    if (!inWhite && !inTip) continue;

                    Color32 src = GetPx(px, w, h, x, y);
                    int mix = src.r + src.g + src.b;
                    // in the margin, leave the dark outline pixels alone
                    if (!inWhite && mix < 170) continue;

                    // Position down the white, 0 at its top edge and 1 at its bottom, since y
                    // counts down. Only the upper half is scaled: by 0.78 at the top edge, easing
                    // quadratically to 1 at the middle. At topPos 0.25, e = 0.5 and v = 0.945.
                    float topPos = (y - (cy - ry)) / Mathf.Max(1f, 2f * ry);
                    float v = 1f;
                    if (topPos < 0.5f)
                    {
                        float e = 1f - topPos / 0.5f;
                        v = 1f - 0.22f * e * e;
                    }

                    float r = baseR * v, g = baseG * v, b = baseB * v;

                    // The crease: a single arch across the middle of the
                    // eye, thicker towards the edges. Every term is even
                    // in nx, so both eyes come out mirrored.
                    if (Mathf.Abs(nx) <= 0.72f)
                    {
                        // Crease centre row. At nx = 0 it sits 0.8 texel below cy. At nx = 0.5 it
                        // is cy + 0.8 - 0.45 + 0.07, so about cy + 0.42, which lifts the arch's
                        // sides.
                        float bd = cy + 0.8f - 1.8f * nx * nx + 4.5f * Mathf.Pow(nx, 6f);
                        float w2 = 1.9f - 0.8f * Mathf.Abs(nx);
                        float dy = Mathf.Abs(y - bd);
                        // Full crease colour within w2 * 0.5 - 0.7 rows of bd, fading to none at
                        // w2 * 0.5 + 0.3. At the centre w2 = 1.9, so rows within 0.25 are solid
                        // and the crease is gone by 1.25.
                        float l = Mathf.Clamp01(w2 * 0.5f + 0.3f - dy);
                        if (l > 0f)
                        {
                            r = r * (1f - l) + CreaseColour.r * l;
                            g = g * (1f - l) + CreaseColour.g * l;
                            b = b * (1f - l) + CreaseColour.b * l;
                        }
                    }

                    SetPx(px, w, h, x, y, new Color32(
                        (byte)Mathf.Clamp(r, 0, 255),
                        (byte)Mathf.Clamp(g, 0, 255),
                        (byte)Mathf.Clamp(b, 0, 255), 255));
                    painted++;
                }
            return painted;
        }

        // Search boxes for each eye's white, {xMin, yMin, xMax, yMax} from the top.
        private static readonly int[] EyeRight = { 162, 424, 199, 468 };
        private static readonly int[] EyeLeft = { 828, 937, 854, 980 };
        private static readonly Color32 CreaseColour = new Color32(40, 44, 30, 255);

        private static Color32 GetPx(Color32[] px, int w, int h, int x, int yTop)
        {
            // GetPixels32 rows run bottom-up, so a top-down y is flipped. With h = 1024, yTop =
            // 424 reads row 599, index 599 * w + x.
            return px[(h - 1 - yTop) * w + x];
        }

        private static void SetPx(Color32[] px, int w, int h, int x, int yTop, Color32 c)
        {
            px[(h - 1 - yTop) * w + x] = c;
        }

        // ---------------------------------------------------------------
        // zzz
        // ---------------------------------------------------------------

        private static Texture2D BuildTexture()
        {
            if (zzzTexture != null) return zzzTexture;

            var tex = new Texture2D(ZzzSize, ZzzSize, TextureFormat.RGBA32, false);
            tex.name = "DinoZzzTex";
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;

            var px = new Color32[ZzzSize * ZzzSize];
            // Transparent white, so bilinear edges fade towards white rather than black.
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 0);

            float size = ZzzSize;
            // 7.04 texels at 64.
            float th = 0.11f * size;

            // Rows count up from the bottom, so 0.78 is the top bar of the Z.
            Stroke(px, 0.17f * size, 0.78f * size, 0.83f * size, 0.78f * size, th);   // top
            Stroke(px, 0.83f * size, 0.78f * size, 0.17f * size, 0.22f * size, th);   // diagonal
            Stroke(px, 0.17f * size, 0.22f * size, 0.83f * size, 0.22f * size, th);   // bottom

            tex.SetPixels32(px);
            tex.Apply(false, false);
            zzzTexture = tex;
            return tex;
        }

        /// Anti-aliased round-ended stroke. Alpha ramps over half a texel.
        private static void Stroke(Color32[] px, float x0, float y0, float x1, float y1, float thick)
        {
            float r = thick * 0.5f;
            int paddedX0 = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(x0, x1) - r - 1f));
            int paddedX1 = Mathf.Min(ZzzSize - 1, Mathf.CeilToInt(Mathf.Max(x0, x1) + r + 1f));
            int paddedY0 = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(y0, y1) - r - 1f));
            int paddedY1 = Mathf.Min(ZzzSize - 1, Mathf.CeilToInt(Mathf.Max(y0, y1) + r + 1f));

            float dx = x1 - x0, dy = y1 - y0;
            float len2 = dx * dx + dy * dy;
            // A zero-length stroke would divide by zero below.
            if (len2 < 1e-6f) return;

            for (int y = paddedY0; y <= paddedY1; y++)
            {
                for (int x = paddedX0; x <= paddedX1; x++)
                {
                    // Projection onto the segment, clamped so the ends come out round.
                    float t = ((x - x0) * dx + (y - y0) * dy) / len2;
                    t = Mathf.Clamp01(t);
                    float cx = x0 + dx * t, cy = y0 + dy * t;
                    float dist = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                    if (dist > r + 1f) continue;
                    // Alpha is 1 up to r - 0.5 and 0 at r + 0.5. With r = 3.52 it is solid to 3.02
                    // and gone by 4.02.
                    float a = Mathf.Clamp01(r + 0.5f - dist);
                    int i = y * ZzzSize + x;
                    if ((px[i].a) >= a * 255f) continue;   // keep the stronger
                    px[i] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }
        }

        private static Material ResolveMaterial()
        {
            // Marked searched even on failure, so a missing material means no z for the rest of
            // the session.
            if (materialSearched) return zzzMaterial;
            materialSearched = true;

            // Borrow the heart effect's own particle material.
            Material basis = null;
            EffectList group = DinoLove.HeartEffect();
            if (group != null && group.m_effectPrefabs != null)
            {
                // The first prefab with any usable material wins.
                for (int i = 0; i < group.m_effectPrefabs.Length && basis == null; i++)
                {
                    GameObject prefab = group.m_effectPrefabs[i].m_prefab;
                    if (prefab == null) continue;
                    var pr = prefab.GetComponent<ParticleSystemRenderer>();
                    if (pr != null && pr.sharedMaterial != null) basis = pr.sharedMaterial;
                    if (basis == null)
                    {
                        var any = prefab.GetComponentInChildren<Renderer>(true);
                        if (any != null) basis = any.sharedMaterial;
                    }
                }
            }

            if (basis == null)
            {
                if (DinoPlugin.Log != null)
                    DinoPlugin.Log.LogWarning("[sleep] no particle material to borrow, no zzz while sleeping");
                return null;
            }

            var m = new Material(basis);
            m.name = "DinoZzzMat";
            m.mainTexture = BuildTexture();
            // draw it whatever tint or tiling the borrowed one carried
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", Color.white);
            if (m.HasProperty("_MainTex_ST")) m.SetVector("_MainTex_ST", new Vector4(1f, 1f, 0f, 0f));

            zzzMaterial = m;
            if (DinoPlugin.Log != null)
                DinoPlugin.Log.LogInfo("[sleep] zzz material from " + basis.name + " (" + basis.shader.name + ")");
            return m;
        }

        // ---------------------------------------------------------------
        // the particle burst
        // ---------------------------------------------------------------

        private void SpawnZ()
        {
            Material mat = ResolveMaterial();
            if (mat == null) return;

            var go = new GameObject("DinoZzz");
            go.transform.position = ZzzOrigin();

            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = false;
            main.duration = 0.4f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(ZzzLife);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.22f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.3f);
            main.startColor = Color.white;
            main.maxParticles = 2;
            main.gravityModifier = new ParticleSystem.MinMaxCurve(0f);
            // World space, so a z already risen stays put if the dino moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;

            var em = ps.emission;
            em.enabled = true;
            // No steady rate: the single burst is the only particle.
            em.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)1) });

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 14f;      // spread, barely: straight up
            shape.radius = 0.04f;
            // The cone points along +Z; turning it -90 about X aims it up +Y.
            shape.rotation = new Vector3(-90f, 0f, 0f);

            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // Fades in over the first 0.39 s, holds to 1.56 s, then fades out by 2.6 s.
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f),
                        new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);

            var sz = ps.sizeOverLifetime;
            sz.enabled = true;
            // Grows from 0.225 to 0.345 in size across its life.
            sz.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.EaseInOut(0f, 0.75f, 1f, 1.15f));

            var tex = ps.textureSheetAnimation;
            tex.enabled = false;

            var r = go.GetComponent<ParticleSystemRenderer>();
            if (r != null)
            {
                r.renderMode = ParticleSystemRenderMode.Billboard;
                r.sharedMaterial = mat;
                // Faces the camera.
                r.alignment = ParticleSystemRenderSpace.View;
            }

            ps.Play();

            // Longest particle gone, with headroom.
            UnityEngine.Object.Destroy(go, ZzzLife + 1f);
        }

        private Vector3 ZzzOrigin()
        {
            // Cached once found; while missing, the lookup is retried on each spawn.
            if (head == null)
            {
                Transform v = transform.Find("Visual/DinoArmature");
                if (v != null)
                    head = v.Find("spine/spine.006");
            }
            // Falls back to 0.55 above the root, then adds 0.18 and up to 0.1 of sideways jitter.
            Vector3 o = head != null ? head.position : transform.position + Vector3.up * 0.55f;
            // Just above the head, with a little sideways jitter.
            return o + Vector3.up * 0.18f
                     + new Vector3(UnityEngine.Random.Range(-0.1f, 0.1f), 0f,
                                   UnityEngine.Random.Range(-0.1f, 0.1f));
        }
    }
}
