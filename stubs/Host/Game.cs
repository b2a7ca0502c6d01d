// Stand-in game (the host): one server side and one client side per joined player in one process.
// It loads the mod and its assets, starts every ModSystem as the game does, keeps the world, the
// players and the time, and runs the typed commands of DESIGN.md.
using System.Reflection;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace Host;

public partial class Game
{
    public readonly TextWriter Out;
    public readonly HashSet<string> Without = new(StringComparer.OrdinalIgnoreCase);
    public readonly string BaseDir;
    public readonly List<Assembly> ModAssemblies = new();
    public List<TypeVariant> BlockTypes, ItemTypes, EntityTypes;
    public readonly Dictionary<string, string> DomainDirs = new();
    public ServerSide Server;
    public readonly Dictionary<string, ClientSide> Clients = new();
    public readonly Dictionary<string, HostPlayerData> PlayerData = new();
    public readonly Calendar Calendar = new();
    public long ElapsedMs;
    public string Acting;
    public string SaveDir;
    string lastLine;

    public Game(TextWriter output, IEnumerable<string> without = null, string baseDir = null)
    {
        Out = output;
        if (without != null) foreach (var w in without) Without.Add(w);
        BaseDir = baseDir ?? AppContext.BaseDirectory;
        SaveDir = Path.Combine(Path.GetTempPath(), "lorrivel-host-" + Guid.NewGuid().ToString("N")[..8]);
    }

    /// <summary>Writes one line of output (repeats of the same line in a row are dropped).</summary>
    public void Print(string line)
    {
        if (line == lastLine && line.StartsWith("sound ")) return;
        lastLine = line;
        Out.WriteLine(line);
    }

    // ---- start ----

    public void Start()
    {
        HideLeftOutMods();
        LoadAssemblies();
        LoadAssets();
        EndPrevious();
        Server = new ServerSide(this);
        Server.Boot();
    }

    void LoadAssemblies()
    {
        ModAssemblies.Add(typeof(EvroRex.EvroRexSystem).Assembly);
        // one assembly holds both outside mods; it stays out only when both are left out
        var file = Path.Combine(BaseDir, "OtherMods.dll");
        if (File.Exists(file) && !(Without.Contains("nullcartography") && Without.Contains("vinconomy")))
            ModAssemblies.Add(Assembly.LoadFrom(file));
    }

    /// <summary>Mod systems of the loaded assemblies; an outside mod's systems only when it is not left out.</summary>
    public IEnumerable<Type> ModSystemTypes()
    {
        foreach (var asm in ModAssemblies)
            foreach (var t in asm.GetTypes())
            {
                if (!typeof(ModSystem).IsAssignableFrom(t) || t.IsAbstract) continue;
                var ns = t.Namespace ?? "";
                if (ns.StartsWith("NullCartography") && Without.Contains("nullcartography")) continue;
                if (ns.StartsWith("Commercially") && Without.Contains("vinconomy")) continue;
                yield return t;
            }
    }

    void LoadAssets()
    {
        // Host's own game domain first; the mod's domains after it.
        foreach (var root in new[] { Path.Combine(BaseDir, "hostassets"), Path.Combine(BaseDir, "assets") })
        {
            if (!Directory.Exists(root)) continue;
            foreach (var d in Directory.GetDirectories(root).OrderBy(x => x, StringComparer.Ordinal))
            {
                var domain = Path.GetFileName(d);
                // a left-out NullCartography keeps its chart item (charts of a world stay items):
                // only its code is gone, the records and the /ncchart commands
                if (domain == "vinconomy" && Without.Contains("vinconomy")) continue;
                DomainDirs[domain] = d;
            }
        }
        Lang.Clear();
        foreach (var (domain, dir) in DomainDirs)
        {
            var langDir = Path.Combine(dir, "lang");
            if (!Directory.Exists(langDir)) continue;
            foreach (var f in Directory.GetFiles(langDir, "*.json"))
            {
                var entries = AssetTypes.ReadJson(f).ToObject<Dictionary<string, string>>();
                Lang.Load(Path.GetFileNameWithoutExtension(f), domain, entries);
            }
        }
        BlockTypes = new(); ItemTypes = new(); EntityTypes = new();
        foreach (var (domain, dir) in DomainDirs)
        {
            BlockTypes.AddRange(AssetTypes.Load(dir, domain, "blocktypes"));
            ItemTypes.AddRange(AssetTypes.Load(dir, domain, "itemtypes"));
            EntityTypes.AddRange(AssetTypes.Load(dir, domain, "entities"));
        }
        // air is always block 0
        var air = BlockTypes.FindIndex(b => b.Full == "game:air");
        if (air > 0) { var a = BlockTypes[air]; BlockTypes.RemoveAt(air); BlockTypes.Insert(0, a); }
    }

    /// <summary>The file of an asset location (domain:path), or null.</summary>
    public string AssetFile(AssetLocation loc)
    {
        if (loc == null || !DomainDirs.TryGetValue(loc.Domain, out var dir)) return null;
        var f = Path.Combine(dir, loc.Path);
        return File.Exists(f) ? f : null;
    }

    // ---- players ----

    public HostPlayerData Data(string name)
    {
        if (!PlayerData.TryGetValue(name, out var d)) PlayerData[name] = d = new HostPlayerData { Name = name, Uid = name };
        return d;
    }

    public ServerPlayer ActingServer => Acting != null && Server.Players.TryGetValue(Acting, out var p) ? p : null;
    public ClientSide ActingClient => Acting != null && Clients.TryGetValue(Acting, out var c) ? c : null;

    public void Join(string name, bool admin, bool creative)
    {
        var d = Data(name);
        if (admin) d.Admin = true;
        if (creative) d.Creative = true;
        var sp = Server.Connect(d);
        var client = new ClientSide(this, d);
        Clients[name] = client;
        client.Boot();
        Acting = name;
        Server.NowPlaying(sp);
        Remount(sp, client);
        Server.SyncPlayer(sp);
        foreach (var c in Clients.Values) c.RefreshPlayers();
    }

    public void Leave(string name)
    {
        if (!Clients.TryGetValue(name, out var c)) return;
        // the connection goes first: what the closing client still sends reaches no server
        Clients.Remove(name);
        Server.Disconnect(name);
        foreach (var dlg in c.Gui.OpenedGuis.ToList()) dlg.TryClose();
        c.Dispose();
        foreach (var o in Clients.Values) o.RefreshPlayers();
        Acting = Clients.Keys.LastOrDefault();
    }

    // ---- time ----

    /// <summary>Runs both sides forward: tick listeners and callbacks, the calendar, then one render frame.</summary>
    public void RunTime(double seconds)
    {
        const int step = 50;
        long end = ElapsedMs + (long)(seconds * 1000);
        PerishPass();
        while (ElapsedMs < end)
        {
            long dt = Math.Min(step, end - ElapsedMs);
            ElapsedMs += dt;
            Calendar.Add((float)(dt / 1000.0 * Calendar.SpeedOfTime * Calendar.CalendarSpeedMul / 3600.0));
            Server.Events.Run(ElapsedMs);
            TickEntities(dt / 1000f);
            foreach (var c in Clients.Values.ToList()) c.Events.Run(ElapsedMs);
            Flush();
        }
        PerishPass();
        WatchWorkers();
        foreach (var c in Clients.Values.ToList()) c.RenderFrame(seconds > 0 ? (float)Math.Min(seconds, 1) : 0.016f);
        // what the frame started on worker threads ends, and its main-thread tasks run
        SettleWorkers();
        Server.Events.DrainMainThread();
        foreach (var c in Clients.Values.ToList()) c.Events.DrainMainThread();
        Flush();
    }

    /// <summary>Passes what is queued between the sides (dirty block entities, inventories, redraws).</summary>
    public void Flush()
    {
        for (int i = 0; i < 10; i++)
        {
            bool any = Server.FlushSync();
            any |= EntityWatch.Sync(this);
            foreach (var c in Clients.Values.ToList()) any |= c.FlushRedraw();
            if (!any) break;
        }
    }

    public static object ParseValue(string v)
    {
        if (int.TryParse(v, out var i)) return i;
        if (double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d)) return d;
        if (v == "true" || v == "false") return v == "true";
        return v;
    }

    /// <summary>Stores a value from ParseValue under its own type.</summary>
    public static void SetValue(ITreeAttribute tree, string key, object v)
    {
        if (v is int i) tree.SetInt(key, i);
        else if (v is double d) tree.SetDouble(key, d);
        else if (v is bool b) tree.SetBool(key, b);
        else tree.SetString(key, (string)v);
    }
}

/// <summary>What the server keeps of a player across joins.</summary>
public class HostPlayerData
{
    public string Name, Uid;
    public bool Admin, Creative;
    public HashSet<string> Privileges = new();
    public List<int> Groups = new();
}
