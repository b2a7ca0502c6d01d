// Stand-in game (the host): the server side — its API, players, privileges, groups, save data, and
// the passing on of block entity trees and inventory slots to the clients.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Host;

public class ServerSide : SideApi, ICoreServerAPI, IServerAPI, IWorldManagerAPI, ISaveGame, IPermissionManager, IGroupManager, IPlayerDataManager
{
    public readonly Network Net;
    public readonly Dictionary<string, ServerPlayer> Players = new();
    public readonly HashSet<BlockPos> DirtyBes = new();
    public readonly Dictionary<string, byte[]> SaveData = new();
    public readonly List<PlayerGroup> GroupList = new();
    public readonly Dictionary<string, string> PrivilegeList = new();
    public bool ShutDownRequested;

    public ServerSide(Game game) : base(game, EnumAppSide.Server) { Net = new Network(game, this); }

    public void Boot()
    {
        StartMods();
        foreach (var ms in SystemList) ms.StartServerSide(this);
        // as in the game: the save loads after the systems subscribed, before any block entity initializes
        Events.EnterPhase(EnumServerRunPhase.LoadGame);
        Events.FireLoaded();
        Events.EnterPhase(EnumServerRunPhase.WorldReady);
        Events.EnterPhase(EnumServerRunPhase.RunGame);
    }

    // ---- ICoreServerAPI ----
    public override INetworkAPI Network => Net;
    IServerNetworkAPI ICoreServerAPI.Network => Net;
    IServerWorldAccessor ICoreServerAPI.World => (IServerWorldAccessor)HWorld;
    IServerEventAPI ICoreServerAPI.Event => Events;
    public IServerAPI Server => this;
    public IWorldManagerAPI WorldManager => this;
    public IPermissionManager Permissions => this;
    public IGroupManager Groups => this;
    public IPlayerDataManager PlayerData => this;

    // ---- IServerAPI ----
    public void ShutDown() { ShutDownRequested = true; Game.Print("server shutdown"); }

    // ---- IWorldManagerAPI / ISaveGame ----
    public Dictionary<long, IServerChunk> AllLoadedChunks
    {
        get
        {
            foreach (var pos in HWorld.BlockEntities.Keys.ToList()) HWorld.GetChunkAtBlockPos(pos);
            foreach (var e in HWorld.Entities.Values.ToList()) HWorld.GetChunkAtBlockPos(e.ServerPos.AsBlockPos);
            int i = 0;
            // Keys are counters from 0 in this stub, not chunk indices as in the game.
            return HWorld.LoadedChunks.ToDictionary(c => (long)i++, c => (IServerChunk)c);
        }
    }
    public ISaveGame SaveGame => this;
    public byte[] GetData(string name) => SaveData.GetValueOrDefault(name);
    public void StoreData(string name, byte[] value) { if (value == null) SaveData.Remove(name); else SaveData[name] = value; }

    // ---- IPermissionManager / IGroupManager / IPlayerDataManager ----
    public void RegisterPrivilege(string code, string shortdescription, bool adminAutoGrant = true) => PrivilegeList[code] = shortdescription;
    public PlayerGroup GetPlayerGroupByName(string name) => GroupList.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
    public PlayerGroup GroupById(int id) => GroupList.FirstOrDefault(g => g.Uid == id);
    public Dictionary<string, IServerPlayerData> PlayerDataByUid
        => Game.PlayerData.Values.ToDictionary(d => d.Uid, d => (IServerPlayerData)new PlayerDataView { PlayerUID = d.Uid, LastKnownPlayername = d.Name });
    public IServerPlayerData GetPlayerDataByLastKnownName(string playername)
        => Game.PlayerData.Values.Where(d => string.Equals(d.Name, playername, StringComparison.OrdinalIgnoreCase))
            .Select(d => (IServerPlayerData)new PlayerDataView { PlayerUID = d.Uid, LastKnownPlayername = d.Name }).FirstOrDefault();

    class PlayerDataView : IServerPlayerData
    {
        public string PlayerUID { get; set; }
        public string LastKnownPlayername { get; set; }
    }

    // ---- players ----

    public readonly Dictionary<string, TreeAttribute> KeptInventories = new();

    public ServerPlayer Connect(HostPlayerData d)
    {
        var sp = new ServerPlayer(this, d);
        sp.Inv = new InvManager(sp, this);
        if (KeptInventories.TryGetValue(d.Name, out var kept))
            foreach (var (cls, inv) in sp.Inv.Own)
                if (kept.GetTreeAttribute(cls) is ITreeAttribute t) { inv.FromTreeAttributes(t); inv.ResolveBlocksOrItems(); }
        Players[d.Name] = sp;
        sp.EntityP = MakePlayerEntity(this, d);
        HWorld.SpawnEntity(sp.EntityP);
        Events.FireJoin(sp);
        return sp;
    }

    public static EntityPlayer MakePlayerEntity(SideApi side, HostPlayerData d)
    {
        var props = side.EntityTypesByCode.GetValueOrDefault("game:player")?.Clone() ?? new EntityProperties { Code = new AssetLocation("game:player"), Class = "EntityPlayer", EyeHeight = 1.7 };
        var e = (EntityPlayer)side.CreateEntity(props);
        e.Properties = props;
        e.PlayerUID = d.Uid;
        e.ServerPos.SetPos(0, 1, 0);
        e.Pos.SetPos(0, 1, 0);
        return e;
    }

    public void NowPlaying(ServerPlayer sp)
    {
        sp.ConnectionState = EnumClientState.Playing;
        Events.FireNowPlaying(sp);
        Game.Flush();
    }

    public void Disconnect(string name)
    {
        if (!Players.TryGetValue(name, out var sp)) return;
        var kept = new TreeAttribute();
        foreach (var (cls, inv) in sp.Inv.Own) { var t = new TreeAttribute(); inv.ToTreeAttributes(t); kept[cls] = t; }
        KeptInventories[name] = kept;
        Events.FireDisconnect(sp);
        sp.ConnectionState = EnumClientState.Offline;
        HWorld.DespawnEntity(sp.EntityP, new EntityDespawnData { Reason = EnumDespawnReason.Disconnect });
        Players.Remove(name);
    }

    /// <summary>Copies the player's own and opened inventories to his client (slot changes fire there too).</summary>
    public void SyncPlayer(ServerPlayer sp)
    {
        if (!Game.Clients.TryGetValue(sp.PlayerName, out var c) || c.Me?.Inv == null) return;
        c.Me.Inv.ActiveSlot = sp.Inv.ActiveSlot;
        foreach (var (id, inv) in sp.Inv.Inventories)
        {
            var cinv = c.Me.Inv.FindInventory(id) ?? c.FindInventory(id);
            if (cinv == null || inv is not InventoryBase sinv) continue;
            CopyInventory(sinv, cinv, null);
        }
    }

    static void CopyInventory(InventoryBase from, InventoryBase to, HashSet<int> only)
    {
        var tree = new TreeAttribute();
        from.ToTreeAttributes(tree);
        var copy = TreeAttribute.CreateFromBytes(tree.ToBytes());
        var before = Enumerable.Range(0, to.Count).Select(i => to[i]?.Itemstack?.Clone()).ToList();
        to.FromTreeAttributes(copy);
        to.ResolveBlocksOrItems();
        for (int i = 0; i < to.Count; i++)
        {
            var was = i < before.Count ? before[i] : null;
            var now = to[i]?.Itemstack;
            bool same = was == null ? now == null : now != null && was.StackSize == now.StackSize && was.Equals(to.Api?.World, now);
            if (!same || (only != null && only.Contains(i))) to.NotifySlotModified(i);
        }
    }

    /// <summary>Dirty block entities' trees and dirty inventory slots go to the clients.</summary>
    public bool FlushSync()
    {
        bool any = false;
        if (DirtyBes.Count > 0)
        {
            var list = DirtyBes.ToList();
            DirtyBes.Clear();
            foreach (var pos in list)
            {
                var be = HWorld.GetBlockEntity(pos);
                if (be == null) continue;
                foreach (var c in Game.Clients.Values)
                {
                    var cbe = c.HWorld.GetBlockEntity(pos);
                    // Block entity state passes straight to each client's copy in the same
                    // process, where the game sends it to clients as a network packet.
                    if (cbe != null) c.HWorld.SyncFrom(cbe, be);
                }
            }
            any = true;
        }
        foreach (var sp in Players.Values.ToList())
        {
            if (!Game.Clients.TryGetValue(sp.PlayerName, out var c) || c.Me?.Inv == null) continue;
            if (c.Me.Inv.ActiveSlot != sp.Inv.ActiveSlot) c.Me.Inv.ActiveSlot = sp.Inv.ActiveSlot;
            foreach (var (id, inv) in sp.Inv.Inventories)
            {
                if (inv is not InventoryBase sinv || sinv.dirtySlots.Count == 0) continue;
                var dirty = new HashSet<int>(sinv.dirtySlots);
                sinv.dirtySlots.Clear();
                var cinv = c.Me.Inv.FindInventory(id) ?? c.FindInventory(id);
                // The whole inventory is copied, with change notices forced for the dirty slots,
                // where the game sends only the changed slots to the client in packets.
                if (cinv != null) { CopyInventory(sinv, cinv, dirty); any = true; }
            }
        }
        return any;
    }

    // ---- save / reload ----

    public void Save()
    {
        Events.FireSave();
        Directory.CreateDirectory(Game.SaveDir);
        var world = new TreeAttribute();
        var blocks = new TreeAttribute();
        int i = 0;
        foreach (var (pos, id) in HWorld.BlockIds)
        {
            var t = new TreeAttribute();
            t.SetInt("x", pos.X); t.SetInt("y", pos.Y); t.SetInt("z", pos.Z);
            t.SetString("code", HWorld.GetBlock(id)?.Code?.ToString() ?? "game:air");
            if (HWorld.BlockEntities.TryGetValue(pos, out var be)) { var bt = new TreeAttribute(); be.ToTreeAttributes(bt); t["be"] = bt; }
            blocks["b" + i++] = t;
        }
        world["blocks"] = blocks;
        var data = new TreeAttribute();
        foreach (var (k, v) in SaveData) data.SetBytes(k, v);
        world["data"] = data;
        var inv = new TreeAttribute();
        foreach (var sp in Players.Values) { var kt = new TreeAttribute(); foreach (var (cls, iv) in sp.Inv.Own) { var t = new TreeAttribute(); iv.ToTreeAttributes(t); kt[cls] = t; } inv[sp.PlayerName] = kt; }
        foreach (var (n, kt) in KeptInventories) if (!Players.ContainsKey(n)) inv[n] = kt;
        world["inventories"] = inv;
        world.SetDouble("hours", Game.Calendar.TotalHours);
        world["mounts"] = Game.MountTrees();
        // The whole world goes into one serialized tree file here, where the game stores a
        // savegame database.
        File.WriteAllBytes(Path.Combine(Game.SaveDir, "world.dat"), world.ToBytes());
    }

    /// <summary>A new server started from the save: blocks and block entities, save data, inventories, then the systems.</summary>
    public void LoadFrom(string dir)
    {
        StartMods();
        var world = TreeAttribute.CreateFromBytes(File.ReadAllBytes(Path.Combine(dir, "world.dat")));
        if (world.GetTreeAttribute("data") is TreeAttribute data)
            foreach (var k in data.Keys) SaveData[k] = data.GetBytes(k);
        if (world.GetTreeAttribute("inventories") is TreeAttribute inv)
            foreach (var k in inv.Keys) KeptInventories[k] = (TreeAttribute)inv.GetTreeAttribute(k);
        Game.Calendar.TotalHours = world.GetDouble("hours", Game.Calendar.TotalHours);
        Game.KeptMounts.Clear();
        if (world.GetTreeAttribute("mounts") is TreeAttribute mounts)
            foreach (var k in mounts.Keys) Game.KeptMounts[k] = (TreeAttribute)mounts.GetTreeAttribute(k);
        foreach (var ms in SystemList) ms.StartServerSide(this);
        // as in the game: the save loads after the systems subscribed, before any block entity initializes
        Events.EnterPhase(EnumServerRunPhase.LoadGame);
        Events.FireLoaded();
        if (world.GetTreeAttribute("blocks") is TreeAttribute blocks)
            foreach (var k in blocks.Keys)
            {
                var t = blocks.GetTreeAttribute(k);
                var pos = new BlockPos(t.GetInt("x"), t.GetInt("y"), t.GetInt("z"));
                var b = GetBlock(new AssetLocation(t.GetString("code")));
                HWorld.BlockIds[pos] = b?.BlockId ?? 0;
                if (b?.EntityClass != null && t.GetTreeAttribute("be") is ITreeAttribute bt)
                {
                    var be = HWorld.CreateBlockEntity(b.EntityClass, pos, b);
                    if (be == null) continue;
                    HWorld.BlockEntities[pos] = be;
                    be.FromTreeAttributes(bt, HWorld);
                    be.Initialize(this);
                }
            }
        Events.EnterPhase(EnumServerRunPhase.WorldReady);
        Events.EnterPhase(EnumServerRunPhase.RunGame);
    }
}
