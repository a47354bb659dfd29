// Stand-in for Unity's UNET networking (UnityEngine.Networking), in-process with no sockets: a client connects to
// the server listening on that port in this process. A sent message waits until the next frame delivers it, with
// the receiver's scene active.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine.Networking
{
    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public class MessageBase { }

    public class NetworkMessage
    {
        public short msgType;
        public NetworkConnection conn;
        internal MessageBase message;
        /// <summary>
        /// The receiver gets the very object that was sent, unlike UNET, which deserializes a new
        /// message from the received bytes.
        /// </summary>
        public T ReadMessage<T>() where T : MessageBase, new() => (T)message;
    }

    /// <summary>One end of a connection: what is sent on it reaches the handlers of the other end.</summary>
    public class NetworkConnection
    {
        internal NetworkConnection peer;
        internal Dictionary<short, NetworkMessageDelegate> handlers;
        internal Scene scene;

        public bool Send(short msgType, MessageBase msg)
        {
            var receiver = peer;
            Engine.pendingDeliveries.Add(() =>
            {
                if (receiver.handlers.TryGetValue(msgType, out var handler))
                    Engine.InScene(receiver.scene, () => handler(new NetworkMessage { msgType = msgType, conn = receiver, message = msg }));
            });
            return true;
        }
    }

    public static class NetworkServer
    {
        private static readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        private static readonly List<NetworkConnection> connectionList = new List<NetworkConnection>();
        private static Scene scene;
        internal static int port = -1;

        static NetworkServer() => Engine.Resetting += () => { handlers.Clear(); connectionList.Clear(); port = -1; };

        public static bool active => port >= 0;
        public static ReadOnlyCollection<NetworkConnection> connections => connectionList.AsReadOnly();

        public static bool Listen(int serverPort)
        {
            if (active) return false;
            port = serverPort;
            scene = SceneManager.GetActiveScene();
            return true;
        }

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public static void UnregisterHandler(short msgType) => handlers.Remove(msgType);

        internal static NetworkConnection Accept(NetworkConnection client)
        {
            var connection = new NetworkConnection { peer = client, handlers = handlers, scene = scene };
            connectionList.Add(connection);
            return connection;
        }
    }

    public class NetworkClient
    {
        private readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        public NetworkConnection connection { get; private set; }
        public bool isConnected => connection != null;

        public void Connect(string serverIp, int serverPort)
        {
            // serverIp is ignored and the connection is made at once within this process, whereas
            // UNET's Connect opens a network connection to that address and completes later.
            if (!NetworkServer.active || NetworkServer.port != serverPort) return;
            connection = new NetworkConnection { handlers = handlers, scene = SceneManager.GetActiveScene() };
            connection.peer = NetworkServer.Accept(connection);
        }

        public bool Send(short msgType, MessageBase msg) => isConnected && connection.Send(msgType, msg);
        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public void UnregisterHandler(short msgType) => handlers.Remove(msgType);
    }

    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        public uint Value { get; }
        public NetworkInstanceId(uint value) => Value = value;
        public bool Equals(NetworkInstanceId other) => Value == other.Value;
        public override string ToString() => Value.ToString();
    }

    public class NetworkIdentity : MonoBehaviour
    {
        private static uint nextId;
        public NetworkInstanceId netId { get; private set; }
        private void Awake() => netId = new NetworkInstanceId(++nextId);
    }

    public static class ClientScene
    {
        public static GameObject FindLocalObject(NetworkInstanceId netId) =>
            SceneManager.scenes.SelectMany(s => s.objects).SelectMany(g => g.GetComponents<NetworkIdentity>())
                .FirstOrDefault(identity => identity.netId.Equals(netId))?.gameObject;
    }
}
