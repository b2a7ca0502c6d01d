// Stand-in game (the host): what both sides share — class registry, mod systems, blocks and items
// made from the type files, events, logger, assets, mod config.
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace Host;

public abstract class SideApi : ICoreAPI, IModLoader, IAssetManager, IClassRegistryAPI
{
    public readonly Game Game;
    public readonly Dictionary<string, Type> BlockClasses = new(), BlockEntityClasses = new(), ItemClasses = new(),
        EntityClasses = new(), BlockBehaviorClasses = new(), BlockEntityBehaviorClasses = new(), EntityBehaviorClasses = new();
    public readonly Dictionary<string, GetMountableDelegate> Mountables = new();
    public readonly List<ModSystem> SystemList = new();
    public readonly List<Block> Blocks = new();
    public readonly List<Item> Items = new() { null };
    public readonly Dictionary<string, Block> BlocksByCode = new();
    public readonly Dictionary<string, Item> ItemsByCode = new();
    public readonly Dictionary<string, EntityProperties> EntityTypesByCode = new();
    public EventApi Events;
    public HostWorld HWorld;
    public readonly ChatCommandApi Commands;
    public readonly Logger Log;

    protected SideApi(Game game, EnumAppSide side)
    {
        Game = game;
        Side = side;
        Events = new EventApi(game, this);
        Commands = new ChatCommandApi(this);
        Log = new Logger(game, side == EnumAppSide.Server ? "server" : "client");
        BlockClasses["Block"] = typeof(Block);
        ItemClasses["Item"] = typeof(Item);
        EntityClasses["EntityPlayer"] = typeof(EntityPlayer);
        EntityClasses["EntityItem"] = typeof(EntityItem);
        EntityClasses["EntityAgent"] = typeof(EntityAgent);
        EntityClasses["EntityHumanoid"] = typeof(EntityHumanoid);
        RegisterStandIns();
    }

    /// <summary>Classes of the game's own base content that the game's type files name.</summary>
    void RegisterStandIns()
    {
        foreach (var t in typeof(Block).Assembly.GetTypes())
        {
            if (t.IsAbstract || t.IsGenericType) continue;
            if (typeof(Block).IsAssignableFrom(t)) BlockClasses.TryAdd(t.Name, t);
            else if (typeof(Item).IsAssignableFrom(t)) ItemClasses.TryAdd(t.Name, t);
            else if (typeof(BlockEntity).IsAssignableFrom(t)) BlockEntityClasses.TryAdd(t.Name, t);
            else if (typeof(BlockBehavior).IsAssignableFrom(t)) BlockBehaviorClasses.TryAdd(t.Name, t);
            else if (typeof(BlockEntityBehavior).IsAssignableFrom(t)) BlockEntityBehaviorClasses.TryAdd(t.Name, t);
            else if (typeof(EntityBehavior).IsAssignableFrom(t)) EntityBehaviorClasses.TryAdd(t.Name, t);
            else if (typeof(Entity).IsAssignableFrom(t)) EntityClasses.TryAdd(t.Name, t);
        }
        // the names the game's type files use for these behaviours
        BlockBehaviorClasses.TryAdd("Multiblock", typeof(Vintagestory.GameContent.BlockBehaviorMultiblock));
        BlockBehaviorClasses.TryAdd("Decor", typeof(Vintagestory.GameContent.BlockBehaviorDecor));
        EntityBehaviorClasses.TryAdd("tiredness", typeof(Vintagestory.GameContent.EntityBehaviorTiredness));
        EntityBehaviorClasses.TryAdd("bodytemperature", typeof(Vintagestory.GameContent.EntityBehaviorBodyTemperature));
        BlockEntityBehaviorClasses.TryAdd("Animatable", typeof(Vintagestory.GameContent.BEBehaviorAnimatable));
        EntityBehaviorClasses.TryAdd("seraphinventory", typeof(Vintagestory.GameContent.EntityBehaviorSeraphInventory));
        EntityBehaviorClasses.TryAdd("nametag", typeof(Vintagestory.GameContent.EntityBehaviorNameTag));
        EntityBehaviorClasses.TryAdd("health", typeof(Vintagestory.GameContent.EntityBehaviorHealth));
    }

    // ---- ICoreAPI ----
    public EnumAppSide Side { get; }
    public IWorldAccessor World => HWorld;
    public IEventAPI Event => Events;
    public abstract INetworkAPI Network { get; }
    public IChatCommandApi ChatCommands => Commands;
    public IAssetManager Assets => this;
    public IModLoader ModLoader => this;
    public ILogger Logger => Log;
    public Dictionary<string, object> ObjectCache { get; } = new();

    public void RegisterBlockClass(string blockClassName, Type blockType) => BlockClasses[blockClassName] = blockType;
    public void RegisterBlockEntityClass(string className, Type blockentityType) => BlockEntityClasses[className] = blockentityType;
    public void RegisterItemClass(string itemClassName, Type itemType) => ItemClasses[itemClassName] = itemType;
    public void RegisterEntity(string className, Type entity) => EntityClasses[className] = entity;
    public void RegisterBlockBehaviorClass(string className, Type blockBehaviorType) => BlockBehaviorClasses[className] = blockBehaviorType;
    public void RegisterBlockEntityBehaviorClass(string className, Type t) => BlockEntityBehaviorClasses[className] = t;
    public void RegisterEntityBehaviorClass(string className, Type entityBehavior) => EntityBehaviorClasses[className] = entityBehavior;
    public void RegisterMountable(string className, GetMountableDelegate mountableInstancer) => Mountables[className] = mountableInstancer;

    public string GetOrCreateDataPath(string foldername)
    {
        var p = Path.Combine(Game.SaveDir, foldername);
        Directory.CreateDirectory(p);
        return p;
    }

    public T LoadModConfig<T>(string filename)
    {
        var f = Path.Combine(GetOrCreateDataPath("ModConfig"), filename);
        return File.Exists(f) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(f)) : default;
    }

    public void StoreModConfig<T>(T jsonSerializeableData, string filename)
    {
        var f = Path.Combine(GetOrCreateDataPath("ModConfig"), filename);
        File.WriteAllText(f, JsonConvert.SerializeObject(jsonSerializeableData, Formatting.Indented));
    }

    // ---- IModLoader ----
    public IEnumerable<ModSystem> Systems => SystemList;

    public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem
        => (T)SystemList.FirstOrDefault(s => withInheritance ? s is T : s.GetType() == typeof(T));

    // ---- IAssetManager ----
    public bool Exists(AssetLocation location) => Game.AssetFile(location) != null;

    public IAsset TryGet(AssetLocation location, bool loadAsset = true)
    {
        var f = Game.AssetFile(location);
        return f == null ? null : new HostAsset { Location = location.Clone(), Data = File.ReadAllBytes(f) };
    }

    // ---- IClassRegistryAPI ----
    public Entity CreateEntity(EntityProperties entityType)
    {
        var cls = entityType?.Class ?? "EntityAgent";
        if (!EntityClasses.TryGetValue(cls, out var t)) throw new Exception("Entity class not registered: " + cls);
        var e = (Entity)Activator.CreateInstance(t);
        e.Properties = entityType;   // the entity knows its type (code, behaviours) before it is spawned
        return e;
    }

    // ---- start ----

    /// <summary>StartPre, Start, blocks and items from the type files, AssetsLoaded, OnLoaded, AssetsFinalize.</summary>
    protected void StartMods()
    {
        HWorld = Side == EnumAppSide.Server ? new HostServerWorld(this) : new HostClientWorld(this);
        // Every mod system, the API's own included, gets this single Mod, whereas the game gives
        // each system the mod it was loaded from.
        var mod = new Mod { Info = new ModInfo { ModID = "lorrivel", Name = "LorriVel", Version = "1.0.0" }, Logger = Log };
        var all = new List<ModSystem>();
        // the game's own systems of the API stand-in come first, then the mods'
        foreach (var t in typeof(Block).Assembly.GetTypes().Where(t => typeof(ModSystem).IsAssignableFrom(t) && !t.IsAbstract).Concat(Game.ModSystemTypes()))
        {
            var ms = (ModSystem)Activator.CreateInstance(t);
            ms.Mod = mod;
            all.Add(ms);
        }
        foreach (var ms in all.OrderBy(s => s.ExecuteOrder()))
            if (ms.ShouldLoad(Side)) SystemList.Add(ms);
        foreach (var ms in SystemList) ms.StartPre(this);
        foreach (var ms in SystemList) ms.Start(this);
        CreateCollectibles();
        foreach (var ms in SystemList) ms.AssetsLoaded(this);
        foreach (var b in Blocks) b?.OnLoaded(this);
        foreach (var i in Items) i?.OnLoaded(this);
        foreach (var ms in SystemList) ms.AssetsFinalize(this);
    }

    void CreateCollectibles()
    {
        foreach (var tv in Game.BlockTypes)
        {
            var cls = tv.Json["class"]?.Value<string>() ?? "Block";
            if (!BlockClasses.TryGetValue(cls, out var t)) { Log.Warning("Block class {0} of {1} not registered; plain Block used", cls, tv.Full); t = typeof(Block); }
            var b = (Block)Activator.CreateInstance(t);
            b.BlockId = Blocks.Count;
            FillCollectible(b, tv);
            Blocks.Add(b);
            BlocksByCode[tv.Full] = b;
        }
        foreach (var tv in Game.ItemTypes)
        {
            var cls = tv.Json["class"]?.Value<string>() ?? "Item";
            if (!ItemClasses.TryGetValue(cls, out var t)) { Log.Warning("Item class {0} of {1} not registered; plain Item used", cls, tv.Full); t = typeof(Item); }
            var it = (Item)Activator.CreateInstance(t);
            it.ItemId = Items.Count;
            FillCollectible(it, tv);
            Items.Add(it);
            ItemsByCode[tv.Full] = it;
        }
        foreach (var tv in Game.EntityTypes)
            EntityTypesByCode[tv.Full] = TypeLoader.EntityProps(tv);
    }

    void FillCollectible(CollectibleObject c, TypeVariant tv) => TypeLoader.Fill(this, c, tv);

    public Block GetBlock(AssetLocation code) => code != null && BlocksByCode.TryGetValue(code.ToString(), out var b) ? b : null;
    public Item GetItem(AssetLocation code) => code != null && ItemsByCode.TryGetValue(code.ToString(), out var i) ? i : null;

    public CollectibleObject Collectible(string code)
    {
        var loc = new AssetLocation(code);
        return (CollectibleObject)GetBlock(loc) ?? GetItem(loc);
    }

    public virtual void Dispose()
    {
        foreach (var ms in SystemList) { try { ms.Dispose(); } catch (Exception e) { Log.Error("Dispose {0}: {1}", ms.GetType().Name, e.Message); } }
    }
}

public class HostAsset : IAsset
{
    public AssetLocation Location { get; set; }
    public byte[] Data { get; set; }
    public T ToObject<T>(JsonSerializerSettings settings = null) => JsonConvert.DeserializeObject<T>(System.Text.Encoding.UTF8.GetString(Data), settings);
    public BitmapExternal ToBitmap(ICoreClientAPI capi) => new BitmapExternal(Data);
}

public class Logger : ILogger
{
    readonly Game game;
    readonly string side;
    public Logger(Game game, string side) { this.game = game; this.side = side; }
    static string F(string format, object[] args) { try { return args == null || args.Length == 0 ? format : string.Format(format, args); } catch { return format; } }
    /// <summary>Every line logged on this side (notifications and audits are kept here, not printed).</summary>
    public readonly List<string> Lines = new();
    public void Notification(string format, params object[] args) => Lines.Add("notification: " + F(format, args));
    public void Warning(string format, params object[] args) { Lines.Add("warning: " + F(format, args)); game.Print($"log {side} warning: {F(format, args)}"); }
    public void Error(string format, params object[] args) { Lines.Add("error: " + F(format, args)); game.Print($"log {side} error: {F(format, args)}"); }
    /// <summary>
    /// Debug messages are dropped in this stub; the game's logger writes them to its debug log.
    /// </summary>
    public void Debug(string format, params object[] args) { }
    public void Audit(string format, params object[] args) => Lines.Add("audit: " + F(format, args));
}
