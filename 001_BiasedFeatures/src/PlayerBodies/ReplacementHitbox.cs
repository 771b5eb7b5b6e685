using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace BiasedFeatures.PlayerBodies
{
    /// <summary>
    /// A dead body shown through a replacement model keeps the grab object's own colliders, which do not
    /// match the model. Each such body gets a chain of sphere colliders fitted along the model's humanoid
    /// bones and then to its mesh, added to the grab object, while the grab object's own colliders are
    /// switched off.
    ///
    /// The bodies are checked every frame: a body whose replacement is gone, hidden or held loses its fit,
    /// a body further than a set distance from the camera keeps its fit untouched, and the spheres of the
    /// rest follow their bones every tenth of a second. Bodies no longer found are removed in a sweep.
    /// </summary>
    internal static class ReplacementHitbox
    {
        private const float UpdateSeconds = 0.1f;
        private const float NearMeters = 14f;

        private sealed class Sphere
        {
            public SphereCollider Collider;
            public Transform Bone;
            public Vector3 Offset;
            public float Radius;
        }

        private sealed class Fit
        {
            public GameObject Replacement; // the replacement this fit is made for
            public GameObject Owner;       // the grab object
            public bool Trigger;
            public PhysicMaterial Material;
            public readonly List<Sphere> Spheres = new();
            public readonly List<Collider> Disabled = new();
            public float Next;
            public int Seen; // the sweep number this body was last seen at
        }

        private static readonly Dictionary<DeadBodyInfo, Fit> Fits = new();
        private static readonly List<DeadBodyInfo> Drop = new();

        internal static void Tick()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null)
            {
                // With no round, every fit is undone and the grab objects' colliders are restored.
                if (Fits.Count > 0) RestoreAll();
                return;
            }

            // Every body handled this frame gets this stamp. Afterwards, any fit with a different
            // stamp, or whose body was destroyed, is dropped below.
            int sweep = Time.frameCount;
            // With no active camera, distance is measured from the world origin.
            Vector3 eye = round.activeCamera != null ? round.activeCamera.transform.position : Vector3.zero;

            foreach (PlayerControllerB player in round.allPlayerScripts)
            {
                DeadBodyInfo body = player != null ? player.deadBody : null;
                GrabbableObject grab = body != null ? body.grabBodyObject : null;
                if (body == null || grab == null) continue;

                GameObject replacement = PlayerBodies.ReplacementOf(body);
                if (replacement == null || !replacement.activeInHierarchy || grab.isHeld)
                {
                    if (Fits.TryGetValue(body, out Fit gone)) Remove(body, gone);
                    continue;
                }

                // Squared distances are compared, so 14 m is compared as 196.
                if ((grab.transform.position - eye).sqrMagnitude > NearMeters * NearMeters)
                {
                    // A far body is marked seen so the sweep keeps it, but its spheres are not
                    // moved until it comes back within range.
                    if (Fits.TryGetValue(body, out Fit away)) away.Seen = sweep;
                    continue;
                }

                if (!Fits.TryGetValue(body, out Fit fit) || fit.Replacement != replacement)
                {
                    // The old fit is removed first so the grab object's own colliders are enabled
                    // again before Build looks for one to copy and switches them off anew.
                    if (fit != null) Remove(body, fit);
                    fit = Build(grab.gameObject, replacement);
                    // A body that cannot be fitted gets no entry, so Build is tried again on every
                    // later frame while the body is near.
                    if (fit == null) continue;
                    Fits[body] = fit;
                }
                fit.Seen = sweep;

                if (Time.unscaledTime >= fit.Next)
                {
                    // Unscaled time is used, so the spheres keep following while the time scale is
                    // zero.
                    fit.Next = Time.unscaledTime + UpdateSeconds;
                    Follow(fit);
                }
            }

            // Keys are gathered first because Remove changes the dictionary, which cannot happen
            // while it is being enumerated.
            Drop.Clear();
            foreach (KeyValuePair<DeadBodyInfo, Fit> f in Fits)
                if (f.Key == null || f.Value.Seen != sweep) Drop.Add(f.Key);
            foreach (DeadBodyInfo body in Drop)
                if (Fits.TryGetValue(body, out Fit fit)) Remove(body, fit);
        }

        // ---- Building ----

        private static Fit Build(GameObject owner, GameObject replacement)
        {
            Animator animator = replacement.GetComponentInChildren<Animator>();
            // Bones can be looked up by HumanBodyBones only on a humanoid avatar.
            if (animator == null || animator.avatar == null || !animator.avatar.isHuman) return null;

            Transform Bone(HumanBodyBones bone) => animator.GetBoneTransform(bone);
            Transform hips = Bone(HumanBodyBones.Hips), head = Bone(HumanBodyBones.Head);
            // Both bones are needed for the scale below. Hips 1.05 m from the head give 1.05 / 0.7
            // = 1.5, while 0.2 m is clamped up to 0.5.
            if (hips == null || head == null) return null;

            // The body's height (hips to head) against a human's; every sphere's radius is scaled by this.
            float scale = Mathf.Clamp(Vector3.Distance(hips.position, head.position) / 0.7f, 0.5f, 2.5f);

            // Only a grab object without a non-kinematic rigidbody is fitted.
            Rigidbody rigidbody = owner.GetComponent<Rigidbody>();
            if (rigidbody != null && !rigidbody.isKinematic) return null;

            // The grab object's first enabled collider gives the spheres their trigger setting and material.
            Collider original = null;
            foreach (Collider candidate in owner.GetComponents<Collider>())
                if (candidate != null && candidate.enabled &&
                    (candidate is BoxCollider || candidate is CapsuleCollider || candidate is SphereCollider || candidate is MeshCollider))
                {
                    original = candidate;
                    break;
                }

            // With no collider to copy, the spheres are triggers with no material.
            var fit = new Fit
            {
                Replacement = replacement,
                Owner = owner,
                Trigger = original == null || original.isTrigger,
                Material = original != null ? original.sharedMaterial : null,
            };

            // A chain of spheres between each pair of consecutive bones the model has; missing bones are skipped.
            void P(float radius, params HumanBodyBones[] bones)
            {
                // previous only moves on to bones that exist, so a missing middle bone is bridged:
                // without Chest, Spine joins Neck directly.
                Transform previous = null;
                foreach (HumanBodyBones b in bones)
                {
                    Transform next = Bone(b);
                    if (next == null) continue;
                    if (previous != null) Segment(fit, previous, next, radius * scale);
                    previous = next;
                }
            }

            P(0.2f, HumanBodyBones.Hips, HumanBodyBones.Spine, HumanBodyBones.Chest, HumanBodyBones.Neck, HumanBodyBones.Head);
            P(0.09f, HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand);
            P(0.09f, HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand);
            P(0.12f, HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot);
            P(0.12f, HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot);
            // From the head to itself the length is zero, so Segment makes exactly one sphere
            // there.
            Segment(fit, head, head, 0.15f * scale);

            // The grab object's colliders are not switched off yet, so only the spheres already
            // added need destroying.
            if (fit.Spheres.Count < 6)
            {
                // Too few bones found; the body keeps its own colliders.
                foreach (Sphere s in fit.Spheres) if (s.Collider != null) UnityEngine.Object.Destroy(s.Collider);
                return null;
            }

            // Fitted to the mesh, keeping each one's bone, so it still moves with it.
            Refine(fit, replacement);

            // The grab object's own colliders are switched off while the fit is in place.
            foreach (Collider c in owner.GetComponents<Collider>())
                if (c != null && c.enabled &&
                    (c is BoxCollider || c is CapsuleCollider || c is SphereCollider || c is MeshCollider) && !IsOurs(fit, c))
                {
                    c.enabled = false;
                    fit.Disabled.Add(c);
                }

            // Placed once straight away.
            Follow(fit);
            BiasedFeatures.Logger.LogDebug($"Player bodies: grab hitbox of '{replacement.name}' fitted with {fit.Spheres.Count} spheres.");
            return fit;
        }

        // ---- Fitting to the mesh ----

        private const int SphereRelax = 2;

        /// <summary>
        /// Samples the model's visible meshes, moves each sphere's centre to the middle of the samples
        /// nearest to it, and sizes it to reach most of them. With too few samples the bone placement stays.
        /// </summary>
        private static void Refine(Fit fit, GameObject replacement)
        {
            var samples = new List<Vector3>();
            foreach (SkinnedMeshRenderer r in replacement.GetComponentsInChildren<SkinnedMeshRenderer>(false))
            {
                if (r == null || r.sharedMesh == null || !r.enabled) continue;
                // The baked mesh is a temporary copy in the current pose, destroyed in the finally
                // block whether or not baking succeeds.
                var mesh = new Mesh();
                try
                {
                    r.BakeMesh(mesh, false);
                    Vector3[] v = mesh.vertices;
                    // This keeps about 3000 samples per skinned mesh: 9000 vertices give a step of
                    // 3, and below 6000 vertices every one is taken.
                    int step = Mathf.Max(1, v.Length / 3000);
                    for (int i = 0; i < v.Length; i += step) samples.Add(r.transform.TransformPoint(v[i]));
                }
                catch (Exception e)
                {
                    BiasedFeatures.Logger.LogDebug("Player bodies: could not sample '" + r.name + "': " + e.Message);
                }
                finally { UnityEngine.Object.Destroy(mesh); }
            }
            foreach (MeshRenderer g in replacement.GetComponentsInChildren<MeshRenderer>(false))
            {
                MeshFilter f = g != null && g.enabled ? g.GetComponent<MeshFilter>() : null;
                Mesh mesh = f != null ? f.sharedMesh : null;
                // Vertices of a mesh not marked readable cannot be read from script.
                if (mesh == null || !mesh.isReadable) continue;
                Vector3[] v = mesh.vertices;
                int step = Mathf.Max(1, v.Length / 1000);
                for (int i = 0; i < v.Length; i += step) samples.Add(g.transform.TransformPoint(v[i]));
            }

            int n = fit.Spheres.Count;
            if (samples.Count < 50 || n == 0)
            {
                BiasedFeatures.Logger.LogDebug($"Player bodies: too few mesh samples ({samples.Count}) to fit '{replacement.name}', using the bones alone.");
                return;
            }

            // ---- Relax the centres through the mesh ----
            // Each sample belongs to the nearest centre; a centre with at least five samples moves to their mean.
            var centres = new Vector3[n];
            for (int i = 0; i < n; i++) centres[i] = fit.Spheres[i].Bone.TransformPoint(fit.Spheres[i].Offset);
            var sums = new Vector3[n];
            var counts = new int[n];
            // Each sample's owner is kept from the last pass, and that assignment was made before
            // that pass moved the centres.
            var owner = new int[samples.Count];
            for (int pass = 0; pass < SphereRelax; pass++)
            {
                Array.Clear(sums, 0, n);
                Array.Clear(counts, 0, n);
                for (int s = 0; s < samples.Count; s++)
                {
                    int best = 0;
                    float bestDistance = float.MaxValue;
                    for (int i = 0; i < n; i++)
                    {
                        float d = (samples[s] - centres[i]).sqrMagnitude;
                        // On a tie, the lower-indexed centre keeps the sample.
                        if (d < bestDistance) { bestDistance = d; best = i; }
                    }
                    owner[s] = best;
                    sums[best] += samples[s];
                    counts[best]++;
                }
                // A centre with fewer than five samples stays where the bones put it.
                for (int i = 0; i < n; i++) if (counts[i] >= 5) centres[i] = sums[i] / counts[i];
            }

            // ---- Second pass: size each sphere over its own points ----
            var distances = new List<float>[n];
            for (int s = 0; s < samples.Count; s++)
            {
                int best = owner[s];
                (distances[best] ??= new List<float>()).Add((samples[s] - centres[best]).magnitude);
            }
            for (int i = 0; i < n; i++)
            {
                Sphere sphere = fit.Spheres[i];
                // Spheres with fewer than five samples keep their bone-based offset and radius.
                if (distances[i] == null || distances[i].Count < 5) continue;
                distances[i].Sort();
                // This takes the 90th-percentile distance plus 5%: of 20 sorted distances, the one
                // at index 18 times 1.05.
                float reach = distances[i][Mathf.Min(distances[i].Count - 1, Mathf.FloorToInt(distances[i].Count * 0.9f))] * 1.05f;
                // The offset is stored relative to the bone again so the sphere keeps moving with
                // it.
                sphere.Offset = sphere.Bone.InverseTransformPoint(centres[i]);
                sphere.Radius = Mathf.Clamp(reach, 0.05f, 0.5f);
            }
        }

        private static bool IsOurs(Fit fit, Collider collider)
        {
            foreach (Sphere s in fit.Spheres) if (s.Collider == collider) return true;
            return false;
        }

        /// <summary>
        /// A chain of spheres from one named bone to the next, the first at <paramref name="from"/> and the
        /// last at <paramref name="to"/>, placed finely enough that they overlap down the length of the limb.
        /// </summary>
        private static void Segment(Fit fit, Transform from, Transform to, float radius)
        {
            float length = Vector3.Distance(from.position, to.position);
            // Spheres are at most 1.2 radii apart, so neighbours overlap, up to the cap of six:
            // 0.5 m at radius 0.1 gives ceil(4.17) + 1 = 6.
            int count = Mathf.Clamp(Mathf.CeilToInt(length / (radius * 1.2f)) + 1, 1, 6);
            for (int i = 0; i < count; i++)
            {
                var collider = fit.Owner.AddComponent<SphereCollider>();
                collider.isTrigger = fit.Trigger;
                if (fit.Material != null) collider.sharedMaterial = fit.Material;

                float t = count == 1 ? 0f : i / (float)(count - 1);
                // The first half of the chain rides on from, and the rest, including the midpoint,
                // on to.
                Transform bone = t < 0.5f ? from : to;
                fit.Spheres.Add(new Sphere
                {
                    Collider = collider,
                    Bone = bone,
                    Offset = bone.InverseTransformPoint(Vector3.Lerp(from.position, to.position, t)),
                    Radius = radius,
                });
            }
        }

        // ---- Following the body ----

        /// <summary>
        /// Puts every sphere where it was fitted, from the bone it is carried by, in the grab object's local
        /// space; the radius is divided by the grab object's scale, as a collider's radius is in local units.
        /// </summary>
        private static void Follow(Fit fit)
        {
            Transform owner = fit.Owner.transform;
            // Only the x scale is used, so a uniform scale is assumed, and the floor avoids
            // dividing by zero. A 0.2 m radius under a scale of 0.5 becomes 0.4 in local units.
            float scale = Mathf.Max(0.0001f, owner.lossyScale.x);
            foreach (Sphere s in fit.Spheres)
            {
                // Spheres whose collider or bone has been destroyed are left as they are.
                if (s.Collider == null || s.Bone == null) continue;
                s.Collider.center = owner.InverseTransformPoint(s.Bone.TransformPoint(s.Offset));
                s.Collider.radius = s.Radius / scale;
            }
        }

        // ---- Leaving ----

        private static void Remove(DeadBodyInfo body, Fit fit)
        {
            foreach (Sphere s in fit.Spheres)
                if (s.Collider != null) UnityEngine.Object.Destroy(s.Collider);
            // Only colliders this fit switched off are enabled again.
            foreach (Collider c in fit.Disabled)
                if (c != null) c.enabled = true;
            Fits.Remove(body);
        }

        internal static void RestoreAll()
        {
            Drop.Clear();
            // Keys are copied because Remove changes Fits during the loop.
            Drop.AddRange(Fits.Keys);
            foreach (DeadBodyInfo body in Drop)
                if (Fits.TryGetValue(body, out Fit fit)) Remove(body, fit);
            Drop.Clear();
            Fits.Clear();
        }
    }
}
