/*
 * Builds a small rotation that makes the held flashlight shake while walking, flutter in the air,
 * jolt on velocity changes and crouching, and sway while idle. The footstep postfix calls
 * OnFootstep, which turns the distance GetOffset has built up since the last step into a learnt
 * step length and a phase correction owed to the stride. GetOffset advances all state at most once
 * per frame and spends that correction bit by bit. All state is static and shared, and it resets
 * after a pause in calls of more than a quarter second of unscaled time.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BiasedFeatures.FlashlightTweaks
{
    internal static class FlashlightInstability
    {
        /// <summary>
        /// Peak walking shake in degrees at full intensity; it also scales the air flutter.
        /// </summary>
        private const float MaxDegrees = 20f;
        private const float IdleMaxDegrees = 10f;
        private const float IdleDriftSpeed = 0.35f;
        private const float IdleBreathRate = 0.22f;
        private const float IdleFadeInSeconds = 0.5f;
        /// <summary>
        /// Used only before any step length is learnt: the length becomes speed × 0.45, so the
        /// stride rate is about 1.11 cycles a second at any speed.
        /// </summary>
        private const float DefaultStepInterval = 0.45f;
        /// <summary>
        /// Footstep events closer together than 0.15 s are ignored; a gap of 1.2 s or more counts
        /// as starting again after a stop.
        /// </summary>
        private const float MinStepInterval = 0.15f;
        private const float MaxStepInterval = 1.2f;
        private const float MinStepDistance = 0.5f;
        private const float MinStepLength = 0.6f;
        private const float MaxStridesPerSecond = 1.75f;
        private const int RelearnAfterOutliers = 3;
        private const float StepLengthLearnRate = 0.4f;
        /// <summary>
        /// With a learnt length of 1.0, steps from 0.4 to 2.5 are accepted and the rest count as
        /// outliers.
        /// </summary>
        private const float MinStepLengthRatio = 0.4f;
        private const float MaxStepLengthRatio = 2.5f;
        /// <summary>
        /// The share of the distance to the nearest half stride that each step sets as owed.
        /// </summary>
        private const float PhaseLock = 0.6f;
        private const float PhaseCorrectionSeconds = 0.15f;
        /// <summary>
        /// In stride cycles per second; at dt 0.016 at most 0.0056 of a cycle is corrected per
        /// frame.
        /// </summary>
        private const float MaxPhaseCorrectionRate = 0.35f;
        private const float JitterSpeed = 1.5f;
        private const float EaseInSeconds = 0.2f;
        private const float EaseOutSeconds = 0.4f;
        private const float SpeedSmoothingSeconds = 0.08f;
        private const float FullEffectSpeed = 10f;
        private const float SpeedCurve = 0.8f;
        /// <summary>
        /// At speedFactor 1 the target is movement × 1 × 0.75; at 0.5 it is movement × 0.5^0.8 ≈
        /// 0.574 with no reduction.
        /// </summary>
        private const float HighSpeedStart = 0.5f;
        private const float HighSpeedReduction = 0.25f;
        private const float GroundedSmoothingSeconds = 0.08f;
        private const float AngleSmoothingSeconds = 0.03f;

        private const float KickGain = 30f;
        private const float SideKickScale = 0.35f;
        private const float ForwardKickScale = 0.5f;
        private const float KickFrequency = 2.2f;
        private const float KickDamping = 0.35f;
        private const float MaxVelocityChange = 15f;
        private const float MaxKickDegrees = 25f;
        private const float CameraVelocitySmoothingSeconds = 0.03f;
        /// <summary>
        /// A camera moving faster than this in one frame resets the tracked velocity instead of
        /// kicking.
        /// </summary>
        private const float TeleportSpeed = 60f;
        /// <summary>
        /// At speed 5 a crouch kick is 2 + 5 × 0.4 = 4, times the kick gain.
        /// </summary>
        private const float CrouchKick = 2f;
        private const float CrouchKickPerSpeed = 0.4f;

        private const float AirFlutterScale = 0.3f;
        private const float AirFlutterFullSpeed = 12f;

        // Below this the shake is too faint to see, so a long gap between steps snaps the stride
        // into place instead of easing it there.
        private const float InvisibleIntensity = 0.05f;

        /// <summary>
        /// Second coordinate into Perlin noise, so each axis follows its own track.
        /// </summary>
        private const float SeedPitch = 0.37f;
        private const float SeedYaw = 10.71f;
        private const float SeedRoll = 20.13f;
        private const float SeedIdlePitch = 30.29f;
        private const float SeedIdleYaw = 40.83f;
        private const float SeedIdleRoll = 50.47f;
        private const float SeedAir = 60.61f;

        private const float TwoPi = 2f * Mathf.PI;

        private static float _lastUpdateTime;

        private static int _frame = -1;
        private static Quaternion _offset = Quaternion.identity;

        private static float _intensity;
        /// <summary>
        /// Far in the past, so the first step counts as a long gap.
        /// </summary>
        private static float _lastStepTime = -100f;
        private static float _noiseTime;
        private static float _idleTime;
        private static float _idleBlend;
        private static float _speed;
        private static float _grounded;

        private static Vector3 _smoothedAngles;
        private static Vector3 _kick;
        private static Vector3 _kickSpeed;
        private static Vector3 _lastCameraPosition;
        private static Transform _lastPlatform;
        private static Vector3 _cameraVelocity;
        private static bool _hasCameraPosition;
        private static bool _wasCrouching;

        /// <summary>
        /// Phase in [0, 1); one cycle is two steps, so each step should land near a multiple of a
        /// half.
        /// </summary>
        private static float _stride;
        // The correction still owed to the stride, spent a little at a time.
        private static float _phaseCorrection;
        private static bool _loggedFirstStep;

        private static float _stepLength;
        private static bool _hasStepLength;
        private static float _outlierLength;
        private static int _outlierCount;

        // The distance covered since the last accepted step, for measuring how far a step in this
        // game actually is rather than assuming the same one every time.
        private static float _distanceSinceStep;

        private static float MovementValue => Mathf.Clamp01(BiasedFeatures.Settings.FlashlightMovementInstability.Value);
        private static float IdleValue => Mathf.Clamp01(BiasedFeatures.Settings.FlashlightIdleSway.Value);
        public static bool Enabled => MovementValue > 0f || IdleValue > 0f;

        // Called for every footstep through a postfix, but only the local player's steps on the
        // ground are used. Each one measures the step length and pulls the stride towards the
        // nearest half.
        public static void OnFootstep(PlayerControllerB player)
        {
            if (!LagMath.IsLocalPlayer(player) || player.isClimbingLadder || player.inSpecialInteractAnimation)
                return;
            if (!_loggedFirstStep)
            {
                _loggedFirstStep = true;
                BiasedFeatures.Logger.LogDebug("Flashlight instability: receiving footstep events.");
            }
            float now = Time.time;
            float elapsed = now - _lastStepTime;
            // A rejected event does not move _lastStepTime, so the gap keeps growing from the last
            // accepted step.
            if (elapsed < MinStepInterval)
                return;
            _lastStepTime = now;

            float measured = _distanceSinceStep;
            _distanceSinceStep = 0f;
            // A stride of 0.62 rounds to 0.5 and owes -0.12; 0.8 rounds to 1.0 and owes 0.2.
            float stride = Mathf.Round(_stride * 2f) / 2f;
            float owed = stride - _stride;

            // Normal cadence: the measured distance is one step. The correction replaces whatever
            // was still owed rather than adding to it.
            if (elapsed < MaxStepInterval)
            {
                LearnStepLength(measured);
                _phaseCorrection = PhaseLock * owed;
                return;
            }

            if (_intensity < InvisibleIntensity)
            {
                // Repeat turns a rounded 1.0 into 0.
                _stride = Mathf.Repeat(stride, 1f);
                _phaseCorrection = 0f;
                return;
            }

            // After a long gap the distance spans the pause, so it is not learnt.
            _phaseCorrection = PhaseLock * owed;
        }

        // A single step far off the learnt length is ignored; only several in a row that agree
        // with each other replace it.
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
            if (distance < _stepLength * MinStepLengthRatio || distance > _stepLength * MaxStepLengthRatio)
            {
                // With a learnt 1.0, outliers of 3.0, 3.2 and 2.9 agree with each other, count 1,
                // 2, 3 and make 2.9 the new length.
                _outlierCount = _outlierCount > 0 && distance >= _outlierLength * MinStepLengthRatio && distance <= _outlierLength * MaxStepLengthRatio
                    ? _outlierCount + 1 : 1;
                _outlierLength = distance;
                if (_outlierCount >= RelearnAfterOutliers)
                {
                    _stepLength = distance;
                    _outlierCount = 0;
                }
                return;
            }
            _outlierCount = 0;
            _stepLength = Mathf.Lerp(_stepLength, distance, StepLengthLearnRate);
        }

        public static Quaternion GetOffset(PlayerControllerB player)
        {
            // Cached, so several calls in one frame return the same offset without advancing time.
            if (_frame == Time.frameCount)
                return _offset;
            _frame = Time.frameCount;

            // After a pause in updates everything starts over rather than carrying stale motion.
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
                // Taken from the player so the reset itself does not trigger a crouch kick.
                _wasCrouching = player.isCrouching;
            }
            _lastUpdateTime = Time.unscaledTime;

            // Capped so a long frame cannot overshoot the smoothing or the spring.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            float movement = MovementValue;
            var camera = player.gameplayCamera.transform;

            // With no controller the speed is zero and the player counts as grounded.
            var velocity = player.thisController != null ? player.thisController.velocity : Vector3.zero;
            float horizontalSpeed = new Vector2(velocity.x, velocity.z).magnitude;
            _speed = Mathf.Lerp(_speed, horizontalSpeed, 1f - Mathf.Exp(-dt / SpeedSmoothingSeconds));
            // Raw rather than smoothed speed; OnFootstep reads and clears this.
            _distanceSinceStep += horizontalSpeed * dt;

            bool grounded = player.thisController == null || player.thisController.isGrounded;
            // The 1 - exp(-dt/τ) weight makes the smoothing behave the same at any frame rate.
            _grounded = Mathf.Lerp(_grounded, grounded ? 1f : 0f, 1f - Mathf.Exp(-dt / GroundedSmoothingSeconds));

            UpdateKicks(player, camera, dt, movement);

            float speedFactor = Mathf.Clamp01(_speed / FullEffectSpeed);
            float highSpeed = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(HighSpeedStart, 1f, speedFactor));
            float target = movement * Mathf.Pow(speedFactor, SpeedCurve) * (1f - HighSpeedReduction * highSpeed);
            float ease = target > _intensity ? EaseInSeconds : EaseOutSeconds;
            _intensity = Mathf.Lerp(_intensity, target, 1f - Mathf.Exp(-dt / ease));

            float stepLength = _hasStepLength ? Mathf.Max(_stepLength, MinStepLength) : Mathf.Max(_speed, 0.1f) * DefaultStepInterval;
            // A step length of 0.8 at speed 4 gives 4 / 1.6 = 2.5, capped to 1.75.
            float strideRate = Mathf.Min(_speed / (2f * stepLength), MaxStridesPerSecond);
            // The owed correction is spent exponentially, limited per frame, and what is spent is
            // subtracted so it is applied only once.
            float correction = _phaseCorrection * (1f - Mathf.Exp(-dt / PhaseCorrectionSeconds));
            correction = Mathf.Clamp(correction, -MaxPhaseCorrectionRate * dt, MaxPhaseCorrectionRate * dt);
            _phaseCorrection -= correction;
            _stride = Mathf.Repeat(_stride + strideRate * dt + correction, 1f);

            _noiseTime += dt * JitterSpeed;
            _idleTime += dt;
            _idleBlend = Mathf.Lerp(_idleBlend, 1f, 1f - Mathf.Exp(-dt / IdleFadeInSeconds));

            // Multiplied by _grounded, so the walking motion fades out in the air.
            float amplitude = _intensity * MaxDegrees * _grounded;
            float phase = _stride * TwoPi;

            // A figure-of-eight over the walking cycle plus a little jitter while grounded, a
            // flutter while in the air, then the kicks and the idle sway.
            var walk = new Vector3(0.5f * Mathf.Cos(phase * 2f), 0.7f * Mathf.Cos(phase), 0.35f * Mathf.Cos(phase));
            var jitter = new Vector3(0.3f * Noise(_noiseTime, SeedPitch), 0.3f * Noise(_noiseTime, SeedYaw), 0.15f * Noise(_noiseTime, SeedRoll));
            var motion = (walk + jitter) * amplitude;
            // Grows with vertical camera speed, at full strength from 12 up.
            float air = movement * MaxDegrees * AirFlutterScale * (1f - _grounded) * Mathf.Clamp01(Mathf.Abs(_cameraVelocity.y) / AirFlutterFullSpeed);
            motion += new Vector3(Noise(_noiseTime * 2f, SeedAir), Noise(_noiseTime * 2f, 68.31f), Noise(_noiseTime * 2f, 76.01f)) * air;
            motion += _kick;
            // Idle sway does not depend on movement speed, so it also plays while walking.
            motion += IdleAngles(_idleTime) * (IdleValue * IdleMaxDegrees * _idleBlend);

            _smoothedAngles = Vector3.Lerp(_smoothedAngles, motion, 1f - Mathf.Exp(-dt / AngleSmoothingSeconds));
            var rotation = camera.rotation;
            // The Euler angles are in camera axes; conjugating by the camera rotation turns them
            // into a world-space rotation to premultiply, as HeldFlashlightLagPatch does.
            _offset = rotation * Quaternion.Euler(_smoothedAngles) * Quaternion.Inverse(rotation);
            return _offset;
        }

        // Kicks the light against changes in the camera's velocity and on crouching, then runs the
        // kicks through a damped spring so they overshoot and settle.
        private static void UpdateKicks(PlayerControllerB player, Transform camera, float dt, float movement)
        {
            float gain = KickGain * movement;
            // Raw frame time, so the velocity matches how far the camera really moved this frame.
            float frameStep = Time.deltaTime;
            var platform = player.transform.parent;
            // Position relative to the parent, so riding a moving parent does not count as the
            // player's own motion.
            var relative = platform != null ? platform.InverseTransformPoint(camera.position) : camera.position;
            // Moving onto another platform is not a motion of the player's own.
            if (platform != _lastPlatform)
            {
                _lastPlatform = platform;
                _hasCameraPosition = false;
                _cameraVelocity = Vector3.zero;
            }

            if (_hasCameraPosition && frameStep > 0.0001f)
            {
                var localVelocity = (relative - _lastCameraPosition) / frameStep;
                var worldVelocity = platform != null ? platform.TransformVector(localVelocity) : localVelocity;
                if (worldVelocity.magnitude > TeleportSpeed)
                {
                    _cameraVelocity = Vector3.zero;
                }
                else
                {
                    var previous = _cameraVelocity;
                    _cameraVelocity = Vector3.Lerp(_cameraVelocity, worldVelocity, 1f - Mathf.Exp(-dt / CameraVelocitySmoothingSeconds));
                    // Turned into a yaw-only frame: x right, y up, z forward.
                    var change = Quaternion.Inverse(Quaternion.Euler(0f, camera.eulerAngles.y, 0f)) * (_cameraVelocity - previous);
                    change = Vector3.ClampMagnitude(change, MaxVelocityChange);
                    // Vertical change and half the forward change drive pitch; sideways change
                    // drives yaw and roll, each scaled by 0.35.
                    Kick(change.y - change.z * ForwardKickScale, -change.x * SideKickScale, -change.x * SideKickScale, gain);
                }
            }
            _lastCameraPosition = relative;
            _hasCameraPosition = true;

            if (player.isCrouching != _wasCrouching)
            {
                float crouch = CrouchKick + _speed * CrouchKickPerSpeed;
                Kick(player.isCrouching ? crouch : -crouch, 0f, 0f, gain);
                _wasCrouching = player.isCrouching;
            }

            float omega = KickFrequency * TwoPi;
            // Substeps of at most 0.016 s: dt 0.05 gives 4 steps of 0.0125, keeping the spring
            // stable at ω ≈ 13.8.
            int steps = Mathf.Max(1, Mathf.CeilToInt(dt / 0.016f));
            float step = dt / steps;
            for (int i = 0; i < steps; i++)
            {
                var acceleration = -omega * omega * _kick - 2f * KickDamping * omega * _kickSpeed;
                // Velocity is updated before position in each substep.
                _kickSpeed += acceleration * step;
                _kick += _kickSpeed * step;
            }
            // Only the angle is clamped; the spring velocity keeps its value.
            _kick = new Vector3(
                Mathf.Clamp(_kick.x, -MaxKickDegrees, MaxKickDegrees),
                Mathf.Clamp(_kick.y, -MaxKickDegrees, MaxKickDegrees),
                Mathf.Clamp(_kick.z, -MaxKickDegrees, MaxKickDegrees));
        }

        private static void Kick(float pitch, float yaw, float roll, float gain)
        {
            // An impulse to the spring's velocity, so the angle overshoots and settles rather than
            // jumping.
            _kickSpeed += new Vector3(pitch, yaw, roll) * gain;
        }

        // A slow wander in every axis and a breathing motion in pitch.
        private static Vector3 IdleAngles(float time)
        {
            var drift = time * IdleDriftSpeed;
            // One breath every 1 / 0.22 ≈ 4.5 seconds.
            var breath = Mathf.Sin(time * IdleBreathRate * TwoPi);
            var pitch = 0.6f * Noise(drift, SeedIdlePitch) + 0.3f * Noise(drift * 2.3f, 35.79f) + 0.25f * breath;
            var yaw = 0.7f * Noise(drift, SeedIdleYaw) + 0.3f * Noise(drift * 2.3f, 46.33f);
            var roll = 0.3f * Noise(drift * 0.8f, SeedIdleRoll);
            return new Vector3(pitch, yaw, roll);
        }

        /// <summary>
        /// Maps Perlin noise from about 0..1 to about -1..1.
        /// </summary>
        private static float Noise(float time, float seed) => 2f * (Mathf.PerlinNoise(time, seed) - 0.5f);
    }

    /// <summary>
    /// Runs after the game's local footstep, so every local footstep sound reaches OnFootstep.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "PlayFootstepLocal")]
    internal static class FootstepPatch
    {
        [HarmonyPostfix]
        private static void Postfix(PlayerControllerB __instance)
        {
            FlashlightInstability.OnFootstep(__instance);
        }
    }
}
