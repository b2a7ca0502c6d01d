// Stand-in game (the host): the typed commands of DESIGN.md, each acting as the player would.
using System.Globalization;
using System.Text;
using Gui.Widgets.Framework;
using LHCore.Ui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Host;

public partial class Game
{
    GuiListing listing;

    /// <summary>Runs one command line; errors in the mod are printed, not thrown.</summary>
    public void Exec(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith('#')) return;
        try { Dispatch(line); WatchMounts(); }
        catch (Exception e)
        {
            var inner = e is System.Reflection.TargetInvocationException t && t.InnerException != null ? t.InnerException : e;
            Print($"exception: {inner.GetType().Name}: {inner.Message}");
            var at = inner.StackTrace?.Split('\n').FirstOrDefault(l => l.Contains(" in ") || l.Contains("at "))?.Trim();
            if (at != null) Print("  " + at);
        }
        Flush();
    }

    static List<string> Words(string s)
    {
        var list = new List<string>();
        var sb = new StringBuilder();
        bool q = false, any = false;
        foreach (var ch in s)
        {
            if (ch == '"') { q = !q; any = true; continue; }
            if (ch == ' ' && !q) { if (any || sb.Length > 0) list.Add(sb.ToString()); sb.Clear(); any = false; continue; }
            sb.Append(ch);
        }
        if (any || sb.Length > 0) list.Add(sb.ToString());
        return list;
    }

    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    static BlockPos P(List<string> w, int i) => new BlockPos(int.Parse(w[i]), int.Parse(w[i + 1]), int.Parse(w[i + 2]));

    ServerPlayer SP => ActingServer ?? throw new Exception("no player: join first");
    ClientSide CS => ActingClient ?? throw new Exception("no player: join first");

    void Dispatch(string line)
    {
        if (line.StartsWith('/')) { TypedCommand(Acting, line); return; }
        var w = Words(line);
        var rest = w.Skip(1).ToList();
        bool shift = rest.Remove("shift"), ctrl = rest.Remove("ctrl");
        switch (w[0])
        {
            case "join": Join(rest[0], rest.Contains("admin"), rest.Contains("creative")); Print($"joined {rest[0]}"); break;
            case "as": if (!Clients.ContainsKey(rest[0])) throw new Exception("not online: " + rest[0]); Acting = rest[0]; break;
            case "leave": Print($"left {Acting}"); Leave(Acting); break;
            case "give": Give(rest); break;
            case "select": SP.Inv.ActiveSlot = int.Parse(rest[0]); CS.Me.Inv.ActiveSlot = SP.Inv.ActiveSlot; break;
            case "wear": Wear(rest[0]); break;
            case "place": Place(rest); break;
            case "use": Use(rest, shift, ctrl); break;
            case "held": Held(rest, shift); break;
            case "hit": Break(P(rest, 0), false); break;
            case "break": Break(P(rest, 0), true); break;
            case "pick": Pick(P(rest, 0)); break;
            case "entities": foreach (var e in Server.HWorld.Entities.Values) Print($"entity {e.EntityId} {e.Code} {e.GetName()} at {Num(e.ServerPos.X)} {Num(e.ServerPos.Y)} {Num(e.ServerPos.Z)}"); break;
            case "entity": EntityUse(long.Parse(rest[0]), shift); break;
            case "attack": Attack(long.Parse(rest[0])); break;
            case "look": Look(rest[0]); break;
            case "tp": Tp(F(rest[0]), F(rest[1]), F(rest[2])); break;
            case "key": Key(rest[0]); break;
            case "walk": Walk(rest, shift); break;
            case "gui": Gui(); break;
            case "click": Click(rest, shift); break;
            case "hold": Listing().Hold(int.Parse(rest[0])); break;
            case "type": Listing().Type(int.Parse(rest[0]), string.Join(" ", rest.Skip(1))); break;
            case "slot": Listing().ClickSlot(int.Parse(rest[0]), shift); break;
            case "close": CloseTop(); break;
            case "inv": Inv(); break;
            case "iteminfo": ItemInfo(); break;
            case "be": BeTree(P(rest, 0)); break;
            case "info": Info(rest); break;
            case "mesh": Mesh(P(rest, 0)); break;
            case "ground": Ground(); break;
            case "chat": ChatOut(); break;
            case "tick": RunTime(double.Parse(rest[0], CultureInfo.InvariantCulture)); break;
            case "days": Days(double.Parse(rest[0], CultureInfo.InvariantCulture)); break;
            case "save": Server.Save(); Print("saved"); break;
            case "reload": Reload(); Print("reloaded"); break;
            default: throw new Exception("unknown command: " + w[0]);
        }
    }

    static string Num(double d) => Math.Round(d, 2).ToString(CultureInfo.InvariantCulture);

    // ---- chat commands ----

    /// <summary>A typed /command: the client's own commands first, else the server's.</summary>
    public void TypedCommand(string player, string text)
    {
        var line = text.TrimStart('/');
        if (player == null) throw new Exception("no player: join first");
        var res = Clients.TryGetValue(player, out var c) ? c.Commands.Execute(line, c.Me) : null;
        if (res == null)
        {
            var sp = Server.Players.GetValueOrDefault(player);
            res = Server.Commands.Execute(line, sp) ?? (BuiltIn(line) ? TextCommandResult.Success() : TextCommandResult.Error("No such command: " + line.Split(' ')[0]));
        }
        if (!string.IsNullOrEmpty(res.StatusMessage)) Chat(player, (res.Status == EnumCommandStatus.Error ? "error: " : "") + res.StatusMessage);
        Flush();
    }

    /// <summary>The game's own /group, /player … privilege grant, /worldconfig.</summary>
    bool BuiltIn(string line)
    {
        var w = Words(line);
        if (w[0] == "group" && w.Count >= 3 && w[1] == "create")
        {
            var g = new Vintagestory.API.Server.PlayerGroup { Uid = Server.GroupList.Count + 1, Name = w[2] };
            Server.GroupList.Add(g);
            SP.Data.Groups.Add(g.Uid);
            Chat(Acting, "group created: " + g.Name);
            return true;
        }
        if (w[0] == "group" && w.Count >= 4 && w[1] == "add")
        {
            var g = Server.GetPlayerGroupByName(w[2]) ?? throw new Exception("no group " + w[2]);
            Data(w[3]).Groups.Add(g.Uid);
            Chat(Acting, $"{w[3]} added to {g.Name}");
            return true;
        }
        if (w[0] == "player" && w.Count >= 5 && w[2] == "privilege")
        {
            var d = Data(w[1]);
            if (w[3] == "grant") d.Privileges.Add(w[4]); else d.Privileges.Remove(w[4]);
            Chat(Acting, $"privilege {w[4]} {(w[3] == "grant" ? "granted to" : "revoked from")} {w[1]}");
            return true;
        }
        if (w[0] == "worldconfig" && w.Count >= 3)
        {
            foreach (var world in new[] { Server.HWorld }.Concat(Clients.Values.Select(c => c.HWorld)))
                SetValue(world.Config, w[1], ParseValue(w[2]));
            Chat(Acting, $"worldconfig {w[1]} = {w[2]}");
            return true;
        }
        return false;
    }

    // ---- items ----

    void Give(List<string> rest)
    {
        var code = rest[0];
        int n = rest.Count > 1 && int.TryParse(rest[1], out var q) ? q : 1;
        var coll = Server.Collectible(code) ?? throw new Exception("unknown item or block: " + code);
        var stack = new ItemStack(coll, n);
        foreach (var kv in rest.Skip(1).Where(s => s.Contains('=')))
        {
            var k = kv[..kv.IndexOf('=')]; var v = ParseValue(kv[(kv.IndexOf('=') + 1)..]);
            // "contents/0=@game:waterportion*1000": a path goes into sub-trees, "@CODE*N" is an item stack
            ITreeAttribute tree = stack.Attributes;
            while (k.Contains('/')) { var sub = k[..k.IndexOf('/')]; tree = tree.GetTreeAttribute(sub) ?? (ITreeAttribute)(tree[sub] = new TreeAttribute()); k = k[(k.IndexOf('/') + 1)..]; }
            if (v is string sv && sv.StartsWith('@'))
            {
                var parts = sv[1..].Split('*');
                tree.SetItemstack(k, new ItemStack(Server.Collectible(parts[0]) ?? throw new Exception("unknown item or block: " + parts[0]), parts.Length > 1 ? int.Parse(parts[1]) : 1));
            }
            else SetValue(tree, k, v);
        }
        int before = stack.StackSize;
        SP.Inv.TryGiveItemstack(stack);
        if (stack.StackSize > 0) Server.HWorld.SpawnItemEntity(stack, SP.EntityP.ServerPos.XYZ);
        Print($"gave {before} {code}");
        Server.SyncPlayer(SP);
    }

    IEnumerable<ItemSlot> BagSlots(InvManager inv)
    {
        for (int i = 0; i < inv.Hotbar.Count; i++) yield return inv.Hotbar[i];
        for (int i = 0; i < inv.Backpack.Count; i++) if (inv.Backpack[i] is ItemSlotBagContent) yield return inv.Backpack[i];
    }

    ItemSlot FindSlot(InvManager inv, string code) => BagSlots(inv).FirstOrDefault(s => s.Itemstack?.Collectible?.Code?.ToString() == new AssetLocation(code).ToString());

    void Wear(string code)
    {
        var src = FindSlot(SP.Inv, code) ?? throw new Exception("not in the bags: " + code);
        var gear = SP.Inv.Own[GlobalConstants.characterInvClassName];
        var target = Enumerable.Range(0, gear.Count).Select(i => gear[i]).FirstOrDefault(s => s.Empty && s.CanHold(src)) ?? throw new Exception("no free gear slot");
        src.TryPutInto(Server.HWorld, target, 1);
        Print($"wearing {code}");
    }

    void Inv()
    {
        foreach (var (cls, inv) in SP.Inv.Own)
            for (int i = 0; i < inv.Count; i++)
            {
                var s = inv[i];
                if (s == null) continue;
                if (s.Itemstack == null) { if (inv == SP.Inv.Backpack && s is ItemSlotBagContent) Print($"{cls} {i}: (empty {s.StorageType})"); continue; }
                Print($"{cls} {i}: {StackText(s.Itemstack)}");
            }
        PrintNearHeat();
    }

    public static string StackText(ItemStack st)
    {
        var sb = new StringBuilder($"{st.StackSize} {st.Collectible?.Code}");
        if (st.Attributes != null && st.Attributes.Count > 0) sb.Append(' ').Append(TreeText(st.Attributes));
        return sb.ToString();
    }

    public static string TreeText(ITreeAttribute tree)
    {
        var parts = new List<string>();
        foreach (var k in tree.Keys)
        {
            var v = tree[k];
            parts.Add(k + "=" + (v is ITreeAttribute t ? TreeText(t) : v is ItemstackAttribute isa ? "[" + (isa.value == null ? "null" : StackText(isa.value)) + "]" : v?.ToString()));
        }
        return "{" + string.Join(", ", parts) + "}";
    }

    void ItemInfo()
    {
        var slot = CS.Me.Inv.ActiveHotbarSlot;
        if (slot.Empty) { Print("(empty hand)"); return; }
        var sb = new StringBuilder();
        slot.Itemstack.Collectible.GetHeldItemInfo(slot, sb, CS.HWorld, false);
        Print(slot.Itemstack.GetName());
        foreach (var l in sb.ToString().Split('\n')) if (l.Trim().Length > 0) Print(l.TrimEnd());
        foreach (var wi in slot.Itemstack.Collectible.GetHeldInteractionHelp(slot) ?? Array.Empty<WorldInteraction>())
            Print($"help: {Lang.Get(wi.ActionLangCode)} [{wi.MouseButton}{(wi.HotKeyCode != null ? "+" + wi.HotKeyCode : "")}]");
    }

    // ---- blocks ----

    static BlockFacing Face(List<string> rest, int i, BlockFacing def) => rest.Count > i && BlockFacing.FromCode(rest[i]) is BlockFacing f ? f : def;

    BlockSelection Sel(BlockPos pos, BlockFacing face, Vec3d hit, IWorldAccessor world)
        => new BlockSelection { Position = pos, Face = face, HitPosition = hit ?? new Vec3d(0.5 + face.Normali.X * 0.5, 0.5 + face.Normali.Y * 0.5, 0.5 + face.Normali.Z * 0.5), Block = world.BlockAccessor.GetBlock(pos) };

    static Vec3d At(List<string> rest)
    {
        int i = rest.IndexOf("at");
        if (i < 0) return null;
        var v = new Vec3d(F(rest[i + 1]), F(rest[i + 2]), F(rest[i + 3]));
        rest.RemoveRange(i, 4);
        return v;
    }

    void Keys(bool shift, bool ctrl)
    {
        foreach (var e in new[] { SP.EntityP, CS.Me.EntityP })
        {
            if (e == null) continue;
            e.Controls.ShiftKey = shift; e.Controls.Sneak = shift; e.Controls.CtrlKey = ctrl;
            e.ServerControls.ShiftKey = shift; e.ServerControls.Sneak = shift; e.ServerControls.CtrlKey = ctrl;
        }
    }

    void Place(List<string> rest)
    {
        var code = rest[0];
        var pos = P(rest, 1);
        var face = Face(rest, 4, BlockFacing.UP);
        // the block in hand when it is of that code (with its attributes), else the first such stack in the bags
        var act = SP.Inv.ActiveHotbarSlot;
        var slot = act.Itemstack?.Collectible?.Code?.ToString() == new AssetLocation(code).ToString() ? act : FindSlot(SP.Inv, code);
        // In creative mode the block is created from its code when the player has none. The game
        // still requires the block to be in hand in creative, and only leaves the stack
        // unconsumed.
        if (slot == null && SP.WorldData.CurrentGameMode == EnumGameMode.Creative) { var coll = Server.Collectible(code); if (coll != null) slot = new DummySlot(new ItemStack(coll)); }
        if (slot == null) throw new Exception("not in the bags: " + code);
        var block = slot.Itemstack.Block ?? throw new Exception("not a block: " + code);
        var sel = Sel(pos, face, null, Server.HWorld);
        sel.DidOffset = true;
        SP.CurrentBlockSelection = sel;
        string failure = "__ignore__";
        if (block.TryPlaceBlock(Server.HWorld, SP, slot.Itemstack, sel, ref failure))
        {
            if (SP.WorldData.CurrentGameMode != EnumGameMode.Creative) { slot.TakeOut(1); slot.MarkDirty(); }
            Print($"placed {block.Code} at {pos.X} {pos.Y} {pos.Z}");
            Server.SyncPlayer(SP);
        }
        else
        {
            var text = failure != null && failure != "__ignore__" ? Lang.Get("placefailure-" + failure) : null;
            Print($"place refused{(failure != "__ignore__" ? ": " + failure : "")}");
            if (text != null) Chat(Acting, "error: " + text);
        }
    }

    void Use(List<string> rest, bool shift, bool ctrl)
    {
        var hit = At(rest);
        var pos = P(rest, 0);
        var face = Face(rest, 3, BlockFacing.UP);
        Keys(shift, ctrl);
        LookAt(pos, face, hit);
        var csel = Sel(pos, face, hit, CS.HWorld);
        var ssel = Sel(pos.Copy(), face, hit?.Clone(), Server.HWorld);
        CS.Me.CurrentBlockSelection = csel;
        SP.CurrentBlockSelection = ssel;
        var cb = csel.Block;
        bool client = cb.OnBlockInteractStart(CS.HWorld, CS.Me, csel);
        bool server = false;
        if (client)
        {
            server = ssel.Block.OnBlockInteractStart(Server.HWorld, SP, ssel);
            // Here the client's block interaction runs a single step with 0.1 s elapsed, and
            // OnBlockInteractStop follows only when that step returns true. In the game,
            // OnBlockInteractStep is called again every frame for as long as the mouse button is
            // held, so an interaction that needs several seconds of holding gets only its first
            // tenth of a second.
            if (cb.OnBlockInteractStep(0.1f, CS.HWorld, CS.Me, csel)) cb.OnBlockInteractStop(0.1f, CS.HWorld, CS.Me, csel);
            if (server && ssel.Block.OnBlockInteractStep(0.1f, Server.HWorld, SP, ssel)) ssel.Block.OnBlockInteractStop(0.1f, Server.HWorld, SP, ssel);
            Print($"use {cb.Code}: handled");
        }
        else
        {
            var h = HeldUse(csel, ssel);
            Print($"use {cb.Code}: {(h == EnumHandHandling.NotHandled ? "not handled" : "held item " + h)}");
        }
        Keys(false, false);
        Flush();
    }

    void Held(List<string> rest, bool shift)
    {
        var hit = At(rest);
        BlockSelection csel = null, ssel = null;
        if (rest.Count >= 3)
        {
            var pos = P(rest, 0);
            var face = Face(rest, 3, BlockFacing.UP);
            csel = Sel(pos, face, hit, CS.HWorld);
            ssel = Sel(pos.Copy(), face, hit?.Clone(), Server.HWorld);
            CS.Me.CurrentBlockSelection = csel; SP.CurrentBlockSelection = ssel;
        }
        Keys(shift, false);
        var before = Server.HWorld.Entities.Keys.ToHashSet();
        var h = HeldUse(csel, ssel);
        Print($"held: {h}");
        if (heldAnim != null) Print("animation " + heldAnim);
        // an entity the held item spawned (a creature, a shot arrow) shows with its id
        foreach (var e in Server.HWorld.Entities.Values.Where(e => !before.Contains(e.EntityId) && e is not EntityItem).ToList())
            Print($"spawned entity {e.EntityId} {e.Code} at {Num(e.ServerPos.X)} {Num(e.ServerPos.Y)} {Num(e.ServerPos.Z)}");
        Keys(false, false);
    }

    string heldAnim;

    EnumHandHandling HeldUse(BlockSelection csel, BlockSelection ssel)
    {
        heldAnim = null;
        var cslot = CS.Me.Inv.ActiveHotbarSlot;
        var sslot = SP.Inv.ActiveHotbarSlot;
        if (sslot.Empty) return EnumHandHandling.NotHandled;
        var ch = EnumHandHandling.NotHandled;
        cslot.Itemstack?.Collectible.OnHeldInteractStart(cslot, CS.Me.EntityP, csel, null, true, ref ch);
        var sh = EnumHandHandling.NotHandled;
        SP.EntityP.Controls.HandUse = EnumHandInteract.HeldItemInteract;
        SP.EntityP.ServerControls.HandUse = EnumHandInteract.HeldItemInteract;
        sslot.Itemstack.Collectible.OnHeldInteractStart(sslot, SP.EntityP, ssel, null, true, ref sh);
        // the third-person animation is chosen while the hand is in use
        heldAnim = sslot.Itemstack?.Collectible.GetHeldTpUseAnimation(sslot, SP.EntityP) ?? "none";
        if (sh != EnumHandHandling.NotHandled && sslot.Itemstack != null && !HoldIgniter(sslot, SP.EntityP, ssel))
        {
            // As in Use, the held interaction gets one OnHeldInteractStep of 0.1 s and then an
            // immediate stop. The game keeps stepping every frame while the right button is held,
            // so items that charge up or take time (eating, drawing a bow) see only a short press.
            // The server side is stepped before the client side here.
            if (sslot.Itemstack.Collectible.OnHeldInteractStep(0.1f, sslot, SP.EntityP, ssel, null))
                sslot.Itemstack?.Collectible.OnHeldInteractStop(0.1f, sslot, SP.EntityP, ssel, null);
        }
        if (ch != EnumHandHandling.NotHandled && cslot.Itemstack != null && !HoldIgniter(cslot, CS.Me.EntityP, csel) && cslot.Itemstack.Collectible.OnHeldInteractStep(0.1f, cslot, CS.Me.EntityP, csel, null))
            cslot.Itemstack?.Collectible.OnHeldInteractStop(0.1f, cslot, CS.Me.EntityP, csel, null);
        SP.EntityP.Controls.HandUse = EnumHandInteract.None;
        SP.EntityP.ServerControls.HandUse = EnumHandInteract.None;
        Server.SyncPlayer(SP);
        return sh != EnumHandHandling.NotHandled ? sh : ch;
    }

    /// <summary>Mining tick by tick: the client's OnGettingBroken; the server breaks the block when the resistance is gone.</summary>
    void Break(BlockPos pos, bool finish)
    {
        var csel = Sel(pos, BlockFacing.UP, null, CS.HWorld);
        CS.Me.CurrentBlockSelection = csel;
        SP.CurrentBlockSelection = Sel(pos.Copy(), BlockFacing.UP, null, Server.HWorld);
        var block = csel.Block;
        // a left click goes to the held item first (e.g. the plumb and square reinforces)
        var held = SP.Inv.ActiveHotbarSlot;
        if (!held.Empty)
        {
            var ch = EnumHandHandling.NotHandled; var sh = EnumHandHandling.NotHandled;
            CS.Me.Inv.ActiveHotbarSlot.Itemstack?.Collectible.OnHeldAttackStart(CS.Me.Inv.ActiveHotbarSlot, CS.Me.EntityP, csel, null, ref ch);
            held.Itemstack.Collectible.OnHeldAttackStart(held, SP.EntityP, SP.CurrentBlockSelection, null, ref sh);
            if (sh != EnumHandHandling.NotHandled) { Print($"hit {block.Code}: held item {sh}"); Server.SyncPlayer(SP); return; }
        }
        // Mining uses a fixed 0.05 s per tick and gives up after 40 ticks without progress, or
        // after 40 ticks at all for "hit". In the game OnGettingBroken is called each frame with
        // that frame's time for as long as the button is held, with no such cap. For example, a
        // block whose remaining resistance never drops for 40 ticks prints "no progress" here,
        // where the player could keep holding.
        float remaining = block.Resistance, dt = 0.05f;
        int idle = 0;
        for (int counter = 0; ; counter++)
        {
            // Creative mode skips OnGettingBroken entirely and breaks at once, which matches the
            // game's instant breaking in creative.
            if (CS.Me.WorldData.CurrentGameMode == EnumGameMode.Creative) { remaining = 0; break; }
            float next = block.OnGettingBroken(CS.Me, csel, CS.Me.Inv.ActiveHotbarSlot, remaining, dt, counter);
            idle = next < remaining ? 0 : idle + 1;
            remaining = next;
            if (remaining <= 0 || idle >= 40 || (!finish && counter >= 40)) break;
        }
        if (remaining > 0) { Print($"{(finish ? "break" : "hit")} {block.Code}: no progress"); return; }
        if (!finish) { Print($"hit {block.Code}: would break"); return; }
        var sb = Server.HWorld.GetBlock(pos);
        // a reinforced block with strength left only loses one point a break, and stays
        var bre = Server.GetModSystem<Vintagestory.GameContent.ModSystemBlockReinforcement>();
        if (bre?.IsReinforced(pos) == true) { bre.ConsumeStrength(pos, 1); Server.HWorld.PlaySoundAt(new AssetLocation("game", "sounds/tool/breakreinforced"), pos.X + 0.5, pos.Y + 0.5, pos.Z + 0.5, SP); }
        else sb.OnBlockBroken(Server.HWorld, pos, SP);
        var now = Server.HWorld.GetBlock(pos);
        Print(now.BlockId == sb.BlockId ? $"break {sb.Code}: refused" : $"broke {sb.Code}");
        Server.SyncPlayer(SP);
    }

    void Pick(BlockPos pos)
    {
        var b = Server.HWorld.GetBlock(pos);
        var st = b.OnPickBlock(Server.HWorld, pos);
        if (st == null) { Print("nothing to pick"); return; }
        SP.Inv.ActiveHotbarSlot.Itemstack = st;
        SP.Inv.ActiveHotbarSlot.MarkDirty();
        Print("picked " + StackText(st));
    }

    void BeTree(BlockPos pos)
    {
        var be = Server.HWorld.GetBlockEntity(pos);
        if (be == null) { Print($"no block entity at {pos.X} {pos.Y} {pos.Z} ({Server.HWorld.GetBlock(pos)?.Code})"); return; }
        var tree = new TreeAttribute();
        be.ToTreeAttributes(tree);
        Print($"{be.GetType().Name} {be.Block?.Code}");
        PrintTree(tree, "  ");
    }

    void PrintTree(ITreeAttribute tree, string indent)
    {
        foreach (var k in tree.Keys)
        {
            var v = tree[k];
            if (v is ITreeAttribute t) { Print($"{indent}{k}:"); PrintTree(t, indent + "  "); }
            else if (v is ItemstackAttribute isa) Print($"{indent}{k} = {(isa.value == null ? "null" : StackText(isa.value))}");
            else Print($"{indent}{k} = {v}");
        }
    }

    void Info(List<string> rest)
    {
        var hit = At(rest);
        var pos = P(rest, 0);
        var face = Face(rest, 3, BlockFacing.UP);
        LookAt(pos, face, hit);
        var sel = Sel(pos, face, hit, CS.HWorld);
        CS.Me.CurrentBlockSelection = sel;
        SP.CurrentBlockSelection = Sel(pos.Copy(), face, hit?.Clone(), Server.HWorld);
        var b = sel.Block;
        Print(b.GetPlacedBlockName(CS.HWorld, pos));
        PrintDecors(pos);
        foreach (var l in (b.GetPlacedBlockInfo(CS.HWorld, pos, CS.Me) ?? "").Split('\n')) if (l.Trim().Length > 0) Print(l.TrimEnd());
        foreach (var wi in b.GetPlacedBlockInteractionHelp(CS.HWorld, sel, CS.Me) ?? Array.Empty<WorldInteraction>())
        {
            if (wi.ShouldApply != null && !wi.ShouldApply(wi, sel, null)) continue;
            Print($"help: {Lang.Get(wi.ActionLangCode)} [{wi.MouseButton}{(wi.HotKeyCode != null ? "+" + wi.HotKeyCode : "")}]");
        }
    }

    void Mesh(BlockPos pos)
    {
        var mc = CS.Tesselate(pos);
        Print($"mesh {pos.X} {pos.Y} {pos.Z}: {mc}");
        PrintMeshExtras(pos, mc.Added);
        PrintBlockMesh(pos);
        var be = CS.HWorld.GetBlockEntity(pos);
        var anim = be?.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
            .Select(f => f.GetValue(be)).OfType<Vintagestory.GameContent.BlockEntityAnimationUtil>().FirstOrDefault()
            ?? be?.GetBehavior<Vintagestory.GameContent.BEBehaviorAnimatable>()?.animUtil;
        if (anim?.animator != null) foreach (var a in anim.activeAnimationsByAnimCode.Keys) Print("animation " + a);
        // the textures the block entity's own renderers drew in the last frame
        var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
        if (be != null)
            foreach (var (r, _) in CS.Events.Renderers.ToList())
                if (r.GetType().GetFields(flags).Any(f => f.GetValue(r) == be) && CS.Drawn.TryGetValue(r, out var drawn))
                    foreach (var t in drawn) Print($"drew texture {t} (uploads {CS.Uploads.GetValueOrDefault(t)})");
    }

    void Ground()
    {
        foreach (var e in Server.HWorld.Entities.Values.OfType<EntityItem>())
            if (e.Itemstack != null) Print($"ground {StackText(e.Itemstack)} at {Num(e.ServerPos.X)} {Num(e.ServerPos.Y)} {Num(e.ServerPos.Z)}");
    }

    void ChatOut()
    {
        if (Clients.TryGetValue(Acting ?? "", out var c))
            foreach (var (code, text) in LHNotice.Take(c)) Chat(Acting, $"notice {code}: {text}");
        if (ChatLog.TryGetValue(Acting ?? "", out var l)) { foreach (var s in l) Print(s); l.Clear(); }
    }

    void Days(double days)
    {
        PerishPass();
        // Game time jumps by the whole span in one step, and tick listeners get one pass after it.
        // In the game the calendar advances continuously, and listeners fire many times across the
        // same span.
        Calendar.Add((float)(days * Calendar.HoursPerDay));
        ElapsedMs += 1000;
        PerishPass();
        Server.Events.RunAllOnce(1);
        foreach (var c in Clients.Values.ToList()) c.Events.RunAllOnce(1);
        Flush();
        Print($"day {(int)Calendar.TotalDays + 1}, hour {(int)Calendar.HourOfDay}");
    }

    // ---- entities ----

    void EntityUse(long id, bool shift)
    {
        var se = Server.HWorld.GetEntityById(id) ?? throw new Exception("no entity " + id);
        Keys(shift, false);
        var ce = CS.HWorld.GetEntityById(id);
        ce?.OnInteract(CS.Me.EntityP, CS.Me.Inv.ActiveHotbarSlot, ce.Pos.XYZ, EnumInteractMode.Interact);
        se.OnInteract(SP.EntityP, SP.Inv.ActiveHotbarSlot, se.ServerPos.XYZ, EnumInteractMode.Interact);
        Keys(false, false);
        Print($"interacted with {se.GetName()}");
    }

    void Attack(long id)
    {
        var se = Server.HWorld.GetEntityById(id) ?? throw new Exception("no entity " + id);
        var ce = CS.HWorld.GetEntityById(id);
        ce?.OnInteract(CS.Me.EntityP, CS.Me.Inv.ActiveHotbarSlot, ce.Pos.XYZ, EnumInteractMode.Attack);
        se.OnInteract(SP.EntityP, SP.Inv.ActiveHotbarSlot, se.ServerPos.XYZ, EnumInteractMode.Attack);
        Print($"attacked {se.GetName()}");
    }

    void Look(string name)
    {
        var other = Server.Players.GetValueOrDefault(name) ?? throw new Exception("not online: " + name);
        SP.CurrentEntitySelection = new EntitySelection { Entity = other.EntityP, Position = other.EntityP.ServerPos.XYZ };
        CS.Me.CurrentEntitySelection = new EntitySelection { Entity = CS.HWorld.GetEntityById(other.EntityP.EntityId), Position = other.EntityP.ServerPos.XYZ };
        Print($"looking at {name}");
    }

    void Tp(double x, double y, double z)
    {
        SP.EntityP.ServerPos.SetPos(x, y, z); SP.EntityP.Pos.SetPos(x, y, z);
        foreach (var c in Clients.Values)
            if (c.HWorld.GetEntityById(SP.EntityP.EntityId) is Entity e) { e.Pos.SetPos(x, y, z); e.ServerPos.SetPos(x, y, z); }
        Print($"at {Num(x)} {Num(y)} {Num(z)}");
    }

    void Key(string code)
    {
        if (code == "sneak" && CS.Input.GetHotKeyByCode(code)?.Handler == null) { Sneak(); return; }
        if (code == "toolmodeselect" && CS.Input.GetHotKeyByCode(code)?.Handler == null) { OpenToolModes(); return; }
        if (code == "fly" && CS.Input.GetHotKeyByCode(code)?.Handler == null) { Fly(); return; }
        var hk = CS.Input.GetHotKeyByCode(code) ?? throw new Exception("no hotkey " + code);
        var handled = hk.Handler?.Invoke(hk.CurrentMapping) ?? false;
        Print($"key {code}: {(handled ? "handled" : "not handled")}");
    }

    // ---- gui ----

    GuiListing Listing()
    {
        listing = LhUi.List(CS);
        // a game container's dialog (a chest) shows its slots
        foreach (var d in CS.Gui.OpenedGuis.OfType<GuiDialogBlockEntityInventory>().ToList())
        {
            var dsc = new Gui.Widgets.Inventory.SlotController(CS);
            for (int i = 0; i < d.Inventory.Count; i++)
                listing.AddSlot(new Gui.Widgets.Inventory.ItemSlotView(d.Inventory[i], dsc), $"{d.DialogCode} {i}: {(d.Inventory[i].Empty ? "(empty)" : StackText(d.Inventory[i].Itemstack))}");
        }
        // with a slot dialog open, the hotbar is on screen too: its slots are numbered after the dialogs'
        if (listing.Slots.Count > 0)
        {
            var sc = new Gui.Widgets.Inventory.SlotController(CS);
            var hot = CS.Me.Inv.Hotbar;
            for (int i = 0; i < hot.Count; i++)
                listing.AddSlot(new Gui.Widgets.Inventory.ItemSlotView(hot[i], sc), $"hotbar {i}: {(hot[i].Empty ? "(empty)" : StackText(hot[i].Itemstack))}");
        }
        return listing;
    }

    void Gui()
    {
        if (PrintToolModes()) return;
        var l = Listing();
        var others = CS.Gui.OpenedGuis.Where(d => d is not LHCore.Ui.LhDialog).ToList();
        foreach (var d in others) Print($"dialog {d.DialogCode} ({d.GetType().Name}){(d is GuiDialogBlockEntity be ? $" \"{be.DialogTitle}\"" : "")}");
        var text = l.Text.ToString().TrimEnd();
        if (text.Length == 0 && others.Count == 0) Print("(no dialogs)");
        else if (text.Length > 0) foreach (var line in text.Split('\n')) Print(line.TrimEnd('\r'));
        foreach (var ((uid, slotId), list) in CS.HWorld.Highlights)
            if (uid == CS.Me.PlayerUID)
                Print($"highlight 0x{slotId:x}: " + string.Join(", ", list.Select(h => $"{h.Item1.X} {h.Item1.Y} {h.Item1.Z} #{h.Item2:x8}")));
    }

    void Click(List<string> rest, bool shift)
    {
        if (int.TryParse(rest[0], out var tm) && PickToolMode(tm)) return;
        var l = Listing();
        int n = int.TryParse(rest[0], out var k) ? k : l.FindTap(string.Join(" ", rest));
        if (n <= 0) throw new Exception("nothing tappable shows " + string.Join(" ", rest));
        // a shift-click holds ShiftLeft down while the tap fires
        CS.KeyboardKeyState[(int)GlKeys.ShiftLeft] = shift;
        try { if (!l.Tap(n, shift)) Print($"click {n}: nothing happened"); }
        finally { CS.KeyboardKeyState[(int)GlKeys.ShiftLeft] = false; }
    }

    void CloseTop()
    {
        var d = CS.Gui.OpenedGuis.FirstOrDefault(x => x.DialogType == EnumDialogType.Dialog);
        if (d == null) { Print("(no dialog)"); return; }
        d.TryClose();
        Print($"closed {d.DialogCode}");
    }

    // ---- reload ----

    void Reload()
    {
        Server.Save();
        var online = Clients.Keys.ToList();
        foreach (var n in online) Leave(n);
        Server.Dispose();
        Server = new ServerSide(this);
        Server.LoadFrom(SaveDir);
        foreach (var n in online) Join(n, false, false);
    }
}
