/*
 * Declares UNET message classes: a common base, an empty message, and messages carrying an int, a
 * network instance id, or a terrain status of an id plus modified-vertex bytes.
 */
using UnityEngine.Networking;

namespace SimuZen.Services.Network.Messages
{
    public class BaseNetMessage : MessageBase { }

    public class EmptyNetMessage : BaseNetMessage { }

    public class IntNetMessage : BaseNetMessage
    {
        public int value;

        /// <summary>
        /// A parameterless constructor is required because ReadMessage&lt;T&gt; is constrained to
        /// new().
        /// </summary>
        public IntNetMessage() { }
        public IntNetMessage(int value) => this.value = value;
    }

    public class NetIdentityNetMessage : BaseNetMessage
    {
        public NetworkInstanceId instanceId;

        public NetIdentityNetMessage() { }
        public NetIdentityNetMessage(NetworkInstanceId instanceId) => this.instanceId = instanceId;
    }

    public class AGXTerrainStatusNetMessage : BaseNetMessage
    {
        public AGXTerrainStatusData Data;
    }

    public class AGXTerrainStatusData
    {
        public int terrainId;
        /// <summary>
        /// The bytes are carried as given, with no length or format enforced here.
        /// </summary>
        public byte[] modifiedVertices;
    }
}
