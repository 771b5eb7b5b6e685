/*
 * Saves and reads, per poster, whether it is stored and where it was moved, using ES3 keys in the
 * game's current save file. Keys are built from a fixed prefix and the poster's one-based number.
 * Writes happen only on the server. Reads work on any peer once GameNetworkManager exists, and
 * give false and zero vectors when keys are absent.
 */
using Unity.Netcode;
using UnityEngine;

namespace moveposters
{
    internal static class PosterSaveData
    {
        private const string Prefix = "MovePosters";
        private static string SaveFileName => GameNetworkManager.Instance.currentSaveFileName;
        /// <summary>
        /// The index is shifted by one, so poster index 0 uses the key
        /// "MovePosters_Poster1_Position".
        /// </summary>
        private static string PositionKey(int posterIndex) => $"{Prefix}_Poster{posterIndex + 1}_Position";
        private static string RotationKey(int posterIndex) => $"{Prefix}_Poster{posterIndex + 1}_Rotation";
        private static string MovedKey(int posterIndex) => $"{Prefix}_Poster{posterIndex + 1}_Moved";
        // Per poster, not per game.
        private static string StoredKey(int posterIndex) => $"{Prefix}_Poster{posterIndex + 1}_Stored";

        // Only the server writes the save file.
        public static void SaveStored(int posterIndex, bool stored)
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
            if (GameNetworkManager.Instance == null) return;
            ES3.Save(StoredKey(posterIndex), stored, SaveFileName);
        }

        public static bool LoadStored(int posterIndex)
        {
            // There is no save file name before the game's network manager exists.
            if (GameNetworkManager.Instance == null) return false;
            // Read once so the existence check and the load use the same file name.
            string saveFileName = SaveFileName;
            if (!ES3.KeyExists(StoredKey(posterIndex), saveFileName)) return false;
            return ES3.Load(StoredKey(posterIndex), saveFileName, false);
        }

        public static void SavePoster(int posterIndex, Vector3 position, Vector3 rotation)
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
            if (GameNetworkManager.Instance == null) return;

            ES3.Save(PositionKey(posterIndex), position, SaveFileName);
            ES3.Save(RotationKey(posterIndex), rotation, SaveFileName);
            // The Moved flag written last is what LoadPoster checks first; without it the saved
            // vectors are never read.
            ES3.Save(MovedKey(posterIndex), true, SaveFileName);
        }
        public static bool LoadPoster(int posterIndex, out Vector3 position, out Vector3 rotation)
        {
            // Both outs are set before any early return, as C# requires.
            position = Vector3.zero;
            rotation = Vector3.zero;

            if (GameNetworkManager.Instance == null) return false;
            string saveFileName = SaveFileName;

            // A poster with no Moved key, or a false one, returns false with zero vectors.
            if (!ES3.KeyExists(MovedKey(posterIndex), saveFileName)) return false;
            if (!ES3.Load(MovedKey(posterIndex), saveFileName, false)) return false;

            position = ES3.Load(PositionKey(posterIndex), saveFileName, Vector3.zero);
            rotation = ES3.Load(RotationKey(posterIndex), saveFileName, Vector3.zero);
            return true;
        }
    }
}
