// SimuMine's example: a student simulator and an instructor station in one process, driven frame by frame.
using System;
using System.IO;
using System.Linq;
using AGXUnity.Model;
using Mock;
using SimuZen.Services;
using UnityEngine;
using VehicleDynamics;
using VehicleDynamics.AGX;

// Builds a student scene and an instructor scene side by side, runs frames through the mock
// engine, and prints each step's state to the console. The run reads both sides' start state and
// digs the student's terrain, then compares heights on the two sides. It resets the terrain with
// the wheel loader on and then off the terrain, and feeds operator inputs to the student's wheel
// loader. Then it presses M and reads back the scene file, and at the end it destroys both
// contexts and digs again. Each step calls Engine.RunFrame before reading results, so per-frame
// component work runs between the change and the printout.
var student = Scenes.Build(SimulatorModes.Mode.Student);
var instructor = Scenes.Build(SimulatorModes.Mode.Instructor);
// Build only adds objects and runs the contexts. The installer's Start subscribes to failures and
// initializes the terrain service, and it is a Unity callback rather than part of Build, so frames
// run before the first reads.
Engine.RunFrame();
Engine.RunFrame();

var terrain = student.Terrain;
// Every Service access makes the student scene active again and resolves from its container, so
// each of these reads switches scenes.
Console.WriteLine($"\n== Student start: ready {student.Service.IsServiceReady}, terrains {student.Service.GetDeformableTerrains().Count}, " +
                  $"height fields {student.Service.GetHeightFields().Count}, unload-zone checkers {student.Service.GetUnloadZoneCheckers().Count}");
Console.WriteLine($"particle size scaling {terrain.GetProperties().soilParticleSizeScaling}, material {terrain.TerrainMaterial.name}, " +
                  $"delta repose angle {terrain.Native.getTerrainMaterial().getBulkProperties().deltaReposeAngle:F4}, compaction {terrain.Native.compaction}");
Console.WriteLine($"sand shown {student.Vehicle.GetComponentInChildren<ShovelDescriptor>().shovels[0].SandAmountGO.activeSelf}, shovels on terrain {terrain.Shovels.Count}, " +
                  $"bucket manager's terrain {student.Vehicle.GetComponent<BucketManager>().Terrain}, detector's terrain {student.Vehicle.GetComponent<AGXParticlesDetector>().terrain}");

// The null-conditional on Terrain prints an empty scene instead of throwing when the instructor's
// ShovelManager holds no terrain.
Console.WriteLine($"\n== Instructor start: PI bucket manager's terrain {instructor.RemoteVehicle.GetComponent<BucketManager>().Terrain}, " +
                  $"instructor vehicle net id {instructor.Vehicle.GetComponent<UnityEngine.Networking.NetworkIdentity>().netId}, " +
                  $"handed by the student the terrain of scene {instructor.Vehicle.GetComponent<ShovelManager>().Terrain?.gameObject.scene}");

// Lowers native vertices (10, 10) to (15, 15) of the student's terrain by 1 m. Vertex (12, 12)
// lies inside that block and (0, 0) outside it, and the next line compares those two vertices on
// both sides.
Scenes.Dig(terrain, 6, 1.0);
Engine.RunFrame();
Console.WriteLine($"\n== Dig of 36 vertices, one step: vertex (12, 12) world height student {student.WorldHeight(12, 12)}, instructor {instructor.WorldHeight(12, 12)}; " +
                  $"untouched (0, 0): student {student.WorldHeight(0, 0)}, instructor {instructor.WorldHeight(0, 0)}");

Console.WriteLine("\n== Reset while the wheel loader stands on the terrain:");
// Id 1 is the TerrainId that Scenes gives both terrains' descriptors.
student.Service.ResetDeformableTerrainHeights(1);
Engine.RunFrame();
Console.WriteLine($"student {student.WorldHeight(12, 12)}, instructor {instructor.WorldHeight(12, 12)}");
// Both terrains span x and z from 0 to 32, so (100, 100) puts the wheel loader off them at the
// same height, where (16, 16) had it over the middle.
student.Vehicle.transform.position = new Vector3(100, 30.5f, 100);
student.Service.ResetDeformableTerrainHeights(1);
Engine.RunFrame();
Console.WriteLine($"== Reset with the wheel loader off the terrain: student {student.WorldHeight(12, 12)}, instructor {instructor.WorldHeight(12, 12)}");

var input = student.Vehicle.GetComponent<MockWheelLoaderInput>();
// The chained assignment sets both fields to true.
input.externalInputsEnabled = input.Ignition = true;
input.Throttle = 0.6f; input.Steer = -0.3f; input.FrontBrake = 0.1f; input.Boom = 0.8f; input.Bucket = 0.4f; input.Parking = true;
// If these events reach XEGearBox, the lever goes to F and the gear steps 1 to 2 to 3 and back to
// 2, within its range of 1 to 4.
input.LeverGearShift(XEGearBox.LeverGears.F); input.GearUp(); input.GearUp(); input.GearDown();
Engine.RunFrame();
// The lock comes after a frame has carried the 0.6 throttle. If it locks XEThrottle, the setter
// drops the 0.1 written below.
input.ToogleThrottleLocked();
// The order matters for WheelLoaderXEController. The top-mode activation only acts once the
// kickout button is active, the saved position is the Boom value held at that moment, and with
// floating mode off the mode becomes Top.
input.KickoutBoomButtonToogle(); input.KickoutBoomSavePos(); input.KickoutBoomTopModeActive();
input.Throttle = 0.1f; input.Boom = 0.2f;
Engine.RunFrame();
var gearBox = student.Vehicle.GetComponent<XEGearBox>();
var controller = student.Vehicle.GetComponent<WheelLoaderXEController>();
Console.WriteLine($"\n== Wheel loader: engine started {student.Vehicle.GetComponent<WheelLoaderDriveTrain>().IsEngineStarted()}, lever {gearBox.Lever}, gear {gearBox.Gear}, " +
                  $"throttle {student.Vehicle.GetComponent<XEThrottle>().NormalizedThrottle} (locked while the input went to 0.1), steer {controller.Steer}, boom {controller.Boom}, " +
                  $"brake {student.Vehicle.GetComponent<XEBrakes>().NormalizedBrake}, parking {student.Vehicle.GetComponent<XEBrakes>().ParkingBrake}, " +
                  $"boom kickout {controller.BoomKickoutMode} at {controller.KickoutBoomPos}");

// A frame runs between the key press and the read. ReadLines throws if the file is missing, and
// First throws if the file is empty.
Engine.PressKey(KeyCode.M);
Engine.RunFrame();
var scenePath = @"C:\Simulators\scene.agx";
Console.WriteLine($"\n== M pressed: {Path.GetFullPath(scenePath)} written, first line: {File.ReadLines(scenePath).First()}");

// Each context object also carries its side's JALTALORMonoInstaller, whose OnDestroy finalizes
// that side's terrain service.
UnityEngine.Object.Destroy(student.Context.gameObject);
UnityEngine.Object.Destroy(instructor.Context.gameObject);
// Digs the same block again through the student terrain reference kept in terrain, so the block
// drops by another metre.
Scenes.Dig(terrain, 6, 1.0);
Engine.RunFrame();
Console.WriteLine($"\n== Contexts destroyed; a new dig stays on the student: student {student.WorldHeight(12, 12)}, instructor {instructor.WorldHeight(12, 12)}");
