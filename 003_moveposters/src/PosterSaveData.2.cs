/*
 * Saves and loads each poster slot's position, rotation and a moved flag under three ES3 keys in
 * the current save file. Only the server writes. Loading returns false, with zero vectors, unless
 * the moved flag exists and is true.
 */
using Unity.Netcode;

using UnityEngine;

namespace moveposters
{
    /// <summary>
    /// Persists poster transforms in the game's ES3 save file.
    /// </summary>
    internal static class PosterSaveData
    {
        private const string Prefix = "MovePosters";

        private static string SaveFileName
        {
            get
            {
                return GameNetworkManager.Instance.currentSaveFileName;
            }
        }

        private static string PositionKey(int posterIndex)
        {
            // Keys are numbered from 1: slot index 0 gives "MovePosters_Poster1_Position".
            return $"{Prefix}_Poster{posterIndex + 1}_Position";
        }

        private static string RotationKey(int posterIndex)
        {
            return $"{Prefix}_Poster{posterIndex + 1}_Rotation";
        }

        private static string MovedKey(int posterIndex)
        {
            return $"{Prefix}_Poster{posterIndex + 1}_Moved";
        }

        public static void SavePoster(int posterIndex, Vector3 position, Vector3 rotation)
        {
            // Clients and a missing NetworkManager return without writing anything.
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
            {
                return;
            }

            if (GameNetworkManager.Instance == null)
            {
                return;
            }

            ES3.Save(PositionKey(posterIndex), position, SaveFileName);
            ES3.Save(RotationKey(posterIndex), rotation, SaveFileName);
            // LoadPoster treats this flag alone as proof that saved data exists for the slot.
            ES3.Save(MovedKey(posterIndex), true, SaveFileName);

            Plugin.LogInfo(
                $"Saved Poster {posterIndex + 1}: " +
                $"position={position}, " +
                $"rotation={rotation}");
        }

        public static bool LoadPoster(int posterIndex, out Vector3 position, out Vector3 rotation)
        {
            position = Vector3.zero;
            rotation = Vector3.zero;

            if (GameNetworkManager.Instance == null)
            {
                return false;
            }

            string saveFileName = SaveFileName;
            // A missing flag means the slot was never saved, so the zero outputs are returned with
            // false.
            if (!ES3.KeyExists(MovedKey(posterIndex), saveFileName))
            {
                return false;
            }

            bool moved = ES3.Load(MovedKey(posterIndex), saveFileName, false);
            if (!moved)
            {
                return false;
            }

            // Even when the flag is true, a missing position or rotation key falls back to
            // Vector3.zero.
            position = ES3.Load(PositionKey(posterIndex), saveFileName, Vector3.zero);
            rotation = ES3.Load(RotationKey(posterIndex), saveFileName, Vector3.zero);

            Plugin.LogInfo(
                $"Loaded Poster {posterIndex + 1}: " +
                $"position={position}, " +
                $"rotation={rotation}");

            return true;
        }
    }
}
