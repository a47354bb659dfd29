/*
 * Stands in for a wheel loader's operator input. Public fields hold the current axis and switch
 * values for whatever reads them, while each button method raises its matching event. Every method
 * only invokes its event null-conditionally, so a press with no subscriber does nothing and is not
 * remembered. Subscribers run synchronously inside the call, in subscription order. Of the button
 * methods, only LeverGearShift passes an argument: the chosen lever position.
 */
using System;
using UnityEngine;
using VehicleDynamics.AGX;

namespace Mock
{
    public class MockWheelLoaderInput : MonoBehaviour
    {
        public bool externalInputsEnabled;
        public bool Ignition;
        public float Throttle;
        public float FrontBrake;
        public float Steer;
        public float Clutch;
        public float Bucket;
        public float Boom;
        public bool Parking;

        public event Action EventGearUp;
        public event Action EventGearDown;
        public event Action<XEGearBox.LeverGears> EventLeverGearShift;
        public event Action EventProgressiveGearUp;
        public event Action EventProgressiveGearDown;
        public event Action EventToogleThrottleLocked;
        public event Action EventFloatingModeEnableToogle;
        public event Action EventKickoutBoomButtonToogle;
        public event Action EventKickoutBoomSavePos;
        public event Action EventKickoutBoomTopModeActive;
        public event Action EventKickoutBoomBottomModeActive;
        public event Action EventKickoutBucketButtonToogle;
        public event Action EventKickoutBucketSavePos;
        public event Action EventKickoutBucketTopModeActive;
        public event Action EventKickoutBucketBottomModeActive;

        public void GearUp() => EventGearUp?.Invoke();
        public void GearDown() => EventGearDown?.Invoke();
        /// <summary>
        /// The chosen lever position is passed to every subscriber unchanged.
        /// </summary>
        public void LeverGearShift(XEGearBox.LeverGears gear) => EventLeverGearShift?.Invoke(gear);
        public void ProgressiveGearUp() => EventProgressiveGearUp?.Invoke();
        public void ProgressiveGearDown() => EventProgressiveGearDown?.Invoke();
        public void ToogleThrottleLocked() => EventToogleThrottleLocked?.Invoke();
        public void FloatingModeEnableToogle() => EventFloatingModeEnableToogle?.Invoke();
        public void KickoutBoomButtonToogle() => EventKickoutBoomButtonToogle?.Invoke();
        public void KickoutBoomSavePos() => EventKickoutBoomSavePos?.Invoke();
        public void KickoutBoomTopModeActive() => EventKickoutBoomTopModeActive?.Invoke();
        public void KickoutBoomBottomModeActive() => EventKickoutBoomBottomModeActive?.Invoke();
        public void KickoutBucketButtonToogle() => EventKickoutBucketButtonToogle?.Invoke();
        public void KickoutBucketSavePos() => EventKickoutBucketSavePos?.Invoke();
        public void KickoutBucketTopModeActive() => EventKickoutBucketTopModeActive?.Invoke();
        public void KickoutBucketBottomModeActive() => EventKickoutBucketBottomModeActive?.Invoke();
    }
}
