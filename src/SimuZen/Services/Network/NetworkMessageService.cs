/*
 * Opens the simulator's networking when Zenject initializes the service. The student side listens
 * as server on the configured port, the instructor side connects as client to the configured
 * address and port, and replay does neither. Server calls act only after listening succeeded, and
 * client sends act only when a client exists. The first client registration for a message type
 * installs one UNET handler, which decodes each message and passes it to every handler registered
 * for that type. Each of those handlers is keyed by a running id so it can be removed on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SimuZen.Configuration;
using SimuZen.Services.Network.Messages;
using UnityEngine.Networking;
using Zenject;

namespace SimuZen.Services.Network
{
    public class NetworkMessageService : INetworkMessageService, IInitializable
    {
        private readonly IConfiguration _configuration;
        private readonly SimulatorModes.ISimulatorModes _simulatorModes;
        private readonly Dictionary<short, Dictionary<int, Action<BaseNetMessage>>> _clientHandlers =
            new Dictionary<short, Dictionary<int, Action<BaseNetMessage>>>();
        private NetworkClient _client;
        private bool _listening;
        private int _lastId;

        public NetworkMessageService(IConfiguration configuration, SimulatorModes.ISimulatorModes simulatorModes)
        {
            _configuration = configuration;
            _simulatorModes = simulatorModes;
        }

        public void Initialize()
        {
            // A missing Network_Port leaves port 0, and unconvertible text throws.
            _configuration.TryGetValue("Network_Port", out int port);
            if (_simulatorModes.IsSimulationMode())
            {
                // Keeps Listen's result, so if listening fails every server-side call below does
                // nothing.
                _listening = NetworkServer.Listen(port);
            }
            else if (_simulatorModes.IsInstructorMode())
            {
                _client = new NetworkClient();
                _client.Connect(_configuration.GetValue("Network_Address"), port);
            }
        }

        public void RegisterServerMessageHandler(short msgType, NetworkMessageDelegate handler)
        {
            if (_listening)
                NetworkServer.RegisterHandler(msgType, handler);
        }

        public void UnRegisterServerMessageHandler(short msgType)
        {
            if (_listening)
                NetworkServer.UnregisterHandler(msgType);
        }

        public void RegisterServerBroadcastOthers<T>(short msgType) where T : BaseNetMessage, new()
        {
            // Relays each received message, read as T, to every connection except the sender,
            // skipping null slots.
            RegisterServerMessageHandler(msgType, netMsg =>
            {
                var message = netMsg.ReadMessage<T>();
                foreach (var connection in NetworkServer.connections.Where(c => c != null && c != netMsg.conn))
                    connection.Send(msgType, message);
            });
        }

        /// <summary>
        /// Does nothing when no client exists, as on the student side.
        /// </summary>
        public void ClientSendMessageToServer(short msgType, BaseNetMessage message) => _client?.Send(msgType, message);

        public void ServerSendMessageToClient(NetworkConnection connection, short msgType, BaseNetMessage message)
        {
            if (_listening)
                connection.Send(msgType, message);
        }

        public NetworkMessageID RegisterClientMessageHandler<T>(short msgType, Action<BaseNetMessage> handler)
            where T : BaseNetMessage, new()
        {
            // Only the first registration per type creates the group and the UNET handler. Later
            // registrations just join the group.
            if (!_clientHandlers.TryGetValue(msgType, out var handlers))
            {
                _clientHandlers[msgType] = handlers = new Dictionary<int, Action<BaseNetMessage>>();
                // The closure captures the group dictionary itself, so handlers added later are
                // still called. With no client the group is kept but never dispatched.
                _client?.RegisterHandler(msgType, netMsg =>
                {
                    var message = netMsg.ReadMessage<T>();
                    // Copies the handlers before calling them, so a handler can unregister itself
                    // during dispatch without breaking the loop.
                    foreach (var h in handlers.Values.ToList())
                        h(message);
                });
            }

            // One counter serves all types and starts at 1, so the first registration of any type
            // gets id 1.
            var messageId = new NetworkMessageID(msgType, ++_lastId);
            handlers.Add(messageId.Id, handler);
            return messageId;
        }

        /// <summary>
        /// Unknown types or ids are ignored, and the UNET handler stays registered even after its
        /// group empties.
        /// </summary>
        public void UnRegisterClientMessageHandler(NetworkMessageID messageId)
        {
            if (_clientHandlers.TryGetValue(messageId.MessageType, out var handlers))
                handlers.Remove(messageId.Id);
        }
    }
}
