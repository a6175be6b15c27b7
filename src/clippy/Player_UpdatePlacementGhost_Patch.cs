using HarmonyLib;
using UnityEngine;

namespace Clippy
{
    /// <summary>
    /// Patches Player.UpdatePlacementGhost to gate the m_clipGround and m_clipEverything
    /// flags on the placement ghost based on the AutoClipEnabled config.
    ///
    /// When enabled, both flags are forced to true before every ghost update, so the
    /// ghost uses the direct raycast-based clip path instead of the collider fallback.
    /// When disabled, the flags are restored to the source prefab's authored values.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    public static class Player_UpdatePlacementGhost_Patch
    {
        // Field reference for Player.m_placementGhost.
        private static readonly AccessTools.FieldRef<Player, GameObject> _ghostRef =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

        // Prefab defaults cache. When AutoClipEnabled=false we restore the
        // source prefab's authored m_clipGround / m_clipEverything instead of leaving
        // whatever true value a previous frame set. Lazy-cached per ghost name.
        private static readonly System.Collections.Generic.Dictionary<string, (bool ground, bool everything)> _prefabDefaults =
            new System.Collections.Generic.Dictionary<string, (bool, bool)>();

        /// <summary>
        /// This runs before every ghost update, so a runtime toggle reaches the current ghost on
        /// the next frame without rebuilding it.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(Player __instance)
        {
            // The ghost is null when nothing is selected for placement, and the prefix then leaves
            // everything alone.
            GameObject ghost = _ghostRef(__instance);
            if (ghost == null) return;

            Piece piece = ghost.GetComponent<Piece>();
            if (piece == null) return;

            if (ClippyPlugin.AutoClipEnabled.Value)
            {
                piece.m_clipGround = true;
                piece.m_clipEverything = true;
            }
            else
            {
                // Look up the prefab and use its authored values. If the prefab lookup
                // fails, both flags fall back to false.
                (bool ground, bool everything) = GetPrefabDefaults(ghost.name);
                piece.m_clipGround = ground;
                piece.m_clipEverything = everything;
            }
        }

        /// <summary>
        /// The key is the ghost's name, so the lookup only finds a prefab when that name matches
        /// the registered prefab name.
        /// </summary>
        private static (bool ground, bool everything) GetPrefabDefaults(string prefabName)
        {
            if (_prefabDefaults.TryGetValue(prefabName, out (bool, bool) cached))
                return cached;

            (bool ground, bool everything) result = (false, false);
            ZNetScene scene = ZNetScene.instance;
            // If the scene is missing or the prefab has no Piece, (false, false) is cached
            // permanently for that name, and later calls never look it up again.
            if (scene != null)
            {
                GameObject source = scene.GetPrefab(prefabName);
                if (source != null)
                {
                    Piece p = source.GetComponent<Piece>();
                    if (p != null)
                    {
                        result = (p.m_clipGround, p.m_clipEverything);
                    }
                }
            }

            // Both hits and misses are stored, so each name costs at most one prefab lookup for
            // the rest of the session.
            _prefabDefaults[prefabName] = result;
            return result;
        }
    }
}
