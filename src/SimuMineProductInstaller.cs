/*
 * Registers Zenject bindings for the product and chooses between AGX-based services and a plain
 * network physics manager by the Algorix_Enabled configuration flag. When the flag is true, it
 * binds the simulation plugin, the collision and cargo services, the dynamic and static object
 * managers with their cargo modules, the AGX network physics manager and a user-vehicle factory.
 * Otherwise it binds only NetworkPhysicsManager, together with its IInitializable registration.
 */
using System;
using ProSim;
using SimuZen.Services.Algoryx;
using SimuZen.Services.Algoryx.Plugins;
using SimuZen.Services.Orchestrator.Plugins.AlgorixPlugin;
using Zenject;
using SimuZen.Services;

public class SimuMineProductInstaller : ProductInstaller
{
    #region services

    [Inject] private IContextService context;

    #endregion

    public override void InstallBindings()
    {
        // The key must exist and hold true; a missing key counts as disabled.
        if (JALTALORMonoInstaller.Configuration.TryGetValue("Algorix_Enabled", out bool isAlgorixEnabled) && isAlgorixEnabled)
        {
            InstallPlugins();
            InstallAlgoryxService();
            InstallDynamicObjectsService();
            InstallNetworkAGXPhysicsManager();

            // Binds a factory that takes an int and a callback and produces IUserVehicle instances
            // through AlgoryxUserVehicleFactory.
            Container.BindIFactory<int, Action<SimuZen.Vehicles.IUserVehicle>, SimuZen.Vehicles.IUserVehicle>()
                .FromFactory<VehicleFactory.AlgoryxUserVehicleFactory>();
        }
        else
        {
            InstallNetworkPhysicsManager();
        }
    }

    private void InstallNetworkAGXPhysicsManager()
    {
        // BindInterfacesTo exposes the manager under every interface it implements, backed by one
        // component on a new GameObject.
        Container.BindInterfacesTo<AlgoryxNetworkPhysicsManager>()
            .FromNewComponentOnNewGameObject()
            .AsSingle();
    }
    private void InstallNetworkPhysicsManager()
    {
        Container.Bind<NetworkPhysicsManager>()
            .FromNewComponentOnNewGameObject()
            .AsSingle();
        
        // FromResolve hands IInitializable the single instance bound above instead of creating a
        // second component, so Zenject calls its Initialize.
        Container.Bind<IInitializable>()
            .To<NetworkPhysicsManager>()
            .FromResolve();
    }

    private void InstallAlgoryxService()
    {
        Container.BindInterfacesTo<AlgoryxCollisionsService>().AsSingle();
        Container.BindInterfacesTo<CargoCollisionPlugin>().AsSingle();
    }

    private void InstallDynamicObjectsService()
    {
        Container.BindInterfacesTo<Simuzen.DynamicObject.Services.SceneObjectsService>().AsSingle();

        // These modules are components on new named GameObjects; the two cargo modules are
        // parented under a CargoModules group.
        Container.BindInterfacesTo<Simuzen.DynamicObject.Services.AGXDynamicObjectsManager>()
            .FromNewComponentOnNewGameObject()
            .WithGameObjectName("AGXDynamicObjectsManager")
            .AsSingle();

        Container.BindInterfacesTo<Simuzen.DynamicObject.Services.AGXStaticObjectsManager>()
            .AsSingle();

        Container.BindInterfacesTo<Simuzen.DynamicObject.Services.CargoIsTranslatedBetweenZonesModule>()
            .FromNewComponentOnNewGameObject()
            .WithGameObjectName("CargoIsTranslatedModule")
            .UnderTransformGroup("CargoModules")
            .AsSingle();

        Container.BindInterfacesTo<Simuzen.DynamicObject.Services.CargoIsTranslatedCheckingDistance>()
            .FromNewComponentOnNewGameObject()
            .WithGameObjectName("CargoIsTranslatedCheckingDistance")
            .UnderTransformGroup("CargoModules")
            .AsSingle();
    }

    private void InstallPlugins()
    {
        // The plugin is bound when instructor, replay or simulation mode is active.
        if (JALTALORMonoInstaller.SimMode.IsInstructorMode())
            Container.BindInterfacesTo<AlgoryxSimulationPlugin>().AsSingle();

        if (JALTALORMonoInstaller.SimMode.IsReplayMode())
            Container.BindInterfacesTo<AlgoryxSimulationPlugin>().AsSingle();

        if (JALTALORMonoInstaller.SimMode.IsSimulationMode())
            Container.BindInterfacesTo<AlgoryxSimulationPlugin>().AsSingle();
    }

    private void InstallTMUtils()
    {
        context.GetVariableValue<bool>("ExerciseType");
    }
}
