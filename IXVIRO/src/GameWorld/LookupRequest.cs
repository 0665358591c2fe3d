using System;

namespace IXVIRO.GameWorld
{
    // Object for requesting a parse on the Look Up Thread
    public struct LookupRequest
    {
        /// <summary>
        /// Work item for the lookup thread. The fields are public so the request can be copied
        /// cheaply as a struct.
        /// </summary>
        public WorldMapChunk chunk;
        /// <summary>
        /// Priority and size are bytes, so both are capped at 255.
        /// </summary>
        public byte priority, size;
        public bool mark_only;

        public ushort x, y;
        public int offset;
    }
}
