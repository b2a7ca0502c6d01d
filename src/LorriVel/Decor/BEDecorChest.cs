/*
 * A storage chest whose top surfaces double as a display shelf, with an animated lid. A right
 * click goes to the shelf first: a ray from the player's eye picks a shelf point, and the item in
 * hand is placed there or the item already there is taken back. Otherwise the server opens the
 * inventory and broadcasts lid packets, and clients run the lidopen animation or fall back to a
 * pre-built open mesh. Shelf stacks, their random yaw and the server's open flag are written to
 * the tree attributes, and clients rebuild meshes and move the lid when those change.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace LorriVel.Decor
{
    // Крышка-откидная: плавная анимация.
    public partial class BEDecorChest : LhContainerBE
    {
        /// <summary>
        /// Custom packet ids broadcast by SetServerOpen and handled in OnReceivedServerPacket only
        /// to move the lid; they carry no data.
        /// </summary>
        const int PacketAnimOpen = 5101;
        const int PacketAnimClose = 5102;
        /// <summary>
        /// Shared by every chest instance and keyed by block code, so each chest type logs its lid
        /// diagnostics once per process.
        /// </summary>
        static readonly HashSet<string> animLogged = new HashSet<string>();

        /// <summary>
        /// Narrowed view of the base inventory, valid because CreateInventory always builds an
        /// InventoryGeneric.
        /// </summary>
        InventoryGeneric inv => (InventoryGeneric)Inventory;
        public override string InventoryClassName { get { return "lorraviachest"; } }

        protected override InventoryBase CreateInventory(int slots)
        {
            return new InventoryGeneric(slots, null, null);
        }
        /// <summary>
        /// Clamped to at least 1, so "slots":0 still gets a one-slot inventory; the shelf-only case
        /// is tracked separately by noStore.
        /// </summary>
        protected override int SlotsFor(Vintagestory.API.Common.Block block)
        {
            return Math.Max(1, block?.Attributes?["slots"]?.AsInt(16) ?? 16);
        }

        BlockEntityAnimationUtil AnimUtil { get { return GetBehavior<BEBehaviorAnimatable>()?.animUtil; } }

        // --- полка как у подставки: ставят эту же форму, вращается решёткой --------
        ItemStack[] shelfStacks = new ItemStack[0];     // чтобы не мигнуло при отрисовке до приёма
        Vec3f[] shelfPts = new Vec3f[0];                // смещения от угла блока
        float[][] shelfRot = new float[0][];            // замена якорей, если в точке нет своих
        float[] shelfClear = new float[0];              // высота свободного столба, в блоках
        float[] shelfYaw = new float[0];                // доворот до вращения решёткой

        bool noStore;                                   // конфиг slots:0 — только полка

        /// <summary>
        /// Runs after any saved tree has been read, so the loaded shelf stacks are resized here to
        /// the block's configured points.
        /// </summary>
        public override void Initialize(ICoreAPI api)
        {
            // Falls back to the world's block at this position when none was assigned yet, because
            // everything below reads Block attributes.
            if (Block == null) Block = api.World.BlockAccessor.GetBlock(Pos);
            noStore = (Block?.Attributes?["slots"]?.AsInt(16) ?? 16) <= 0;
            // On the server, stacks beyond the configured points are dropped into the world here
            // rather than discarded.
            ReadShelfPoints(api);
            base.Initialize(api);
            // Stacks loaded before Api existed may still be unresolved; the shelf meshes below
            // need their collectibles.
            foreach (var st in shelfStacks) st?.ResolveBlockOrItem(api.World);
            if (api is ICoreClientAPI capi)
            {
                InitAnim(capi);
                UpdateShelfMeshes(capi);
                // srvOpen may already be true from a client-side load; the lid is raised on the
                // main thread once the chest is set up.
                if (srvOpen)
                    capi.Event.EnqueueMainThreadTask(() => SetAnim(true), "lorravia-lid");
            }
        }
        // Чтобы стоящее на полке не пропадало молча: выбросить.
        void DropExcess(ICoreAPI api, ItemStack st)
        {
            // Spawns the stack one block above the chest's centre; a failure to resolve or spawn
            // is only logged.
            if (st == null) return;
            try
            {
                st.ResolveBlockOrItem(api.World);
                if (st.Collectible != null)
                    api.World.SpawnItemEntity(st, Pos.ToVec3d().Add(0.5, 1.0, 0.5));
            }
            catch (Exception ex)
            {
                api.Logger.Warning("[lorravia] сундук {0}: лишний предмет: {1}", Pos, ex.Message);
            }
        }
        // JSON обеих поверхностей — вокруг начала; поворачиваем вместе со сундуком.
        void ReadShelfPoints(ICoreAPI api = null)
        {
            float[][] pts = null;
            try { pts = Block?.Attributes?["shelfSlots"]?.AsObject<float[][]>(null); }
            catch (Exception) { pts = null; }
            double a = LorraViaSystem.RotYOf(Block) * Math.PI / 180.0;
            // Rounding to 6 places makes right-angle rotations exact, so cos 90° is 0 rather than
            // a tiny residue.
            double cos = Math.Round(Math.Cos(a), 6), sin = Math.Round(Math.Sin(a), 6);
            var list = new List<Vec3f>();
            var rots = new List<float[]>();
            if (pts != null) foreach (var p in pts)
                {
                    // Entries with fewer than three numbers are skipped, so shelfPts and the
                    // per-point arrays may be shorter than the JSON list.
                    if (p == null || p.Length < 3) continue;
                    double lx = p[0] - 0.5, lz = p[2] - 0.5;
                    list.Add(new Vec3f((float)(0.5 + lx * cos + lz * sin), p[1], (float)(0.5 - lx * sin + lz * cos)));
                    // Numbers after x,y,z are optional; a fourth or later value yields a
                    // four-float override with missing values set to 0, while a three-value point
                    // gets null.
                    rots.Add(p.Length <= 3 ? null
                        : new float[] { p[3], p.Length > 4 ? p[4] : 0f, p.Length > 5 ? p[5] : 0f, p.Length > 6 ? p[6] : 0f });
                }
            shelfPts = list.ToArray();
            shelfRot = rots.ToArray();
            float[] clr = null;
            try { clr = Block?.Attributes?["shelfClear"]?.AsObject<float[]>(null); }
            catch (Exception) { clr = null; }
            shelfClear = new float[shelfPts.Length];
            // Extra shelfClear values are ignored and missing ones stay 0, which FitsAt treats as
            // no height limit.
            if (clr != null) for (int i = 0; i < Math.Min(clr.Length, shelfClear.Length); i++) shelfClear[i] = clr[i];
            if (shelfYaw.Length != shelfPts.Length) Array.Resize(ref shelfYaw, shelfPts.Length);
            if (shelfStacks.Length != shelfPts.Length)
            {
                var old = shelfStacks;
                shelfStacks = new ItemStack[shelfPts.Length];
                for (int i = 0; i < Math.Min(old.Length, shelfStacks.Length); i++) shelfStacks[i] = old[i];
                // Excess stacks are only dropped when the block defines at least one point; with
                // none, the extra stacks are simply cut off.
                if (api != null && api.Side == EnumAppSide.Server && shelfPts.Length > 0)
                    for (int i = shelfStacks.Length; i < old.Length; i++) DropExcess(api, old[i]);
            }
        }
        // Направленный луч игрока (не «ближайшая к взгляду»).
        int PickShelf(IPlayer byPlayer, bool wantEmpty, Func<int, bool> ok = null)
        {
            if (shelfPts.Length == 0 || byPlayer?.Entity == null) return -1;
            var sp = byPlayer.Entity.SidedPos;
            Vec3d eye = sp.XYZ.Add(byPlayer.Entity.LocalEyePos);
            Vec3f v = sp.GetViewVector();
            double vl = Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
            // A zero-length view vector cannot be normalised, so no point is picked.
            if (vl < 1e-6) return -1;
            double dx = v.X / vl, dy = v.Y / vl, dz = v.Z / vl;
            int best = -1;
            double bestD = 0.3;
            for (int i = 0; i < shelfPts.Length; i++)
            {
                if ((shelfStacks[i] == null) != wantEmpty) continue;
                if (ok != null && !ok(i)) continue;
                double ox = Pos.X + shelfPts[i].X - eye.X, oy = Pos.Y + shelfPts[i].Y + 0.12 - eye.Y, oz = Pos.Z + shelfPts[i].Z - eye.Z;
                // t is the distance along the unit ray to the closest approach; px,py,pz is the
                // perpendicular offset from the ray to the target.
                double t = ox * dx + oy * dy + oz * dz;
                if (t < 0 || t > 7.0) continue;
                double px = ox - t * dx, py = oy - t * dy, pz = oz - t * dz;
                double dist = Math.Sqrt(px * px + py * py + pz * pz);
                if (dist < bestD) { bestD = dist; best = i; }
            }
            return best;
        }
        bool TryShelf(IPlayer byPlayer)
        {
            // Sneaking bypasses the shelf entirely, so shift-click always reaches the normal block
            // handling.
            if (shelfPts.Length == 0 || byPlayer.Entity.Controls.ShiftKey) return false;
            ItemSlot hand = byPlayer.InventoryManager?.ActiveHotbarSlot;
            if (hand != null && !hand.Empty)
            {
                // The first pick ignores size so that looking away from the shelf lets the click
                // fall through to opening the chest.
                if (PickShelf(byPlayer, true) < 0) return false;    // луч мимо поверхностей — обычный вид
                if (!CanDisplay(hand, out var size, out int dyr))
                {
                    // When the chest also stores items, an undisplayable item falls through to
                    // opening the inventory; a shelf-only chest consumes the click and shows an
                    // error instead.
                    if (!noStore) return false;                     // как у подставки: лежит на полу
                    (Api as ICoreClientAPI)?.TriggerIngameError(this, "lorravia-cantdisplay", Lang.Get("lorravia:shelf-cant"));
                    return true;
                }
                // The second pick keeps only empty points where FitsAt accepts this item's size.
                int k = PickShelf(byPlayer, true, kk => FitsAt(kk, size));
                if (k < 0)
                {
                    (Api as ICoreClientAPI)?.TriggerIngameError(this, "lorravia-nofit", Lang.Get("lorravia:shelf-nofit"));
                    return true;
                }
                // Both sides return true so the click counts as handled, but only the server
                // changes stacks and syncs them with MarkDirty(true).
                if (Api.Side == EnumAppSide.Server)
                {
                    // Random yaw in the range ±dyr/2, e.g. dyr 30 gives -15 to +15; zero dyr keeps
                    // the item straight.
                    shelfYaw[k] = dyr > 0 ? (float)((Api.World.Rand.NextDouble() * 2 - 1) * dyr * 0.5) : 0;
                    shelfStacks[k] = hand.TakeOut(1);
                    hand.MarkDirty();
                    Sound(byPlayer);
                    MarkDirty(true);
                }
                return true;
            }
            // With an empty hand the ray looks for an occupied point instead, and that item is
            // given back.
            int i = PickShelf(byPlayer, false);
            if (i < 0) return false;
            if (Api.Side == EnumAppSide.Server)
            {
                var st = shelfStacks[i];
                shelfStacks[i] = null;
                if (i < shelfYaw.Length) shelfYaw[i] = 0;
                // Falls back to spawning the item in the world when the player's inventory has no
                // room.
                if (!byPlayer.InventoryManager.TryGiveItemstack(st, true))
                    Api.World.SpawnItemEntity(st, Pos.ToVec3d().Add(0.5, 0.5, 0.5));
                Sound(byPlayer);
                MarkDirty(true);
            }
            return true;
        }
        // displaycase — только плоские, toolrack — только с rackable, иначе shelf.
        string DisplayMode { get { return Block?.Attributes?["displayMode"]?.AsString("shelf") ?? "shelf"; } }
        /// <summary>
        /// Category passed to the display lookup in the default shelf mode.
        /// </summary>
        string DisplayCat { get { return Block?.Attributes?["displayCategory"]?.AsString("shelf") ?? "shelf"; } }
        /// <summary>
        /// True when index i is listed in the block's shelfLay array.
        /// </summary>
        bool LaySlot(int i)
        {
            JsonObject a = Block?.Attributes?["shelfLay"];
            if (a == null || !a.Exists) return false;
            foreach (var t in a.AsArray()) if (t.AsInt(-1) == i) return true;
            return false;
        }
        /// <summary>
        /// Decides whether the held stack may be shown and its footprint in 1/16-block units.
        /// toolrack needs rackable (2×4×2), displaycase needs displaycaseable (4.5×3×4.5), and any
        /// other mode asks the display attributes for the category, defaulting to 6×4×6 and
        /// supplying the random yaw.
        /// </summary>
        bool CanDisplay(ItemSlot slot, out Size3f size, out int randYaw)
        {
            size = null; randYaw = 0;
            var attrs = slot?.Itemstack?.Collectible?.Attributes;
            if (slot?.Itemstack?.Collectible == null) return false;
            switch (DisplayMode)
            {
                case "toolrack":
                    if (attrs == null || !(attrs["rackable"]?.AsBool(false) ?? false)) return false;
                    size = new Size3f(2f, 4f, 2f);
                    return true;
                case "displaycase":
                    if (attrs == null || !(attrs["displaycaseable"]?.AsBool(false) ?? false)) return false;
                    size = new Size3f(4.5f, 3f, 4.5f);
                    return true;
                default:
                    DisplayableAttributes da = null;
                    // A lookup that throws is treated the same as an item with no display
                    // attributes.
                    try { da = BlockBehaviorDisplay.GetDisplayableAttributes(slot, DisplayCat); }
                    catch (Exception) { da = null; }
                    if (da == null) return false;
                    size = da.Size ?? new Size3f(6f, 4f, 6f);
                    randYaw = da.RandYRotAngle;
                    return true;
            }
        }
        Size3f SizeOf(ItemStack st)
        {
            // Items already on the shelf that no longer pass CanDisplay still count as 6×4×6, so
            // they keep taking up room.
            return CanDisplay(new DummySlot(st), out var s, out int _) ? s : new Size3f(6f, 4f, 6f);
        }
        /// <summary>
        /// Checks height clearance, then footprint overlap with occupied points on the same level
        /// (Y within 0.05). Example: two default 6×4×6 items have half-widths 6/32 = 0.1875 each,
        /// so points closer than 0.375 × 0.85 ≈ 0.319 blocks reject the new item.
        /// </summary>
        bool FitsAt(int k, Size3f size)
        {
            if (DisplayMode == "toolrack") return true;     // крючки/вешалка у края
            // Height is in sixteenths, so 4 becomes 0.25 blocks; it must not exceed the clear
            // column plus 0.02. A clearance of 0 skips the test.
            if (k < shelfClear.Length && shelfClear[k] > 0.0f && size.Height / 16f > shelfClear[k] + 0.02f) return false;
            float half = System.Math.Max(size.Width, size.Length) / 32f;
            for (int i = 0; i < shelfPts.Length; i++)
            {
                if (i == k || shelfStacks[i] == null || System.Math.Abs(shelfPts[i].Y - shelfPts[k].Y) > 0.05f) continue;
                var s = SizeOf(shelfStacks[i]);
                float oh = System.Math.Max(s.Width, s.Length) / 32f;
                float dx = shelfPts[i].X - shelfPts[k].X, dz = shelfPts[i].Z - shelfPts[k].Z;
                if (System.Math.Sqrt(dx * dx + dz * dz) < (half + oh) * 0.85f) return false;
            }
            return true;
        }
        void Sound(IPlayer byPlayer)
        {
            Api.World.PlaySoundAt(new AssetLocation("game", "sounds/player/build"),
                Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, byPlayer, true, 12, 1f);
        }
        // --- своя сетка формы: полка (те же формы, что у подставки) + крышка -------
        MeshData[] shelfMeshes;

        /// <summary>
        /// Shelf meshes are added in both branches. Returning true with the open mesh keeps the
        /// default closed model from being drawn over it.
        /// </summary>
        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
        {
            var ms = shelfMeshes;
            if (ms != null) foreach (var m in ms) if (m != null) mesher.AddMeshData(m, 1);
            if (staticOpen && openMesh != null)
            {
                mesher.AddMeshData(openMesh, 1);
                return true;
            }
            return base.OnTesselation(mesher, tessThreadTesselator);
        }

        // --- предметы на полке: своё сохранение и своя отдача ---------------------
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            var sub = new TreeAttribute();
            sub.SetInt("n", shelfStacks.Length);
            for (int i = 0; i < shelfStacks.Length; i++)
                if (shelfStacks[i] != null) sub.SetItemstack("s" + i, shelfStacks[i]);
            for (int i = 0; i < shelfYaw.Length; i++)
                if (shelfYaw[i] != 0) sub.SetFloat("y" + i, shelfYaw[i]);
            tree["shelf"] = sub;
            // The server's open flag travels with the tree so clients can show the lid state.
            tree.SetBool("lhopen", srvOpen);
        }
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            var sub = tree.GetTreeAttribute("shelf");
            // Copies of the previous state let the client tell whether a sync actually changed the
            // shelf.
            var old = shelfStacks; var oldYaw = (float[])shelfYaw.Clone();
            if (sub != null)
            {
                // The length never shrinks below the current array, and keys absent from the tree
                // read back as null stacks and zero yaws.
                int n = Math.Max(sub.GetInt("n", 0), shelfStacks.Length);
                var ns = new ItemStack[n];
                for (int i = 0; i < n; i++)
                {
                    var st = sub.GetItemstack("s" + i, null);
                    if (st != null && worldForResolving != null) st.ResolveBlockOrItem(worldForResolving);
                    ns[i] = st;
                }
                shelfStacks = ns;
                if (shelfYaw.Length < n) Array.Resize(ref shelfYaw, n);
                for (int i = 0; i < shelfYaw.Length; i++) shelfYaw[i] = sub.GetFloat("y" + i, 0f);
                // Once the points are known, the stacks are cut or padded to match them, so
                // indices line up with shelfPts.
                if (shelfPts.Length > 0 && shelfStacks.Length != shelfPts.Length) Array.Resize(ref shelfStacks, shelfPts.Length);
            }
            bool open = tree.GetBool("lhopen", false);
            var capi = Api as ICoreClientAPI;
            if (capi != null)
            {
                // Meshes are rebuilt and the block redrawn only when stacks or yaws differ, so
                // lid-only syncs cost no retesselation.
                if (!ShelfSame(old, oldYaw)) { UpdateShelfMeshes(capi); MarkDirty(true); }
                srvOpen = open;
                // The lid moves only when the state differs from what this client last requested,
                // and a close is ignored while this client's own dialog is still open.
                if (open != wantOpen && (open || invDialog == null))
                    capi.Event.EnqueueMainThreadTask(() => SetAnim(open), "lorravia-lid");
            }
            else if ((Api?.Side ?? worldForResolving?.Side) == EnumAppSide.Server) srvOpen = false;  // сервер на старте обратно читает своё же дерево (Api ещё null — сторона по worldForResolving)
            else srvOpen = open;                                        // клиент на старте — восстановить форму
        }
        /// <summary>
        /// Compares slot by slot: a null must match a null, and filled slots must match in stack
        /// size and Equals; yaws must match exactly.
        /// </summary>
        bool ShelfSame(ItemStack[] old, float[] oldYaw)
        {
            if (old == null || old.Length != shelfStacks.Length || oldYaw.Length != shelfYaw.Length) return false;
            for (int i = 0; i < old.Length; i++)
            {
                var a = old[i]; var b = shelfStacks[i];
                if (a == null || b == null) { if (a != b) return false; continue; }
                if (a.StackSize != b.StackSize || !a.Equals(Api.World, b)) return false;
            }
            for (int i = 0; i < oldYaw.Length; i++) if (oldYaw[i] != shelfYaw[i]) return false;
            return true;
        }

        /// <summary>
        /// Shelf items are spawned and cleared on the server before the base break logic runs.
        /// </summary>
        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            if (Api?.Side == EnumAppSide.Server)
            {
                for (int i = 0; i < shelfStacks.Length; i++)
                {
                    if (shelfStacks[i] != null) Api.World.SpawnItemEntity(shelfStacks[i], Pos.ToVec3d().Add(0.5, 0.5, 0.5));
                    shelfStacks[i] = null;
                }
            }
            base.OnBlockBroken(byPlayer);
        }

        public override bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel)
        {
            // Returns true on both sides even when the server does all the work, so the client
            // does not run its own fallback.
            if (TryShelf(byPlayer)) return true;            // полка приоритетнее крышки
            if (noStore) return false;                      // slots:0 — только полка, крышка не отзывается
            if (Api.World is IServerWorldAccessor)
            {
                string title = Lang.Get(Block?.Attributes?["title"]?.AsString("lorravia:contents-chest") ?? "lorravia:contents-chest");
                // Column count defaults to 8 for 24 or more slots and 4 otherwise, e.g. 16 slots →
                // 4 columns, 32 → 8.
                int cols = Block?.Attributes?["cols"]?.AsInt(inv.Count >= 24 ? 8 : 4) ?? 4;
                ((ICoreServerAPI)Api).Network.SendBlockEntityPacket(
                    (IServerPlayer)byPlayer, Pos, 5000,
                    BlockEntityContainerOpen.ToBytes("BlockEntityInventory", title, (byte)cols, inv));
                // The container-open bytes go to the clicking player only, then the server marks
                // the inventory open for them.
                byPlayer.InventoryManager.OpenInventory(inv);
                Api.World.PlaySoundAt(new AssetLocation("game", "sounds/block/chestopen"),
                    Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, byPlayer);
                SetServerOpen(true);
            }
            return true;
        }

        /// <summary>
        /// The lid packet is broadcast even when the state is unchanged, so each open re-sends it.
        /// Only a real change updates srvOpen and marks the entity dirty without a redraw.
        /// </summary>
        void SetServerOpen(bool open)
        {
            var sapi = Api as ICoreServerAPI;
            if (sapi == null) return;
            sapi.Network.BroadcastBlockEntityPacket(Pos, open ? PacketAnimOpen : PacketAnimClose);
            if (srvOpen == open) return;
            srvOpen = open;
            MarkDirty(false);
        }

        public override void OnReceivedClientPacket(IPlayer player, int packetid, byte[] data)
        {
            // On a locked chest every packet except 1001 is refused; the player's inventory is
            // closed, and the lid drops once nobody else has it open.
            if (packetid != 1001 && Api is ICoreServerAPI && DecorLock.IsLocked(Api.World, Pos, player))
            {
                player.InventoryManager?.CloseInventory(inv);
                if (inv.openedByPlayerGUIds.Count == 0) SetServerOpen(false);
                return;
            }
            base.OnReceivedClientPacket(player, packetid, data);
            // закрыли крестиком — крышка на место
            if (packetid == 1001 && Api is ICoreServerAPI && inv.openedByPlayerGUIds.Count == 0)
            {
                Api.World.PlaySoundAt(new AssetLocation("game", "sounds/block/chestclose"),
                    Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, player);
                SetServerOpen(false);
            }
        }

        public override void OnReceivedServerPacket(int packetid, byte[] data)
        {
            // Lid packets are consumed here and never reach the base handler.
            if (packetid == PacketAnimOpen) { SetAnim(true); return; }
            if (packetid == PacketAnimClose) { SetAnim(false); return; }
            // A dialog left over but not showing would stop the base handler from building a new
            // one, so it is disposed first.
            if (packetid == 5000 && invDialog != null && !invDialog.IsOpened())
            {
                // Свой диалог может уцелеть от прошлого открытия.
                invDialog.Dispose();
                invDialog = null;
            }
            base.OnReceivedServerPacket(packetid, data);
            if (packetid == 5000 && invDialog != null)
            {
                // The dialog is captured so a later dialog's handler cannot clear the wrong
                // reference.
                var dlg = invDialog;
                SetAnim(true);                              // открыли — крышка наверх
                dlg.OnClosed += () =>
                {
                    if (invDialog == dlg) invDialog = null;
                    // srvOpen stays true while another player still has the chest open, so the lid
                    // stays up.
                    if (!srvOpen) SetAnim(false);           // сервер не держит открытым — крышка вниз
                };
            }
        }

        // --- анимация --------------------------------------------------------
        bool animReady;
        /// <summary>
        /// srvOpen mirrors the server's flag (saved as lhopen); wantOpen is the lid state this
        /// client last asked for.
        /// </summary>
        bool srvOpen, wantOpen;

        /// <summary>
        /// Sets up the animator once, only if the block has the Animatable behaviour and its shape
        /// defines animations. animReady is set only when both animator and renderer exist, and any
        /// failure is logged once.
        /// </summary>
        void InitAnim(ICoreClientAPI capi)
        {
            if (animReady) return;
            var bea = AnimUtil;
            if (bea == null || Block?.Shape?.Base == null) return;
            try
            {
                var loc = Block.Shape.Base.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json");
                var shape = Shape.TryGet(capi, loc);
                if (shape?.Animations == null || shape.Animations.Length == 0) return;
                // The animator gets the block's Y rotation so the animated lid lines up with the
                // rotated chest.
                bea.InitializeAnimator("lorravia-" + Block.Code.ToShortString(), shape,
                    capi.Tesselator.GetTextureSource(Block, 0, false),
                    new Vec3f(0, LorraViaSystem.RotYOf(Block), 0));
                animReady = bea.animator != null && bea.renderer != null;
            }
            catch (Exception ex) { LogOnce(capi, "сбой аниматора: " + ex.Message); }
        }
        void LogOnce(ICoreClientAPI capi, string why)
        {
            string code = Block?.Code?.ToShortString() ?? "?";
            // The lock guards the static set shared by all chests; a code already present means
            // this type has logged before.
            lock (animLogged) { if (!animLogged.Add(code)) return; }
            capi.Logger.Notification("[lorravia] крышка {0}: {1}; поведение Animatable: {2}, аниматор: {3}",
                code, why, AnimUtil != null ? "есть" : "нет", animReady ? "готов" : "нет");
        }

        /// <summary>
        /// Client only. It prefers the lidopen animation, with speed and ease-out from block
        /// attributes (default 1.8 and 6). Without an animator it swaps in a static open mesh and
        /// redraws the block.
        /// </summary>
        void SetAnim(bool open)
        {
            var capi = Api as ICoreClientAPI;
            if (capi == null) return;
            wantOpen = open;
            InitAnim(capi);
            var bea = AnimUtil;
            if (animReady && bea != null)
            {
                if (open)
                {
                    LogOnce(capi, "анимация lidopen запускается (если крышка стоит — пришлите эту строку)");
                    // The animation starts only when not already running, so repeated open packets
                    // do not restart the lid.
                    if (!bea.activeAnimationsByAnimCode.ContainsKey("lidopen"))
                        bea.StartAnimation(new AnimationMetaData
                        {
                            Animation = "lidopen", Code = "lidopen",
                            AnimationSpeed = Block?.Attributes?["animSpeed"]?.AsFloat(1.8f) ?? 1.8f,
                            EaseOutSpeed = Block?.Attributes?["animEaseOut"]?.AsFloat(6f) ?? 6f,
                            EaseInSpeed = 15f
                        });
                }
                else if (bea.activeAnimationsByAnimCode.ContainsKey("lidopen"))
                    bea.StopAnimation("lidopen");
                return;
            }
            if (staticOpen == open) return;
            if (open && openMesh == null) openMesh = BuildOpenMesh(capi);
            // If no open mesh can be built, the state is left unchanged and the chest stays
            // closed.
            if (open && openMesh == null) return;           // до чтения формы кнопку не пускаем
            LogOnce(capi, "аниматор не собрался — показываю открытую форму без плавности");
            staticOpen = open;
            capi.World.BlockAccessor.MarkBlockDirty(Pos);
        }

        /// <summary>
        /// True while OnTesselation is drawing openMesh in place of the default model.
        /// </summary>
        bool staticOpen;
        MeshData openMesh;
        // Та же форма с замороженной lidopen — для момента, когда аниматор не собрался.
        MeshData BuildOpenMesh(ICoreClientAPI capi)
        {
            try
            {
                var loc = Block.Shape.Base.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json");
                var shape = Shape.TryGet(capi, loc);
                Animation lid = null;
                if (shape?.Animations != null)
                    foreach (var a in shape.Animations) if (a.Code == "lidopen") lid = a;
                if (lid?.KeyFrames == null || lid.KeyFrames.Length == 0) return null;
                // The final keyframe is taken as the fully open pose.
                var kf = lid.KeyFrames[lid.KeyFrames.Length - 1];
                // Кадр анимации — не абсолютное состояние: смещение плюсуется к JSON-геометрии,
                // поворот суммируется.
                var byName = new System.Collections.Generic.Dictionary<string, ShapeElement>();
                void Walk(ShapeElement[] els)
                {
                    if (els == null) return;
                    foreach (var e in els)
                    {
                        if (e?.Name != null) byName[e.Name] = e;
                        Walk(e?.Children);
                    }
                }
                Walk(shape.Elements);
                foreach (var e in kf.Elements)
                {
                    if (!byName.TryGetValue(e.Key, out var el) || e.Value == null) continue;
                    var f = e.Value;
                    if (f.RotationX.HasValue) el.RotationX += f.RotationX.Value;
                    if (f.RotationY.HasValue) el.RotationY += f.RotationY.Value;
                    if (f.RotationZ.HasValue) el.RotationZ += f.RotationZ.Value;
                    double ox = f.OffsetX ?? 0, oy = f.OffsetY ?? 0, oz = f.OffsetZ ?? 0;
                    if (ox != 0 || oy != 0 || oz != 0)
                    {
                        // New arrays are assigned rather than edited in place, and the rotation
                        // origin moves with the element so rotation still pivots on the moved
                        // part.
                        el.From = new double[] { el.From[0] + ox, el.From[1] + oy, el.From[2] + oz };
                        el.To = new double[] { el.To[0] + ox, el.To[1] + oy, el.To[2] + oz };
                        if (el.RotationOrigin != null)
                            el.RotationOrigin = new double[] { el.RotationOrigin[0] + ox, el.RotationOrigin[1] + oy, el.RotationOrigin[2] + oz };
                    }
                }
                // Tesselated with the block's Y rotation, like the animator, so the open model
                // faces the same way.
                capi.Tesselator.TesselateShape("lorravia-open", shape, out MeshData md,
                    capi.Tesselator.GetTextureSource(Block, 0, false),
                    new Vec3f(0, LorraViaSystem.RotYOf(Block), 0));
                return md;
            }
            catch (Exception ex) { LogOnce(capi, "открытая форма: " + ex.Message); return null; }
        }

        public override void GetBlockInfo(IPlayer forPlayer, System.Text.StringBuilder dsc)
        {
            // Shows used versus total storage slots, then occupied versus total shelf points when
            // the block has any.
            int n = 0;
            foreach (ItemSlot s in inv) if (!s.Empty) n++;
            dsc.AppendLine(Lang.Get("lorravia:chest-info", n, inv.Count));
            if (shelfPts.Length > 0)
            {
                int on = 0;
                foreach (var st in shelfStacks) if (st != null) on++;
                dsc.AppendLine(Lang.Get("lorravia:shelf-info", on, shelfPts.Length));
            }
        }
    }
}
