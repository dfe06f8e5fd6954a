/*
 * Harmony prefixes on the game's scene, spawn and combat code. One prefix periodically drops scene
 * instances whose view is destroyed or has no ZDO, and logs each one. Another records a breadcrumb
 * stage before each spawn. The other three stop any character registered in DinoRegistry from
 * being an enemy or taking damage.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DinoValheim
{
    [HarmonyPatch]
    public static class DinoPatches
    {
        /// <summary>
        /// Accessor to ZNetScene's private m_instances map; removals through it change the live
        /// dictionary.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");

        [HarmonyPatch(typeof(ZNetScene), "RemoveObjects"), HarmonyPrefix]
        private static void PurgeDeadInstances(ZNetScene __instance)
        {
            try
            {
                // Scans only one frame in sixty, e.g. frame 120 but not frame 121.
                if (Time.frameCount % 60 != 0) return;
                var instances = Instances(__instance);
                if (instances == null || instances.Count == 0) return;

                // Keys are gathered first and removed afterwards, because removing entries during
                // enumeration would throw; the list is allocated only once a dead entry appears.
                List<ZDO> dead = null;
                foreach (var kv in instances)
                {
                    var view = kv.Value;
                    // Catches a null reference, a destroyed Unity object, and a view that has lost
                    // its ZDO.
                    if (view == null || !view || view.GetZDO() == null)
                    {
                        (dead ?? (dead = new List<ZDO>())).Add(kv.Key);
                    }
                }
                if (dead == null) return;

                for (int i = 0; i < dead.Count; i++)
                {
                    var zdo = dead[i];
                    instances.Remove(zdo);
                    if (DinoPlugin.Log != null)
                        DinoPlugin.Log.LogWarning("[guard] dropped a dead ZNetScene instance that vanilla would have retried every frame: zdo "
                                                  + zdo.m_uid + " prefab " + PrefabName(zdo) + " owner " + zdo.GetOwner());
                }
            }
            catch { }
        }

        private static string PrefabName(ZDO zdo)
        {
            try
            {
                int hash = zdo.GetPrefab();
                var prefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(hash);
                // A prefab the scene does not know is reported by its numeric hash instead.
                return prefab == null ? "hash " + hash : prefab.name;
            }
            catch { return "?"; }
        }

        [HarmonyPatch(typeof(SpawnSystem), "Spawn"), HarmonyPrefix]
        private static void SpawnBreadcrumb(SpawnSystem.SpawnData critter)
        {
            try
            {
                if (critter == null || critter.m_prefab == null) return;
                var name = critter.m_prefab.name;
                DinoGuard.Stage("spawn: " + name);

                // The dino prefab passes a threshold of 0 to BeatIfStale, and every other prefab
                // passes 0.5.
                DinoGuard.BeatIfStale("spawn: " + name, name == DinoRegistry.PrefabName ? 0f : 0.5f);
            }
            catch { }
        }

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) }), HarmonyPrefix]
        private static bool NeverEnemy(Character a, Character b, ref bool __result)
        {
            // Returning true lets the original IsEnemy run; if either side is a dino, the result
            // is forced to false and the original is skipped.
            if (!DinoRegistry.IsDino(a) && !DinoRegistry.IsDino(b)) return true;
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Damage)), HarmonyPrefix]
        private static bool NoDamage(Character __instance) => !DinoRegistry.IsDino(__instance);

        [HarmonyPatch(typeof(Character), "RPC_Damage"), HarmonyPrefix]
        private static bool NoRpcDamage(Character __instance) => !DinoRegistry.IsDino(__instance);
    }
}
