/*
 * Holds data and settings for a vehicle's shovels, bucket, shovel handling and wheel-loader drive
 * train. ShovelDescriptor keeps an array of ShovelParameters, each pairing a GameObject with a
 * DeformableTerrainShovel. BucketManager and ShovelManager receive their terrain, simulator mode
 * and flags through InitializedByService and expose them as read-only properties.
 * WheelLoaderDriveTrain records whether the engine runs and the clutch value. Each setter
 * overwrites the earlier value, and nothing here checks or reacts to what it stores.
 */
using System;
using AGXUnity.Model;
using SimuZen.Services;
using UnityEngine;

namespace VehicleDynamics
{
    public class ShovelDescriptor : MonoBehaviour
    {
        public ShovelParameters[] shovels;
    }

    /// <summary>
    /// Serializable so that Unity can store and edit these entries inside ShovelDescriptor's
    /// shovels array.
    /// </summary>
    [Serializable]
    public class ShovelParameters
    {
        public GameObject SandAmountGO;
        public DeformableTerrainShovel deformableTerrainShovel;
    }

    /// <summary>
    /// Declares no members, so a reference of this type only marks an object as a load manager, as
    /// BucketManager is.
    /// </summary>
    public interface ILoadManager { }

    public class AGXVehicleParametersData
    {
        public DeformableTerrainMaterial DeformableTerrainMaterial;
    }

    public class BucketManager : MonoBehaviour, ILoadManager
    {
        public DeformableTerrain Terrain { get; private set; }
        public SimulatorModes.Mode Mode { get; private set; }
        public float InitLoadPercentage { get; private set; }
        public bool IsReplay { get; private set; }
        public bool IsInstructorVehicle { get; private set; }

        /// <summary>
        /// Stores every argument as given, including a null terrain, and a second call replaces all
        /// five values.
        /// </summary>
        public void InitializedByService(DeformableTerrain terrain, SimulatorModes.Mode mode, float initLoadPercentage,
            bool isReplay, bool isInstructorVehicle)
        {
            Terrain = terrain;
            Mode = mode;
            InitLoadPercentage = initLoadPercentage;
            IsReplay = isReplay;
            IsInstructorVehicle = isInstructorVehicle;
        }
    }

    public class ShovelManager : MonoBehaviour
    {
        public ShovelParameters Shovel { get; private set; }
        public DeformableTerrain Terrain { get; private set; }
        public bool IsRemote { get; private set; }
        public SimulatorModes.Mode Mode { get; private set; }

        public void InitializedByService(ShovelParameters shovel, DeformableTerrain terrain, bool isRemote,
            SimulatorModes.Mode mode)
        {
            Shovel = shovel;
            Terrain = terrain;
            IsRemote = isRemote;
            Mode = mode;
        }
    }

    public class WheelLoaderDriveTrain : MonoBehaviour
    {
        private bool _engineStarted;
        public float Clutch { get; private set; }

        public bool IsEngineStarted() => _engineStarted;
        /// <summary>
        /// One setter both starts and stops the engine: passing false marks it stopped.
        /// </summary>
        public void StartEngine(bool start) => _engineStarted = start;
        /// <summary>
        /// The clutch value is kept as passed, with no clamping to any range.
        /// </summary>
        public void SetClutch(float clutch) => Clutch = clutch;
    }
}
