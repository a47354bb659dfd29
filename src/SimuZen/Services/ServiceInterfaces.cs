/*
 * Declares the service contracts the scene installer binds: terrain operations over a scene's
 * lifetime, configuration lookups, main and remote vehicle access, popups, localized text, replay
 * vehicles and parsed vehicle settings. It also defines two settings holder classes.
 */
using SimuZen.Vehicles;
using UnityEngine;
using VehicleDynamics;

namespace SimuZen.Services
{
    public interface IDeformableTerrainsOperationsService
    {
        /// <summary>
        /// The installer calls this from Start and calls FinalizeInScene from OnDestroy.
        /// </summary>
        void InitializeInScene(IExerciseConfiguration exerciseConfiguration);
        void FinalizeInScene();
        void OnExerciseEndInScene();
        /// <summary>
        /// Program passes the id that Scenes stores in DeformableTerrainDescriptor.TerrainId.
        /// </summary>
        void ResetDeformableTerrainHeights(int terrainId);
        void ResetAllDeformableTerrainHeights();
        void ClearAllParticlesFromDeformableTerrain();
    }

    public interface IExerciseConfiguration { }

    public interface IContextService
    {
        T GetVariableValue<T>(string name);
    }

    public interface IVehicleService
    {
        IUserVehicle MainVehicle { get; }
        IRemoteVehicleHelper RemoteMotorVehicle { get; }
    }

    public interface IGUIService
    {
        void ShowMessageInPopupForSeconds(string title, string text, float seconds);
    }

    public interface ILocalizationService
    {
        string Get(string key);
    }

    public interface ISceneReplayService
    {
        GameObject[] GraphicVehicles { get; }
    }

    public interface IVehicleConfigurationParserService
    {
        MotorVehicleSettings MotorVehicleParsedSettings { get; }
        UserVehicleSettings UserVehicle { get; }
    }

    public class MotorVehicleSettings
    {
        /// <summary>
        /// Filled from the Vehicle_LoadPercentage configuration key, and left at 0 when the key is
        /// missing.
        /// </summary>
        public float loadPercentage;
    }

    public class UserVehicleSettings
    {
        public AGXVehicleParametersData AGXVehicleParameters;
    }
}
