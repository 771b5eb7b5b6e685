/*
 * Holds one poster's metadata record: a name key, a 32-byte hash, its size, an extension code and
 * pixel dimensions.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using UnityEngine.Networking;
using UnityEngine;
using Unity.Netcode;
using GameNetcodeStuff;

namespace moveposters
{
    internal sealed class PosterContentEntry
    {
        public ulong NameKey;
        public byte[] Hash = new byte[32];
        public long Size;
        public byte Ext;
        public int Width;
        public int Height;

        /// <summary>
        /// Recomputed on every read, so it reflects later writes into Hash.
        /// </summary>
        public string HashHex => PosterNet.ToHex(Hash);
    }
}
