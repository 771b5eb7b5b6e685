/*
 * Plain record of one poster's NameKey, Size, Ext, Width, Height and 32-byte Hash, with the Hash
 * also readable as hex.
 */
namespace moveposters
{
    internal sealed class PosterContentEntry
    {
        public ulong NameKey;
        public long Size;
        public byte Ext;
        public int Width;
        public int Height;
        public byte[] Hash = new byte[32];
        public string HashHex => PosterNet.ToHex(Hash);
    }
}
