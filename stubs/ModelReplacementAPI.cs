// Stand-in for the ModelReplacementAPI mod (meow.ModelReplacementAPI): a skin on a player is a
// BodyReplacementBase on the player's object, listed in allBodies. Its small work is done for
// real: each frame it shows the skin's first-person view model on the local player, and once the
// player has a dead body it makes the skin's dead body from its model.
using System.Collections.Generic;
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;

namespace ModelReplacement
{
    [BepInPlugin("meow.ModelReplacementAPI", "ModelReplacementAPI", "2.4.16")]
    public class ModelReplacementAPI : BaseUnityPlugin { }

    /// <summary>Decides what the local player sees of the skin; holds the view model too.</summary>
    public class ViewStateManager : MonoBehaviour
    {
        private GameObject replacementViewModel;

        public GameObject ViewModel => replacementViewModel;

        internal void SetViewModel(GameObject viewModel) => replacementViewModel = viewModel;
    }

    public class BodyReplacementBase : MonoBehaviour
    {
        public static List<BodyReplacementBase> allBodies = new List<BodyReplacementBase>();

        /// <summary>The skin's third-person model, its first-person arms, and its dead body.</summary>
        public GameObject replacementModel;
        public GameObject replacementViewModel;
        public GameObject replacementDeadBody;
        public ViewStateManager viewState;

        public PlayerControllerB controller { get; private set; }

        private void Awake()
        {
            controller = GetComponent<PlayerControllerB>();
            viewState = gameObject.AddComponent<ViewStateManager>();
            allBodies.Add(this);
        }

        /// <summary>The skin's models; the view model is handed to the view state too.</summary>
        public void SetModels(GameObject model, GameObject viewModel)
        {
            replacementModel = model;
            replacementViewModel = viewModel;
            viewState.SetViewModel(viewModel);
        }

        private void LateUpdate()
        {
            var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (replacementViewModel != null && controller == local && !replacementViewModel.activeSelf) replacementViewModel.SetActive(true);
            if (controller != null && controller.deadBody != null && replacementDeadBody == null && replacementModel != null)
            {
                replacementDeadBody = Instantiate(replacementModel);
                replacementDeadBody.transform.SetPositionAndRotation(controller.deadBody.transform.position, controller.deadBody.transform.rotation);
            }
        }

        private void OnDestroy()
        {
            allBodies.Remove(this);
            if (replacementDeadBody != null) Destroy(replacementDeadBody);
        }
    }
}
