/*
 * Server-side resizing, packing and rendering support for a multi-block market stall. A resize
 * request passes an owner check, gets a new layout one column wider or narrower, and either takes
 * the extra materials from the player's bags or salvages the surplus frame and returns stock. It
 * then rekeys the slot ledgers and moves all saved state onto a replacement block, whose base may
 * be one cell away. Packing serializes the stall into a plan item, and Unpack reloads that state
 * under the new owner. Shared static tables and texture sources serve mesh building on the client.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace EvroRex
{
    public partial class BEBigStall : BEStall, IStallMulti
    {
        #region Width
        /// <summary>Layout with one post column added or removed at the left or right end.
        /// Widths are 2..8, a well at least 3.</summary>
        public static StallLayout Resized(StallLayout l, string how)
        {
            // A request code is two characters: '+' or '-' for grow or shrink, then 'l' or 'r' for
            // the side. Any other string, null included, yields null, just like a width limit.
            if (how == null || how.Length != 2 || (how[0] != '+' && how[0] != '-') ||
                (how[1] != 'l' && how[1] != 'r')) return null;
            // The JSON round-trip gives an independent copy, so the caller's layout is never
            // changed.
            StallLayout n = StallLayout.FromJson(l.ToJson());
            bool grow = how[0] == '+';
            bool left = how[1] == 'l';
            int min = n.Type == "well" ? 3 : 2;
            // `&&` binds tighter than `||`, so this reads (grow and at 8) or (shrink and at the
            // minimum). For example, a well of width 3 cannot shrink, but a width-3 stall of
            // another type can.
            if (grow && n.Width >= 8 || !grow && n.Width <= min) return null;
            List<string> cs = n.Cells.ToList();
            List<string> bs = n.Backs.ToList();
            if (grow)
            {
                if (left)
                {
                    // Cells and Backs are indexed by column, so growing on the left inserts an
                    // empty column at index 0 and shifts every old column index up by one.
                    cs.Insert(0, ""); bs.Insert(0, "");
                }
                else
                {
                    cs.Add(""); bs.Add("");
                }
                n.Width++;
            }
            else
            {
                // Shrinking drops column 0 on the left or column Width-1 on the right, together
                // with its cell and back entries.
                int at = left ? 0 : n.Width - 1;
                cs.RemoveAt(at); bs.RemoveAt(at);
                n.Width--;
            }
            n.Cells = cs.ToArray();
            n.Backs = bs.ToArray();
            return n.Normalize();
        }

        /// <summary>Total carcass materials of a layout, plus the yard slot when the yard is built.</summary>
        static Dictionary<string, StallSiteMaterial> WidthCost(StallLayout l, bool yard)
        {
            // Entries are merged by material code into fresh objects, so the `+=` below only
            // changes these copies and never the stage definitions.
            Dictionary<string, StallSiteMaterial> sum = new Dictionary<string, StallSiteMaterial>();

            void Add(StallSiteStage st)
            {
                if (st?.Materials == null) return;
                foreach (StallSiteMaterial m in st.Materials)
                    if (sum.TryGetValue(m.Code, out StallSiteMaterial e)) e.Qty += m.Qty;
                    else sum[m.Code] = new StallSiteMaterial { Code = m.Code, Qty = m.Qty, Name = m.Name };
            }

            foreach (StallSiteStage st in l.CarcassStages()) Add(st);
            // The yard slot's materials count only when the caller says the yard is built. Both
            // sides of a diff use the same flag, so the yard cost cancels out unless the layouts
            // price it differently.
            if (yard) Add(l.SlotStage("yard"));
            return sum;
        }

        /// <summary>Materials `to` needs beyond what `from` already has.</summary>
        public static List<StallSiteMaterial> CostDiff(StallLayout from, StallLayout to, bool yard)
        {
            Dictionary<string, StallSiteMaterial> a = WidthCost(from, yard);
            Dictionary<string, StallSiteMaterial> b = WidthCost(to, yard);
            List<StallSiteMaterial> outList = new List<StallSiteMaterial>();
            foreach (KeyValuePair<string, StallSiteMaterial> e in b)
            {
                // Only positive differences are kept, and codes that appear only in `from` are
                // ignored. Example: from has planks 20 and to has planks 26, so 6 planks are
                // reported. Swapping the arguments gives what the larger layout has beyond the
                // smaller, which is how narrowing finds what to salvage.
                int qty = e.Value.Qty - (a.TryGetValue(e.Key, out StallSiteMaterial o) ? o.Qty : 0);
                if (qty > 0) outList.Add(new StallSiteMaterial { Code = e.Key, Qty = qty, Name = e.Value.Name });
            }
            return outList;
        }

        /// <summary>
        /// Builds text such as "Name ×6, Other ×2". A null lang uses Lang.Get, while a language
        /// code uses Lang.GetL so the text matches that player's language. An empty list gives an
        /// empty string.
        /// </summary>
        public static string MatsText(List<StallSiteMaterial> mats, string lang = null)
        {
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            foreach (StallSiteMaterial m in mats)
            {
                if (b.Length > 0) b.Append(", ");
                b.Append(lang == null ? Lang.Get(m.Name) : Lang.GetL(lang, m.Name)).Append(" ×").Append(m.Qty);
            }
            return b.ToString();
        }
        #endregion

        #region End stall build
        /// <summary>
        /// True once the "yard" slot is built. Widening and narrowing pass it on so the cost
        /// comparison includes the yard stage.
        /// </summary>
        public bool YardBuilt
        {
            get { return SlotBuilt("yard"); }
        }
        #endregion

        #region Buyer's stock
        /// <summary>Player's own hotbar and backpack stacks (inventory order).
        /// The bag slots themselves are skipped.</summary>
        static IEnumerable<ItemSlot> OwnSlots(IServerPlayer sp)
        {
            // Hotbar slots come first, then backpack slots, so materials are taken from the hotbar
            // before the backpack. The iterator is lazy and checks each slot only when it is
            // reached.
            foreach (string cls in new[] { "hotbar", "backpack" })
            {
                IInventory inv = ((IPlayer)sp).InventoryManager?.GetOwnInventory(cls);
                if (inv == null) continue;
                foreach (ItemSlot s in inv)
                    if (s?.Itemstack != null && !(s is ItemSlotBackpack)) yield return s;
            }
        }

        /// <summary>All-or-nothing: pulls the materials out of the player's hotbar
        /// and backpack and records them in the deposit ledger under a new grow tag;
        /// missing lists what is short.</summary>
        bool TakeFromBags(IServerPlayer sp, List<StallSiteMaterial> mats, out string missing)
        {
            // The first pass only counts. Every shortfall is collected before returning, so a
            // failed call removes nothing and `missing` names all absent materials at once.
            List<StallSiteMaterial> shortOf = new List<StallSiteMaterial>();
            foreach (StallSiteMaterial m in mats)
            {
                int have = 0;
                foreach (ItemSlot s in OwnSlots(sp))
                    if (StallSite.Matches(m.Code, s.Itemstack)) have += s.Itemstack.StackSize;
                if (have < m.Qty) shortOf.Add(new StallSiteMaterial { Code = m.Code, Qty = m.Qty - have, Name = m.Name });
            }
            // `missing` is always set, and it is an empty string on success.
            missing = MatsText(shortOf, sp.LanguageCode);
            if (shortOf.Count > 0) return false;
            // Picks the lowest g for which no ledger key starts with "grow{g}#". Each widening
            // therefore gets its own ledger tag: grow0, then grow1, and so on.
            int g = 0;
            while (dep.Keys.Any(k => k.StartsWith("grow" + g + "#"))) g++;
            string tag = "grow" + g;
            for (int i = 0; i < mats.Count; i++)
            {
                int need = mats[i].Qty;
                string dk = DepKey(tag, i);
                // The matching slots are copied into a list first, so the set being walked does
                // not change while stacks are taken out of it.
                foreach (ItemSlot s in OwnSlots(sp).ToList())
                {
                    if (need <= 0) break;
                    if (!StallSite.Matches(mats[i].Code, s.Itemstack)) continue;
                    string code = s.Itemstack.Collectible.Code.ToString();
                    string cls = s.Itemstack.Class == EnumItemClass.Block ? "block" : "item";
                    // Takes at most the remaining need from each stack. Example: with 10 needed
                    // and stacks of 6 and 8, it takes 6 and then 4.
                    ItemStack taken = s.TakeOut(Math.Min(need, s.Itemstack.StackSize));
                    s.MarkDirty();
                    if (taken == null) continue;
                    need -= taken.StackSize;
                    int cur;
                    // `cur` holds the ledger total before this addition, or 0 for a new key. It is
                    // handed to AddDep together with the existing packed code string, so the two
                    // ledgers are updated together.
                    dep[dk] = (dep.TryGetValue(dk, out cur) ? cur : 0) + taken.StackSize;
                    depCode[dk] = AddDep(depCode.TryGetValue(dk, out string joined) ? joined : null, cur, cls, code, taken.StackSize);
                }
            }
            return true;
        }

        /// <summary>Takes qty pieces matching the pattern off the deposit ledger
        /// (non-slot entries and the yard slot) and drops their salvage at the given spot.</summary>
        void SalvageFrame(string pattern, int qty, Vec3d at)
        {
            AssetLocation pat = new AssetLocation(pattern);
            // Only ledger keys outside the "slot:" namespace, plus the yard slot's keys, are
            // searched, so slot deposits other than the yard are never salvaged here. The key list
            // is copied because entries are removed or rewritten inside the loop.
            foreach (string k in dep.Keys.Where(k => !k.StartsWith("slot:") || k.StartsWith("slot:yard#")).ToList())
            {
                if (qty <= 0) break;
                if (!depCode.TryGetValue(k, out string packed)) continue;
                // Each packed entry becomes (class, code, quantity) parts. Matching parts are
                // drained in order until `qty` is used up, and whatever remains of `qty` carries
                // over to the next key.
                List<(string c, string s, int q)> parts = ParseDep(packed, dep[k]);
                for (int i = 0; i < parts.Count && qty > 0; i++)
                {
                    (string cls, string code, int n) = parts[i];
                    if (n <= 0 || !WildcardUtil.Match(pat, new AssetLocation(code))) continue;
                    int take = Math.Min(n, qty);
                    qty -= take;
                    parts[i] = (cls, code, n - take);
                    // Salvage is dropped per part at the given position, using StallSite.Salvage
                    // for the amount taken.
                    StallSite.Drop(Api.World, at, code, cls, StallSite.Salvage(code, take));
                }
                // Both ledgers are rewritten to stay consistent. An emptied key disappears from
                // both, and otherwise the total and the "class|code|qty" list joined by ";" are
                // rebuilt from the parts that remain.
                parts.RemoveAll(x => x.q <= 0);
                int left = parts.Sum(x => x.q);
                if (left <= 0)
                {
                    dep.Remove(k);
                    depCode.Remove(k);
                }
                else
                {
                    dep[k] = left;
                    depCode[k] = string.Join(";", parts.Select(x => x.c + "|" + x.s + "|" + x.q));
                }
            }
        }

        static string ShiftSlot(string slot, int shift)
        {
            // Only keys that begin with 'f' or 'b' and carry an index are renumbered. Example:
            // "f2" with shift 1 becomes "f3". Ledger keys "slot:<slot>" and "slot:<slot>#<i>" have
            // the slot name between "slot:" and "#" renumbered ("slot:f2#0" → "slot:f3#0"). Keys
            // that start with anything else, or that StallLayout.Num cannot parse (result below
            // 0), come back unchanged.
            if (shift != 0 && slot != null && slot.StartsWith("slot:"))
            {
                int h = slot.IndexOf('#');
                string name = h < 0 ? slot.Substring(5) : slot.Substring(5, h - 5);
                return "slot:" + ShiftSlot(name, shift) + (h < 0 ? "" : slot.Substring(h));
            }
            if (shift == 0 || String.IsNullOrEmpty(slot) || slot[0] != 'f' && slot[0] != 'b') return slot;
            int i = StallLayout.Num(slot);
            return i < 0 ? slot : "" + slot[0] + (i + shift);
        }

        /// <summary>Index rekey after prepending (+1) or removing (-1) the first
        /// post column.</summary>
        void ShiftSlots(int shift)
        {
            // Every collection is rebuilt, not edited in place, because dictionary keys cannot be
            // renamed. Done, strikesBy, dep and depCode must all move by the same shift to stay
            // aligned with the renumbered columns.
            if (shift == 0) return;
            List<string> ds = Done.Select(s => ShiftSlot(s, shift)).ToList();
            Done.Clear();
            Done.AddRange(ds);
            List<KeyValuePair<string, int>> st = strikesBy.ToList();
            strikesBy.Clear();
            foreach (KeyValuePair<string, int> e in st) strikesBy[ShiftSlot(e.Key, shift)] = e.Value;
            List<KeyValuePair<string, int>> dl = dep.ToList();
            dep.Clear();
            foreach (KeyValuePair<string, int> e in dl) dep[ShiftSlot(e.Key, shift)] = e.Value;
            List<KeyValuePair<string, string>> dc = depCode.ToList();
            depCode.Clear();
            foreach (KeyValuePair<string, string> e in dc) depCode[ShiftSlot(e.Key, shift)] = e.Value;
        }

        /// <summary>Moves the stall's data to a new base block: the old block becomes
        /// air, the new one gets its extra parts, the saved state, journal and sales.</summary>
        BEBigStall Relocate(BlockBigStall nb, BlockPos newBase)
        {
            IWorldAccessor w = Api.World;
            // The journal, the sales and the serialized state are captured before the old position
            // is set to air, because replacing the block removes this entity.
            List<StallJournalEntry> jnl = JournalCopy();
            List<StallSale> sales = SalesCopy();
            TreeAttribute data = new TreeAttribute();
            ToTreeAttributes(data);
            // When the base stays put (a right-side resize), this clears the position and the next
            // line refills it with the new-width block.
            w.BlockAccessor.SetBlock(0, Pos);
            w.BlockAccessor.SetBlock(nb.Id, newBase);
            BEBigStall moved = w.BlockAccessor.GetBlockEntity(newBase) as BEBigStall;
            if (moved == null)
            {
                w.Logger.Error("[evrorex] лавка: после пересадки нет BE на {0}", newBase);
                return null;
            }
            // The saved data is loaded first so that `moved.Layout` is the new layout when the
            // extra parts are placed from it.
            moved.LoadMoved(data);
            nb.PlaceExtraParts(w, newBase, moved.Layout);
            moved.Invalidate();
            moved.JournalPut(jnl);
            moved.SalesPut(sales);
            moved.AfterMoved();
            return moved;
        }

        /// <summary>Widens or narrows the stall by one post column. Widening takes
        /// the extra materials from the player's bags, free in creative. Narrowing
        /// clears the outer slots, salvages the frame and hands back stock that no
        /// longer fits.</summary>
        protected override void OnResizePacket(IServerPlayer sp, string how)
        {
            // Only the server acts on the request. Only the main owner or an admin may resize, and
            // only a fully built stall can be resized.
            if (Api == null || Api.Side != EnumAppSide.Server || sp == null) return;
            if (!IsMainOwner(sp) && !BlockStall.IsAdmin(sp))
            {
                Err(sp, "evrorex:partner-denied");
                return;
            }
            if (!Built)
            {
                Err(sp, "evrorex:resize-notbuilt");
                return;
            }
            StallLayout nl = Resized(Layout, how);
            // Resized returns null both for a malformed code and for a width limit. A malformed
            // code counts as not growing, so it reports the minimum-width message.
            bool grow = how?.StartsWith("+") == true;
            bool left = how?.EndsWith("l") == true;
            if (nl == null)
            {
                Err(sp, grow ? "evrorex:resize-max" : "evrorex:resize-min");
                return;
            }
            string side = Block?.Variant?["side"] ?? "north";
            // The replacement block code carries the width and facing. Example: widening to 5 on a
            // stall facing east looks up "bigstall-w5-east", and a missing side variant falls back
            // to "north".
            BlockBigStall nb = Api.World.GetBlock(new AssetLocation("evrorex", "bigstall-w" + nl.Width + "-" + side)) as BlockBigStall;
            if (nb == null)
            {
                Api.Logger.Error("[evrorex] нет блока bigstall-w{0}-{1}", nl.Width, side);
                return;
            }
            float rot = LorriVel.Decor.LorraViaSystem.RotYOf(Block);
            // A change on the left moves the base one cell. Growing moves it to cell -1 and
            // shrinking to cell +1, along the stall's rotation. A change on the right keeps the
            // base where it is.
            BlockPos newBase = left ? CellPos(Pos, grow ? -1 : 1, rot) : Pos.Copy();
            if (!nb.CanRelocate(Api.World, sp, newBase, nl, Pos, out string why))
            {
                Err(sp, why);
                return;
            }
            // Players in creative mode grow the stall without paying for materials.
            bool free = sp.WorldData?.CurrentGameMode == EnumGameMode.Creative;
            Vec3d at = Pos.ToVec3d().Add(0.5, 1, 0.5);
            // Left growth inserts column 0, so old indices move +1. Left shrink removes column 0,
            // so the rest move -1. Changes on the right never renumber anything.
            int shift = left ? (grow ? 1 : -1) : 0;
            BEBigStall moved;
            if (grow)
            {
                List<StallSiteMaterial> extra = CostDiff(Layout, nl, YardBuilt);
                if (!free && !TakeFromBags(sp, extra, out string wm))
                {
                    Err(sp, "evrorex:resize-need", wm);
                    return;
                }
            }
            else
            {
                // The outer column's front and back slots are cleared first. Built slots go
                // through RemoveBuiltSlot, while ordered but unbuilt slots get their deposits
                // refunded, their strikes dropped and their module set to empty.
                int outer = left ? 0 : Layout.Width - 1;
                string[] gone = { "f" + outer, "b" + outer };
                foreach (string s in gone)
                {
                    if (SlotBuilt(s)) RemoveBuiltSlot(sp, s);
                    else if (Layout.SlotOrdered(s))
                    {
                        RefundAll("slot:" + s);
                        strikesBy.Remove("slot:" + s);
                        Layout.SetSlot(s, "");
                    }
                }
                // The arguments are reversed from widening, so this lists what the current frame
                // has beyond the narrower one, and that surplus is salvaged from the ledger.
                foreach (StallSiteMaterial m in CostDiff(nl, Layout, YardBuilt)) SalvageFrame(m.Code, m.Qty, at);
                // The layout is recomputed because the slots of the current Layout were just
                // cleared, and the earlier copy predates that.
                nl = Resized(Layout, how);
                // Stock capacity is 18 per column plus 9 per side entry. Example: width 3 with 2
                // sides keeps 54 + 18 = 72 slots, and anything in slot 72 or later is handed back
                // to the player.
                int keep = 18 * nl.Width;
                foreach ((int _, string _) in nl.Sides) keep += 9;
                for (int i = Math.Min(keep, Stock.Count); i < Stock.Count; i++)
                    if (!Stock[i].Empty)
                    {
                        ItemStack st = Stock[i].Itemstack;
                        Stock[i].Itemstack = null;
                        Stock[i].MarkDirty();
                        Give(sp, st, at);
                    }
            }
            // The keys are renumbered and the new layout is set before Relocate, because Relocate
            // serializes this entity's current state into the new block.
            ShiftSlots(shift);
            Layout = nl;
            stages = null;
            moved = Relocate(nb, newBase);
            Api.World.PlaySoundAt(new AssetLocation("game:sounds/block/planks"), newBase.X + 0.5, newBase.Y + 0.5, newBase.Z + 0.5, null, 0.9f, 16, 0.9f);
            Msg(sp, "evrorex:resize-done", StallLayout.WidthText(nl.Width));
            // The journal entry goes to the entity that was moved in. A failed relocation returns
            // null, and no entry is written then.
            moved?.Journal(sp, grow ? "resize-grow" : "resize-shrink", "", 0, 0, StallLayout.WidthText(nl.Width));
        }
        #endregion

        #region Packing
        /// <summary>
        /// Starts as a normalized empty layout and is replaced whenever the stall is resized.
        /// </summary>
        public StallLayout Layout = new StallLayout().Normalize();
        /// <summary>Finished building slots, StallLayout.Slots() keys.</summary>
        public readonly List<string> Done = new List<string>();
        private readonly Dictionary<string, int> strikesBy = new Dictionary<string, int>();
        /// <summary>
        /// Deposit ledger that maps a key to the total count deposited. depCode uses the same keys
        /// to hold the matching "class|code|qty" parts joined by ";", and the two are always added,
        /// edited and removed together.
        /// </summary>
        private readonly Dictionary<string, int> dep = new Dictionary<string, int>();
        private readonly Dictionary<string, string> depCode = new Dictionary<string, string>();
        private readonly Dictionary<long, long> lastStrike = new Dictionary<long, long>();
        private readonly Dictionary<Vec3i, Cuboidf[]> colCache = new Dictionary<Vec3i, Cuboidf[]>();
        private readonly Dictionary<Vec3i, Cuboidf[]> selCache = new Dictionary<Vec3i, Cuboidf[]>();
        private List<string> placeModule = new List<string>();
        private List<bool> placeHead = new List<bool>();
        private List<float> placeTurn = new List<float>();
        private List<int> placeBar = new List<int>();
        private List<string> placeGroup = new List<string>();

        public static StallLayout PackedLayout(ItemStack st)
        {
            // A stack without the packed tree attribute is not a packed stall, so this returns
            // null.
            ITreeAttribute packed = st?.Attributes?[PackedAttr] as ITreeAttribute;
            if (packed == null) return null;
            return StallLayout.FromJson(packed.GetString("layout", ""));
        }

        public static int PackedSlots(ItemStack st)
        {
            ITreeAttribute packed = st?.Attributes?[PackedAttr] as ITreeAttribute;
            if (packed == null) return 0;
            // Counts the non-empty entries in the comma-separated "done" list. Example: "f0,b1,"
            // gives 2, and a missing or empty value gives 0.
            return (packed.GetString("done", "") ?? "").Split(',').Count(s => s.Length > 0);
        }

        /// <summary>Packs an empty built stall into a stall plan item that carries its saved state.</summary>
        protected override void OnPackPacket(IServerPlayer sp)
        {
            if (Api == null || Api.Side != EnumAppSide.Server || sp == null) return;
            if (!IsMainOwner(sp) && !BlockStall.IsAdmin(sp))
            {
                Err(sp, "evrorex:partner-denied");
                return;
            }
            if (!Built)
            {
                Err(sp, "evrorex:resize-notbuilt");
                return;
            }
            Item item = Api.World.GetItem(new AssetLocation("evrorex", "stallplan"));
            if (item == null) return;
            // Ordered slots that were never built are refunded and cleared before packing, so the
            // plan does not carry pending orders or their deposits.
            foreach (string key in Layout.Slots())
                if (Layout.SlotOrdered(key) && !SlotBuilt(key))
                {
                    RefundAll("slot:" + key);
                    strikesBy.Remove("slot:" + key);
                    Layout.SetSlot(key, "");
                }
            EmptyTo(sp);
            Invalidate();
            TreeAttribute data = new TreeAttribute();
            ToTreeAttributes(data);
            // Position, block code and the market and hire keys are stripped, so the plan holds no
            // tie to this spot or market when it is placed again.
            foreach (string k in new[] { "posx", "posy", "posz", "posdimension", "blockCode", "inMarket", "mktOwner", "mktUid", "kwage", "khire", "klvl" })
                data.RemoveAttribute(k);
            ItemStack outStack = new ItemStack(item);
            outStack.Attributes[PackedAttr] = data;
            // The plan is given at the player's position raised by 0.5, after the stall block has
            // already been removed.
            Vec3d at = sp.Entity.Pos.XYZ.Add(0, 0.5, 0);
            BlockPos gone = Pos.Copy();
            Api.World.BlockAccessor.SetBlock(0, gone);
            Api.World.PlaySoundAt(new AssetLocation("game:sounds/block/planks"), gone.X + 0.5, gone.Y + 0.5, gone.Z + 0.5, null, 0.8f, 16, 0.9f);
            Give(sp, outStack, at);
            Msg(sp, "evrorex:pack-done");
        }

        public void Unpack(ITreeAttribute saved, IServerPlayer sp)
        {
            // The state is cloned so the stack's stored attributes stay untouched. Partners are
            // kept only when the same owner unpacks the stall, and ownership always passes to the
            // unpacking player.
            ITreeAttribute st = saved.Clone();
            if (st.GetString("owner", "") != sp.PlayerUID) st.RemoveAttribute("partners");
            st.SetString("owner", sp.PlayerUID);
            st.SetString("ownerName", sp.PlayerName);
            // Follows the same load, Invalidate and AfterMoved sequence that Relocate uses, but
            // without restoring a journal or sales.
            LoadMoved(st);
            Invalidate();
            AfterMoved();
        }
        #endregion

        #region End stall rendering
        /// <summary>
        /// Static caches are shared by every stall instance in the process.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, float[][]>> placesCache = new Dictionary<string, Dictionary<string, float[][]>>();
        static readonly Dictionary<string, Dictionary<string, float[]>> decorCache = new Dictionary<string, Dictionary<string, float[]>>();

        static readonly HashSet<string> GeneralModules = new HashSet<string> { "counter", "trestle", "steps", "side-table" };

        static readonly Dictionary<string, Shape> shapes = new Dictionary<string, Shape>();

        /// <summary>Mannequin slot groups in dressing order.</summary>
        static readonly string[][] MannSlots = new[]
        {
            new[] { "upperbody", "arm", "hand" },
            new[] { "upperbodyover", "shoulder", "neck", "emblem", "waist" },
            new[] { "lowerbody" },
            new[] { "foot" },
            new[] { "head", "face" },
            new[] { "armorhead" },
            new[] { "armorbody" },
            new[] { "armorlegs" }
        };

        /// <summary>Item categories shown on the stand: head, body and leg armor, then held gear.</summary>
        static readonly string[][] StandCats = new[]
        {
            new[] { "armorhead" },
            new[] { "armorbody" },
            new[] { "armorlegs" },
            new[] { "shield", "toolholding", "utilities", "weaponfalx", "bowlong", "weapon1m", "bowshort" }
        };

        /// <summary>Slot code for each stand category.</summary>
        static readonly string[] StandSlotCode = { "head", "body", "legs", "lefthand" };

        /// <summary>
        /// One two-number range per key "l", "m" and "r".
        /// </summary>
        static readonly Dictionary<string, float[]> BuyerRng = new Dictionary<string, float[]>()
        {
            ["l"] = new float[] { 3.4f, 16 },
            ["m"] = new float[] { 0, 16 },
            ["r"] = new float[] { 0, 12.6f }
        };

        static readonly Dictionary<string, TextureAtlasPosition> signFaces = new Dictionary<string, TextureAtlasPosition>();
        static readonly Dictionary<string, TextureAtlasPosition> nameFaces = new Dictionary<string, TextureAtlasPosition>();

        static readonly Dictionary<string, Shape> joinedShapes = new Dictionary<string, Shape>();

        void AddMannMesh(MeshData m)
        {
            // The first mesh added becomes mannMesh itself, and later meshes are appended into it.
            if (mannMesh == null) mannMesh = m;
            else mannMesh.AddMeshData(m);
        }

        /// <summary>
        /// Walks the names in order and returns the first one present in `a.keys` whose `a.src`
        /// entry is neither null nor `a.unknown`. Null names are skipped, and null is returned when
        /// nothing matches.
        /// </summary>
        /// <summary>
        /// What FirstResolved looks in: the texture codes known, the source they resolve through and
        /// the atlas's unknown-texture position, which counts as unresolved.
        /// </summary>
        struct hl { public ICollection<string> keys; public ITexPositionSource src; public TextureAtlasPosition unknown; }

        static TextureAtlasPosition FirstResolved(string[] names, ref hl a)
        {
            foreach (string n in names)
                if (n != null && a.keys.Contains(n))
                {
                    TextureAtlasPosition t = a.src[n];
                    if (t != null && t != a.unknown) return t;
                }
            return null;
        }

        internal static StallLayout.SlotXf SlotAt(float x, float px = 0f, float pz = 0f, float turn = 0f)
        {
            return new StallLayout.SlotXf(x, px, pz, turn);
        }

        /// <summary>
        /// Wraps the block's texture source. The wood keys are suffixed with the wood variant, so
        /// "pl" with wood "oak" becomes "pl-oak". "linen" becomes "linen-{cloth}" when a cloth is
        /// given, and every other code passes through unchanged.
        /// </summary>
        sealed class TexSource : ITexPositionSource
        {
            static readonly HashSet<string> WoodKeys = new HashSet<string> { "pl", "db", "bark", "crate", "crin" };

            readonly ITexPositionSource block;
            readonly string wood;
            readonly string cloth;

            public TexSource(ITexPositionSource block, string wood, string cloth = null)
            {
                this.block = block;
                this.wood = wood;
                this.cloth = cloth;
            }

            public Size2i AtlasSize
            {
                get { return block.AtlasSize; }
            }

            public TextureAtlasPosition this[string code]
            {
                get
                {
                    if (WoodKeys.Contains(code)) return block[code + "-" + wood];
                    if (code == "linen" && cloth != null) return block["linen-" + cloth];
                    return block[code];
                }
            }
        }

        /// <summary>Stand textures: baked composite textures first, then the shape's
        /// own textures, anything else transparent.</summary>
        sealed class StandTex : ITexPositionSource
        {
            static readonly AssetLocation Transparent = new AssetLocation("block/transparent");

            readonly ICoreClientAPI capi;
            readonly Dictionary<string, CompositeTexture> tex;
            readonly Shape shape;

            public StandTex(ICoreClientAPI capi, Dictionary<string, CompositeTexture> tex, Shape shape)
            {
                this.capi = capi;
                this.tex = tex;
                this.shape = shape;
            }

            public Size2i AtlasSize
            {
                get { return capi.BlockTextureAtlas.Size; }
            }

            /// <summary>
            /// Resolution order: a baked composite texture first, then the shape's own texture path
            /// (inserted into the block atlas if absent), otherwise the transparent texture.
            /// "seraph" never resolves through the shape, so it comes out transparent unless a
            /// baked entry exists.
            /// </summary>
            public TextureAtlasPosition this[string code]
            {
                get
                {
                    if (tex.TryGetValue(code, out CompositeTexture ct) && ct?.Baked != null)
                        return capi.BlockTextureAtlas.Positions[ct.Baked.TextureSubId];
                    if (code != "seraph" && shape.Textures != null &&
                        shape.Textures.TryGetValue(code, out AssetLocation loc) && loc != null)
                    {
                        TextureAtlasPosition p = capi.BlockTextureAtlas[loc];
                        if (p == null) capi.BlockTextureAtlas.GetOrInsertTexture(loc, out _, out p);
                        if (p != null) return p;
                    }
                    capi.BlockTextureAtlas.GetOrInsertTexture(Transparent, out _, out TextureAtlasPosition t);
                    return t;
                }
            }
        }

        /// <summary>Textures of worn pieces: baked composite textures, anything else transparent.</summary>
        partial class DressTex : ITexPositionSource
        {
            readonly ICoreClientAPI capi;
            readonly Dictionary<string, CompositeTexture> tex;

            public DressTex(ICoreClientAPI capi, Dictionary<string, CompositeTexture> tex)
            {
                this.capi = capi;
                this.tex = tex;
            }

            public Size2i AtlasSize
            {
                get { return capi.BlockTextureAtlas.Size; }
            }

            public TextureAtlasPosition this[string code]
            {
                get
                {
                    // "seraph" is always transparent here, and only baked composite textures
                    // resolve, so body textures never show through worn pieces.
                    if (code != "seraph" && tex.TryGetValue(code, out CompositeTexture ct) && ct?.Baked != null)
                        return capi.BlockTextureAtlas.Positions[ct.Baked.TextureSubId];
                    capi.BlockTextureAtlas.GetOrInsertTexture(Transparent, out _, out TextureAtlasPosition t);
                    return t;
                }
            }
        }
        #endregion
    }
}
