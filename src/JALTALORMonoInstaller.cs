/*
 * Binds one simulator scene's services into its Zenject container and then drives the deformable
 * terrain service through the scene's lifetime. InstallBindings creates a configuration and a mode
 * object, stores them in static fields, and binds them with the services, one instance each per
 * container. Zenject then injects the terrain service into the installer. Start hooks failure
 * logging and initializes the service with the stored configuration, and OnDestroy finalizes it.
 */
using SimuZen.Configuration;
using SimuZen.Services;
using SimuZen.Services.DeformableTerrains;
using SimuZen.Services.Network;
using UnityEngine;
using Zenject;

public class JALTALORMonoInstaller : MonoInstaller
{
    [SerializeField] public SimulatorModes.Mode simulatorMode;

    public static FileConfiguration Configuration;
    public static SimulatorModes.ISimulatorModes SimMode;

    [Inject] private DeformableTerrainAGXService _deformableTerrainService;

    public override void InstallBindings()
    {
        Configuration = new FileConfiguration();
        SimMode = new SimulatorModes(simulatorMode);

        Container.Bind<IConfiguration>().FromInstance(Configuration);
        Container.Bind<IExerciseConfiguration>().FromInstance(Configuration);
        Container.Bind<IContextService>().FromInstance(Configuration);
        Container.Bind<SimulatorModes.ISimulatorModes>().FromInstance(SimMode);

        // BindInterfacesTo also binds IInitializable, so Zenject calls
        // NetworkMessageService.Initialize and it opens the network.
        Container.BindInterfacesTo<NetworkMessageService>().AsSingle();
        Container.BindInterfacesTo<GUIService>().AsSingle();
        Container.BindInterfacesTo<LocalizationService>().AsSingle();
        Container.BindInterfacesTo<VehicleService>().AsSingle();
        Container.BindInterfacesTo<VehicleConfigurationParserService>().AsSingle();
        // The replay service is bound only in Replay mode.
        if (SimMode.IsReplayMode())
            Container.BindInterfacesTo<SceneReplayService>().AsSingle();

        var serviceObject = new GameObject("DeformableTerrainAGXService");
        serviceObject.AddComponent<SceneryCargoManager>();
        // The service component is added on resolve to the same new object that carries the
        // SceneryCargoManager.
        Container.Bind<DeformableTerrainAGXService>().FromNewComponentOn(serviceObject).AsSingle();

        Container.Install<SimuMineProductInstaller>();
    }

    private void Start()
    {
        // The handler is subscribed before initialization so that failures raised during
        // InitializeInScene are logged.
        _deformableTerrainService.OnServiceFailed += OnTerrainServiceFailed;
        _deformableTerrainService.InitializeInScene(Configuration);
    }

    private void OnTerrainServiceFailed(MonoService service, SimZenServiceError error, ErrorSeversity severity, string message) =>
        Debug.LogError($"{service.ServiceName} failed ({severity} {error}): {message}");

    private void OnDestroy()
    {
        _deformableTerrainService.FinalizeInScene();
    }
}
