/*
 * Connects a mock wheel-loader input component to the drivetrain, controller, gearbox, throttle
 * and brakes on the same GameObject. Continuous inputs (ignition, throttle, steer, clutch, front
 * brake, bucket, boom and parking) are copied every frame, but only while externalInputsEnabled is
 * set. Discrete actions such as gear changes, throttle lock, floating mode and kickout commands
 * arrive as events subscribed in Start and removed in OnDestroy.
 */
using UnityEngine;
using Mock;
using System;
using VehicleDynamics;
using VehicleDynamics.AGX;

public class WheelLoaderInputManager : MonoBehaviour
{
    MockWheelLoaderInput wheelLoaderInput;
    WheelLoaderDriveTrain wheelLoaderDriveTrain;
    private WheelLoaderXEController wheelLoaderController;
    private XEGearBox gearBox;
    private XEThrottle throttle;
    private XEBrakes brakes;

    void Start()
    {
        // Each component must be on this GameObject; a missing one leaves its field null, and the
        // first use of that field then throws.
        this.wheelLoaderInput = GetComponent<MockWheelLoaderInput>();
        this.wheelLoaderDriveTrain = GetComponent<WheelLoaderDriveTrain>();
        this.wheelLoaderController = GetComponent<WheelLoaderXEController>();
        this.gearBox = GetComponent<XEGearBox>();
        this.throttle = GetComponent<XEThrottle>();
        this.brakes = GetComponent<XEBrakes>();

        // Event handlers run whenever the input fires, whatever the value of
        // externalInputsEnabled.
        this.wheelLoaderInput.EventGearUp += this.GearUp;
        this.wheelLoaderInput.EventGearDown += this.GearDown;

        wheelLoaderInput.EventLeverGearShift += this.LeverGearShift;
        wheelLoaderInput.EventProgressiveGearUp += this.ProgressiveGearUp;
        wheelLoaderInput.EventProgressiveGearDown += this.ProgressiveGearDown;
        wheelLoaderInput.EventToogleThrottleLocked += this.ToogleThrottleLocked;
        wheelLoaderInput.EventFloatingModeEnableToogle += this.ToogleFloatingMode;

        wheelLoaderInput.EventKickoutBoomButtonToogle += this.KickoutBoomButtonToogle;
        wheelLoaderInput.EventKickoutBoomSavePos += this.KickoutBoomSavePos;
        wheelLoaderInput.EventKickoutBoomTopModeActive += this.KickoutBoomTopModeActive;
        wheelLoaderInput.EventKickoutBoomBottomModeActive += this.KickoutBoomBottomModeActive;

        wheelLoaderInput.EventKickoutBucketButtonToogle += this.KickoutBucketButtonToogle;
        wheelLoaderInput.EventKickoutBucketSavePos += this.KickoutBucketSavePos;
        wheelLoaderInput.EventKickoutBucketTopModeActive += this.KickoutBucketTopModeActive;
        wheelLoaderInput.EventKickoutBucketBottomModeActive += this.KickoutBucketBottomModeActive;

    }

    void Update()
    {
        // This flag gates only the polled values below, not the event-driven actions.
        if (this.wheelLoaderInput.externalInputsEnabled)
        {
            UpdateIgnition();
            UpdateThrottle();
            UpdateSteer();
            UpdateClutch();
            UpdateBrakes();
            UpdateBucket();
            UpdateBoom();
            UpdateParking();
        }
    }

    private void UpdateIgnition()
    {
        // Starts the engine only when ignition is on and the engine is not yet running; turning
        // ignition off does not stop it here.
        if (this.wheelLoaderInput.Ignition && !this.wheelLoaderDriveTrain.IsEngineStarted())
            this.wheelLoaderDriveTrain.StartEngine(true);
    }

    private void UpdateThrottle()
    {
        // The input value is passed straight through, with no clamping or scaling in this class.
        this.throttle.NormalizedThrottle = this.wheelLoaderInput.Throttle;
    }

    private void UpdateBrakes()
    {
        // Only the front brake input drives NormalizedBrake.
        this.brakes.NormalizedBrake = this.wheelLoaderInput.FrontBrake;
    }

    private void UpdateSteer()
    {
        this.wheelLoaderController.SetSteer(this.wheelLoaderInput.Steer);
    }

    private void UpdateClutch()
    {
        this.wheelLoaderDriveTrain.SetClutch(this.wheelLoaderInput.Clutch);
    }

    private void UpdateBucket()
    {
        this.wheelLoaderController.SetBucket(this.wheelLoaderInput.Bucket);
    }
    private void UpdateBoom()
    {
        this.wheelLoaderController.SetBoom(this.wheelLoaderInput.Boom);
    }

    private void UpdateParking()
    {
        // Parking brake follows the input every frame, so it releases as soon as the input does.
        this.brakes.ParkingBrake = this.wheelLoaderInput.Parking;
    }

    public void GearUp()
    {
        this.gearBox.GearUp();
    }

    public void GearDown()
    {
        this.gearBox.GearDown();
    }

    void ProgressiveGearDown()
    {
        this.gearBox.ProgressiveGearDown();
    }

    void ProgressiveGearUp()
    {
        this.gearBox.ProgressiveGearUp();
    }

    /// <summary>
    /// Gear values other than R, N and F are ignored.
    /// </summary>
    void LeverGearShift(XEGearBox.LeverGears gear)
    {
        switch (gear)
        {
            case XEGearBox.LeverGears.R:
                this.gearBox.SetRMode();
                break;
            case XEGearBox.LeverGears.N:
                this.gearBox.SetNMode();
                break;
            case XEGearBox.LeverGears.F:
                this.gearBox.SetFMode();
                break;
            default:
                break;
        }
    }

    private void ToogleThrottleLocked()
    {
        // Flips the lock state, so each event alternates between locking and unlocking.
        if (this.throttle.IsThrottleLocked)
            this.throttle.UnlockThrottle();
        else
            this.throttle.LockThrottle();
    }

    private void ToogleFloatingMode()
    {
        // Reads the current floating mode and sets its opposite.
        this.wheelLoaderController.FloatingModeEnabled(!this.wheelLoaderController.IsFloatingModeEnabled());
    }

    private void KickoutBoomButtonToogle()
    {
        // Toggles from the controller's current state, so repeated events alternate on and off.
        this.wheelLoaderController.SetKickoutBoomButtonActive(!this.wheelLoaderController.KickoutBoomButtonActive);
    }

    private void KickoutBoomTopModeActive()
    {
        // The controller decides between the top kickout and floating mode; this class only
        // forwards the request.
        this.wheelLoaderController.ActivateKickoutBoomTopOrFloatingMode();
    }

    private void KickoutBoomBottomModeActive()
    {
        this.wheelLoaderController.ActivateKickoutBoomBottomMode();
    }

    private void KickoutBoomSavePos()
    {
        // Stores the current boom position in the controller for later kickout use.
        this.wheelLoaderController.SaveKickoutBoomPos();
    }

    private void KickoutBucketButtonToogle()
    {
        // Same toggle pattern as the boom button, applied to the bucket.
        this.wheelLoaderController.SetKickoutBucketButtonActive(!this.wheelLoaderController.KickoutBucketButtonActive);
    }

    private void KickoutBucketTopModeActive()
    {
        this.wheelLoaderController.ActivateKickoutBucketTopOrFloatingMode();
    }

    private void KickoutBucketBottomModeActive()
    {
        this.wheelLoaderController.ActivateKickoutBucketBottomMode();
    }

    private void KickoutBucketSavePos()
    {
        this.wheelLoaderController.SaveKickoutBucketPos();
    }

    void OnDestroy()
    {
        // If wheelLoaderInput is null, for example because Start never ran, the exception is
        // printed instead of propagating out of OnDestroy.
        try
        {
            this.wheelLoaderInput.EventGearUp -= this.GearUp;
            this.wheelLoaderInput.EventGearDown -= this.GearDown;

            wheelLoaderInput.EventLeverGearShift -= this.LeverGearShift;
            wheelLoaderInput.EventProgressiveGearUp -= this.ProgressiveGearUp;
            wheelLoaderInput.EventProgressiveGearDown -= this.ProgressiveGearDown;
            wheelLoaderInput.EventToogleThrottleLocked -= this.ToogleThrottleLocked;
            wheelLoaderInput.EventFloatingModeEnableToogle -= this.ToogleFloatingMode;

            wheelLoaderInput.EventKickoutBoomButtonToogle -= this.KickoutBoomButtonToogle;
            wheelLoaderInput.EventKickoutBoomSavePos -= this.KickoutBoomSavePos;
            wheelLoaderInput.EventKickoutBoomTopModeActive -= this.KickoutBoomTopModeActive;
            wheelLoaderInput.EventKickoutBoomBottomModeActive -= this.KickoutBoomBottomModeActive;

            wheelLoaderInput.EventKickoutBucketButtonToogle -= this.KickoutBucketButtonToogle;
            wheelLoaderInput.EventKickoutBucketSavePos -= this.KickoutBucketSavePos;
            wheelLoaderInput.EventKickoutBucketTopModeActive -= this.KickoutBucketTopModeActive;
            wheelLoaderInput.EventKickoutBucketBottomModeActive -= this.KickoutBucketBottomModeActive;
        }
        catch (Exception exception)
        {
            print("WheelLoaderInputManager destroyed " + exception);
        }
    }
}
