/*
 * Builds one rotation offset per frame that shakes the flashlight as the local player moves and
 * sways it when still, with a walking rhythm kept in step with real footfalls. The footstep
 * postfix calls OnFootstep, which times the gap between footfalls, learns a step length and queues
 * a phase correction. GetOffset is called by the held and helmet flashlight code. It uses that
 * correction while it advances the stride phase from smoothed speed. It also calls UpdateKicks,
 * which turns camera acceleration and crouch changes into impulses on a damped spring. All state
 * is static and shared, so the first GetOffset call in a frame does the work and later calls that
 * frame reuse its result.
 */
using HarmonyLib;
using UnityEngine;

namespace BiasedFeatures.FlashlightTweaks
{
    /// <summary>
    /// One shared flashlight offset built from walking rhythm, random jitter,
    /// airborne flutter, motion kicks and an idle sway. Walking drives a stride
    /// phase that footstep events keep in step with the feet.
    /// </summary>
    internal static class FlashlightInstability
    {
        /// <summary>
        /// Peak stride-plus-jitter amplitude in degrees at intensity 1 while fully grounded; the
        /// air flutter is scaled from it too.
        /// </summary>
        private const float MaxDegrees = 20f;
        private const float IdleMaxDegrees = 10f;
        private const float IdleDriftSpeed = 0.35f;
        private const float IdleBreathRate = 0.22f;
        private const float IdleFadeInSeconds = 0.5f;

        // Used to estimate a step length before any footstep has been measured.
        private const float DefaultStepInterval = 0.45f;
        // Footsteps closer together than this are treated as double fires.
        private const float MinStepInterval = 0.15f;
        // Longer gaps count as a pause rather than continued walking.
        private const float MaxStepInterval = 1.2f;

        /// <summary>
        /// LearnStepLength ignores distances below 0.25 units, and any outside 0.4 to 2.5 times the
        /// learned length; accepted ones move it 40% of the way.
        /// </summary>
        private const float MinStepDistance = 0.25f;
        private const float StepLengthLearnRate = 0.4f;
        private const float MinStepLengthRatio = 0.4f;
        private const float MaxStepLengthRatio = 2.5f;

        /// <summary>
        /// A footstep queues 60% of the gap to the nearest half-stride as correction; at most 0.35
        /// of phase per second of that is applied.
        /// </summary>
        private const float PhaseLock = 0.6f;
        private const float PhaseCorrectionSeconds = 0.15f;
        private const float MaxPhaseCorrectionRate = 0.35f;

        private const float JitterSpeed = 1.5f;
        private const float EaseInSeconds = 0.2f;
        private const float EaseOutSeconds = 0.4f;

        /// <summary>
        /// Time constants in seconds for smoothing of the form 1 - exp(-dt / tau); at dt 0.016 and
        /// tau 0.08, about 18% of the gap closes per frame.
        /// </summary>
        private const float SpeedSmoothingSeconds = 0.08f;
        private const float FullEffectSpeed = 10f;
        private const float SpeedCurve = 0.8f;
        private const float HighSpeedStart = 0.5f;
        private const float HighSpeedReduction = 0.25f;
        private const float GroundedSmoothingSeconds = 0.08f;
        private const float AngleSmoothingSeconds = 0.03f;

        /// <summary>
        /// A unit velocity change adds KickGain degrees per second of kick speed at movement 1; the
        /// spring rings at 2.2 Hz and its angle is clamped to ±25 degrees.
        /// </summary>
        private const float KickGain = 30f;
        private const float SideKickScale = 0.35f;
        private const float ForwardKickScale = 0.5f;
        private const float KickFrequency = 2.2f;
        private const float KickDamping = 0.35f;
        private const float MaxVelocityChange = 15f;
        private const float MaxKickDegrees = 25f;
        private const float CameraVelocitySmoothingSeconds = 0.03f;
        // Camera speeds above this are teleports, not motion.
        private const float TeleportSpeed = 60f;

        private const float CrouchKick = 2f;
        private const float CrouchKickPerSpeed = 0.4f;

        private const float AirFlutterScale = 0.3f;
        private const float AirFlutterFullSpeed = 12f;

        /// <summary>
        /// Below this intensity the stride sway is faint enough that OnFootstep may jump the phase
        /// instead of easing it.
        /// </summary>
        private const float InvisibleIntensity = 0.05f;

        // Per-axis Perlin offsets keep the axes decorrelated.
        private const float SeedPitch = 0.37f;
        private const float SeedYaw = 10.71f;
        private const float SeedRoll = 20.13f;
        private const float SeedIdlePitch = 30.29f;
        private const float SeedIdleYaw = 40.83f;
        private const float SeedIdleRoll = 50.47f;
        private const float SeedAir = 60.61f;

        private const float TwoPi = 6.2831855f;

        private static float MovementValue => Mathf.Clamp01(BiasedFeatures.Settings.FlashlightMovementInstability.Value);
        private static float IdleValue => Mathf.Clamp01(BiasedFeatures.Settings.FlashlightIdleSway.Value);

        /// <summary>
        /// True while either setting is above zero; the flashlight patches use it to decide whether
        /// to run.
        /// </summary>
        public static bool Enabled => MovementValue > 0f || IdleValue > 0f;

        /// <summary>
        /// Unscaled time of the last GetOffset run; a gap over 0.25 s resets the smoothing state.
        /// </summary>
        private static float _lastUpdateTime;
        private static float _intensity;
        private static float _noiseTime;
        private static float _idleTime;
        private static float _idleBlend;

        // Smoothed horizontal speed.
        private static float _speed;

        // Smoothed grounded share.
        private static float _grounded;

        private static Vector3 _smoothedAngles;

        private static Vector3 _kick;
        private static Vector3 _kickSpeed; // degrees per second
        private static Vector3 _lastCameraPosition;
        private static Transform _lastPlatform;
        private static Vector3 _cameraVelocity;
        private static bool _hasCameraPosition;
        private static bool _wasCrouching;

        /// <summary>
        /// _stride is the walk phase in 0..1, one cycle per two steps; _phaseCorrection is phase
        /// still owed, drained a little each frame.
        /// </summary>
        private static float _stride;
        private static float _phaseCorrection;
        private static bool _loggedFirstStep;

        /// <summary>
        /// Learned distance per step, plus the distance walked since the last accepted footstep,
        /// which GetOffset accumulates.
        /// </summary>
        private static float _stepLength;
        private static bool _hasStepLength;
        private static float _distanceSinceStep;

        // Both patches ask for the offset in the same frame, so it is cached.
        private static int _frame = -1;
        private static Quaternion _offset = Quaternion.identity;

        /// <summary>
        /// Starts far in the past so the first footstep passes the minimum-interval check.
        /// </summary>
        private static float _lastStepTime = -100f;

        public static void OnFootstep(GameNetcodeStuff.PlayerControllerB player)
        {
            if (!LagMath.IsLocalPlayer(player) || player.isClimbingLadder || player.inSpecialInteractAnimation)
                return;

            if (!_loggedFirstStep)
            {
                _loggedFirstStep = true;
                BiasedFeatures.Logger.LogDebug("Flashlight instability: receiving footstep events.");
            }

            float now = Time.time;
            float interval = now - _lastStepTime;

            // Too early to be a real footfall.
            if (interval < MinStepInterval)
                return;

            _lastStepTime = now;
            float distance = _distanceSinceStep;
            _distanceSinceStep = 0f;
            // Footfalls are expected at whole or half strides: _stride 0.45 gives target
            // round(0.9)/2 = 0.5 and snap 0.05; _stride 0.8 gives target 1.0 and snap 0.2.
            float targetStride = Mathf.Round(_stride * 2f) / 2f;
            float snap = targetStride - _stride;

            // A normal cadence learns the step length and queues 0.6 × snap, e.g. 0.03 for snap
            // 0.05; after a pause the distance is dropped, since it spans more than one step.
            if (interval < MaxStepInterval)
            {
                LearnStepLength(distance);
                _phaseCorrection = PhaseLock * snap;
            }
            else if (_intensity < InvisibleIntensity)
            {
                // The sway is not visible, so the phase may jump straight to the footfall.
                _stride = Mathf.Repeat(targetStride, 1f);
                _phaseCorrection = 0f;
            }
            else
            {
                _phaseCorrection = PhaseLock * snap;
            }
        }

        /// <summary>
        /// The first accepted distance becomes the step length outright; later ones blend in, e.g.
        /// length 0.7 and distance 1.0 give 0.82, accepted only between 0.28 and 1.75.
        /// </summary>
        private static void LearnStepLength(float distance)
        {
            if (distance < MinStepDistance)
                return;

            if (!_hasStepLength)
            {
                _stepLength = distance;
                _hasStepLength = true;
                return;
            }

            // Rejects a stumble or clipped corner.
            if (distance < _stepLength * MinStepLengthRatio || distance > _stepLength * MaxStepLengthRatio)
                return;

            _stepLength = Mathf.Lerp(_stepLength, distance, StepLengthLearnRate);
        }

        public static Quaternion GetOffset(GameNetcodeStuff.PlayerControllerB player)
        {
            // Caching by frame count also means the state advances exactly once per frame, however
            // many callers there are.
            if (_frame == Time.frameCount)
                return _offset;
            _frame = Time.frameCount;

            // After a gap in updates everything starts again from rest.
            if (Time.unscaledTime - _lastUpdateTime > 0.25f)
            {
                _intensity = 0f;
                _idleBlend = 0f;
                _smoothedAngles = Vector3.zero;
                _speed = 0f;
                _distanceSinceStep = 0f;
                _kick = Vector3.zero;
                _kickSpeed = Vector3.zero;
                _cameraVelocity = Vector3.zero;
                _hasCameraPosition = false;
                _wasCrouching = player.isCrouching;
            }
            _lastUpdateTime = Time.unscaledTime;

            // Frame time is capped at 0.1 s so a hitch cannot jump the smoothing or the stride.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            float movement = MovementValue;
            Transform camera = player.gameplayCamera.transform;

            Vector3 velocity = player.thisController != null ? player.thisController.velocity : Vector3.zero;
            float planarSpeed = new Vector2(velocity.x, velocity.z).magnitude;
            _speed = Mathf.Lerp(_speed, planarSpeed, 1f - Mathf.Exp(-dt / SpeedSmoothingSeconds));
            // Distance uses the raw speed, so OnFootstep measures how far was actually covered.
            _distanceSinceStep += planarSpeed * dt;

            // With no controller the player counts as grounded.
            bool grounded = player.thisController == null || player.thisController.isGrounded;
            _grounded = Mathf.Lerp(_grounded, grounded ? 1f : 0f, 1f - Mathf.Exp(-dt / GroundedSmoothingSeconds));

            UpdateKicks(player, camera, dt, movement);

            // Speed 5 gives ratio 0.5, highSpeed 0 and a target of 0.5^0.8 ≈ 0.57 × movement;
            // speed 10 or more gives ratio 1, highSpeed 1 and 0.75 × movement.
            float speedRatio = Mathf.Clamp01(_speed / FullEffectSpeed);
            float highSpeed = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(HighSpeedStart, 1f, speedRatio));
            float targetIntensity = movement * Mathf.Pow(speedRatio, SpeedCurve) * (1f - HighSpeedReduction * highSpeed);
            float ease = targetIntensity > _intensity ? EaseInSeconds : EaseOutSeconds;
            _intensity = Mathf.Lerp(_intensity, targetIntensity, 1f - Mathf.Exp(-dt / ease));

            // One stride cycle covers two steps.
            float stepLength = _hasStepLength ? _stepLength : Mathf.Max(_speed, 0.1f) * DefaultStepInterval;
            // Speed 4 with a learned step of 0.8 gives 2.5 cycles per second; the fallback step of
            // speed × 0.45 gives about 1.11 at any speed above 0.1.
            float strideRate = _speed / (2f * stepLength);
            // Each frame takes an exponential share of the pending correction, capped at 0.35 × dt
            // (about 0.0056 at 60 fps), so a large snap is spread over many frames.
            float correction = _phaseCorrection * (1f - Mathf.Exp(-dt / PhaseCorrectionSeconds));
            correction = Mathf.Clamp(correction, -MaxPhaseCorrectionRate * dt, MaxPhaseCorrectionRate * dt);
            _phaseCorrection -= correction;
            _stride = Mathf.Repeat(_stride + strideRate * dt + correction, 1f);

            _noiseTime += dt * JitterSpeed;
            _idleTime += dt;
            _idleBlend = Mathf.Lerp(_idleBlend, 1f, 1f - Mathf.Exp(-dt / IdleFadeInSeconds));

            float amplitude = _intensity * MaxDegrees * _grounded;
            float phase = _stride * TwoPi;
            // Pitch cycles twice per stride, once per step, while yaw and roll cycle once and
            // swing one way per foot.
            Vector3 strideAngles = new Vector3(0.5f * Mathf.Cos(phase * 2f), 0.7f * Mathf.Cos(phase), 0.35f * Mathf.Cos(phase));
            Vector3 jitter = new Vector3(0.3f * Noise(_noiseTime, SeedPitch), 0.3f * Noise(_noiseTime, SeedYaw), 0.15f * Noise(_noiseTime, SeedRoll));
            Vector3 angles = (strideAngles + jitter) * amplitude;

            // Peaks at 6 degrees at movement 1, fully airborne, with vertical camera speed of 12
            // or more.
            float air = movement * MaxDegrees * AirFlutterScale * (1f - _grounded) * Mathf.Clamp01(Mathf.Abs(_cameraVelocity.y) / AirFlutterFullSpeed);
            angles += new Vector3(Noise(_noiseTime * 2f, SeedAir), Noise(_noiseTime * 2f, 68.31f), Noise(_noiseTime * 2f, 76.01f)) * air;
            angles += _kick;
            // Idle sway is added at every speed, fading in over about 0.5 s after a reset.
            angles += IdleAngles(_idleTime) * (IdleValue * IdleMaxDegrees * _idleBlend);

            _smoothedAngles = Vector3.Lerp(_smoothedAngles, angles, 1f - Mathf.Exp(-dt / AngleSmoothingSeconds));

            // The angles are camera-relative; the offset is applied in world space.
            Quaternion cameraRotation = camera.rotation;
            // Conjugating by the camera rotation turns camera-axis angles into a world-space
            // rotation, which callers multiply onto the left of a world rotation.
            _offset = cameraRotation * Quaternion.Euler(_smoothedAngles) * Quaternion.Inverse(cameraRotation);
            return _offset;
        }

        private static void UpdateKicks(GameNetcodeStuff.PlayerControllerB player, Transform camera, float dt, float movement)
        {
            float gain = KickGain * movement;

            float deltaTime = Time.deltaTime;
            Transform platform = player.transform.parent;
            // Position is read in the parent's space, so a moving parent does not register as
            // camera motion.
            Vector3 cameraPosition = platform != null ? platform.InverseTransformPoint(camera.position) : camera.position;

            // A new parent makes the stored position incomparable, so velocity starts over.
            if (platform != _lastPlatform)
            {
                _lastPlatform = platform;
                _hasCameraPosition = false;
                _cameraVelocity = Vector3.zero;
            }

            if (_hasCameraPosition && deltaTime > 0.0001f)
            {
                Vector3 velocity = (cameraPosition - _lastCameraPosition) / deltaTime;
                // Converted back to world axes so the heading rotation below applies.
                Vector3 local = platform != null ? platform.TransformVector(velocity) : velocity;

                if (local.magnitude > TeleportSpeed)
                {
                    _cameraVelocity = Vector3.zero;
                }
                else
                {
                    Vector3 previous = _cameraVelocity;
                    _cameraVelocity = Vector3.Lerp(_cameraVelocity, local, 1f - Mathf.Exp(-dt / CameraVelocitySmoothingSeconds));

                    // Acceleration relative to the body's heading.
                    Quaternion yaw = Quaternion.Euler(0f, camera.eulerAngles.y, 0f);

                    // This is a per-frame velocity change, not divided by time, clamped to 15; in
                    // heading space x is sideways, y up and z forward.
                    Vector3 acceleration = Quaternion.Inverse(yaw) * (_cameraVelocity - previous);
                    acceleration = Vector3.ClampMagnitude(acceleration, MaxVelocityChange);

                    // Rising or slowing forward pitches the light, and sideways change drives yaw
                    // and roll at 0.35; at movement 1 a 1-unit upward change adds 30 degrees per
                    // second.
                    Kick(acceleration.y - acceleration.z * ForwardKickScale, -acceleration.x * SideKickScale, -acceleration.x * SideKickScale, gain);
                }
            }

            _lastCameraPosition = cameraPosition;
            _hasCameraPosition = true;

            bool crouching = player.isCrouching;

            if (crouching != _wasCrouching)
            {
                // At speed 5 the pitch is 2 + 5 × 0.4 = 4, an impulse of 120 degrees per second at
                // movement 1; crouching and standing push opposite ways.
                float pitch = CrouchKick + _speed * CrouchKickPerSpeed;
                Kick(crouching ? pitch : -pitch, 0f, 0f, gain);
                _wasCrouching = crouching;
            }

            // Damped spring, sub-stepped so a laggy frame does not overshoot.
            const float omega = KickFrequency * Mathf.PI * 2f;

            // Omega is about 13.8 rad/s at damping 0.35, so kicks oscillate and decay; sub-steps
            // are at most 0.016 s, e.g. dt 0.05 runs 4 steps of 0.0125, speed updated before
            // angle.
            int steps = Mathf.Max(1, Mathf.CeilToInt(dt / 0.016f));
            float step = dt / steps;

            for (int i = 0; i < steps; i++)
            {
                Vector3 acceleration = -omega * omega * _kick - 2f * KickDamping * omega * _kickSpeed;
                _kickSpeed += acceleration * step;
                _kick += _kickSpeed * step;
            }

            // Only the angle is clamped; the spring speed is left as is.
            _kick = new Vector3(
                Mathf.Clamp(_kick.x, -MaxKickDegrees, MaxKickDegrees),
                Mathf.Clamp(_kick.y, -MaxKickDegrees, MaxKickDegrees),
                Mathf.Clamp(_kick.z, -MaxKickDegrees, MaxKickDegrees));
        }

        /// <summary>
        /// Impulses add to spring speed rather than angle, so a kick eases out and springs back.
        /// </summary>
        private static void Kick(float pitch, float yaw, float roll, float gain)
        {
            _kickSpeed += new Vector3(pitch, yaw, roll) * gain;
        }

        // Idle pose: slow Perlin drift plus a breathing sine on pitch.
        private static Vector3 IdleAngles(float time)
        {
            // The breathing sine has a period of 1 / 0.22 ≈ 4.5 s.
            float t = time * IdleDriftSpeed;
            float breath = Mathf.Sin(time * IdleBreathRate * TwoPi);
            float pitch = PhaseLock * Noise(t, SeedIdlePitch)
                        + AirFlutterScale * Noise(t * 2.3f, 35.79f)
                        + 0.25f * breath;
            float yaw = 0.7f * Noise(t, SeedIdleYaw)
                        + AirFlutterScale * Noise(t * 2.3f, 46.33f);
            float roll = AirFlutterScale * Noise(t * 0.8f, SeedIdleRoll);

            return new Vector3(pitch, yaw, roll);
        }

        // Perlin noise mapped to -1..1.
        private static float Noise(float time, float seed)
        {
            // PerlinNoise returns roughly 0..1, so the result lies roughly in -1..1.
            return (Mathf.PerlinNoise(time, seed) - 0.5f) * 2f;
        }
    }

    /// <summary>
    /// Runs after every PlayFootstepLocal call on any player; OnFootstep keeps only the local one.
    /// </summary>
    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "PlayFootstepLocal")]
    internal static class FootstepPatch
    {
        [HarmonyPostfix]
        private static void Postfix(GameNetcodeStuff.PlayerControllerB __instance)
        {
            FlashlightInstability.OnFootstep(__instance);
        }
    }
}
