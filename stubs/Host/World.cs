// Stand-in game (the host): a side's world — blocks and block entities by position over a flat
// ground of soil at y = 0, entities, players, sounds. The server world passes every change on to the
// client worlds (block set, block entity tree on MarkDirty, redraw on MarkDirty(true)).
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace Host;

public class HostWorld : IWorldAccessor, IBulkBlockAccessor, ILandClaimAPI
{
    public readonly SideApi S;
    public readonly Game Game;
    public readonly Dictionary<BlockPos, int> BlockIds = new();
    public readonly Dictionary<BlockPos, BlockEntity> BlockEntities = new();
    public readonly Dictionary<(BlockPos, int), int> Decors = new();
    public readonly Dictionary<long, Entity> Entities = new();
    int soil = -1;
    public int Soil => soil >= 0 ? soil : soil = S.GetBlock(new AssetLocation("game:soil"))?.BlockId ?? 0;
    public IClientPlayer ClientPlayer;

    public HostWorld(SideApi side)
    {
        S = side;
        Game = side.Game;
    }

    bool IsServer => S.Side == EnumAppSide.Server;
    ServerSide Server => S as ServerSide;

    // ---- IWorldAccessor ----
    public EnumAppSide Side => S.Side;
    public ICoreAPI Api => S;
    public IBlockAccessor BlockAccessor => this;
    public IBulkBlockAccessor BulkBlockAccessor => this;
    public IGameCalendar Calendar => Game.Calendar;
    public IClientPlayer Player => ClientPlayer;
    public Random Rand { get; } = new Random(7);
    public long ElapsedMilliseconds => Game.ElapsedMs;
    public ITreeAttribute Config { get; } = new TreeAttribute();
    public EntityPos DefaultSpawnPosition { get; } = new EntityPos { X = 0, Y = 1, Z = 0 };
    public CollisionTester CollisionTester { get; } = new CollisionTester();
    public IClassRegistryAPI ClassRegistry => S;
    public ILogger Logger => S.Logger;
    public ILandClaimAPI Claims => this;
    public IPlayer[] AllOnlinePlayers => S is ServerSide ss ? ss.Players.Values.Cast<IPlayer>().ToArray() : ((ClientSide)S).Players.Values.Cast<IPlayer>().ToArray();
    public IPlayer[] AllPlayers => AllOnlinePlayers;
    public IPlayer PlayerByUid(string playerUid) => playerUid == null ? null : AllOnlinePlayers.FirstOrDefault(p => p.PlayerUID == playerUid);
    public List<CollectibleObject> Collectibles => S.Blocks.Cast<CollectibleObject>().Concat(S.Items.Where(i => i != null)).ToList();
    public IList<Block> Blocks => S.Blocks;
    public IList<Item> Items => S.Items;

    public Block GetBlock(int blockId) => blockId >= 0 && blockId < S.Blocks.Count ? S.Blocks[blockId] : null;
    public Block GetBlock(AssetLocation blockCode) => S.GetBlock(blockCode);
    public Item GetItem(int itemId) => itemId > 0 && itemId < S.Items.Count ? S.Items[itemId] : null;
    public Item GetItem(AssetLocation itemCode) => S.GetItem(itemCode);
    public Block[] SearchBlocks(AssetLocation wildcard) => S.Blocks.Where(b => b?.Code != null && WildcardUtil.Match(wildcard, b.Code)).ToArray();
    public Item[] SearchItems(AssetLocation wildcard) => S.Items.Where(i => i?.Code != null && WildcardUtil.Match(wildcard, i.Code)).ToArray();
    public EntityProperties GetEntityType(AssetLocation entityCode) => entityCode != null && S.EntityTypesByCode.TryGetValue(entityCode.ToString(), out var p) ? p : null;

    public Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null)
    {
        if (itemstack == null || itemstack.StackSize <= 0) return null;
        var e = new EntityItem();
        e.Properties = new EntityProperties { Code = new AssetLocation("game:item"), Class = "EntityItem" };
        e.ServerPos.SetPos(position); e.Pos.SetPos(position);
        e.World = this; e.Api = S;
        e.Itemstack = itemstack;
        e.itemSpawnedMilliseconds = Game.ElapsedMs;
        SpawnEntity(e);
        return e;
    }

    long nextEntityId = 1;

    public void SpawnEntity(Entity entity)
    {
        var props = (entity.Properties ?? new EntityProperties { Code = new AssetLocation("game:unknown") }).Clone();
        if (entity.EntityId == 0) entity.EntityId = IsServer ? nextEntityId++ : -(nextEntityId++);
        AddEntity(entity, props);
        if (IsServer)
        {
            if (entity.Pos.X == 0 && entity.Pos.Y == 0 && entity.Pos.Z == 0) entity.Pos.SetFrom(entity.ServerPos);
            else if (entity.ServerPos.X == 0 && entity.ServerPos.Y == 0 && entity.ServerPos.Z == 0) entity.ServerPos.SetFrom(entity.Pos);
            foreach (var c in Game.Clients.Values) c.HWorld.MirrorEntity(entity);
        }
    }

    /// <summary>Behaviours of the side, then Initialize; keeps the entity in the world.</summary>
    public void AddEntity(Entity entity, EntityProperties props)
    {
        entity.Properties = props;
        entity.World = this;
        entity.Api = S;
        var sided = entity.SidedProperties;
        if (sided != null)
        {
            sided.Behaviors.Clear();
            foreach (var j in sided.BehaviorsAsJsonObj ?? Array.Empty<JsonObject>())
            {
                var code = j["code"].AsString();
                if (code != null && S.EntityBehaviorClasses.TryGetValue(code, out var t))
                    entity.AddBehavior((EntityBehavior)Activator.CreateInstance(t, entity));
            }
        }
        entity.Initialize(props, S, 0);
        Entities[entity.EntityId] = entity;
        if (!IsServer && props.Client.Renderer == null) props.Client.Renderer = new Vintagestory.GameContent.EntityShapeRenderer(entity, (Vintagestory.API.Client.ICoreClientAPI)S);
    }

    /// <summary>Client: the same entity as on the server, made of the client's classes.</summary>
    public void MirrorEntity(Entity se)
    {
        var props = (S.EntityTypesByCode.TryGetValue(se.Code?.ToString() ?? "", out var p) ? p : se.Properties).Clone();
        var ce = se is EntityItem ? new EntityItem() : S.CreateEntity(props);
        ce.EntityId = se.EntityId;
        ce.Pos.SetFrom(se.ServerPos); ce.ServerPos.SetFrom(se.ServerPos);
        ce.WatchedAttributes = new SyncedTreeAttribute();
        ce.WatchedAttributes.FromBytes(se.WatchedAttributes.ToBytes());
        if (se is EntityPlayer sep && ce is EntityPlayer cep) cep.PlayerUID = sep.PlayerUID;
        AddEntity(ce, props);
    }

    public Entity GetEntityById(long entityId) => Entities.TryGetValue(entityId, out var e) ? e : null;

    public Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, Func<Entity, bool> matches = null)
        => Entities.Values.Where(e => e.State != EnumEntityState.Despawned && Math.Abs(e.ServerPos.X - position.X) <= horRange && Math.Abs(e.ServerPos.Z - position.Z) <= horRange
            && Math.Abs(e.ServerPos.Y - position.Y) <= vertRange && (matches == null || matches(e))).ToArray();

    public void DespawnEntity(Entity entity, EntityDespawnData reason)
    {
        entity.DespawnReason = reason;
        entity.State = EnumEntityState.Despawned;
        entity.OnEntityDespawn(reason);
        Entities.Remove(entity.EntityId);
        if (IsServer)
            foreach (var c in Game.Clients.Values)
                if (c.HWorld.Entities.TryGetValue(entity.EntityId, out var ce)) c.HWorld.DespawnEntity(ce, reason);
    }

    /// <summary>
    /// Only prints a "sound" line with each coordinate rounded to two decimals; nothing is played,
    /// and the player, pitch, range and volume arguments are not used, unlike the game, which plays
    /// the sound at that position.
    /// </summary>
    public void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1)
        => Game.Print($"sound {location} {Fmt(posx)} {Fmt(posy)} {Fmt(posz)}");
    /// <summary>
    /// The given pitch is dropped and randomizePitch is passed as true, unlike the game, which
    /// plays the sound at the pitch it is given.
    /// </summary>
    public void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer, float pitch, float range = 32, float volume = 1)
        => PlaySoundAt(location, posx, posy, posz, dualCallByPlayer, true, range, volume);
    public void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffset, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1)
        => PlaySoundAt(location, pos.X + 0.5, pos.Y + 0.5 + yOffset, pos.Z + 0.5, dualCallByPlayer, randomizePitch, range, volume);
    public void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1)
        => PlaySoundAt(location, atEntity.ServerPos.X, atEntity.ServerPos.Y, atEntity.ServerPos.Z, dualCallByPlayer, randomizePitch, range, volume);
    static string Fmt(double d) => Math.Round(d, 2).ToString(System.Globalization.CultureInfo.InvariantCulture);

    public long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay) => S.Events.RegisterCallback(onDelayedCallback, millisecondDelay);
    /// <summary>Highlighted blocks per player uid and slot (`gui` prints them); an empty list clears the slot.</summary>
    public readonly Dictionary<(string, int), List<(BlockPos, int)>> Highlights = new();
    public void HighlightBlocks(IPlayer player, int slotId, List<BlockPos> blocks, List<int> colors)
    {
        var key = (player?.PlayerUID ?? "", slotId);
        if (blocks == null || blocks.Count == 0) { Highlights.Remove(key); return; }
        Highlights[key] = blocks.Select((b, i) => (b.Copy(), colors != null && i < colors.Count ? colors[i] : 0)).ToList();
    }
    /// <summary>
    /// Returns the color unchanged, unlike the game, which tints it by the named climate and season
    /// color maps at the position.
    /// </summary>
    public int ApplyColorMapOnRgba(string climateColorMap, string seasonColorMap, int color, int posX, int posY, int posZ, bool flipRb = true) => color;

    // ---- ILandClaimAPI: claims grant by default ----
    public bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag) => true;
    /// <summary>
    /// TryAccess and TestAccess allow every player at every position for every flag, unlike the
    /// game, which refuses access inside land claims the player has no rights to.
    /// </summary>
    public EnumWorldAccessResponse TestAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag) => EnumWorldAccessResponse.Granted;

    // ---- IBlockAccessor ----
    public int IdAt(BlockPos pos) => BlockIds.TryGetValue(pos, out var id) ? id : pos.Y == 0 ? Soil : 0;
    public Block GetBlock(BlockPos pos) => GetBlock(IdAt(pos));
    /// <summary>
    /// The layer argument is ignored, so asking for the fluid layer gives the same block as the
    /// solid one, unlike the game, which keeps the two layers apart.
    /// </summary>
    public Block GetBlock(BlockPos pos, int layer) => GetBlock(pos);
    public Block GetBlock(int x, int y, int z) => GetBlock(new BlockPos(x, y, z));
    public BlockEntity GetBlockEntity(BlockPos position) => position != null && BlockEntities.TryGetValue(position, out var be) ? be : null;
    public T GetBlockEntity<T>(BlockPos position) where T : BlockEntity => GetBlockEntity(position) as T;

    public void SetBlock(int blockId, BlockPos pos) => SetBlock(blockId, pos, null);

    public void SetBlock(int blockId, BlockPos pos, ItemStack byItemstack)
    {
        pos = pos.Copy();
        var old = GetBlock(pos);
        if (old != null && (old.BlockId != 0 || BlockEntities.ContainsKey(pos)))
        {
            old.OnBlockRemoved(this, pos);
            RemoveBlockEntity(pos);
        }
        BlockIds[pos] = blockId;
        var nb = GetBlock(blockId);
        nb?.OnBlockPlaced(this, pos, byItemstack);
        if (IsServer)
        {
            foreach (var c in Game.Clients.Values) c.HWorld.MirrorBlock(pos, blockId, GetBlockEntity(pos));
            TriggerNeighbourBlockUpdate(pos);
        }
    }

    public void TriggerNeighbourBlockUpdate(BlockPos pos)
    {
        foreach (var f in BlockFacing.ALLFACES)
        {
            var np = pos.AddCopy(f);
            GetBlock(np)?.OnNeighbourBlockChange(this, np, pos);
        }
    }

    /// <summary>Client: the block the server set, its block entity filled from the server's tree.</summary>
    public void MirrorBlock(BlockPos pos, int blockId, BlockEntity serverBe)
    {
        var old = GetBlock(pos);
        if (BlockEntities.ContainsKey(pos)) { old?.OnBlockRemoved(this, pos); RemoveBlockEntity(pos); }
        BlockIds[pos] = blockId;
        var b = GetBlock(blockId);
        if (b?.EntityClass != null)
        {
            var be = CreateBlockEntity(b.EntityClass, pos, b);
            if (be != null)
            {
                BlockEntities[pos] = be;
                be.Initialize(S);
                if (serverBe != null) SyncFrom(be, serverBe);
            }
        }
        ((ClientSide)S).Redraw(pos);
    }

    public void SyncFrom(BlockEntity clientBe, BlockEntity serverBe)
    {
        var tree = new TreeAttribute();
        serverBe.ToTreeAttributes(tree);
        var copy = TreeAttribute.CreateFromBytes(tree.ToBytes());
        clientBe.FromTreeAttributes(copy, this);
    }

    public BlockEntity CreateBlockEntity(string classname, BlockPos pos, Block block)
    {
        if (!S.BlockEntityClasses.TryGetValue(classname, out var t)) { S.Log.Warning("Block entity class {0} not registered", classname); return null; }
        var be = (BlockEntity)Activator.CreateInstance(t);
        be.Pos = pos.Copy();
        be.Block = block;
        foreach (var bt in block.BlockEntityBehaviors ?? Array.Empty<BlockEntityBehaviorType>())
        {
            if (!S.BlockEntityBehaviorClasses.TryGetValue(bt.Name, out var bht)) continue;
            var bh = (BlockEntityBehavior)Activator.CreateInstance(bht, be);
            bh.properties = bt.properties;
            be.Behaviors.Add(bh);
        }
        return be;
    }

    public void ExchangeBlock(int blockId, BlockPos pos)
    {
        pos = pos.Copy();
        BlockIds[pos] = blockId;
        var b = GetBlock(blockId);
        if (BlockEntities.TryGetValue(pos, out var be)) be.OnExchanged(b);
        if (IsServer)
            foreach (var c in Game.Clients.Values)
            {
                c.HWorld.BlockIds[pos] = blockId;
                c.HWorld.GetBlockEntity(pos)?.OnExchanged(c.HWorld.GetBlock(blockId));
                c.Redraw(pos);
            }
    }

    public void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        => GetBlock(pos)?.OnBlockBroken(this, pos, byPlayer, dropQuantityMultiplier);

    public void SpawnBlockEntity(string classname, BlockPos position, ItemStack byItemStack = null)
    {
        var block = GetBlock(position);
        var be = CreateBlockEntity(classname, position, block);
        if (be == null) return;
        BlockEntities[position.Copy()] = be;
        be.Initialize(S);
        be.OnBlockPlaced(byItemStack);
    }

    public void RemoveBlockEntity(BlockPos pos)
    {
        if (!BlockEntities.TryGetValue(pos, out var be)) return;
        be.OnBlockRemoved();
        BlockEntities.Remove(pos);
    }

    public void MarkBlockDirty(BlockPos pos, IPlayer skipPlayer = null)
    {
        // skipPlayer is not used: on the server every client redraws the position.
        if (IsServer) foreach (var c in Game.Clients.Values) c.Redraw(pos);
        else ((ClientSide)S).Redraw(pos);
    }

    public void MarkBlockEntityDirty(BlockPos pos)
    {
        if (IsServer) Server.DirtyBes.Add(pos.Copy());
    }

    public Block GetDecor(BlockPos pos, int decorPosition) => Decors.TryGetValue((pos, decorPosition), out var id) ? GetBlock(id) : null;

    public bool SetDecor(Block blockToPlace, BlockPos pos, BlockFacing onFace)
    {
        Decors[(pos.Copy(), onFace.Index)] = blockToPlace.BlockId;
        if (IsServer) foreach (var c in Game.Clients.Values) { c.HWorld.Decors[(pos.Copy(), onFace.Index)] = blockToPlace.BlockId; c.Redraw(pos); }
        return true;
    }

    public bool BreakDecor(BlockPos pos, BlockFacing side = null, int? decorIndex = null)
    {
        var keys = Decors.Keys.Where(k => k.Item1.Equals(pos) && (side == null || k.Item2 == side.Index) && (decorIndex == null || k.Item2 == decorIndex)).ToList();
        foreach (var k in keys) Decors.Remove(k);
        if (IsServer) foreach (var c in Game.Clients.Values) c.HWorld.BreakDecor(pos, side, decorIndex);
        return keys.Count > 0;
    }

    /// <summary>Daylight by the calendar's hour, plus block light from lit blocks around.</summary>
    public Vec4f GetLightRGBs(BlockPos pos)
    {
        // Light here depends only on the hour: 1 from 6 up to 20 and 0.1 otherwise, on all four
        // channels. No block light is added, unlike the game, which lights positions from the sun
        // and from light-emitting blocks.
        float h = Game.Calendar.HourOfDay;
        float sun = h >= 6 && h < 20 ? 1f : 0.1f;
        return new Vec4f(sun, sun, sun, sun);
    }

    /// <summary>
    /// The body is empty, so removing a light source changes no light, unlike the game, which
    /// lights the area around the position again.
    /// </summary>
    public void RemoveBlockLight(byte[] oldLightHsV, BlockPos pos) { }

    readonly Dictionary<long, HostChunk> chunks = new();

    public IWorldChunk GetChunkAtBlockPos(BlockPos pos)
    {
        // Chunks here are whole columns, keyed by x and z shifted right by 5, unlike the game's
        // chunks, which are 32-block cubes that also split the world by height. The arithmetic
        // shift rounds down, so X = -1 falls in column -1 and X = 31 falls in column 0.
        long key = ((long)(pos.X >> 5) << 32) ^ (uint)(pos.Z >> 5);
        if (!chunks.TryGetValue(key, out var c)) chunks[key] = c = new HostChunk(this, pos.X >> 5, pos.Z >> 5);
        return c;
    }

    public IEnumerable<HostChunk> LoadedChunks => chunks.Values;
}

/// <summary>The server's world (only the server's world is an IServerWorldAccessor, as in the game).</summary>
public class HostServerWorld : HostWorld, IServerWorldAccessor
{
    public HostServerWorld(SideApi side) : base(side) { }
}

/// <summary>A client's world.</summary>
public class HostClientWorld : HostWorld, IClientWorldAccessor
{
    public HostClientWorld(SideApi side) : base(side) { }
    IClientGameCalendar IClientWorldAccessor.Calendar => Game.Calendar;
}

/// <summary>A 32-wide column of the world: its block entities and entities, and mod data.</summary>
public class HostChunk : IServerChunk
{
    readonly HostWorld world;
    readonly int cx, cz;
    public HostChunk(HostWorld world, int cx, int cz) { this.world = world; this.cx = cx; this.cz = cz; }
    bool In(double x, double z) => ((int)Math.Floor(x) >> 5) == cx && ((int)Math.Floor(z) >> 5) == cz;
    public Dictionary<BlockPos, BlockEntity> BlockEntities => world.BlockEntities.Where(kv => In(kv.Key.X, kv.Key.Z)).ToDictionary(kv => kv.Key, kv => kv.Value);
    public Entity[] Entities => world.Entities.Values.Where(e => In(e.ServerPos.X, e.ServerPos.Z)).ToArray();
    public int EntitiesCount => Entities.Length;
}
