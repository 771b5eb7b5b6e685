// Stand-in for the Unity engine's animation: Animator with its controller's parameters, layers
// and states, avatars and humanoid bones, and AnimationCurve. Plain: parameter values and the
// current state of each layer are stored; nothing is animated.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name = "";
        public AnimatorControllerParameterType type;
        public float defaultFloat;
        public int defaultInt;
        public bool defaultBool;

        public int nameHash => Animator.StringToHash(name);
    }

    /// <summary>
    /// A controller: its parameters, and per layer a name and the full-path hashes of its states
    /// (the first is the layer's default state).
    /// </summary>
    public class RuntimeAnimatorController : Object
    {
        public AnimatorControllerParameter[] parameters = Array.Empty<AnimatorControllerParameter>();
        public string[] layerNames = { "Base Layer" };
        public int[][] layerStates = { Array.Empty<int>() };
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; set; }
        public int shortNameHash { get; set; }
        public int tagHash { get; set; }
        public float normalizedTime { get; set; }
        public float length { get; set; }

        public bool IsName(string name) => Animator.StringToHash(name) == fullPathHash || Animator.StringToHash(name) == shortNameHash;

        public bool IsTag(string tag) => Animator.StringToHash(tag) == tagHash;
    }

    public class Avatar : Object
    {
        public bool isHuman { get; set; }
        public bool isValid => true;

        /// <summary>The humanoid bone mapping, by the names of the bone transforms under the animator.</summary>
        public Dictionary<HumanBodyBones, string> humanBones = new Dictionary<HumanBodyBones, string>();
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw, UpperChest = 54, LastBone = 55,
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();
        private AnimatorStateInfo[] current = Array.Empty<AnimatorStateInfo>();
        private RuntimeAnimatorController controller;

        public Avatar avatar { get; set; }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set
            {
                controller = value;
                values.Clear();
                current = (value?.layerStates ?? Array.Empty<int[]>())
                    .Select(states => new AnimatorStateInfo { fullPathHash = states.Length > 0 ? states[0] : 0 }).ToArray();
            }
        }

        public AnimatorControllerParameter[] parameters => controller?.parameters ?? Array.Empty<AnimatorControllerParameter>();
        public int parameterCount => parameters.Length;
        public int layerCount => current.Length;

        /// <summary>Unity's name hash (CRC-32 of the name).</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        private object Value(int id)
        {
            if (values.TryGetValue(id, out var v)) return v;
            var p = parameters.FirstOrDefault(x => x.nameHash == id);
            if (p == null) return null;
            return p.type switch
            {
                AnimatorControllerParameterType.Float => p.defaultFloat,
                AnimatorControllerParameterType.Int => p.defaultInt,
                _ => p.defaultBool,
            };
        }

        public bool GetBool(int id) => Value(id) is bool b && b;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public void SetBool(int id, bool value) => values[id] = value;
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public float GetFloat(int id) => Value(id) is float f ? f : 0f;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public void SetFloat(int id, float value) => values[id] = value;
        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public int GetInteger(int id) => Value(id) is int i ? i : 0;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public void SetInteger(int id, int value) => values[id] = value;
        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);
        public void SetTrigger(string name) => values[StringToHash(name)] = true;
        public void ResetTrigger(string name) => values.Remove(StringToHash(name));

        public string GetLayerName(int layerIndex) => controller != null && layerIndex < controller.layerNames.Length ? controller.layerNames[layerIndex] : "";

        public bool HasState(int layerIndex, int stateID) =>
            controller != null && layerIndex < controller.layerStates.Length && controller.layerStates[layerIndex].Contains(stateID);

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => layerIndex < current.Length ? current[layerIndex] : default;

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;

        public bool IsInTransition(int layerIndex) => false;

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = 0f)
        {
            for (int i = 0; i < current.Length; i++)
            {
                if ((layer < 0 || layer == i) && HasState(i, stateNameHash))
                {
                    current[i] = new AnimatorStateInfo { fullPathHash = stateNameHash, normalizedTime = normalizedTime };
                    return;
                }
            }
        }

        public void Play(string stateName, int layer = -1, float normalizedTime = 0f) => Play(StringToHash(stateName), layer, normalizedTime);

        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration) => Play(stateHashName);

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration) => Play(StringToHash(stateName));

        public void Update(float deltaTime) { }

        public void Rebind() => values.Clear();

        /// <summary>The transform mapped to a humanoid bone by the avatar, found by name under this animator.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (avatar == null || !avatar.isHuman || !avatar.humanBones.TryGetValue(humanBoneId, out var boneName)) return null;
            return GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == boneName);
        }
    }

    public struct Keyframe
    {
        public float time;
        public float value;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys) => this.keys = keys ?? Array.Empty<Keyframe>();

        public int length => keys.Length;

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);

        public int AddKey(float time, float value)
        {
            keys = keys.Append(new Keyframe(time, value)).OrderBy(k => k.time).ToArray();
            return Array.FindIndex(keys, k => k.time == time);
        }

        /// <summary>Linear between keys, held past the ends.</summary>
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
            {
                if (time <= keys[i].time)
                {
                    var a = keys[i - 1];
                    var b = keys[i];
                    return b.time > a.time ? Mathf.Lerp(a.value, b.value, (time - a.time) / (b.time - a.time)) : b.value;
                }
            }
            return keys[keys.Length - 1].value;
        }
    }
}
