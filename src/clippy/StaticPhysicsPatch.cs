using HarmonyLib;
using UnityEngine;

namespace Clippy
{
    /// <summary>
    /// Persists the "no elevation adjust" intent across zone reloads.
    ///
    /// Why this is needed: StaticPhysics periodically does a ground check and
    /// either pushes the piece up out of the ground (m_pushUp) or drops it down
    /// onto the terrain (m_fall). Disabling the component only lasts for the
    /// current session; when the zone reloads, Awake re-creates it with vanilla
    /// defaults.
    ///
    /// Fix: at Piece.SetCreator, write a ZDO bool flag, which is persisted with
    /// the piece. Then in the StaticPhysics.Awake postfix, read the flag and
    /// re-disable the component if present.
    ///
    /// When the key is missing (the default for naturally-spawned vegetation and
    /// pieces placed before this version of Clippy was active), the patch is a
    /// no-op and vanilla fall/pushUp behavior takes over.
    /// </summary>
    internal static class StaticPhysicsSuppressed
    {
        // GetStableHashCode is the game's own stable hash, used for ZDO keys.
        public static readonly int ZdoKeyHash = "clippy_no_static_physics".GetStableHashCode();
    }

    /// <summary>
    /// Marks ZDO state at placement time so it survives zone reloads.
    ///
    /// Hooks Piece.SetCreator. When the local player owns the piece's ZNetView,
    /// it sets the bool on the ZDO, then disables every StaticPhysics component
    /// on the piece in-place.
    /// </summary>
    [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
    public static class Piece_SetCreator_StaticPhysics_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(Piece __instance)
        {
            // When the setting is off, no flag is written, so pieces placed then keep vanilla fall
            // and push-up behavior even after a reload with the setting on.
            if (!ClippyPlugin.SuppressStaticPhysicsEnabled.Value) return;
            if (__instance == null) return;

            ZNetView zv = __instance.GetComponent<ZNetView>();
            // Only the owner writes to the ZDO; on other clients SetCreator changes nothing here,
            // and those clients rely on the Awake postfix after the flag syncs.
            if (zv == null || !zv.IsValid() || !zv.IsOwner()) return;

            ZDO zdo = zv.GetZDO();
            if (zdo == null) return;

            // The flag is written before the components are disabled, so it already exists even
            // for a piece with no StaticPhysics at all.
            zdo.Set(StaticPhysicsSuppressed.ZdoKeyHash, true);
            DisableStaticPhysicsTree(__instance.gameObject);
        }

        private static void DisableStaticPhysicsTree(GameObject root)
        {
            // Idempotent: Behaviour.enabled is set as an assignment, not a toggle.
            StaticPhysics[] arr = root.GetComponentsInChildren<StaticPhysics>(true);
            for (int i = 0; i < arr.Length; i++)
            {
                StaticPhysics sp = arr[i];
                if (sp == null) continue;
                sp.m_fall = false;
                sp.m_pushUp = false;
                sp.enabled = false;
            }
        }
    }

    /// <summary>
    /// The filter that survives zone reloads.
    ///
    /// When StaticPhysics.Awake runs and the parent ZNetView is valid, its ZDO
    /// is checked for the persisted bool; if set, the component is disabled
    /// and its fall / pushUp flags are cleared.
    ///
    /// This postfix also runs for naturally-spawned vegetation: those
    /// pieces have never been written to with the bool, so the GetBool returns
    /// false (the default) and we don't touch the component.
    /// </summary>
    [HarmonyPatch(typeof(StaticPhysics), "Awake")]
    public static class StaticPhysics_Awake_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(StaticPhysics __instance)
        {
            if (!ClippyPlugin.SuppressStaticPhysicsEnabled.Value) return;
            if (__instance == null) return;

            // GetComponentInParent also checks the component's own object, so a ZNetView on the
            // same GameObject or on any ancestor is found.
            ZNetView zv = __instance.GetComponentInParent<ZNetView>();
            if (zv == null || !zv.IsValid()) return;

            ZDO zdo = zv.GetZDO();
            if (zdo == null) return;

            // A missing key reads as false, so world-spawned objects and pieces placed without the
            // flag keep vanilla behavior.
            if (!zdo.GetBool(StaticPhysicsSuppressed.ZdoKeyHash, false)) return;

            // The two flags are cleared as well as disabling the component, so nothing that reads
            // them directly can move the piece.
            __instance.m_fall = false;
            __instance.m_pushUp = false;
            __instance.enabled = false;
        }
    }
}
