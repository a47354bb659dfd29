/*
 * Connects the scene's AGX deformable terrains to the vehicles and, between the student and
 * instructor applications, keeps terrain heights in step over the network. InitializeInScene runs
 * once per scene. It collects the terrains, height fields and unload-zone checkers, tunes terrain
 * material and particle size, and registers shovels with each terrain. It then gives the first
 * terrain to the bucket, shovel and particle-detector components for the current simulator mode,
 * and finally calls InitNet. The student side acts as server: it answers the instructor's status
 * request, then batches terrain modifications into compressed messages sent at a fixed interval.
 * The instructor side acts as client and applies those messages to its own
 * DeformableTerrainManager. FinalizeInScene undoes the network registrations of the same mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AGXUnity.Collide;
using SimuZen.Configuration;
using SimuZen.Services.Network;
using SimuZen.Services.Network.Messages;
using SimuZen.Vehicles;
using UnityEngine;
using UnityEngine.Networking;
using Zenject;
using VehicleDynamics;
using VehicleFactory;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace SimuZen.Services.DeformableTerrains
{
    public class DeformableTerrainAGXService : MonoService, IDeformableTerrainsOperationsService
    {
        public event Action IsVehiclePoolReady;
        public override event ServiceReady OnServiceReady;
        public override event ServiceInitializationFailed OnServiceFailed;
        public event EventHandler<DeformableTerrainService.TileModifiedEventArgs> TileModifiedTerrain;
        public event EventHandler<ParticlesData> Replay_ParticlesModify;

        #region Private Attributes

        /// <summary>
        /// Copied once in Resolve. Every mode branch in initialization, networking and disposal is
        /// chosen from this value.
        /// </summary>
        private SimulatorModes.Mode _simulatorMode;

        private IVehicleService _vehicleService;
        private IVehicleConfigurationParserService _vehicleConfigurationService;
        private IConfiguration _configuration;
        private ISceneReplayService _replayService;
        /// <summary>
        /// Set by InitializeInScene in Student mode and by InitNet in Instructor mode. In other
        /// modes it stays null, which is why FinalizeInScene checks it before disposing.
        /// </summary>
        private SceneryCargoManager sceneryCargoManager;
        private ILoadManager userLoadManager;

        /// <summary>
        /// These three lists are filled once from the scene in InitializeInScene. The getters hand
        /// out these list instances directly.
        /// </summary>
        private List<AGXUnity.Model.DeformableTerrain> _deformableTerrains;
        private List<HeightField> _heightFields;
        private List<UnloadZoneChecker> _unloadZoneCheckers;
        /// <summary>
        /// Taken from the main vehicle, the remote vehicle or the first replay vehicle, depending
        /// on mode. Only shovels[0] is handed to the ShovelManagers.
        /// </summary>
        private ShovelDescriptor _shovelDescriptor;

        [Inject] private DiContainer diContainer;

        #endregion
        #region Network

        [Inject]
        private INetworkMessageService netService;
        
        /// <summary>
        /// Handles returned when the client handlers are registered in InitNet. NetDispose needs
        /// them to unregister the same handlers.
        /// </summary>
        private NetworkMessageID initialStatusMessageId;
        private NetworkMessageID tileModifiedMessageId;
        private NetworkMessageID terrainResetMessageId;
        /// <summary>
        /// Guard used by SendNetIdVehicle so the instructor's vehicle identity is sent to the
        /// server at most once.
        /// </summary>
        private bool _initialrequest;

        private AGXTerrainStatusNetMessage deformableTerrainStatus;
        /// <summary>
        /// The instructor connection that asked for initial status. Every later tile-modified and
        /// reset message is sent to this one connection.
        /// </summary>
        private NetworkConnection clientConnection;

        /// <summary>
        /// True while SendTerrainUpdatesCoroutine is draining pendingVertices. It stops a second
        /// coroutine from starting for the same queue.
        /// </summary>
        private bool isSending;

        #endregion
        /// <summary>
        /// Zenject method injection. replayService is optional and can be null, but the Replay
        /// branch of InitializeInScene dereferences it, so Replay mode needs it bound.
        /// </summary>
        [Inject]
        public void Resolve(IVehicleService vehicleService, SimulatorModes.ISimulatorModes simulatorModes,
            IVehicleConfigurationParserService parser, IConfiguration configuration, [InjectOptional] ISceneReplayService replayService)
        {
            _vehicleService = vehicleService;
            // The mode is read once here. Later changes to the simulator-modes object are not seen
            // by this service.
            _simulatorMode = simulatorModes.Mode;
            _vehicleConfigurationService = parser;
            _configuration = configuration;
            _replayService = replayService;
        }

        #region ISceneService

        public override string ServiceName => "DeformableTerrainAGXService";

        /// <summary>
        /// When CheckInstance reports an instance already exists, the failure event is raised and
        /// the method returns before any scene lookup, so IsServiceReady stays false and
        /// OnServiceReady is not raised.
        /// </summary>
        public void InitializeInScene(IExerciseConfiguration exerciseConfiguration)
        {
            if (CheckInstance())
            {
                OnServiceFailed?.Invoke(this, SimZenServiceError.BasicError_InstanceTwice, ErrorSeversity.Error,
                    $"Service {ServiceName} has been instanced twice");
                return;
            }

            _deformableTerrains = new List<AGXUnity.Model.DeformableTerrain>(FindObjectsOfType<AGXUnity.Model.DeformableTerrain>());
            _heightFields = new List<HeightField>(FindObjectsOfType<HeightField>());
            _unloadZoneCheckers = new List<UnloadZoneChecker>(FindObjectsOfType<UnloadZoneChecker>());

            // float.Parse throws if the configured value is missing or not numeric, and that
            // aborts initialization before the service is marked ready.
            var particleSize = float.Parse(_configuration.GetValue("Configuration_ParticleSize"));
            // Must run after the terrain list is filled, because it iterates _deformableTerrains.
            SetDeformableTerrainProperties(particleSize);

            if (_simulatorMode == SimulatorModes.Mode.Student)
            {
                _shovelDescriptor = _vehicleService.MainVehicle.GetComponentInVehicle<ShovelDescriptor>();
                userLoadManager = _vehicleService.MainVehicle.GetComponentInVehicle<ILoadManager>();
                var initLoadPercentage = _vehicleConfigurationService.MotorVehicleParsedSettings.loadPercentage;
                // Each shovel's sand-amount object is hidden at start, so no load is shown before
                // any digging.
                foreach (var shovel in _shovelDescriptor.shovels) 
                {
                    shovel.SandAmountGO.SetActive(false);
                }

                // Shovels are registered before the vehicle components receive the terrain, so the
                // terrain already knows its shovels when those managers initialize.
                AddShovelReferencesToDeformableTerrains();
                AddDeformableTerrainsReferencesInSIM(initLoadPercentage);

                sceneryCargoManager = GetComponent<SceneryCargoManager>();
                // The student-side cargo manager gets no network service (null) and true as its
                // fourth argument. The instructor branch in InitNet passes netService and false
                // instead.
                sceneryCargoManager.InitializedByService(this, null, _vehicleService, true, _simulatorMode);
            }else if (_simulatorMode == SimulatorModes.Mode.Instructor)
            {
                // The instructor reads the shovel descriptor from the graphic copy of the remote
                // vehicle, not from a locally simulated one.
                _shovelDescriptor = _vehicleService.RemoteMotorVehicle.GetComponentInGraphicVehicle<ShovelDescriptor>();
                var initLoadPercentage = _vehicleConfigurationService.MotorVehicleParsedSettings.loadPercentage;
                
                AddShovelReferencesToDeformableTerrains();
                //PI asigned to their corresponding deformableTerrain inmediatly, but if instructor wants to connect to that PI, will be reasigned.
                AddDeformableTerrainsReferencesInPI(initLoadPercentage);
            }else if (_simulatorMode == SimulatorModes.Mode.Replay)
            {
                // Replay only registers the shovels of the first replay vehicle. No vehicle
                // components are wired to terrains in this mode.
                _shovelDescriptor = _replayService.GraphicVehicles[0].GetComponentInChildren<ShovelDescriptor>();
                AddShovelReferencesToDeformableTerrains();
            }
            
            // InitNet runs in every mode. It creates TerrainManager, which the height-reset
            // methods and all network handlers depend on.
            InitNet();
            IsServiceReady = true;
            OnServiceReady?.Invoke(this);
        }

        #region AGX HACKS
        
        /// <summary>
        /// For each terrain, applies the user vehicle's AGX terrain material (when present) plus
        /// trench settings, then scales soil particle size by the configured factor. The loop
        /// returns at the first terrain whose Native is null, so the terrains after it keep their
        /// defaults.
        /// </summary>
        private void SetDeformableTerrainProperties(float size)
        {
            if (_deformableTerrains == null || _deformableTerrains.Count <= 0)
                return;

            foreach (var dterrain in _deformableTerrains)
            {
                if (dterrain.Native == null)
                {
                    return;
                }

                // Looked up inside the loop, so every terrain receives the same material object.
                AGXVehicleParametersData data = _vehicleConfigurationService.UserVehicle.AGXVehicleParameters;
                if (data != null)
                {
                    dterrain.TerrainMaterial = data.DeformableTerrainMaterial;
                    SetMaterialTrenchProperties(dterrain);
                }

                // AGX HACK: Make the interactions with DeformableTerrains boxes easier.
                dterrain.GetProperties().setSoilParticleSizeScaling(size);
            }
        }

        /// <summary>
        /// Clears the soil particles of every collected terrain through its native object. An empty
        /// or null list makes this a no-op.
        /// </summary>
        public void ClearAllParticlesFromDeformableTerrain()
        {
            if (_deformableTerrains == null || _deformableTerrains.Count <= 0)
                return;

            foreach (var dterrain in _deformableTerrains)
            {
                dterrain.Native.clearAllSoilParticles();
            }
        }

        #endregion
        
        /// <summary>
        /// Adds the DeformableTerrain references to the PI vehicle (and the GraphicVehicle connected to it)'s components.
        /// Made to separate the procedure from the main def since it's shared by an initialization method and a new local connection.
        /// </summary>
        
        private void AddDeformableTerrainsReferencesInPI(float initLoadPercentage)
        {
            // Only the first terrain in the list is handed out. Any other terrains get shovels
            // registered but are not linked to these components.
            if (_deformableTerrains == null || _deformableTerrains.Count <= 0)
            {
                return;
            }
            IRemoteVehicleHelper piVehicle = _vehicleService.RemoteMotorVehicle;
            IUserVehicle mainVehicle = _vehicleService.MainVehicle;
            
            // Instructor Side
            var piBucketManager = piVehicle.GraphicVehicle.GetComponentInChildren<BucketManager>();
            var piShovelManager = piVehicle.GraphicVehicle.GetComponentInChildren<ShovelManager>();
            var piAgxParticlesDetector = piVehicle.GraphicVehicle.GetComponentInChildren<AGXParticlesDetector>();

            // The instructor-side graphic vehicle and the student vehicle below get the same
            // terrain and load percentage. The two bucket calls differ only in their last flag,
            // and the shovel calls differ in their third argument (true here, false for the
            // student vehicle).
            piBucketManager?.InitializedByService(_deformableTerrains[0], _simulatorMode, initLoadPercentage, false, false);
            piShovelManager?.InitializedByService(_shovelDescriptor.shovels[0], _deformableTerrains[0], true, _simulatorMode);
            if (!ReferenceEquals(piAgxParticlesDetector, null))
                piAgxParticlesDetector.SetDeformableTerrain(_deformableTerrains[0]);
            
            // Student Side
            var bucketManager = mainVehicle.GetComponentInVehicle<BucketManager>();
            var shovelManager = mainVehicle.GetComponentInVehicle<ShovelManager>();
            var agxParticlesDetector = mainVehicle.GetComponentInVehicle<AGXParticlesDetector>();

            bucketManager?.InitializedByService(_deformableTerrains[0], _simulatorMode, initLoadPercentage, false, true);
            shovelManager?.InitializedByService(_shovelDescriptor.shovels[0], _deformableTerrains[0], false, _simulatorMode);
            // A missing detector ends the method here. Everything else has already been wired, so
            // nothing is skipped.
            if (ReferenceEquals(agxParticlesDetector, null))
                return;
            agxParticlesDetector.SetDeformableTerrain(_deformableTerrains[0]);
        }
        
        /// <summary>
        /// Add the DeformableTerrain references to the student's vehicle components.
        /// </summary>
        private void AddDeformableTerrainsReferencesInSIM(float initLoadPercentage)
        {
            if (_deformableTerrains == null || _deformableTerrains.Count <= 0)
            {
                return;
            }
            var bucketManager = _vehicleService.MainVehicle.GetComponentInVehicle<BucketManager>();
            var shovelManager = _vehicleService.MainVehicle.GetComponentInVehicle<ShovelManager>();
            // Unlike the PI path, all particle detectors on the main vehicle are collected, and
            // each one is linked to the first terrain.
            var agxParticlesDetectors = _vehicleService.MainVehicle.GetComponentsInVehicle<AGXParticlesDetector>();

            bucketManager?.InitializedByService(_deformableTerrains[0], _simulatorMode, initLoadPercentage, false, false);
            shovelManager?.InitializedByService(_shovelDescriptor.shovels[0], _deformableTerrains[0], false, _simulatorMode);
            foreach (var particlesDetector in agxParticlesDetectors)
            {
                particlesDetector?.SetDeformableTerrain(_deformableTerrains[0]);
            }
        }

        private void AddShovelReferencesToDeformableTerrains()
        {
            // Every shovel is added to every terrain. For example, 2 terrains and 3 shovels give 6
            // Add calls. A missing descriptor, an empty shovel array or no terrains only logs an
            // error.
            if (_shovelDescriptor is {shovels: { Length: > 0 }} && _deformableTerrains.Count > 0)
            {
                foreach (var dterrain in _deformableTerrains)
                {
                    foreach (ShovelParameters shovel in _shovelDescriptor.shovels)
                    {
                        dterrain.Add(shovel.deformableTerrainShovel);
                        print($"ShovelManagerInitializer: Shovel added {shovel.deformableTerrainShovel}" );
                    }
                }
            }
            else
            {
                Debug.LogError(
                    "DeformableTerrainAGXService: Shovel not found at shovelDescriptor or not found DeformableTerrain.");
            }
        }

        /// <summary>
        /// Widens the soil's repose angle by PI/12 radians (15 degrees) and sets the terrain
        /// compaction to 1.05.
        /// </summary>
        private void SetMaterialTrenchProperties(AGXUnity.Model.DeformableTerrain dterrain)
        {
            dterrain.Native.getTerrainMaterial().getBulkProperties().setDeltaReposeAngle(Mathf.PI / 12f);
            dterrain.Native.setCompaction(1.05);
        }


        /// <summary>
        /// Network handlers are unregistered before the cargo manager is disposed.
        /// </summary>
        public void FinalizeInScene()
        {
            NetDispose();
            if(ObjectUtil.IsNotNull(sceneryCargoManager))
                sceneryCargoManager.Dispose();
        }

        public void OnExerciseEndInScene()
        {
        }
        #endregion
        #region Methods for Deformable Terrain functioning
        /// <summary>
        /// Null in modes that never assign the cargo manager (Replay). The same holds for the user
        /// load manager, which is only set in Student mode.
        /// </summary>
        public ISceneryCargoManager GetSceneryCargoManager()
        {
            return sceneryCargoManager;
        }
        
        public ILoadManager GetUserLoadManager()
        {
            return userLoadManager;
        }
        #endregion

        #region Methods for Replay functionality (not used, leaving them to not break other un-optimized parts of the code.

        /// <summary>
        /// This method and the others in this region return at once and change no state.
        /// </summary>
        public void RegisterTerrain(DeformableTerrain terrain)
        {
            return;
        }
        public void RegisterTerrainModifier(TerrainModifier modifier)
        {
            return;
        }

        public void UnregisterTerrain(DeformableTerrain terrain)
        {
            return;
        }

        public void UnregisterTerrainModifier(TerrainModifier modifier)
        {
            return;
        }

        public void NetNotifyMeshTileModified(int zoneid, int tileindex)
        {
            return;
        }

        public void ApplyReplayMessageDataToTerrain(int zoneID, int[] compressedData)
        {
            return;
        }

        public void ApplyReplayMessageDataToParticles(ParticlesData data)
        {
            return;
        }

        public void RestoreTerrainInitialStatus()
        {
            return;
        }

        public void ResetParticlesData()
        {
            return;
        }

        public void ParticlesPause(bool enable)
        {
            return;
        }

        public void NotifyTileModified(int zoneid, int tileindex)
        {
            return;
        }

        /// <summary>
        /// These getters return the internal lists themselves, so callers see and can change the
        /// same instances. They are null before InitializeInScene has run.
        /// </summary>
        public List<AGXUnity.Model.DeformableTerrain> GetDeformableTerrains()
        {
            return _deformableTerrains;
        }

        public List<HeightField> GetHeightFields()
        {
            return _heightFields;
        }

        public List<UnloadZoneChecker> GetUnloadZoneCheckers()
        {
            return _unloadZoneCheckers;
        }

        /// <summary>
        /// Height resets go to TerrainManager, which only exists after InitNet has run.
        /// </summary>
        public void ResetDeformableTerrainHeights(int terrainId)
        {
            TerrainManager.ResetDeformableTerrainHeights(terrainId);
        }

        public void ResetAllDeformableTerrainHeights()
        {
            TerrainManager.ResetAllDeformableTerrainHeights();
        }
        #endregion

        #region Network

        public DeformableTerrainManager TerrainManager { get; private set; }
        public int heightPrecisionOnNet = 1000; // 1000f -> .000 precision

        [SerializeField] private float sendInterval = 0.1f; // 10 Hz
        [SerializeField] private int verticesMaxByteSize = 8000; // TCP max size 10 Kb
        /// <summary>
        /// Queue of vertex heights waiting to be sent, keyed by terrain and grid index. Writing a
        /// key again keeps only the latest height, so a vertex changed three times before a send
        /// goes out once, with its last value.
        /// </summary>
        private Dictionary<(int terrainId, int i, int j), float> pendingVertices = new Dictionary<(int, int, int), float>();
        

        /// <summary>
        /// Both modes create and initialize a DeformableTerrainManager on this GameObject through
        /// the DI container. The student registers server-side handlers for the instructor's
        /// vehicle id and status request. The instructor sets up its networked cargo manager, sends
        /// its vehicle id and a status request, then registers client handlers for initial status,
        /// tile updates and resets.
        /// </summary>
        private void InitNet()
        {
            TerrainManager = diContainer.InstantiateComponent<DeformableTerrainManager>(gameObject);
            TerrainManager.Initialize();

            if (_simulatorMode == SimulatorModes.Mode.Student)
            {
                netService.RegisterServerMessageHandler(NetMessageType.INSTRUCTOR_VEHICLE_NETID, ReceiveNetIdVehicle);
                netService.RegisterServerMessageHandler(NetMessageType.DEFORMABLEMESH_INITIALSTATUS_REQUEST, InitialStatusRequested);
            }
            else if (_simulatorMode == SimulatorModes.Mode.Instructor)
            {
                sceneryCargoManager = GetComponent<SceneryCargoManager>();
                sceneryCargoManager.InitializedByService(this, netService, _vehicleService, false, _simulatorMode);
                netService.RegisterServerBroadcastOthers<NetIdentityNetMessage>(NetMessageType.INSTRUCTOR_VEHICLE_NETID);
                SendNetIdVehicle();
                // The initial-status request goes out before the client handlers on the next lines
                // are registered. The replies are handled by InitialStatusReceived.
                netService.ClientSendMessageToServer(NetMessageType.DEFORMABLEMESH_INITIALSTATUS_REQUEST, new EmptyNetMessage());
                initialStatusMessageId = netService.RegisterClientMessageHandler<AGXTerrainStatusNetMessage>(NetMessageType.DEFORMABLEMESH_INITIALSTATUS, InitialStatusReceived);
                tileModifiedMessageId = netService.RegisterClientMessageHandler<AGXTerrainStatusNetMessage>(NetMessageType.DEFORMABLEMESH_TILEMODIFIED, UpdatedStatusReceived);
                terrainResetMessageId = netService.RegisterClientMessageHandler<IntNetMessage>(NetMessageType.DEFORMABLEMESH_TERRAINRESET, TerrainResetReceived);
            }
        }
        
        /// <summary>
        /// Mirrors InitNet for the same mode. The student also unsubscribes the terrain-update
        /// callbacks that InitialStatusRequested subscribed.
        /// </summary>
        private void NetDispose()
        {
            if (_simulatorMode == SimulatorModes.Mode.Student)
            {
                netService.UnRegisterServerMessageHandler(NetMessageType.INSTRUCTOR_VEHICLE_NETID);
                netService.UnRegisterServerMessageHandler(NetMessageType.DEFORMABLEMESH_INITIALSTATUS_REQUEST);
                TerrainManager.UnsubscribeFromTerrainUpdates(HandleOnTerrainModified, HandleOnTerrainReset);
            }
            else if (_simulatorMode == SimulatorModes.Mode.Instructor)
            {
                netService.UnRegisterClientMessageHandler(initialStatusMessageId);
                netService.UnRegisterClientMessageHandler(tileModifiedMessageId);
                netService.UnRegisterClientMessageHandler(terrainResetMessageId);
            }
                
        }

        /// <summary>
        /// Server side. It resolves the instructor vehicle's network instance id to the local
        /// object and links that vehicle to the terrain.
        /// </summary>
        private void ReceiveNetIdVehicle(NetworkMessage netmsg)
        {
            var selectedGameObject = ClientScene.FindLocalObject(netmsg.ReadMessage<NetIdentityNetMessage>().instanceId);
            InitializeInstructorVehicle(selectedGameObject);
        }
        
        /// <summary>
        /// Gives the instructor's vehicle the first terrain with a load percentage of 0 and the
        /// shovel flag set to true. If the vehicle carries an unload-zone container, it is also
        /// registered with the cargo manager.
        /// </summary>
        private void InitializeInstructorVehicle(GameObject remoteGo)
        {
            if (_deformableTerrains == null || _deformableTerrains.Count <= 0)
                return;
            
            var bucketManager = remoteGo.GetComponentInChildren<BucketManager>();
            var shovelManager = remoteGo.GetComponentInChildren<ShovelManager>();
            var agxParticlesDetector = remoteGo.GetComponentInChildren<AGXParticlesDetector>();
            bucketManager?.InitializedByService(_deformableTerrains[0], _simulatorMode, 0, false, false);
            shovelManager?.InitializedByService(_shovelDescriptor.shovels[0], _deformableTerrains[0], true, _simulatorMode);
            agxParticlesDetector?.SetDeformableTerrain(_deformableTerrains[0]);
            var unloadZoneContainer = remoteGo.GetComponentInChildren<UnloadZoneContainer>();
            if (unloadZoneContainer != null)
            {
                sceneryCargoManager.AddedInstructorUnloadZoneContainerToSIM(unloadZoneContainer);
            }
        }




        /// <summary>
        /// The coroutine runs up to its first yield during StartCoroutine, so every terrain's
        /// status is sent to netmsg.conn at once. Only after that does the connection get stored
        /// and the live-update callbacks get subscribed, which makes later changes travel through
        /// pendingVertices.
        /// </summary>
        private void InitialStatusRequested(NetworkMessage netmsg)
        {
            StartCoroutine(SendTerrainInitialStatus(netmsg));
            
            clientConnection = netmsg.conn;
            
            TerrainManager.SubscribeToTerrainUpdates(HandleOnTerrainModified, HandleOnTerrainReset);
        }

        /// <summary>
        /// Sends one message per terrain with the vertices modified since connection, compressed by
        /// DeformableTerrainManager. It then waits 0.5 s and ends without doing anything else.
        /// </summary>
        IEnumerator SendTerrainInitialStatus(NetworkMessage netmsg)
        {
            foreach (var terrain in TerrainManager.DeformableTerrains)
            {
                // Server sends terrain status when receives initial status request.
                AGXTerrainStatusNetMessage terrainStatus = new AGXTerrainStatusNetMessage
                {
                    Data = new AGXTerrainStatusData()
                    {
                        terrainId = terrain.Key,
                        modifiedVertices = DeformableTerrainManager.CompressModifiedVertices(TerrainManager.ModifiedVerticesSinceConnection(terrain.Key))
                    }
                };

                netService.ServerSendMessageToClient(netmsg.conn, NetMessageType.DEFORMABLEMESH_INITIALSTATUS, terrainStatus);
            }
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>
        /// Called by TerrainManager when a terrain changes. It merges the changed vertices into
        /// pendingVertices and starts the sender only if one is not already running. Changes that
        /// arrive while it is running are picked up by its loop.
        /// </summary>
        void HandleOnTerrainModified(int terrainId, List<(int i, int j, float height)> modifiedVertices)
        {
            foreach (var v in modifiedVertices)
            {
                var key = (terrainId, v.i, v.j);
                pendingVertices[key] = v.height; // Sobrescribe si ya había
            }

            if (!isSending)
                StartCoroutine(SendTerrainUpdatesCoroutine(terrainId));
        }

        /// <summary>
        /// Each pass takes the terrain of the first pending key, removes all of that terrain's
        /// entries and compresses them. For example, pending entries (2,5,7) and (2,5,8) go out as
        /// one message for terrain 2, and the loop then waits sendInterval before the next pass.
        /// The incoming terrainId parameter is overwritten and only names the terrain that
        /// triggered the start.
        /// </summary>
        IEnumerator SendTerrainUpdatesCoroutine(int terrainId)
        {
            isSending = true;

            // Vertices that arrive while waiting are sent after it, each terrain's under its own id.
            while (pendingVertices.Count > 0)
            {
                terrainId = pendingVertices.Keys.First().terrainId;
                var updates = pendingVertices.Where(kv => kv.Key.terrainId == terrainId)
                    .Select(kv => (i: kv.Key.i, j: kv.Key.j, height: kv.Value))
                    .ToList();

                // Entries are removed before the size check, so a batch over verticesMaxByteSize
                // is logged and dropped rather than requeued. The loop then yields one frame and
                // moves on.
                updates.ForEach(v => pendingVertices.Remove((terrainId, v.i, v.j)));

                byte[] compressedVertices = DeformableTerrainManager.CompressModifiedVertices(updates);
                if (compressedVertices.Length <= verticesMaxByteSize)
                {
                    SendAGXTerrainStatusMessage(terrainId, compressedVertices);
                    yield return new WaitForSeconds(sendInterval);
                }
                else
                {
                    Debug.LogError($"Compressed vertices length over {verticesMaxByteSize} bytes. Not sending to avoid net error.");
                    yield return null;
                }
            }

            isSending = false;
        }
        
        /// <summary>
        /// Wraps already-compressed bytes in a tile-modified message and sends it to the stored
        /// instructor connection.
        /// </summary>
        void SendAGXTerrainStatusMessage(int terrainId, byte[] data)
        {
            AGXTerrainStatusNetMessage terrainStatus = new AGXTerrainStatusNetMessage
            {
                Data = new AGXTerrainStatusData()
                {
                    terrainId = terrainId,
                    modifiedVertices = data
                }
            };
            netService.ServerSendMessageToClient(clientConnection, NetMessageType.DEFORMABLEMESH_TILEMODIFIED, terrainStatus);
        }

        /// <summary>
        /// Forwards a terrain reset to the instructor as the terrain id. The receiving side treats
        /// a negative id as "reset all".
        /// </summary>
        void HandleOnTerrainReset(int terrainId)
        {
            IntNetMessage resetTerrainNetMessage = new IntNetMessage(terrainId);
            netService.ServerSendMessageToClient(clientConnection, NetMessageType.DEFORMABLEMESH_TERRAINRESET, resetTerrainNetMessage);
        }
        
        /// <summary>
        /// Called from InitNet in Instructor mode. It reads the NetworkIdentity on the main
        /// vehicle, sends its netId to the server and sets _initialrequest so later calls send
        /// nothing.
        /// </summary>
        private void SendNetIdVehicle()
        {
            // Sending a NetworkIdentity.
            if (!_initialrequest)
            {
                NetworkInstanceId selectedId = _vehicleService.MainVehicle.GetComponentInVehicle<NetworkIdentity>().netId;
                netService.ClientSendMessageToServer(NetMessageType.INSTRUCTOR_VEHICLE_NETID, new NetIdentityNetMessage(selectedId));
                _initialrequest = true;
            }
        }

        /// <summary>
        /// Decompresses the vertex data and writes the heights into the matching terrain. One
        /// message arrives per terrain, as sent by SendTerrainInitialStatus.
        /// </summary>
        private void InitialStatusReceived(BaseNetMessage message)
        {
            AGXTerrainStatusNetMessage netDTStatusMessage = message as AGXTerrainStatusNetMessage;

            var vertices = DeformableTerrainManager.DecompressModifiedVertices(netDTStatusMessage.Data.modifiedVertices);
            TerrainManager.SetTerrainHeights(netDTStatusMessage.Data.terrainId, vertices);

        }

        /// <summary>
        /// Keeps the most recent update message in a field and applies it at once.
        /// </summary>
        private void UpdatedStatusReceived(BaseNetMessage message)
        {
            deformableTerrainStatus = message as AGXTerrainStatusNetMessage;
            SetDeformableTerrainStatus(deformableTerrainStatus);
        }

        /// <summary>
        /// A value of 0 or more resets that one terrain. A negative value, for example -1, resets
        /// every terrain known to TerrainManager.
        /// </summary>
        private void TerrainResetReceived(BaseNetMessage message)
        {
            IntNetMessage resetTerrainNetMessage = message as IntNetMessage;
            if (resetTerrainNetMessage.value >= 0)
            {
                TerrainManager.ResetTerrainHeights(resetTerrainNetMessage.value);
                return;
            }

            foreach (var terrain in TerrainManager.Terrains)
            {
                TerrainManager.ResetTerrainHeights(terrain.Key);
            }
        }
        
        /// <summary>
        /// Passes the still-compressed vertex bytes and the terrain id to
        /// TerrainManager.SetModifiedVertices.
        /// </summary>
        private void SetDeformableTerrainStatus(AGXTerrainStatusNetMessage deformableTerrainStatus)
        {
            TerrainManager.SetModifiedVertices(deformableTerrainStatus.Data.terrainId, deformableTerrainStatus.Data.modifiedVertices);
        }
        #endregion
    }
}
