/*
 * Component that stores the terrain, network and vehicle services, the server flag and the mode
 * handed to it by a terrain service. It also keeps a list of unload zone containers added for the
 * instructor.
 */
using System.Collections.Generic;
using SimuZen.Services.Network;
using UnityEngine;

namespace SimuZen.Services.DeformableTerrains
{
    public class SceneryCargoManager : MonoBehaviour, ISceneryCargoManager
    {
        public IDeformableTerrainsOperationsService TerrainService { get; private set; }
        public INetworkMessageService NetService { get; private set; }
        public IVehicleService VehicleService { get; private set; }
        public bool IsServer { get; private set; }
        public SimulatorModes.Mode Mode { get; private set; }
        public List<UnloadZoneContainer> InstructorUnloadZoneContainers { get; } = new List<UnloadZoneContainer>();

        /// <summary>
        /// The properties stay null or default until this is called, and a repeated call overwrites
        /// all five.
        /// </summary>
        public void InitializedByService(IDeformableTerrainsOperationsService terrainService, INetworkMessageService netService,
            IVehicleService vehicleService, bool isServer, SimulatorModes.Mode mode)
        {
            TerrainService = terrainService;
            NetService = netService;
            VehicleService = vehicleService;
            IsServer = isServer;
            Mode = mode;
        }

        /// <summary>
        /// Appends without a duplicate check, so adding the same container twice lists it twice.
        /// </summary>
        public void AddedInstructorUnloadZoneContainerToSIM(UnloadZoneContainer container) =>
            InstructorUnloadZoneContainers.Add(container);

        /// <summary>
        /// Clears only the container list and keeps the stored services.
        /// </summary>
        public void Dispose() => InstructorUnloadZoneContainers.Clear();
    }
}
