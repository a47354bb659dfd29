/*
 * Holds a wheel loader's drive and implement state as components: gearbox lever and gear, a
 * throttle that can be frozen, brake values, and a controller for steer, bucket, boom and the
 * kickout modes. Each is a plain store whose rules sit in its setters. The setters clamp gears,
 * ignore throttle writes while locked, and change a kickout mode only while its button is active.
 * A saved kickout position is whatever Boom or Bucket held when it was saved, so callers must set
 * values before saving.
 */
using System;
using UnityEngine;

namespace VehicleDynamics.AGX
{
    public class XEGearBox : MonoBehaviour
    {
        public enum LeverGears { R, N, F }

        /// <summary>
        /// The gear stays within 1 and gearCount, starting at 1.
        /// </summary>
        [SerializeField] private int gearCount = 4;
        public LeverGears Lever { get; private set; } = LeverGears.N;
        public int Gear { get; private set; } = 1;

        public void SetRMode() => Lever = LeverGears.R;
        public void SetNMode() => Lever = LeverGears.N;
        public void SetFMode() => Lever = LeverGears.F;
        /// <summary>
        /// Gear changes do not depend on the lever. At gear 4 GearUp stays at 4, and at gear 1
        /// GearDown stays at 1.
        /// </summary>
        public void GearUp() => Gear = Math.Min(Gear + 1, gearCount);
        public void GearDown() => Gear = Math.Max(Gear - 1, 1);
        /// <summary>
        /// Progressive shifts move one gear, exactly like the single-step methods.
        /// </summary>
        public void ProgressiveGearUp() => GearUp();
        public void ProgressiveGearDown() => GearDown();
    }

    public class XEThrottle : MonoBehaviour
    {
        private float _throttle;
        public bool IsThrottleLocked { get; private set; }

        public float NormalizedThrottle
        {
            get => _throttle;
            set
            {
                // Writes are dropped silently while locked. Locked at 0.6, setting 0.1 leaves 0.6,
                // and unlocking does not restore the dropped value.
                if (!IsThrottleLocked)
                    _throttle = value;
            }
        }

        public void LockThrottle() => IsThrottleLocked = true;
        public void UnlockThrottle() => IsThrottleLocked = false;
    }

    public class XEBrakes : MonoBehaviour
    {
        /// <summary>
        /// No range is enforced on either brake value.
        /// </summary>
        public float NormalizedBrake;
        public bool ParkingBrake;
    }

    public class WheelLoaderXEController : MonoBehaviour
    {
        /// <summary>
        /// None is the default, because it is the enum's first value.
        /// </summary>
        public enum KickoutMode { None, Top, Floating, Bottom }

        /// <summary>
        /// The floating flag is read only when a top activation runs. Changing it later leaves an
        /// already active mode as it is.
        /// </summary>
        private bool _floatingMode;
        public float Steer { get; private set; }
        public float Bucket { get; private set; }
        public float Boom { get; private set; }
        public bool KickoutBoomButtonActive { get; private set; }
        public bool KickoutBucketButtonActive { get; private set; }
        public float KickoutBoomPos { get; private set; }
        public float KickoutBucketPos { get; private set; }
        public KickoutMode BoomKickoutMode { get; private set; }
        public KickoutMode BucketKickoutMode { get; private set; }

        public void SetSteer(float steer) => Steer = steer;
        public void SetBucket(float bucket) => Bucket = bucket;
        public void SetBoom(float boom) => Boom = boom;
        public void FloatingModeEnabled(bool enabled) => _floatingMode = enabled;
        public bool IsFloatingModeEnabled() => _floatingMode;
        public void SetKickoutBoomButtonActive(bool active) => KickoutBoomButtonActive = active;
        public void SetKickoutBucketButtonActive(bool active) => KickoutBucketButtonActive = active;
        /// <summary>
        /// Copies the current Boom value once and does not follow later changes.
        /// </summary>
        public void SaveKickoutBoomPos() => KickoutBoomPos = Boom;
        public void SaveKickoutBucketPos() => KickoutBucketPos = Bucket;

        /// <summary>
        /// With the button active, floating off gives Top and floating on gives Floating. With the
        /// button inactive the mode is left unchanged, not reset to None.
        /// </summary>
        public void ActivateKickoutBoomTopOrFloatingMode()
        {
            if (KickoutBoomButtonActive)
                BoomKickoutMode = _floatingMode ? KickoutMode.Floating : KickoutMode.Top;
        }

        /// <summary>
        /// Acts only while the boom button is active. Turning the button off later does not clear
        /// the mode.
        /// </summary>
        public void ActivateKickoutBoomBottomMode()
        {
            if (KickoutBoomButtonActive)
                BoomKickoutMode = KickoutMode.Bottom;
        }

        /// <summary>
        /// Follows the same rule as the boom, using the bucket button and the shared floating flag.
        /// </summary>
        public void ActivateKickoutBucketTopOrFloatingMode()
        {
            if (KickoutBucketButtonActive)
                BucketKickoutMode = _floatingMode ? KickoutMode.Floating : KickoutMode.Top;
        }

        public void ActivateKickoutBucketBottomMode()
        {
            if (KickoutBucketButtonActive)
                BucketKickoutMode = KickoutMode.Bottom;
        }
    }
}
