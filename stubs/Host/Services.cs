// Stand-in game (the host): events and timers, the calendar, network channels between the sides
// (messages serialized with protobuf-net as in the game), and chat commands parsed from typed text.
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Host;

public class EventApi : IServerEventAPI, IClientEventAPI
{
    class Listener { public long Id; public Action<float> Handler; public int Interval; public long Next; public long Last; public bool Once; }

    readonly Game game;
    readonly SideApi side;
    readonly List<Listener> listeners = new();
    readonly List<(EnumServerRunPhase, Action)> phases = new();
    public EnumServerRunPhase Phase = EnumServerRunPhase.Start;
    public readonly List<(IRenderer, EnumRenderStage)> Renderers = new();
    static long nextId = 1;

    public EventApi(Game game, SideApi side) { this.game = game; this.side = side; }

    public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
    {
        var l = new Listener { Id = nextId++, Handler = onGameTick, Interval = Math.Max(1, millisecondInterval), Last = game.ElapsedMs };
        l.Next = game.ElapsedMs + l.Interval + initialDelayOffsetMs;
        listeners.Add(l);
        return l.Id;
    }

    public void UnregisterGameTickListener(long listenerId) => listeners.RemoveAll(l => l.Id == listenerId && !l.Once);

    public long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay)
    {
        var l = new Listener { Id = nextId++, Handler = onDelayedCallback, Interval = millisecondDelay, Next = game.ElapsedMs + millisecondDelay, Last = game.ElapsedMs, Once = true };
        listeners.Add(l);
        return l.Id;
    }

    /// <summary>Tasks for the main thread, queued from any thread (a worker task's result); run by the next Run or DrainMainThread.</summary>
    readonly System.Collections.Concurrent.ConcurrentQueue<Action> mainThread = new();
    public void EnqueueMainThreadTask(Action action, string code) => mainThread.Enqueue(action);

    /// <summary>Runs the queued main-thread tasks; true if any.</summary>
    public bool DrainMainThread()
    {
        bool any = false;
        while (mainThread.TryDequeue(out var a))
        {
            any = true;
            try { a(); }
            catch (Exception e) { game.Print($"log {(side.Side == EnumAppSide.Server ? "server" : "client")} error: main thread task: {e.GetType().Name}: {e.Message}"); }
        }
        return any;
    }

    /// <summary>Fires every listener and callback whose time has come.</summary>
    public void Run(long now)
    {
        DrainMainThread();
        foreach (var l in listeners.ToList())
        {
            if (!listeners.Contains(l)) continue;
            if (l.Next > now) continue;
            float dt = (now - l.Last) / 1000f;
            l.Last = now;
            if (l.Once) listeners.Remove(l);
            else l.Next = Math.Max(l.Next + l.Interval, now + 1 > l.Next + l.Interval ? now : l.Next + l.Interval);
            try { l.Handler(dt); }
            catch (Exception e) { game.Print($"log {(side.Side == EnumAppSide.Server ? "server" : "client")} error: tick: {e.GetType().Name}: {e.Message}"); }
        }
    }

    /// <summary>Every repeating listener once (after a jump of the calendar).</summary>
    public void RunAllOnce(float dt)
    {
        foreach (var l in listeners.Where(x => !x.Once).ToList())
            if (listeners.Contains(l)) l.Handler(dt);
    }

    // ---- server ----
    public event PlayerDelegate PlayerJoin;
    public event PlayerDelegate PlayerNowPlaying;
    public event PlayerDelegate PlayerDisconnect;
    public event PlayerDeathDelegate PlayerDeath;
    public event Action GameWorldSave;
    public event Action SaveGameLoaded;

    public void ServerRunPhase(EnumServerRunPhase runPhase, Action handler)
    {
        if (Phase >= runPhase) handler();
        else phases.Add((runPhase, handler));
    }

    public void EnterPhase(EnumServerRunPhase phase)
    {
        Phase = phase;
        foreach (var p in phases.Where(p => p.Item1 <= phase).ToList()) { phases.Remove(p); p.Item2(); }
    }

    public void FireJoin(IServerPlayer p) => PlayerJoin?.Invoke(p);
    public void FireNowPlaying(IServerPlayer p) => PlayerNowPlaying?.Invoke(p);
    public void FireDisconnect(IServerPlayer p) => PlayerDisconnect?.Invoke(p);
    public void FireSave() => GameWorldSave?.Invoke();
    public void FireLoaded() => SaveGameLoaded?.Invoke();

    // ---- client ----
    public void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null) => Renderers.Add((renderer, renderStage));
    public void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage) => Renderers.Remove((renderer, renderStage));
    public event PlayerEventDelegate PlayerEntitySpawn;
    public event Action LevelFinalize;
    public event Action BlockTexturesLoaded;
    public void FireLevel(IClientPlayer p)
    {
        BlockTexturesLoaded?.Invoke();
        LevelFinalize?.Invoke();
        PlayerEntitySpawn?.Invoke(p);
    }
}

/// <summary>24-hour days; time passes only when the host runs it.</summary>
public class Calendar : IGameCalendar, IClientGameCalendar
{
    public double TotalHours { get; set; } = 12;
    public double TotalDays => TotalHours / HoursPerDay;
    public float HourOfDay => (float)(TotalHours % HoursPerDay);
    public float HoursPerDay => 24;
    public float SpeedOfTime { get; set; } = 60;
    public float CalendarSpeedMul { get; set; } = 0.5f;
    public void Add(float hours) => TotalHours += hours;
    public string PrettyDate() => $"day {(int)TotalDays + 1}, {(int)HourOfDay:00}:{(int)((HourOfDay % 1) * 60):00}";
}

// ---- network ----

public class Channel : IServerNetworkChannel, IClientNetworkChannel
{
    readonly Game game;
    readonly SideApi side;
    public readonly string Name;
    readonly Dictionary<Type, Delegate> handlers = new();
    public Channel(Game game, SideApi side, string name) { this.game = game; this.side = side; Name = name; }

    /// <summary>
    /// Message types need no registering in this stub, so a type that was never registered is still
    /// delivered, unlike the game, which throws when a packet of an unregistered type is sent.
    /// </summary>
    INetworkChannel INetworkChannel.RegisterMessageType<T>() => this;
    public IServerNetworkChannel RegisterMessageType<T>() => this;
    IClientNetworkChannel IClientNetworkChannel.RegisterMessageType<T>() => this;
    public IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler) { handlers[typeof(T)] = handler; return this; }
    public IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler) { handlers[typeof(T)] = handler; return this; }

    static T Copy<T>(T message)
    {
        using var ms = new MemoryStream();
        Serializer.Serialize(ms, message);
        ms.Position = 0;
        return Serializer.Deserialize<T>(ms);
    }

    /// <summary>Server to the players' clients.</summary>
    public void SendPacket<T>(T message, params IServerPlayer[] players)
    {
        // The receiving client's handler runs inside this call, on the sender's thread, with a
        // protobuf copy of the message, whereas the game sends the packet over the network and the
        // client handles it later on its own main thread.
        foreach (var p in players)
        {
            if (p == null || !game.Clients.TryGetValue(p.PlayerName, out var c)) continue;
            game.Packets.Add($"{Name} {typeof(T).Name} server->{p.PlayerName}");
            if (c.Net.Channels.TryGetValue(Name, out var ch) && ch.handlers.TryGetValue(typeof(T), out var h))
                ((NetworkServerMessageHandler<T>)h)(Copy(message));
        }
        game.Flush();
    }

    /// <summary>Client to the server.</summary>
    public void SendPacket<T>(T message)
    {
        // The server's handler runs at once inside this call rather than after a network trip, as
        // it does in the game.
        var c = (ClientSide)side;
        game.Packets.Add($"{Name} {typeof(T).Name} {c.Me.PlayerName}->server");
        if (game.Server.Net.Channels.TryGetValue(Name, out var ch) && ch.handlers.TryGetValue(typeof(T), out var h)
            && game.Server.Players.TryGetValue(c.Me.PlayerName, out var sp))
            ((NetworkClientMessageHandler<T>)h)(sp, Copy(message));
        game.Flush();
    }
}

public class Network : IServerNetworkAPI, IClientNetworkAPI
{
    readonly Game game;
    readonly SideApi side;
    public readonly Dictionary<string, Channel> Channels = new();
    public Network(Game game, SideApi side) { this.game = game; this.side = side; }

    Channel Reg(string name) { if (!Channels.TryGetValue(name, out var c)) Channels[name] = c = new Channel(game, side, name); return c; }
    INetworkChannel INetworkAPI.RegisterChannel(string channelName) => Reg(channelName);
    INetworkChannel INetworkAPI.GetChannel(string channelName) => Channels.GetValueOrDefault(channelName);
    public IServerNetworkChannel RegisterChannel(string channelName) => Reg(channelName);
    public IServerNetworkChannel GetChannel(string channelName) => Channels.GetValueOrDefault(channelName);
    IClientNetworkChannel IClientNetworkAPI.RegisterChannel(string channelName) => Reg(channelName);
    IClientNetworkChannel IClientNetworkAPI.GetChannel(string channelName) => Channels.GetValueOrDefault(channelName);

    /// <summary>Server to one client's block entity.</summary>
    public void SendBlockEntityPacket(IServerPlayer player, BlockPos pos, int packetId, byte[] data = null)
    {
        // The client's block entity receives the packet inside this call, not after a network
        // round trip as in the game.
        if (player == null || !game.Clients.TryGetValue(player.PlayerName, out var c)) return;
        game.Flush();
        c.HWorld.GetBlockEntity(pos)?.OnReceivedServerPacket(packetId, data);
        game.Flush();
    }

    public void BroadcastBlockEntityPacket(BlockPos pos, int packetId, byte[] data = null, params IServerPlayer[] skipPlayers)
    {
        foreach (var p in game.Server.Players.Values.ToList())
            if (!skipPlayers.Contains(p)) SendBlockEntityPacket(p, pos, packetId, data);
    }

    /// <summary>Client to the server's block entity.</summary>
    public void SendBlockEntityPacket(BlockPos pos, int packetId, byte[] data = null)
    {
        var c = (ClientSide)side;
        if (!game.Server.Players.TryGetValue(c.Me.PlayerName, out var sp)) return;
        game.Server.HWorld.GetBlockEntity(pos)?.OnReceivedClientPacket(sp, packetId, data);
        game.Flush();
    }

    /// <summary>Client inventory packets: applied to the server's inventory of that id.</summary>
    public void SendPacketClient(object packetClient)
    {
        // Only inventory packets have an effect in this stub; any other client packet is dropped,
        // whereas the game sends every client packet to the server.
        if (packetClient is not InventoryPacket ip) return;
        var c = (ClientSide)side;
        if (!game.Server.Players.TryGetValue(c.Me.PlayerName, out var sp)) return;
        var inv = sp.Inv.FindInventory(ip.InventoryId);
        // a slot of a block's inventory: the block's window sends the click as a block-entity packet (id below 1000)
        var sbe = inv?.Pos == null ? null : game.Server.HWorld.GetBlockEntity(inv.Pos);
        if (sbe != null && ip.PacketId < 1000) { sbe.OnReceivedClientPacket(sp, ip.PacketId, ip.Data); game.Flush(); return; }
        inv?.InvNetworkUtil?.HandleClientPacket(sp, ip.PacketId, ip.Data);
        game.Flush();
    }
}

// ---- chat commands ----

public class ChatCommand : IChatCommand
{
    public readonly string Name;
    public readonly ChatCommand Parent;
    public readonly Dictionary<string, ChatCommand> Subs = new(StringComparer.OrdinalIgnoreCase);
    public string Privilege, Description;
    public bool NeedsPlayer;
    public ICommandArgumentParser[] Parsers = Array.Empty<ICommandArgumentParser>();
    public OnCommandDelegate Handler;

    public ChatCommand(string name, ChatCommand parent) { Name = name; Parent = parent; }
    public IChatCommand WithDescription(string description) { Description = description; return this; }
    public IChatCommand RequiresPrivilege(string privilege) { Privilege = privilege; return this; }
    public IChatCommand RequiresPlayer() { NeedsPlayer = true; return this; }
    public IChatCommand WithArgs(params ICommandArgumentParser[] parsers) { Parsers = parsers; return this; }
    public IChatCommand HandleWith(OnCommandDelegate handler) { Handler = handler; return this; }
    public IChatCommand BeginSubCommand(string name)
    {
        if (!Subs.TryGetValue(name, out var c)) Subs[name] = c = new ChatCommand(name, this) { Privilege = Privilege };
        return c;
    }
    public IChatCommand EndSubCommand() => Parent ?? this;
}

public class ChatCommandApi : IChatCommandApi
{
    readonly SideApi side;
    public readonly Dictionary<string, ChatCommand> Roots = new(StringComparer.OrdinalIgnoreCase);
    public ChatCommandApi(SideApi side) { this.side = side; }
    public CommandArgumentParsers Parsers { get; } = new CommandArgumentParsers();
    public IChatCommand Create(string commandName) => GetOrCreate(commandName);
    public IChatCommand GetOrCreate(string commandName)
    {
        if (!Roots.TryGetValue(commandName, out var c)) Roots[commandName] = c = new ChatCommand(commandName, null);
        return c;
    }

    /// <summary>Runs "name args…" for the caller; null when no such command exists on this side.</summary>
    public TextCommandResult Execute(string line, IPlayer player)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        if (words.Count == 0 || !Roots.TryGetValue(words[0], out var cmd)) return null;
        words.RemoveAt(0);
        while (words.Count > 0 && cmd.Subs.TryGetValue(words[0], out var sub)) { cmd = sub; words.RemoveAt(0); }
        // a caller without a player is the server console, which holds every privilege
        var args = new TextCommandCallingArgs { Caller = new Caller { Player = player, CallerPrivileges = player == null ? new[] { "*" } : null }, Command = cmd, RawArgs = new CmdArgs(string.Join(" ", words)) };
        for (var c = cmd; c != null; c = c.Parent)
        {
            if (c.Privilege != null && !args.Caller.HasPrivilege(c.Privilege))
                return TextCommandResult.Error(Lang.Get("game:command-noprivilege", c.Privilege) is var m && m != "game:command-noprivilege" ? m : "Sorry, you don't have the privilege to use this command", "noprivilege");
            if (c.NeedsPlayer && player == null) return TextCommandResult.Error("This command can only be run by a player", "requireplayer");
        }
        if (cmd.Handler == null)
            return TextCommandResult.Error(cmd.Subs.Count > 0 ? "Choose a subcommand: " + string.Join(", ", cmd.Subs.Keys) : "No handler", "nohandler");
        foreach (var p in cmd.Parsers)
        {
            p.PreProcess(args);
            if (p.TryProcess(args) == EnumParseResult.Bad) return TextCommandResult.Error(p.LastErrorMessage, "badarg");
            args.Parsers.Add(p);
        }
        return cmd.Handler(args);
    }
}
