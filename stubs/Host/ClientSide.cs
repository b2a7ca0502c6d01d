// Stand-in game (the host): one player's client — its API, world mirror, open dialogs, hotkeys,
// renderers (registered and counted, not drawn), a plain box tesselator and a texture atlas that hands
// out positions and calls the bitmap makers.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Host;

public class ClientSide : SideApi, ICoreClientAPI, IGuiAPI, IInputAPI, IRenderAPI, ITesselatorAPI, ITesselatorManager, IFrustumCuller
{
    public readonly Network Net;
    public readonly HostPlayerData PData;
    public ClientPlayer Me;
    public readonly Dictionary<string, ClientPlayer> Players = new();
    public readonly HashSet<BlockPos> RedrawQueue = new();
    public readonly Dictionary<BlockPos, MeshCount> Meshes = new();
    public readonly Atlas BlockAtlas, ItemAtlas;
    public int Frames;

    public class MeshCount { public int Vertices, Indices, Meshes; public bool SkipDefault; public List<MeshData> Added; public override string ToString() => $"meshes {Meshes} vertices {Vertices} indices {Indices}{(SkipDefault ? " (own mesh only)" : "")}"; }

    public ClientSide(Game game, HostPlayerData data) : base(game, EnumAppSide.Client)
    {
        PData = data;
        Net = new Network(game, this);
        BlockAtlas = new Atlas(this);
        ItemAtlas = new Atlas(this);
    }

    public void Boot()
    {
        StartMods();
        Me = new ClientPlayer(this, PData);
        Me.Inv = new InvManager(Me, this);
        Players[PData.Name] = Me;
        HWorld.ClientPlayer = Me;
        // the world as the server has it: entities, blocks and their block entities
        foreach (var se in Game.Server.HWorld.Entities.Values.ToList()) HWorld.MirrorEntity(se);
        Me.EntityP = HWorld.Entities.Values.OfType<EntityPlayer>().FirstOrDefault(e => e.PlayerUID == PData.Uid);
        foreach (var (pos, id) in Game.Server.HWorld.BlockIds.ToList())
        {
            HWorld.BlockIds[pos] = id;
            var sbe = Game.Server.HWorld.GetBlockEntity(pos);
            var b = HWorld.GetBlock(id);
            if (sbe == null || b?.EntityClass == null) continue;
            var be = HWorld.CreateBlockEntity(b.EntityClass, pos, b);
            if (be == null) continue;
            HWorld.BlockEntities[pos] = be;
            HWorld.SyncFrom(be, sbe);
            be.Initialize(this);
            RedrawQueue.Add(pos);
        }
        foreach (var ms in SystemList) ms.StartClientSide(this);
        RefreshPlayers();
        Events.FireLevel(Me);
    }

    /// <summary>The other online players as this client sees them.</summary>
    public void RefreshPlayers()
    {
        foreach (var (name, sp) in Game.Server.Players)
        {
            if (Players.ContainsKey(name)) continue;
            var cp = new ClientPlayer(this, sp.Data);
            cp.EntityP = HWorld.Entities.Values.OfType<EntityPlayer>().FirstOrDefault(e => e.PlayerUID == sp.PlayerUID);
            Players[name] = cp;
        }
        foreach (var name in Players.Keys.ToList()) if (!Game.Server.Players.ContainsKey(name)) Players.Remove(name);
        Me.EntityP ??= HWorld.Entities.Values.OfType<EntityPlayer>().FirstOrDefault(e => e.PlayerUID == PData.Uid);
    }

    public InventoryBase FindInventory(string id)
    {
        foreach (var be in HWorld.BlockEntities.Values)
            if (be is BlockEntityContainer bc && bc.Inventory?.InventoryID == id) return bc.Inventory;
        return null;
    }

    // ---- ICoreClientAPI ----
    public override INetworkAPI Network => Net;
    IClientNetworkAPI ICoreClientAPI.Network => Net;
    IClientWorldAccessor ICoreClientAPI.World => (IClientWorldAccessor)HWorld;
    IClientEventAPI ICoreClientAPI.Event => Events;
    public ITesselatorAPI Tesselator => this;
    public ITesselatorManager TesselatorManager => this;
    public IBlockTextureAtlasAPI BlockTextureAtlas => BlockAtlas;
    public IItemTextureAtlasAPI ItemTextureAtlas => ItemAtlas;
    public IRenderAPI Render => this;
    public IGuiAPI Gui => this;
    public IInputAPI Input => this;
    /// <summary>
    /// Always false in this stub; in the game it turns true while a single-player world is paused.
    /// </summary>
    public bool IsGamePaused => false;
    public long ElapsedMilliseconds => Game.ElapsedMs;
    public void TriggerIngameError(object sender, string errorCode, string text) => Game.Chat(PData.Name, "error: " + text);
    public void ShowChatMessage(string message) => Game.Chat(PData.Name, message);
    public void SendChatMessage(string message) => Game.TypedCommand(PData.Name, message);

    // ---- IGuiAPI ----
    public List<GuiDialog> OpenedGuis { get; } = new();
    public List<GuiDialog> LoadedGuis { get; } = new();
    public IconUtil Icons { get; } = new IconUtil();
    public void RegisterDialog(params GuiDialog[] dialogs) { foreach (var d in dialogs) if (!LoadedGuis.Contains(d)) LoadedGuis.Add(d); }
    public void DialogOpened(GuiDialog dialog) { if (!OpenedGuis.Contains(dialog)) OpenedGuis.Insert(0, dialog); RegisterDialog(dialog); }
    public void DialogClosed(GuiDialog dialog) => OpenedGuis.Remove(dialog);
    public void RequestFocus(GuiDialog dialog) { if (OpenedGuis.Remove(dialog)) OpenedGuis.Insert(0, dialog); }
    public void PlaySound(AssetLocation soundLocation, bool randomizePitch = false, float volume = 1) => Game.Print("sound " + soundLocation + " (gui)");
    public void PlaySound(string soundName, bool randomizePitch = false, float volume = 1) => PlaySound(new AssetLocation("game", "sounds/" + soundName), randomizePitch, volume);

    // ---- IInputAPI ----
    public bool[] KeyboardKeyState { get; } = new bool[512];
    public Dictionary<string, HotKey> HotKeys { get; } = new();
    public void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false)
        => HotKeys[hotkeyCode] = new HotKey { Code = hotkeyCode, Name = name, KeyCombinationType = type, CurrentMapping = new KeyCombination { KeyCode = (int)key, Alt = altPressed, Ctrl = ctrlPressed, Shift = shiftPressed } };
    /// <summary>
    /// Same as RegisterHotKey here; the game lets a hotkey registered this way handle its key ahead
    /// of the others.
    /// </summary>
    public void RegisterHotKeyFirst(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false)
        => RegisterHotKey(hotkeyCode, name, key, type, altPressed, ctrlPressed, shiftPressed);
    public void SetHotKeyHandler(string hotkeyCode, Func<KeyCombination, bool> handler)
    {
        if (!HotKeys.TryGetValue(hotkeyCode, out var hk)) HotKeys[hotkeyCode] = hk = new HotKey { Code = hotkeyCode };
        hk.Handler = handler;
    }
    public HotKey GetHotKeyByCode(string toggleKeyCombinationCode) => toggleKeyCombinationCode == null ? null : HotKeys.GetValueOrDefault(toggleKeyCombinationCode);

    // ---- IRenderAPI (nothing is drawn) ----
    public int FrameWidth => 1920;
    /// <summary>
    /// Both frame sizes are fixed here at 1920 by 1080; the game reports the current window size.
    /// </summary>
    public int FrameHeight => 1080;
    public double[] CameraMatrixOrigin { get; } = Mat4Identity();
    public float[] CameraMatrixOriginf { get; } = Mat4Identity().Select(d => (float)d).ToArray();
    public float[] CurrentProjectionMatrix { get; } = Mat4Identity().Select(d => (float)d).ToArray();
    public IFrustumCuller DefaultFrustumCuller => this;
    /// <summary>
    /// Always true here, so no mesh is ever culled; the game tests the sphere against the camera
    /// frustum.
    /// </summary>
    public bool SphereInFrustum(double x, double y, double z, double radius) => true;
    static double[] Mat4Identity() => new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
    /// <summary>
    /// No mesh reaches the GPU: the reference keeps none of the data, while the game uploads the
    /// vertices and returns a handle to them.
    /// </summary>
    public MeshRef UploadMesh(MeshData data) => new HostMeshRef(data);
    public MultiTextureMeshRef UploadMultiTextureMesh(MeshData data) => new MultiTextureMeshRef(new MeshRef[] { new HostMeshRef(data) }, new[] { 0 });
    /// <summary>The textures each renderer drew (the shader's Tex2D at each mesh) in the last frame; uploads per texture id.</summary>
    public readonly Dictionary<IRenderer, List<int>> Drawn = new();
    public readonly Dictionary<int, int> Uploads = new();
    IRenderer rendering;
    Shader lastShader;
    /// <summary>
    /// Draws nothing: it only records the Tex2D of the last shader from PreparedStandardShader for
    /// the renderer now running in RenderFrame, and records nothing if no standard shader was
    /// prepared for that renderer.
    /// </summary>
    public void RenderMesh(MeshRef meshRef) { if (rendering != null && lastShader != null) Drawn[rendering].Add(lastShader.Tex2D); }
    public void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName, int textureNumber = 0) { }
    public IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ, Vec4f colorMul = null) => lastShader = new Shader();
    public void GlDisableCullFace() { }
    public void GlEnableCullFace() { }
    public void GlToggleBlend(bool blend, EnumBlendMode blendMode = EnumBlendMode.Standard) { }
    /// <summary>
    /// The pixels are ignored: on first use the texture gets an id from the block atlas counter,
    /// and each call only counts an upload, while the game copies the pixels to the GPU.
    /// </summary>
    public void LoadOrUpdateTextureFromRgba(int[] rgbaPixels, bool linearMag, int clampMode, ref LoadedTexture intoTexture)
    {
        intoTexture ??= new LoadedTexture(this);
        if (intoTexture.TextureId == 0) intoTexture.TextureId = ++BlockAtlas.NextTextureId;
        Uploads[intoTexture.TextureId] = Uploads.GetValueOrDefault(intoTexture.TextureId) + 1;
    }
    readonly Dictionary<string, int> textures = new();
    public int GetOrLoadTexture(AssetLocation name) => textures.TryGetValue(name.ToString(), out var id) ? id : textures[name.ToString()] = ++BlockAtlas.NextTextureId;
    /// <summary>
    /// Renders no item: a blank size-by-size bitmap takes an atlas position, and onComplete runs at
    /// once with its id, whereas the game draws the item's image into the atlas.
    /// </summary>
    public bool RenderItemStackToAtlas(ItemStack stack, ITextureAtlasAPI atlas, int size, Action<int> onComplete, int color = -1, float sepiaLevel = 0, float scale = 1)
    {
        atlas.InsertTexture(new BakedBitmap { Width = size, Height = size, TexturePixels = new int[size * size] }, out int id, out _);
        onComplete?.Invoke(id);
        return true;
    }

    class HostMeshRef : MeshRef { public HostMeshRef(MeshData d) { } }

    class Shader : IStandardShaderProgram
    {
        public float[] ModelMatrix { get; set; }
        public float[] ViewMatrix { get; set; }
        public float[] ProjectionMatrix { get; set; }
        public int Tex2D { get; set; }
        public int NormalShaded { get; set; }
        public float ExtraGodray { get; set; }
        public float SsaoAttn { get; set; }
        public float AlphaTest { get; set; }
        public float OverlayOpacity { get; set; }
        public Vec4f RgbaLightIn { get; set; }
        public Vec4f RgbaTint { get; set; }
        public void Stop() { }
    }

    // ---- ITesselatorAPI: a plain box per shape element ----
    public void TesselateBlock(Block block, out MeshData modeldata)
    {
        // Unlike the game's tesselator, the mesh is one plain box per shape element, or a full
        // cube when no shape loads, with no element rotations or textures applied.
        var shape = block.Shape?.Base == null ? null : Shape.TryGet(this, ShapePath(block.Shape.Base));
        modeldata = Boxes.OfShape(shape);
    }
    public void TesselateItem(Item item, out MeshData modeldata) => TesselateItem(item, out modeldata, null);
    public void TesselateItem(Item item, out MeshData modeldata, ITexPositionSource texSource)
    {
        var shape = item.Shape?.Base == null ? null : Shape.TryGet(this, ShapePath(item.Shape.Base));
        modeldata = Boxes.OfShape(shape);
    }
    public void TesselateShape(CollectibleObject collectible, Shape shape, out MeshData modeldata, Vec3f meshRotationDeg = null, int? quantityElements = null, string[] selectiveElements = null)
        => modeldata = Boxes.OfShape(shape, selectiveElements);
    public void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vec3f meshRotationDeg = null, int generalGlowLevel = 0, byte climateColorMapId = 0, byte seasonColorMapId = 0, int? quantityElements = null, string[] selectiveElements = null)
    {
        // The source is read only so that each of the shape's textures gets an atlas position; the
        // mesh keeps corner UVs of 0 and 1, where the game maps UVs into the atlas.
        if (texSource != null && shapeBase?.Textures != null) foreach (var k in shapeBase.Textures.Keys) _ = texSource[k];
        modeldata = Boxes.OfShape(shapeBase, selectiveElements);
    }
    public void TesselateShape(TesselationMetaData meta, Shape shapeBase, out MeshData modeldata)
        => modeldata = Boxes.OfShape(shapeBase, meta?.SelectiveElements);
    public ITexPositionSource GetTextureSource(Block block, int altTextureNumber = 0, bool returnNullWhenMissing = false) => new TexSource(BlockAtlas, block.Textures);
    public ITexPositionSource GetTextureSource(Item item, bool returnNullWhenMissing = false) => new TexSource(ItemAtlas, item.Textures);
    public MeshData GetDefaultBlockMesh(Block block) { TesselateBlock(block, out var m); return m; }

    static AssetLocation ShapePath(AssetLocation b)
    {
        var p = b.Path.StartsWith("shapes/") ? b.Path : "shapes/" + b.Path;
        return new AssetLocation(b.Domain, p.EndsWith(".json") ? p : p + ".json");
    }

    class TexSource : ITexPositionSource
    {
        readonly Atlas atlas;
        readonly Dictionary<string, CompositeTexture> textures;
        public TexSource(Atlas atlas, Dictionary<string, CompositeTexture> textures) { this.atlas = atlas; this.textures = textures; }
        public Size2i AtlasSize => atlas.Size;
        public TextureAtlasPosition this[string textureCode]
        {
            get
            {
                CompositeTexture ct = null;
                if (textures != null && !textures.TryGetValue(textureCode, out ct)) textures.TryGetValue("all", out ct);
                if (ct?.Base == null) return atlas.UnknownTexturePosition;
                atlas.GetOrInsertTexture(ct.Base, out _, out var pos);
                return pos;
            }
        }
    }

    // ---- frames and redraws ----

    public void Redraw(BlockPos pos) => RedrawQueue.Add(pos.Copy());

    /// <summary>Tesselates the queued block entities as the chunk tesselator would; returns true if any.</summary>
    public bool FlushRedraw()
    {
        if (RedrawQueue.Count == 0) return false;
        var list = RedrawQueue.ToList();
        RedrawQueue.Clear();
        foreach (var pos in list) Tesselate(pos);
        return false;
    }

    public MeshCount Tesselate(BlockPos pos)
    {
        var pool = new MeshPool();
        var be = HWorld.GetBlockEntity(pos);
        bool skip = false;
        try { skip = be?.OnTesselation(pool, this) ?? false; }
        catch (Exception e) { Game.Print($"log client error: tesselation at {pos}: {e.GetType().Name}: {e.Message}"); }
        var mc = new MeshCount { Meshes = pool.Count, Vertices = pool.Vertices, Indices = pool.Indices, SkipDefault = skip, Added = pool.Added };
        Meshes[pos.Copy()] = mc;
        return mc;
    }

    class MeshPool : ITerrainMeshPool
    {
        public int Count, Vertices, Indices;
        public List<MeshData> Added = new();
        public void AddMeshData(MeshData data, int lodLevel = 1) { if (data == null) return; Added.Add(data); Count++; Vertices += data.VerticesCount; Indices += data.IndicesCount; }
        public void AddMeshData(MeshData data, float[] tfMatrix, int lodLevel = 1) => AddMeshData(data, lodLevel);
        public void AddMeshData(MeshData data, ColorMapData colorMapData, int lodLevel = 1) => AddMeshData(data, lodLevel);
    }

    /// <summary>One render frame: open dialogs and every registered renderer.</summary>
    public void RenderFrame(float dt)
    {
        Frames++;
        foreach (var d in OpenedGuis.ToList())
        {
            try { d.OnRenderGUI(dt); }
            catch (Exception e) { Game.Print($"log client error: dialog {d.DialogCode}: {e.GetType().Name}: {e.Message}"); }
        }
        foreach (var (r, stage) in Events.Renderers.ToList())
        {
            rendering = r; Drawn[r] = new List<int>(); lastShader = null;
            try { r.OnRenderFrame(dt, stage); }
            catch (Exception e) { Game.Print($"log client error: renderer {r.GetType().Name}: {e.GetType().Name}: {e.Message}"); }
        }
    }
}

/// <summary>Hands out atlas positions (a 32×32 grid on a 4096 atlas) and calls the bitmap makers.</summary>
public class Atlas : IBlockTextureAtlasAPI, IItemTextureAtlasAPI
{
    readonly ClientSide side;
    readonly Dictionary<string, int> byPath = new();
    readonly List<TextureAtlasPosition> positions = new();
    public int NextTextureId = 100;
    public Atlas(ClientSide side)
    {
        this.side = side;
        UnknownTexturePosition = Make();
    }

    /// <summary>
    /// Positions come from a fixed grid of 1/32-wide cells in index order, all in atlas texture 1,
    /// not packed by size as in the game; i = 33 covers 1/32 to 2/32 on both axes, and from i =
    /// 1024 the grid starts over.
    /// </summary>
    TextureAtlasPosition Make()
    {
        int i = positions.Count;
        float s = 1f / 32;
        var p = new TextureAtlasPosition { atlasTextureId = 1, x1 = (i % 32) * s, y1 = (i / 32 % 32) * s, x2 = (i % 32 + 1) * s, y2 = (i / 32 % 32 + 1) * s };
        positions.Add(p);
        return p;
    }

    public TextureAtlasPosition[] Positions => positions.ToArray();
    public List<LoadedTexture> AtlasTextures { get; } = new();
    public TextureAtlasPosition this[AssetLocation textureLocation] => textureLocation != null && byPath.TryGetValue(textureLocation.ToString(), out var i) ? positions[i] : null;
    public TextureAtlasPosition UnknownTexturePosition { get; }
    public Size2i Size { get; } = new Size2i(4096, 4096);

    public bool GetOrInsertTexture(AssetLocation path, out int textureSubId, out TextureAtlasPosition texPos, Func<IBitmap> onCreate = null, float alphaTest = 0)
    {
        var key = path.ToString();
        if (byPath.TryGetValue(key, out textureSubId)) { texPos = positions[textureSubId]; return true; }
        // onCreate runs but its bitmap is not kept, and the call always reports success; the game
        // bakes the bitmap's pixels into the atlas at the returned position.
        var bmp = onCreate?.Invoke();
        texPos = Make();
        textureSubId = positions.Count - 1;
        byPath[key] = textureSubId;
        return true;
    }

    public bool GetOrInsertTexture(CompositeTexture ct, out int textureSubId, out TextureAtlasPosition texPos, float alphaTest = 0)
        => GetOrInsertTexture(ct.Base, out textureSubId, out texPos, null, alphaTest);

    public bool InsertTexture(IBitmap bmp, out int textureSubId, out TextureAtlasPosition texPos, float alphaTest = 0)
    {
        texPos = Make();
        textureSubId = positions.Count - 1;
        return true;
    }

    public BitmapRef LoadCompositeBitmap(AssetLocationAndSource path)
    {
        var a = side.Assets.TryGet(path);
        return a != null ? a.ToBitmap(side) : new BitmapExternal(new SkiaSharp.SKBitmap(16, 16));
    }
}

/// <summary>A plain mesh: one box (6 quads) per shape element, children included.</summary>
public static class Boxes
{
    public static MeshData OfShape(Shape shape, string[] only = null)
    {
        var m = new MeshData(24, 36);
        if (shape?.Elements == null) { Box(m, new double[] { 0, 0, 0 }, new double[] { 16, 16, 16 }); return m; }
        foreach (var e in shape.Elements) Add(m, e, only);
        return m;
    }

    static void Add(MeshData m, ShapeElement e, string[] only)
    {
        bool take = only == null || only.Any(o => o == e.Name || (o.EndsWith("/*") && o[..^2] == e.Name));
        if (take && e.From != null && e.To != null) Box(m, e.From, e.To, e.Faces);
        if (e.Children != null) foreach (var c in e.Children) Add(m, c, take && only != null ? null : only);
    }

    static readonly int[][] Faces =
    {
        new[] { 1, 0, 2, 3 }, new[] { 5, 1, 3, 7 }, new[] { 4, 5, 7, 6 }, new[] { 0, 4, 6, 2 }, new[] { 2, 3, 7, 6 }, new[] { 0, 1, 5, 4 },
    };

    static void Box(MeshData m, double[] from, double[] to, Dictionary<string, ShapeElementFace> only = null)
    {
        var c = new float[8][];
        for (int i = 0; i < 8; i++)
            c[i] = new[] { (float)((i & 1) != 0 ? to[0] : from[0]) / 16f, (float)((i & 2) != 0 ? to[1] : from[1]) / 16f, (float)((i & 4) != 0 ? to[2] : from[2]) / 16f };
        for (int f = 0; f < 6; f++)
        {
            if (only != null && !only.ContainsKey(BlockFacing.ALLFACES[f].Code)) continue;
            int b = m.VerticesCount;
            var face = Faces[f];
            for (int k = 0; k < 4; k++) m.AddVertexWithFlags(c[face[k]][0], c[face[k]][1], c[face[k]][2], k == 1 || k == 2 ? 1 : 0, k >= 2 ? 1 : 0, -1, VertexFlags.PackNormal(BlockFacing.ALLFACES[f].Normalf));
            m.AddIndex(b); m.AddIndex(b + 1); m.AddIndex(b + 2); m.AddIndex(b); m.AddIndex(b + 2); m.AddIndex(b + 3);
            m.AddXyzFace((byte)(f + 1));
            m.AddRenderPass(0);
        }
    }
}
