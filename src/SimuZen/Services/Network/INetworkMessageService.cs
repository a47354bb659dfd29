/*
 * Contract for sending and routing network messages keyed by short type numbers between a server
 * and clients. It also defines the id that names one client handler registration and the type
 * numbers for instructor vehicle and deformable mesh traffic.
 */
using System;
using SimuZen.Services.Network.Messages;
using UnityEngine.Networking;

namespace SimuZen.Services.Network
{
    public interface INetworkMessageService
    {
        void RegisterServerMessageHandler(short msgType, NetworkMessageDelegate handler);
        void UnRegisterServerMessageHandler(short msgType);
        void RegisterServerBroadcastOthers<T>(short msgType) where T : BaseNetMessage, new();
        void ClientSendMessageToServer(short msgType, BaseNetMessage message);
        void ServerSendMessageToClient(NetworkConnection connection, short msgType, BaseNetMessage message);
        /// <summary>
        /// The returned id is the only handle for removing this one handler later.
        /// </summary>
        NetworkMessageID RegisterClientMessageHandler<T>(short msgType, Action<BaseNetMessage> handler) where T : BaseNetMessage, new();
        void UnRegisterClientMessageHandler(NetworkMessageID messageId);
    }

    /// <summary>
    /// Pairs the message type with a per-registration number, so UnRegisterClientMessageHandler can
    /// find the right group and entry.
    /// </summary>
    public class NetworkMessageID
    {
        public short MessageType { get; }
        public int Id { get; }

        public NetworkMessageID(short messageType, int id)
        {
            MessageType = messageType;
            Id = id;
        }
    }

    public static class NetMessageType
    {
        public const short INSTRUCTOR_VEHICLE_NETID = 1000;
        public const short DEFORMABLEMESH_INITIALSTATUS_REQUEST = 1001;
        public const short DEFORMABLEMESH_INITIALSTATUS = 1002;
        public const short DEFORMABLEMESH_TILEMODIFIED = 1003;
        public const short DEFORMABLEMESH_TERRAINRESET = 1004;
    }
}
