using UnityEngine;

namespace DinoValheim
{
    /// Effects that make being wet read as wet.
    ///
    /// Once he has been in the water he drips: while he is out of it, a small
    /// burst of his own water effects falls from under his belly every half
    /// second. A shake-off throws one larger burst and dries him; so does
    /// half a minute out of the water.
    public class DinoWetFx : MonoBehaviour
    {
        private const float DripInterval = 0.5f;
        private const float DripScale = 0.15f;
        private const float ShakeScale = 0.5f;
        private const float DrySeconds = 30f;
        private const float BurstLife = 1f;

        private Character character;
        private DinoAnimator anim;
        private bool wet;
        private float leftWaterAt;
        private float nextDrip;

        private void Awake()
        {
            character = GetComponent<Character>();
            anim = GetComponent<DinoAnimator>();
        }

        private void Update()
        {
            if (character == null) return;
            if (character.InWater())
            {
                wet = true;
                leftWaterAt = Time.time;
                return;
            }
            if (!wet) return;

            if (anim != null && anim.Current == "shake off")
            {
                Burst(ShakeScale);
                wet = false;
                return;
            }
            if (Time.time - leftWaterAt >= DrySeconds)
            {
                wet = false;
                return;
            }
            if (Time.time < nextDrip) return;
            nextDrip = Time.time + DripInterval;
            Burst(DripScale);
        }

        // A burst of his own water effects under his belly, left where it fell and gone after a
        // second.
        private void Burst(float scale)
        {
            var effects = character.m_waterEffects;
            if (effects == null || !effects.HasEffects()) return;
            Vector3 belly = transform.position + Vector3.up * 0.3f;
            foreach (var g in effects.Create(belly, Quaternion.identity, null, scale))
                if (g != null) Destroy(g, BurstLife);
        }
    }
}
