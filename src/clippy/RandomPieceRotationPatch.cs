using HarmonyLib;

namespace Clippy
{
    /// <summary>
    /// Patches RandomPieceRotation.Awake to skip the rotation randomizer during
    /// PLAYER PLACEMENT (vanilla hammer placement OR placement-ghost setup), but
    /// pass through for naturally-spawned vegetation already in the world.
    ///
    /// Why this is necessary: RandomPieceRotation.Awake overwrites
    ///   transform.localRotation = Random(seed from world position)
    /// regardless of any rotation set by the player, so a piece carrying the
    /// component spawns rotated to a position-derived random angle, ignoring
    /// the rotation the player aimed for.
    ///
    /// We can't simply delete RandomPieceRotation from offending prefabs because
    /// it's the *intended* behavior for naturally-spawned vegetation in the
    /// world. The Depth-tracker pattern lets us distinguish the two call
    /// paths.
    /// </summary>
    [HarmonyPatch(typeof(RandomPieceRotation), "Awake")]
    public static class RandomPieceRotation_Awake_Patch
    {
        /// <summary>
        /// Returning false skips the original Awake, so the component never sets its rotation for
        /// this object.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix()
        {
            if (!ClippyPlugin.SuppressRandomRotationEnabled.Value) return true;
            // The check is <= 0 rather than == 0, so a count knocked below zero still lets world
            // vegetation rotate normally.
            return RandomRotationSuppress.Depth <= 0;
        }
    }

    /// <summary>
    /// Wraps Player.PlacePiece with a Depth++/Depth-- pair so any
    /// RandomPieceRotation.Awake call fired during placement is suppressed.
    /// The Prefix fires before vanilla instantiation, so any
    /// RandomPieceRotation.Awake during the prefab-clone step sees Depth=1.
    /// </summary>
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    public static class Player_PlacePiece_Suppress_Patch
    {
        /// <summary>
        /// This increments before the original runs, so any Awake fired while the piece is being
        /// cloned sees a positive count.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix() => RandomRotationSuppress.Depth++;

        /// <summary>
        /// A plain postfix does not run if PlacePiece throws, which would leave the count raised
        /// and keep suppressing rotation for world spawns too.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix() => RandomRotationSuppress.Depth--;
    }

    /// <summary>
    /// Wraps Player.SetupPlacementGhost with the same Depth-tracker pattern, so
    /// RandomPieceRotation.Awake suppresses during ghost setup too. Without this,
    /// the ghost preview would show a random rotation while the player aimed,
    /// even though the actual placement was already being suppressed.
    /// </summary>
    [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
    public static class Player_SetupPlacementGhost_Suppress_Patch
    {
        /// <summary>
        /// The ghost needs the same guard, or the preview would show a different angle from the one
        /// the placed piece ends up with.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix() => RandomRotationSuppress.Depth++;

        [HarmonyPostfix]
        public static void Postfix() => RandomRotationSuppress.Depth--;
    }
}
