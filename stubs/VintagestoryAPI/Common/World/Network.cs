// Stand-in for the game's API (Vintagestory.API.Common / .Server / .Client): network channels.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    /// <summary>A named channel of message types, known on both sides.</summary>
    public interface INetworkChannel
    {
        /// <summary>Adds a message type (serialized with protobuf); ids follow the order of registration.</summary>
        INetworkChannel RegisterMessageType<T>();
    }

    /// <summary>Channels of one side.</summary>
    public interface INetworkAPI
    {
        INetworkChannel RegisterChannel(string channelName);
        INetworkChannel GetChannel(string channelName);
    }
}

namespace Vintagestory.API.Server
{
    /// <summary>Handles a message a client sent.</summary>
    public delegate void NetworkClientMessageHandler<T>(IServerPlayer fromPlayer, T packet);

    public interface IServerNetworkChannel : INetworkChannel
    {
        new IServerNetworkChannel RegisterMessageType<T>();
        IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler);
        void SendPacket<T>(T message, params IServerPlayer[] players);
    }

    public interface IServerNetworkAPI : INetworkAPI
    {
        new IServerNetworkChannel RegisterChannel(string channelName);
        new IServerNetworkChannel GetChannel(string channelName);
        /// <summary>Sends a block entity packet to that player's client block entity.</summary>
        void SendBlockEntityPacket(IServerPlayer player, BlockPos pos, int packetId, byte[] data = null);
        /// <summary>Sends a block entity packet to every client.</summary>
        void BroadcastBlockEntityPacket(BlockPos pos, int packetId, byte[] data = null, params IServerPlayer[] skipPlayers);
    }
}

namespace Vintagestory.API.Client
{
    /// <summary>Handles a message the server sent.</summary>
    public delegate void NetworkServerMessageHandler<T>(T packet);

    public interface IClientNetworkChannel : INetworkChannel
    {
        new IClientNetworkChannel RegisterMessageType<T>();
        IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler);
        void SendPacket<T>(T message);
    }
}
