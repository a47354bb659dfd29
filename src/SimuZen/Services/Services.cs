/*
 * Minimal implementations of the GUI, localization, vehicle, vehicle settings and replay services.
 * Popups go to the Unity log, and texts and settings come from key=value files and the
 * configuration. Vehicles are found by searching loaded objects once, when each service is
 * constructed.
 */
using System.Collections.Generic;
using System.Linq;
using AGXUnity.Model;
using SimuZen.Configuration;
using SimuZen.Vehicles;
using UnityEngine;
using VehicleDynamics;
using Object = UnityEngine.Object;

namespace SimuZen.Services
{
    public class GUIService : IGUIService
    {
        public void ShowMessageInPopupForSeconds(string title, string text, float seconds) =>
            Debug.Log($"Popup for {seconds} s: {title}: {text}");
    }

    public class LocalizationService : ILocalizationService
    {
        private readonly Dictionary<string, string> _texts = FileConfiguration.ReadKeyValues("Localization.txt");

        /// <summary>
        /// A missing key returns the key itself, so untranslated text still shows something.
        /// </summary>
        public string Get(string key) => _texts.TryGetValue(key, out var text) ? text : key;
    }

    public class VehicleService : IVehicleService
    {
        /// <summary>
        /// Both lookups run once at construction. A vehicle created later is not seen, and no match
        /// leaves the property null.
        /// </summary>
        public IUserVehicle MainVehicle { get; } = Object.FindAnyObjectByType<UserVehicle>();
        public IRemoteVehicleHelper RemoteMotorVehicle { get; } = Object.FindAnyObjectByType<RemoteVehicleHelper>();
    }

    public class VehicleConfigurationParserService : IVehicleConfigurationParserService
    {
        public MotorVehicleSettings MotorVehicleParsedSettings { get; } = new MotorVehicleSettings();
        public UserVehicleSettings UserVehicle { get; } = new UserVehicleSettings();

        public VehicleConfigurationParserService(IConfiguration configuration)
        {
            // Converts the text to float with the invariant culture. A missing key leaves 0, and
            // unconvertible text throws during construction.
            configuration.TryGetValue("Vehicle_LoadPercentage", out MotorVehicleParsedSettings.loadPercentage);
            UserVehicle.AGXVehicleParameters = new AGXVehicleParametersData
            {
                DeformableTerrainMaterial = new DeformableTerrainMaterial { name = configuration.GetValue("Vehicle_TerrainMaterial") }
            };
        }
    }

    public class SceneReplayService : ISceneReplayService
    {
        /// <summary>
        /// Takes a snapshot of every UserVehicle's game object at construction.
        /// </summary>
        public GameObject[] GraphicVehicles { get; } =
            Object.FindObjectsOfType<UserVehicle>().Select(vehicle => vehicle.gameObject).ToArray();
    }
}
