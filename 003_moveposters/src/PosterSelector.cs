/*
 * Tracks which registered poster the player is aiming at and lets the player pick it up, slide it
 * along surfaces and turn it. CheckSelection picks the nearest poster whose plane the view ray
 * crosses inside its mesh bounds. TryMoveSelectedPoster toggles a move mode locked to that poster.
 * UpdateMovingPoster must then be called each frame with a camera to place the poster where the
 * camera ray hits. Rotation input is ignored outside move mode, and SubscribeToRotate must be
 * called to create it.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace moveposters
{
    internal static class PosterSelector
    {
        private static InputAction _rotateAction;
        private static bool _isMoving;
        /// <summary>
        /// Captured when a move starts and kept fixed, even if the selection changes during the
        /// move.
        /// </summary>
        private static GameObject _movingPoster;
        private static GameObject _selectedPoster;
        public static GameObject SelectedPoster
        {
            get
            {
                return _selectedPoster;
            }
        }

        public static void CheckSelection(PlayerControllerB player)
        {
            if (player == null)
            {
                return;
            }

            Camera camera =
                player.gameplayCamera;

            if (camera == null || !camera.enabled)
            {
                return;
            }

            Ray ray =
                new Ray(
                    camera.transform.position,
                    camera.transform.forward);

            GameObject closestPoster =
                null;

            float closestDistance =
                float.MaxValue;

            // The nearest intersection wins. Destroyed or inactive posters are skipped.
            foreach (GameObject poster in PosterFeature.AllPosters)
            {
                if (poster == null ||
                    !poster.activeInHierarchy)
                {
                    continue;
                }

                if (TryIntersectPoster(
                        ray,
                        poster,
                        out float distance))
                {
                    if (distance < closestDistance)
                    {
                        closestDistance =
                            distance;

                        closestPoster =
                            poster;
                    }
                }
            }

            // A miss on every poster passes null and clears the selection.
            SetSelectedPoster(
                closestPoster);
        }

        private static void SetSelectedPoster(
            GameObject poster)
        {
            // Re-selecting the same poster returns early, so the log only records changes.
            if (_selectedPoster == poster)
            {
                return;
            }

            _selectedPoster =
                poster;

            if (_selectedPoster != null)
            {
                Plugin.LogInfo(
                    $"Selected poster: " +
                    $"{_selectedPoster.name}");
            }
            else
            {
                Plugin.LogInfo(
                    $"Selected poster: NONE");
            }
        }

        /// <summary>
        /// Intersects the ray with the plane through the mesh bounds centre whose normal is the
        /// poster's forward axis. It then accepts the hit only if that point, moved into local
        /// space, falls inside slightly enlarged mesh bounds.
        /// </summary>
        private static bool TryIntersectPoster(
            Ray ray,
            GameObject poster,
            out float distance)
        {
            distance = 0f;

            MeshFilter meshFilter =
                poster.GetComponent<MeshFilter>();

            if (meshFilter == null ||
                meshFilter.sharedMesh == null)
            {
                return false;
            }

            Mesh mesh =
                meshFilter.sharedMesh;

            Bounds bounds =
                mesh.bounds;

            Transform transform =
                poster.transform;

            Vector3 normal =
                transform.forward;

            float denominator =
                Vector3.Dot(
                    ray.direction,
                    normal);

            // A ray nearly parallel to the plane gives a denominator close to zero and no usable
            // hit.
            if (Mathf.Abs(denominator) < 0.0001f)
            {
                return false;
            }

            Vector3 worldCenter =
                transform.TransformPoint(
                    bounds.center);

            Vector3 difference =
                worldCenter - ray.origin;

            float numerator =
                Vector3.Dot(
                    difference,
                    normal);

            // Unity's Ray normalizes its direction, so t is the distance in world units. For
            // example, with the camera at the origin looking along +z at a poster centred at z = 3
            // facing -z, the result is -3 / -1, so t = 3.
            float t =
                numerator / denominator;

            // A negative t puts the plane behind the camera.
            if (t < 0f)
            {
                return false;
            }

            Vector3 hitPoint =
                ray.GetPoint(t);

            Vector3 localHit =
                transform.InverseTransformPoint(
                    hitPoint);

            Bounds expanded =
                bounds;

            // Adds 0.05 to the size on each axis (0.025 per face) in local units, so hits just
            // past the edge, and the flat mesh's near-zero depth, still pass.
            expanded.Expand(
                0.05f);

            if (!expanded.Contains(localHit))
            {
                return false;
            }

            distance = t;

            return true;
        }

        #region Interaction

        public static void TryMoveSelectedPoster()
        {
            // A second call always ends the move and clears the locked poster, whatever is
            // currently selected.
            if (_isMoving)
            {
                if (_movingPoster != null)
                {
                    Plugin.LogInfo(
                        $"Stopped moving poster: " +
                        $"{_movingPoster.name}");
                }
                else
                {
                    Plugin.LogInfo(
                        $"Stopped moving poster: NONE");
                }

                _isMoving = false;
                _movingPoster = null;

                return;
            }

            if (_selectedPoster == null)
            {
                return;
            }

            _movingPoster =
                _selectedPoster;

            _isMoving = true;

            Plugin.LogInfo(
                $"Started moving poster: " +
                $"{_movingPoster.name}");
        }

        public static void UpdateMovingPoster(Camera camera)
        {
            if (!_isMoving ||
                _movingPoster == null)
            {
                return;
            }

            BoxCollider collider =
                _movingPoster.GetComponent<BoxCollider>();

            if (collider == null)
            {
                return;
            }

            // The poster's own collider is switched off so the ray cannot hit the poster itself.
            // The finally block restores its previous state even on a miss or an exception.
            bool wasEnabled =
                collider.enabled;

            collider.enabled = false;

            try
            {
                Ray ray =
                    new Ray(
                        camera.transform.position,
                        camera.transform.forward);

                // Limited to 20 units, the given layer mask and non-trigger colliders. On a miss,
                // the poster stays where it was.
                if (!Physics.Raycast(
                        ray,
                        out RaycastHit hit,
                        20f,
                        2305,
                        QueryTriggerInteraction.Ignore))
                {
                    return;
                }

                const float posterThickness = 0.01f;

                // For example, a collider of size x = 1 and z = 0.2 gives (0.1 + 0.5) / 20 = 0.03.
                // Adding 0.01 makes the poster sit 0.04 units out along the hit normal.
                float cubeProtrusion =
                    ((collider.size.z * 0.5f) +
                    (collider.size.x * 0.5f)) / 20f;

                float surfaceOffset =
                    cubeProtrusion +
                    posterThickness;

                Vector3 newPosition =
                    hit.point +
                    (hit.normal * surfaceOffset);

                _movingPoster.transform.position =
                    newPosition;
            }
            finally
            {
                collider.enabled = wasEnabled;
            }
        }

        public static void SubscribeToRotate()
        {
            // The action is created and enabled only once, and later calls do nothing.
            if (_rotateAction != null)
            {
                return;
            }

            _rotateAction =
                new InputAction(
                    "MovePosterRotate",
                    InputActionType.Button,
                    "<Keyboard>/r");

            _rotateAction.performed +=
                OnRotatePerformed;

            _rotateAction.Enable();

            Plugin.LogInfo(
                "Subscribed to poster rotation input.");
        }

        private static void OnRotatePerformed(
            InputAction.CallbackContext context)
        {
            if (!_isMoving ||
                _movingPoster == null)
            {
                return;
            }

            Transform transform =
                _movingPoster.transform;

            // Each press turns the poster 15 degrees around world up, so 24 presses make a full
            // turn.
            transform.Rotate(
                Vector3.up,
                15f,
                Space.World);
        }

        #endregion
    }
}
