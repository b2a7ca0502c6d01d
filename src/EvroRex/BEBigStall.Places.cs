/*
 * Builds and manages a multi-cell market stall. On the client it caches a frame mesh, dresses reed
 * mannequin bodies and armor-stand shapes with the gear in their display places, and adds scales
 * over buyer tables. On both sides it decides which place may hold an item, and moves an item to
 * the matching slot of the same mannequin, stand or rack bar. A mannequin or stand is a run of
 * places keyed by the index of its slot-zero place. RebuildMeshes compares text keys so the frame
 * and dressed meshes are rebuilt only when their inputs change. A non-owner looking at a buyer
 * table sells the held stack into a matching order or opens the buy view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using EvroRex;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.API.Server;

namespace EvroRex;

public partial class BEBigStall : BEStall, IStallMulti
{
    public override string SlotHint(int at)
    {
        // The mannequin slot is checked before the stand slot, and each hint is a lang key ending
        // in the slot number.
        int mann = MannSlot(at);
        if (mann >= 0) return Lang.Get("evrorex:slot-mann-" + mann);
        int stand = StandSlot(at);
        if (stand >= 0) return Lang.Get("evrorex:slot-stand-" + stand);
        return base.SlotHint(at);
    }

    protected override float QuarterOf(int i)
    {
        // Indices out of range fall through to the 0.5 result, the same as any module other than
        // "side-yard".
        if (i < 0 || i >= placeModule.Count || placeModule[i] != "side-yard") return 0.5f;
        return 1f;
    }

    /// <summary>
    /// Falls back to oak when there is no layout or the layout names no wood.
    /// </summary>
    protected override string WoodCode => Layout?.Wood ?? "oak";

    /*-------- šarvų stovai --------*/
    private static Dictionary<string, StepParentElementTo> StandParent(int slot)
    {
        var parents = new Dictionary<string, StepParentElementTo>();
        // Slots 0, 1 and 2 hang the gear root on the head, upper body and legs; any other slot
        // value hangs it on the left hand and also reparents the oar storage and right lower arm
        // elements.
        switch (slot)
        {
            case 0:
                parents[""] = new StepParentElementTo { ElementName = "Head" };
                break;
            case 1:
                parents[""] = new StepParentElementTo { ElementName = "ASUpperBody" };
                break;
            case 2:
                parents[""] = new StepParentElementTo { ElementName = "Legs" };
                break;
            default:
                parents[""] = new StepParentElementTo { ElementName = "LeftHandAP" };
                parents["OarStorage"] = new StepParentElementTo { ElementName = "LowerArmL_R_Oar" };
                parents["LowerArmR"] = new StepParentElementTo { ElementName = "LowerArmL" };
                break;
        }
        return parents;
    }

    private int StandSlot(int at)
    {
        float[] prm = ParamsAt(at);
        // A place is a stand place only when its params have at least seven entries and the fourth
        // is 8; the sixth is then the slot, so {…, 8, …, 2, 0.1} gives slot 2.
        if (prm == null || prm.Length <= 6 || (int)prm[3] != 8) return -1;
        return (int)prm[5];
    }

    internal static int StandSlotOf(ItemStack st)
    {
        string cat = null;
        // Category lookup exceptions are swallowed, so such an item counts as having no stand
        // slot.
        try
        {
            cat = IAttachableToEntity.FromCollectible(st.Collectible)?.GetCategoryCode(st);
        }
        catch (Exception)
        {
        }
        if (cat == null) return -1;
        // The first StandCats row holding the category wins, so a category listed in two rows maps
        // to the lower slot.
        for (int i = 0; i < StandCats.Length; i++)
            if (Array.IndexOf(StandCats[i], cat) >= 0) return i;
        return -1;
    }

    private string StandKey(int i)
    {
        // Walks back while the slot is above zero, stopping on a slot-zero place, a non-stand
        // place or index 0; places 4, 5 and 6 with slots 0, 1 and 2 all get key "4", which relies
        // on each stand's places being contiguous.
        int k = i;
        while (k > 0 && StandSlot(k) > 0) k--;
        return k.ToString();
    }

    private void BuildStands(ICoreClientAPI capi)
    {
        // Cleared first so an unbuilt stall, or one with no stands or no armor stand asset, draws
        // no stands.
        standMesh = null;
        if (!Built) return;
        var groups = new Dictionary<string, List<int>>();
        for (int i = 0; i < Places; i++)
        {
            if (StandSlot(i) < 0) continue;
            string key = StandKey(i);
            if (!groups.TryGetValue(key, out var list)) groups[key] = list = new List<int>();
            list.Add(i);
        }
        IAsset asset = capi.Assets.TryGet(new AssetLocation("game:shapes/entity/nonliving/armorstand.json"), true);
        if (groups.Count == 0 || asset == null) return;

        foreach (var group in groups.Values)
        {
            try
            {
                // The group's first place positions the whole stand, and its seventh param, when
                // present, is the height.
                int first = group[0];
                Vec3f at = PlaceAt(first);
                float[] prm = ParamsAt(first);
                float y = prm.Length > 6 ? prm[6] : 0f;
                // A fresh shape per group keeps gear added for one stand out of the next.
                Shape shape = asset.ToObject<Shape>();
                var textures = new Dictionary<string, CompositeTexture>();
                // Passed by ref so each attached item can add elements to hide in the tesselation.
                string[] ignore = new string[0];
                foreach (int p in group)
                {
                    ItemStack st = this.Goods[p];
                    int slot = StandSlot(p);
                    if (st?.Collectible == null || slot < 0) continue;
                    var att = IAttachableToEntity.FromCollectible(st.Collectible);
                    if (att != null)
                        EntityBehaviorContainer.addGearToShape(capi, null, capi.BlockTextureAtlas, shape, st, att,
                            StandSlotCode[slot], "lhstall-armorstand", ref ignore, textures, StandParent(slot));
                }
                capi.Tesselator.TesselateShape(new TesselationMetaData { TexSource = new StandTex(capi, textures, shape), IgnoreElements = ignore }, shape, out MeshData mesh);
                if (mesh == null) continue;
                for (int k = 0; k < mesh.RenderPassCount; k++)
                    mesh.RenderPassesAndExtraBits[k] = (short)EnumChunkRenderPass.BlendNoCull;
                // Moves the model centre to the place, turns it by the stall rotation plus 90°
                // plus the place's own turn, and pivots around the block centre.
                mesh.MatrixTransform(new Matrixf().Translate(at.X, y, at.Z).RotateYDeg(Rot + 90f + TurnOf(first)).Translate(-0.5f, 0f, -0.5f).Values);
                if (standMesh == null) standMesh = mesh;
                else standMesh.AddMeshData(mesh);
            }
            catch (Exception e)
            {
                // A failing group is logged and skipped; the other stands still go into standMesh.
                capi.Logger.Warning("[evrorex] лавка {0}: стойка для брони: {1}", Pos, e.Message);
            }
        }
    }

    public override bool AcceptsAt(int at, ItemStack st)
    {
        int stand = StandSlot(at);
        // Stand places take only gear whose stand slot equals the place's, and never Long goods.
        if (stand >= 0)
            return StandSlotOf(st) == stand && (StallGoods.Of(Api.World, st) & global::EvroRex.Goods.Long) == 0;
        int mann = MannSlot(at);
        if (mann >= 0)
            return (StallGoods.Of(Api.World, st) & (global::EvroRex.Goods.Clothes | global::EvroRex.Goods.Armor)) != 0
                && SlotOfCategory(CategoryOf(st)) == mann;
        if (!base.AcceptsAt(at, st)) return false;
        // Places on no bar need only the base check; on a bar, another occupied place blocks the
        // item when either place is a shield rack or either item hangs big.
        int bar = BarOf(at);
        if (bar < 0) return true;
        // Bounded by both Places and Goods length so a short goods array cannot overrun.
        for (int i = 0; i < Places && i < this.Goods.Length; i++)
        {
            if (i == at || BarOf(i) != bar || this.Goods[i] == null) continue;
            if (ModuleOf(at) == "rack-shield" || ModuleOf(i) == "rack-shield" || BigHang(st) || BigHang(this.Goods[i]))
                return false;
        }
        return true;
    }

    public override int TierOf(int at)
    {
        string module = ModuleOfRaw(at);
        // Only rack and shield-rack places have a tier, which is their bar index.
        if (module != "rack" && module != "rack-shield") return -1;
        return BarOf(at);
    }

    public override bool IsTierShield(int at) => ModuleOfRaw(at) == "rack-shield";

    protected override int Redirect(int at, ItemStack st)
    {
        // A shield put on a plain rack goes to the shield-rack place on the same bar, or stays put
        // if the bar has none.
        if (ModuleOfRaw(at) == "rack" && (StallGoods.Of(Api.World, st) & global::EvroRex.Goods.Shield) != 0)
        {
            int bar = BarOf(at);
            for (int i = 0; i < Places; i++)
                if (BarOf(i) == bar && ModuleOfRaw(i) == "rack-shield") return i;
            return at;
        }
        if (StandSlot(at) >= 0)
        {
            // Gear with no stand slot stays at the chosen place, where AcceptsAt then refuses it
            // unless the slots match.
            int slot = StandSlotOf(st);
            if (slot < 0) return at;
            string key = StandKey(at);
            // Searches only places with the same stand key, so a helmet clicked onto one stand's
            // body goes to that stand's head place.
            for (int i = 0; i < Places; i++)
                if (StandSlot(i) == slot && StandKey(i) == key) return i;
            return at;
        }
        if (MannSlot(at) < 0) return at;
        // Mannequin redirection works like stands, using the category slot and the mannequin key.
        int want = SlotOfCategory(CategoryOf(st));
        if (want < 0) return at;
        string mannKey = MannKey(at);
        for (int i = 0; i < Places; i++)
            if (MannSlot(i) == want && MannKey(i) == mannKey) return i;
        return at;
    }

    /*-------- manekenai --------*/
    private void BuildMannequins(ICoreClientAPI capi)
    {
        mannMesh = null;
        if (!Built) return;
        var groups = new Dictionary<string, List<int>>();
        for (int i = 0; i < Places; i++)
        {
            if (MannSlot(i) < 0) continue;
            string key = MannKey(i);
            if (!groups.TryGetValue(key, out var list)) groups[key] = list = new List<int>();
            list.Add(i);
        }
        if (groups.Count == 0) return;
        // A missing mannequin block leaves body null; the clothes are still drawn.
        Block mannequin = capi.World.GetBlock(new AssetLocation("game:mannequin-reed-complete"));
        MeshData body = mannequin == null ? null : capi.TesselatorManager.GetDefaultBlockMesh(mannequin);

        foreach (var group in groups.Values)
        {
            try
            {
                int first = group[0];
                // The slot-zero place anchors the mannequin; with contiguous groups that is the
                // first place anyway.
                foreach (int p in group)
                    if (MannSlot(p) == 0) first = p;
                Vec3f at = PlaceAt(first);
                float[] prm = ParamsAt(first);
                float y = prm.Length > 6 ? prm[6] : 0f;
                // One matrix serves body and clothes so both line up.
                float[] mat = new Matrixf().Translate(at.X, y, at.Z).RotateYDeg(Rot + 90f + TurnOf(first)).Translate(-0.5f, 0f, -0.5f).Values;
                if (body != null)
                {
                    // Cloned so the shared default block mesh is left unchanged.
                    MeshData copy = body.Clone();
                    copy.MatrixTransform(mat);
                    AddMannMesh(copy);
                }
                MeshData dress = Dress(capi, group);
                if (dress != null)
                {
                    dress.MatrixTransform(mat);
                    AddMannMesh(dress);
                }
            }
            catch (Exception e)
            {
                capi.Logger.Warning("[evrorex] лавка {0}: манекен: {1}", Pos, e.Message);
            }
        }
    }

    private string MannKey(int i)
    {
        int k = i;
        while (k > 0 && MannSlot(k) > 0) k--;
        return k.ToString();
    }

    /// <summary>
    /// Dresses a faceless humanoid shape with every attachable item in the group, using the default
    /// slot code and no reparenting, unlike the stands.
    /// </summary>
    private MeshData Dress(ICoreClientAPI capi, List<int> places)
    {
        IAsset asset = capi.Assets.TryGet(new AssetLocation("game:shapes/entity/humanoid/seraph-faceless.json"), true);
        if (asset == null) return null;
        Shape shape = asset.ToObject<Shape>();
        var textures = new Dictionary<string, CompositeTexture>();
        string[] ignore = new string[0];
        int worn = 0;
        foreach (int p in places)
        {
            ItemStack st = this.Goods[p];
            if (st?.Collectible == null) continue;
            var att = IAttachableToEntity.FromCollectible(st.Collectible);
            if (att == null || !att.IsAttachable(null, st)) continue;
            EntityBehaviorContainer.addGearToShape(capi, null, capi.BlockTextureAtlas, shape, st, att,
                "default", "lhstall-mannequin", ref ignore, textures, null);
            worn++;
        }
        // Returns null rather than a bare body shape when nothing attachable is on the mannequin.
        if (worn == 0) return null;
        capi.Tesselator.TesselateShape(new TesselationMetaData { TexSource = new DressTex(capi, textures), IgnoreElements = ignore }, shape, out MeshData mesh);
        if (mesh == null) return null;
        for (int k = 0; k < mesh.RenderPassCount; k++)
            mesh.RenderPassesAndExtraBits[k] = (short)EnumChunkRenderPass.BlendNoCull;
        // Lifts the clothes by 1/32 block above the reed body.
        mesh.Translate(0f, 0.03125f, 0f);
        return mesh;
    }

    /*-------- pirkėjo stalai --------*/
    private IEnumerable<(int cell, float x0, float x1)> BuyerCells()
    {
        for (int c = 0; c < Layout.Width; c++)
        {
            if (Layout.Cells[c] == "buyer" && SlotBuilt("f" + c))
            {
                // BuyerRng gives the table's span within the cell in sixteenths; for cell 2 with
                // {2, 14} this yields 2.125 to 2.875.
                float[] rng = BuyerRng[Layout.CellVar(c)];
                yield return (c, c + rng[0] / 16f, c + rng[1] / 16f);
            }
        }
    }

    public bool HasBuyerTable
    {
        get
        {
            // Stops at the first buyer cell found.
            foreach (var _ in BuyerCells()) return true;
            return false;
        }
    }

    private bool BuyerAt(int c)
        => c >= 0 && c < Layout.Width && Layout.Cells[c] == "buyer" && SlotBuilt("f" + c);

    private string BuyerJoin(int c)
    {
        // Out-of-range or unbuilt neighbours count as "n", the same as any cell that is neither
        // buyer nor counter.
        if (c < 0 || c >= Layout.Width || !SlotBuilt("f" + c)) return "n";
        if (Layout.Cells[c] == "buyer") return "b";
        if (Layout.Cells[c] == "counter") return "c";
        return "n";
    }

    private IEnumerable<(float x0, float x1, int mid)> BuyerRuns()
    {
        // Merges adjacent built buyer cells into runs; mid is the centre cell, rounded down.
        for (int a = 0; a < Layout.Width; a++)
        {
            if (!BuyerAt(a)) continue;
            int e = a;
            while (BuyerAt(e + 1)) e++;
            float x0 = a + BuyerRng[Layout.CellVar(a)][0] / 16f;
            float x1 = e + BuyerRng[Layout.CellVar(e)][1] / 16f;
            // A counter beside the run stretches that end to the full cell edge so table and
            // counter meet; buyer cells 1–3 with a counter at 4 give x1 = 4 and mid = 2.
            if (BuyerJoin(a - 1) == "c") x0 = a;
            if (BuyerJoin(e + 1) == "c") x1 = e + 1;
            yield return (x0, x1, (a + e) / 2);
            // Skips to the run's end; the loop increment then moves past it.
            a = e;
        }
    }

    protected override List<BEStall.OrderRun> OrderRuns()
    {
        if (!Built) return null;
        var runs = new List<BEStall.OrderRun>();
        foreach (var (x0, x1, mid) in BuyerRuns())
        {
            // The run's decor comes from its middle cell variant; its third value sets the depth
            // scale, defaulting to 2.35, plus 0.11.
            DecorOf().TryGetValue("buyer-" + Layout.CellVar(mid), out float[] decor);
            runs.Add(new BEStall.OrderRun
            {
                X0 = x0 + 0.03f,
                X1 = x1 - 0.03f,
                Y = 0.8625f,
                ZFront = 2.7424998f,
                ZBack = 2.1f,
                ScaleX = float.NaN,
                ScaleZ = (decor != null && decor.Length >= 3 ? decor[2] : 2.35f) + 0.11f
            });
        }
        return runs;
    }

    protected override bool OrdersLying => true;

    protected override float[][] OrderSpots(int n)
    {
        var spots = new List<float[]>();
        if (Built)
        {
            // Two spots per buyer cell, at 20% and 47% across its span, all at the same height and
            // depth.
            foreach (var (_, x0, x1) in BuyerCells())
                foreach (float f in new[] { 0.2f, 0.47f })
                    spots.Add(new[] { x0 + (x1 - x0) * f, 0.8625f, 2.75f });
        }
        // Cuts the list to n spots when the tables offer more.
        if (spots.Count > n) spots.RemoveRange(n, spots.Count - n);
        return spots.ToArray();
    }

    /// <summary>
    /// Turns a model point around the block centre by the stall rotation and adds the block
    /// position.
    /// </summary>
    private Vec3d ModelToWorld(float x, float y, float z)
    {
        double rad = Rot * Math.PI / 180d;
        // Rounding makes right-angle rotations exact; at 90°, cos is 0 and sin is 1, so model
        // (1.5, y, 0.5) maps to X = Pos.X + 0.5, Z = Pos.Z − 0.5.
        double cos = Math.Round(Math.Cos(rad), 6);
        double sin = Math.Round(Math.Sin(rad), 6);
        double dx = x - 0.5;
        double dz = z - 0.5;
        return new Vec3d(Pos.X + 0.5 + dx * cos + dz * sin, Pos.Y + y, Pos.Z + 0.5 - dx * sin + dz * cos);
    }

    private bool LooksAtBuyer(IPlayer p)
    {
        if (p?.Entity == null) return false;
        EntityPos pos = p.Entity.Pos;
        Vec3d eye = pos.XYZ.Add(p.Entity.LocalEyePos);
        Vec3f view = pos.GetViewVector();
        double len = Math.Sqrt(view.X * view.X + view.Y * view.Y + view.Z * view.Z);
        // A zero-length view vector cannot aim, so it never counts as looking.
        if (len < 1e-06) return false;
        foreach (var (_, x0, x1) in BuyerCells())
        {
            // Aims at each table's centre, slightly above its top, in world space.
            Vec3d target = ModelToWorld((x0 + x1) / 2f, 0.8125f, 2.5f);
            double dx = target.X - eye.X;
            double dy = target.Y - eye.Y;
            double dz = target.Z - eye.Z;
            // Projects the offset onto the view ray; the target must be ahead and within 7 blocks.
            double along = (dx * view.X + dy * view.Y + dz * view.Z) / len;
            if (along < 0d || along > 7d) continue;
            double ox = dx - along * view.X / len;
            double oy = dy - along * view.Y / len;
            double oz = dz - along * view.Z / len;
            // The perpendicular distance from ray to target must be under 0.5 blocks.
            if (Math.Sqrt(ox * ox + oy * oy + oz * oz) < 0.5) return true;
        }
        return false;
    }

    private bool BuyerInteract(IPlayer p)
    {
        // Owners, stalls without an owner or a buyer table, and players not looking at one return
        // false so other interaction handling runs.
        if (!HasBuyerTable || IsOwnerHere(p) || string.IsNullOrEmpty(OwnerUid) || !LooksAtBuyer(p)) return false;
        ItemSlot hand = p.InventoryManager?.ActiveHotbarSlot;
        int order = hand?.Itemstack == null ? -1
            : Orders.FindIndex(o => o.Want > 0 && o.Price > 0 && BEStall.Matches(o, hand.Itemstack));
        if (order >= 0)
        {
            // The sale runs only on the server with the full hand stack; the client also returns
            // true so the click is consumed there too.
            if (Api.Side == EnumAppSide.Server)
                SellToOrder(p as IServerPlayer, order, hand.StackSize);
            return true;
        }
        // Any other look at the table calls OpenBuy and consumes the click.
        OpenBuy(-1, true);
        return true;
    }

    private void AddBuyerScales(ICoreClientAPI capi, ITexPositionSource bt, Action<MeshData> add)
    {
        Shape shape = GetShape(capi, "evrorex:shapes/block/stall/decor-scales.json");
        if (shape == null) return;
        foreach (var (_, _, mid) in BuyerRuns())
        {
            // Runs whose middle variant has no decor entry with at least three values get no
            // scales.
            if (!DecorOf().TryGetValue("buyer-" + Layout.CellVar(mid), out float[] d) || d == null || d.Length < 3) continue;
            capi.Tesselator.TesselateShape("evrorex-bigstall", shape, out MeshData mesh, bt);
            // Places the scales at the run's middle cell plus the decor offset, turned by the
            // optional fourth decor value.
            mesh.MatrixTransform(new Matrixf().Translate(0.5f, 0f, 0.5f).RotateYDeg(Rot)
                .Translate(mid + d[0] - 0.5f, d[1], d[2] - 0.5f).RotateYDeg(d.Length > 3 ? d[3] : 0f)
                .Translate(-0.5f, 0f, -0.5f).Values);
            add(mesh);
        }
    }

    /*-------- tinklelių podėlis --------*/
    protected override object SaveMeshExtra()
        => new object[] { frameKey, frameMesh, dressKey, mannMesh, standMesh };

    protected override void LoadMeshExtra(object o)
    {
        // Expects the five-item array from SaveMeshExtra in its order; anything else leaves the
        // cached fields as they are.
        if (o is not object[] a || a.Length != 5) return;
        frameKey = a[0] as string;
        frameMesh = a[1] as MeshData;
        dressKey = a[2] as string;
        mannMesh = a[3] as MeshData;
        standMesh = a[4] as MeshData;
    }

    protected override void RebuildMeshes(ICoreClientAPI capi)
    {
        bool force = forceMeshes;
        // The frame key covers block code, stage, finished parts, layout, lamps, the sign name
        // when a sign is shown, and crown, so any change there rebuilds the frame.
        string key = Block?.Code + "|" + Stage + "|" + string.Join(",", Done) + "|" + Layout?.ToJson() + "|" + lampsLit
            + "|" + ((Layout?.Sign ?? false) ? SignName : "") + "|" + Crown;
        // A missing frame mesh with a layout present is rebuilt even when the key matches.
        if (force || key != frameKey || (frameMesh == null && Layout != null))
        {
            frameKey = key;
            meshesChanged = true;
            try
            {
                frameMesh = BuildFrame(capi);
            }
            catch (Exception e)
            {
                capi.Logger.Warning("[evrorex] лавка {0}: сетка: {1}", Pos, e);
                // A failed build leaves no frame mesh, but frameKey keeps the new key.
                frameMesh = null;
            }
        }
        base.RebuildMeshes(capi);

        // The dress key starts from the frame key, so a frame change also redresses the mannequins
        // and stands.
        var sb = new StringBuilder(key);
        for (int i = 0; i < Places; i++)
        {
            if (MannSlot(i) < 0 && StandSlot(i) < 0) continue;
            ItemStack st = this.Goods[i];
            // Every mannequin and stand place adds its index, even when empty, so moving gear
            // between places changes the key.
            sb.Append('#').Append(i).Append(':');
            if (st?.Collectible == null) continue;
            sb.Append(st.Collectible.Code.ToString());
            try
            {
                // Attributes go into the key so differently coloured or worn items redress; a
                // failing serialisation just leaves them out.
                if (st.Attributes != null && st.Attributes.Count > 0)
                    sb.Append(st.Attributes.ToJsonToken());
            }
            catch (Exception)
            {
            }
        }
        string dress = sb.ToString();
        if (!force && dress == dressKey) return;
        dressKey = dress;
        meshesChanged = true;
        try
        {
            BuildMannequins(capi);
        }
        catch (Exception e)
        {
            capi.Logger.Warning("[evrorex] лавка {0}: манекены: {1}", Pos, e);
            mannMesh = null;
        }
        try
        {
            BuildStands(capi);
        }
        catch (Exception e)
        {
            capi.Logger.Warning("[evrorex] лавка {0}: стойки: {1}", Pos, e);
            standMesh = null;
        }
        // Stands are merged into mannMesh; with no mannequins, mannMesh becomes the very same
        // object as standMesh.
        if (standMesh != null)
        {
            if (mannMesh == null) mannMesh = standMesh;
            else mannMesh.AddMeshData(standMesh);
        }
    }

    /*-------- dalys --------*/
    private MeshData Part(ICoreClientAPI capi, ITexPositionSource bt, string comp, float cellX, string cloth = null, float dz = 0f)
        => Part(capi, bt, comp, new StallLayout.SlotXf(cellX, 0f, 0f, 0f), cloth, dz);

    /// <summary>
    /// Tesselates a component with the stall wood and optional cloth textures and places it by
    /// cell; returns null when the shape is missing.
    /// </summary>
    private MeshData Part(ICoreClientAPI capi, ITexPositionSource bt, string comp, StallLayout.SlotXf xf, string cloth = null, float dz = 0f)
    {
        Shape shape = GetShape(capi, comp);
        if (shape == null) return null;
        capi.Tesselator.TesselateShape("evrorex-bigstall", shape, out MeshData mesh, new TexSource(bt, Layout.Wood, cloth));
        mesh.MatrixTransform(CellMat(xf, dz).Values);
        return mesh;
    }

    private Matrixf CellMat(StallLayout.SlotXf xf, float dz = 0f)
    {
        // Rotates around the block centre by Rot, then shifts to the cell's X and the given depth.
        var m = new Matrixf().Translate(0.5f, 0f, 0.5f).RotateYDeg(Rot).Translate(xf.X - 0.5f, 0f, dz - 0.5f);
        // An optional turn pivots around Px and Pz, and Lz then shifts along the turned z axis.
        if (xf.Turn != 0f) m.Translate(xf.Px, 0f, xf.Pz).RotateYDeg(xf.Turn).Translate(-xf.Px, 0f, -xf.Pz);
        if (xf.Lz != 0f) m.Translate(0f, 0f, xf.Lz);
        return m;
    }

    private MeshData VanillaAt(ICoreClientAPI capi, string code, float x, float y, float z, int n)
    {
        Block block = capi.World.GetBlock(new AssetLocation(code));
        // When the exact block is missing, "-fired" is replaced by a wildcard and the first match
        // is used.
        if (block == null)
        {
            Block[] found = capi.World.SearchBlocks(new AssetLocation(code.Replace("-fired", "-*")));
            if (found.Length > 0) block = found[0];
        }
        MeshData baseMesh = block == null ? null : capi.TesselatorManager.GetDefaultBlockMesh(block);
        if (baseMesh == null) return null;
        MeshData result = null;
        for (int i = 0; i < n; i++)
        {
            MeshData copy = baseMesh.Clone();
            // Stacks n copies scaled to 0.8, each 0.09 higher and turned 37° more; n = 3 gives
            // heights y, y + 0.09 and y + 0.18 and turns 0°, 37° and 74°.
            var m = new Matrixf().Translate(0.5f, 0f, 0.5f).RotateYDeg(Rot).Translate(x - 0.5f, y + i * 0.09f, z - 0.5f)
                .RotateYDeg(i * 37f).Scale(0.8f, 0.8f, 0.8f).Translate(-0.5f, 0f, -0.5f);
            copy.MatrixTransform(m.Values);
            if (result == null) result = copy;
            else result.AddMeshData(copy);
        }
        return result;
    }

    private MeshData CrateAt(ICoreClientAPI capi, ITexPositionSource bt, float x, float y, float z, float turn = 0f)
    {
        Shape shape = GetShape(capi, "game:shapes/block/wood/crate/normal-opened.json");
        if (shape == null) return null;
        capi.Tesselator.TesselateShape("evrorex-bigstall", shape, out MeshData mesh, new CrateTex(bt, Layout.Wood));
        if (mesh == null) return null;
        // The crate gets an extra 180° besides the given turn, around its block centre.
        mesh.MatrixTransform(new Matrixf().Translate(0.5f, 0f, 0.5f).RotateYDeg(Rot).Translate(x - 0.5f, y, z - 0.5f)
            .RotateYDeg(180f + turn).Translate(-0.5f, 0f, -0.5f).Values);
        return mesh;
    }

    private MeshData VanillaBlockAt(ICoreClientAPI capi, string code, float x, float y, float z)
    {
        Block block = capi.World.GetBlock(new AssetLocation(code));
        MeshData baseMesh = block == null ? null : capi.TesselatorManager.GetDefaultBlockMesh(block);
        if (baseMesh == null) return null;
        MeshData copy = baseMesh.Clone();
        // One unscaled copy, placed with the block centre at x and z and its base at y.
        var m = new Matrixf().Translate(0.5f, 0f, 0.5f).RotateYDeg(Rot).Translate(x - 0.5f, y, z - 0.5f).Translate(-0.5f, 0f, -0.5f);
        copy.MatrixTransform(m.Values);
        return copy;
    }

    private MeshData VanillaItemAt(ICoreClientAPI capi, string pattern, float x, float y, float z, float scale)
    {
        Item item = null;
        Item[] found = capi.World.SearchItems(new AssetLocation(pattern));
        // Takes the first item matching the pattern, which may hold wildcards.
        if (found.Length > 0) item = found[0];
        if (item == null) return null;
        capi.Tesselator.TesselateItem(item, out MeshData mesh, new LorriVel.Decor.ShelfTexSource(capi, item));
        if (mesh == null) return null;
        // Scaling between the two translations pivots around the item's (0.5, 0, 0.5), which lands
        // at the target point.
        var m = new Matrixf().Translate(0.5f, 0f, 0.5f).RotateYDeg(Rot).Translate(x - 0.5f, y, z - 0.5f)
            .Scale(scale, scale, scale).Translate(-0.5f, 0f, -0.5f);
        mesh.MatrixTransform(m.Values);
        return mesh;
    }
}
