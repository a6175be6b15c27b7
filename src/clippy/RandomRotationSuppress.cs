namespace Clippy
{
    /// <summary>
    /// Small internal static helper shared by the RandomPieceRotation patch and
    /// the Player suppression wrappers.
    /// </summary>
    internal static class RandomRotationSuppress
    {
        /// <summary>
        /// Active player-placement depth. Nonzero only while we're inside
        /// Player.PlacePiece or Player.SetupPlacementGhost — naturally-spawned
        /// vegetation path never increments this.
        /// </summary>
        public static int Depth;
    }
}
