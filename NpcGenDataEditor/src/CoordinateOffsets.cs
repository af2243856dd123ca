namespace NpcGenDataEditor
{
    public struct CoordinateOffsets
    {
        /// <summary>
        /// Holds the pointer offsets into the structure so it can be found dynamically.
        /// </summary>
        public long[] baseChain;
        /// <summary>
        /// Each offset is relative to the structure found through baseChain; X, Y, Z read position
        /// values, dir fields read direction.
        /// </summary>
        public int posX;
        public int posY;
        public int posZ;
        public int dirX;
        public int dirY;
        public int dirZ;
    }
}
