/*
 * Checks that MockWheelLoaderInput drives the student wheel loader's drive train, throttle,
 * brakes, gearbox and controller. The constructor resets the engine, builds a student scene, takes
 * the vehicle's input and controller, and runs one frame so Start has run before any test step.
 * Drive turns ignition and parking on, sets every axis to one value and runs a frame so the
 * vehicle reads them. Gear and kickout calls are checked right after they are made, with no frame
 * in between.
 */
using Mock;
using SimuZen.Services;
using UnityEngine;
using VehicleDynamics;
using VehicleDynamics.AGX;
using Xunit;

public class WheelLoaderInputTests
{
    private readonly GameObject vehicle;
    private readonly MockWheelLoaderInput input;
    private readonly WheelLoaderXEController controller;

    public WheelLoaderInputTests()
    {
        Engine.Reset();
        vehicle = Scenes.Build(SimulatorModes.Mode.Student).Vehicle;
        input = vehicle.GetComponent<MockWheelLoaderInput>();
        controller = vehicle.GetComponent<WheelLoaderXEController>();
        Engine.RunFrame();
    }

    private void Drive(float value)
    {
        input.Ignition = input.Parking = true;
        input.Throttle = input.Steer = input.Clutch = input.FrontBrake = input.Bucket = input.Boom = value;
        Engine.RunFrame();
    }

    [Fact]
    public void EachFrameTheInputsAndEventsReachTheVehicle()
    {
        // Without this flag the inputs are ignored, as InputsAreIgnoredWhileExternalInputsAreOff
        // shows.
        input.externalInputsEnabled = true;
        Drive(0.5f);
        input.LeverGearShift(XEGearBox.LeverGears.R);
        input.GearUp();
        input.GearUp();
        input.GearDown();
        input.ProgressiveGearUp();
        input.FloatingModeEnableToogle();
        input.KickoutBucketButtonToogle();
        input.KickoutBucketSavePos();
        input.KickoutBucketTopModeActive();
        var driveTrain = vehicle.GetComponent<WheelLoaderDriveTrain>();
        var brakes = vehicle.GetComponent<XEBrakes>();
        Assert.Equal((true, 0.5f), (driveTrain.IsEngineStarted(), driveTrain.Clutch));
        Assert.Equal(0.5f, vehicle.GetComponent<XEThrottle>().NormalizedThrottle);
        Assert.Equal((0.5f, true), (brakes.NormalizedBrake, brakes.ParkingBrake));
        Assert.Equal((0.5f, 0.5f, 0.5f), (controller.Steer, controller.Bucket, controller.Boom));
        var gearBox = vehicle.GetComponent<XEGearBox>();
        // After the lever goes to R, two gear-ups, one gear-down and one progressive gear-up leave
        // gear 3.
        Assert.Equal((XEGearBox.LeverGears.R, 3), (gearBox.Lever, gearBox.Gear));
        Assert.True(controller.IsFloatingModeEnabled());
        // The saved kickout position matches the 0.5 that Drive gave the bucket.
        Assert.Equal((WheelLoaderXEController.KickoutMode.Floating, 0.5f), (controller.BucketKickoutMode, controller.KickoutBucketPos));
        input.KickoutBucketBottomModeActive();
        Assert.Equal(WheelLoaderXEController.KickoutMode.Bottom, controller.BucketKickoutMode);
    }

    [Fact]
    public void InputsAreIgnoredWhileExternalInputsAreOff()
    {
        // externalInputsEnabled keeps its default here, so the engine stays off and throttle and
        // boom stay at zero.
        Drive(0.5f);
        Assert.False(vehicle.GetComponent<WheelLoaderDriveTrain>().IsEngineStarted());
        Assert.Equal((0f, 0f), (vehicle.GetComponent<XEThrottle>().NormalizedThrottle, controller.Boom));
    }

    [Fact]
    public void ALockedThrottleKeepsItsValueUntilUnlocked()
    {
        input.externalInputsEnabled = true;
        Drive(0.5f);
        // While the throttle is locked, the next Drive's 0.9 leaves it at 0.5; after unlocking,
        // the next Drive sets it to 0.9.
        input.ToogleThrottleLocked();
        Drive(0.9f);
        var throttle = vehicle.GetComponent<XEThrottle>();
        Assert.Equal(0.5f, throttle.NormalizedThrottle);
        input.ToogleThrottleLocked();
        Drive(0.9f);
        Assert.Equal(0.9f, throttle.NormalizedThrottle);
    }

    [Fact]
    public void AKickoutModeDoesNotStartWhileItsButtonIsOff()
    {
        // Both modes are requested before their buttons are toggled, so both stay None; only the
        // boom's button is toggled afterwards, and only the boom then takes Top.
        input.KickoutBoomTopModeActive();
        input.KickoutBucketBottomModeActive();
        Assert.Equal((WheelLoaderXEController.KickoutMode.None, WheelLoaderXEController.KickoutMode.None), (controller.BoomKickoutMode, controller.BucketKickoutMode));
        input.KickoutBoomButtonToogle();
        input.KickoutBoomTopModeActive();
        Assert.Equal(WheelLoaderXEController.KickoutMode.Top, controller.BoomKickoutMode);
    }
}
