/*
 * Keeps a shared registry of market charter books and handles the held book's requests to it.
 * CharterBooks, stored by TorgSystem under Key, maps a book id to a CharterBookRec holding its
 * owner and numbered CharterEntry rows. Right-clicking sends an "open" CharterBookPacket on the
 * "lhtorg" channel. OnPacket checks that the book is in hand, binds a new or unknown book to a
 * player allowed to govern, then enforces ownership, applies the operation, marks the registry
 * dirty, and replies with a JSON snapshot of the book. Live and Refresh copy an entry's current
 * rates, holder and revoked flag onto a charter item that points at it through Book and N.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LHCore.Ui;
using Newtonsoft.Json;
using ProtoBuf;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;

namespace EvroRex;

/// <summary>Запись реестра книги: одна выданная грамота.</summary>
public class CharterEntry
{
    /// <summary>
    /// Taken from CharterBookRec.Next when issued. Charter items find their entry by matching
    /// CharterInfo.N.
    /// </summary>
    public int N;
    public string Holder = "";
    public int Sell, Buy;
    public bool Revoked;
    public string Date = "";
}

public class CharterBookRec
{
    public string OwnerUid = "", OwnerName = "";
    /// <summary>
    /// Only ever incremented, so entry numbers are not reused within a book.
    /// </summary>
    public int Next = 1;
    /// <summary>
    /// Overwritten by every issue and every "all" operation.
    /// </summary>
    public int DefSell = 5, DefBuy = 5;      // запас «сменить всем»
    public List<CharterEntry> Entries = new();
}

/// <summary>
/// Keyed by the id stored in the book item's "lhbook" attributes, a GUID in "N" format.
/// </summary>
public class CharterBooks { public Dictionary<string, CharterBookRec> Books = new(); }

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class CharterBookPacket
{
    public string Op = "", Holder = "";      // open set issue revoke restore all
    /// <summary>
    /// N picks the entry for set, revoke and restore. The server clamps Sell and Buy to 0..50 and
    /// trims Holder to 32 characters.
    /// </summary>
    public int N, Sell, Buy;
}

/// <summary>
/// Json is the serialized CharterBookRec. Open is true only in the reply to an "open" request.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class CharterBookState { public string Json = ""; public bool Open; }

/// <summary>Рыночная книга: на ПКМ просит у сервера открыть свой реестр.</summary>
public class ItemCharterBook : Item
{
    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        // An empty ownerName marks a book not yet bound on the server.
        var owner = inSlot?.Itemstack?.Attributes?.GetTreeAttribute("lhbook")?.GetString("ownerName", "") ?? "";
        dsc.AppendLine(owner == "" ? Lang.Get("evrorex:charterbook-blank")
            : Lang.Get("evrorex:charterbook-owner", owner));
    }

    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel,
        EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
    {
        // Default handling is blocked on both sides, but only the client sends the request, once
        // per press.
        handling = EnumHandHandling.PreventDefault;
        if (api is not ICoreClientAPI capi || !firstEvent) return;
        capi.Network.GetChannel("lhtorg").SendPacket(new CharterBookPacket { Op = "open" });
    }

    public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
        => new[] { new WorldInteraction { ActionLangCode = "evrorex:charterbook-help", MouseButton = EnumMouseButton.Right } };
}

public static class CharterBookServer
{
    public const string Key = "charterbooks";
    /// <summary>
    /// Null while TorgSystem.Instance is absent. Book then returns null for every id.
    /// </summary>
    static CharterBooks Reg => TorgSystem.Instance?.Get<CharterBooks>(Key);

    static void Err(IServerPlayer sp, string key, params object[] a)
        => LHNotice.Send(sp, "evrorex-charterbook", key, a);

    public static CharterBookRec Book(string id)
        => id != null && (Reg?.Books.TryGetValue(id, out var b) ?? false) ? b : null;

    /// <summary>Грамота с живой ставкой из записи книги. Нет записи — грамота отозвана.</summary>
    public static CharterInfo Live(ItemStack st)
    {
        var ci = CharterInfo.Of(st);
        // Non-charters come back as null, and charters not tied to a book come back unchanged.
        if (ci == null || string.IsNullOrEmpty(ci.Book)) return ci;
        var e = Book(ci.Book)?.Entries.Find(x => x.N == ci.N);
        // A charter whose entry is missing is reported as revoked, with its stored rates kept.
        if (e == null) { ci.Revoked = true; return ci; }
        ci.Sell = e.Sell; ci.Buy = e.Buy; ci.Holder = e.Holder; ci.Revoked = e.Revoked;
        return ci;
    }

    /// <summary>Освежить грамоту в стаке: true — записано (вызвать MarkDirty).</summary>
    public static bool Refresh(ItemStack st)
    {
        var ci0 = CharterInfo.Of(st);
        if (ci0 == null || string.IsNullOrEmpty(ci0.Book)) return false;
        var l = Live(st);
        // Writes only when something differs, so callers mark the slot dirty only on real changes.
        if (l.Sell == ci0.Sell && l.Buy == ci0.Buy && l.Holder == ci0.Holder && l.Revoked == ci0.Revoked) return false;
        l.WriteTo(st);
        return true;
    }

    /// <summary>Заводить книгу может творческий режим, управляющий сервером или
    /// управленец рыночной области.</summary>
    public static bool MayGovern(IServerPlayer sp)
    {
        if (sp.WorldData?.CurrentGameMode == EnumGameMode.Creative) return true;
        try
        {
            // An exception from the privilege check is swallowed, and the market-zone check then
            // decides.
            if (sp.HasPrivilege(Privilege.controlserver)) return true;
        }
        catch (Exception) { }
        return MarketZone.Governs(sp.PlayerUID);
    }

    // пергамент — сырьё записей
    static bool TakeParchment(IServerPlayer sp)
    {
        if (sp.WorldData?.CurrentGameMode == EnumGameMode.Creative) return true;
        var im = sp.InventoryManager;
        // Hotbar is searched before backpack, and only one sheet from the first matching slot is
        // used.
        foreach (var con in new[]
        {
            im.GetOwnInventory(GlobalConstants.hotBarInvClassName),
            im.GetOwnInventory(GlobalConstants.backpackInvClassName)
        })
        {
            if (con == null) continue;
            foreach (var slot in con)
            {
                var code = slot?.Itemstack?.Collectible?.Code;
                if (code == null || code.Domain != "game" || code.Path != "paper-parchment") continue;
                slot.TakeOut(1);
                slot.MarkDirty();
                return true;
            }
        }
        return false;
    }

    public static void OnPacket(IServerPlayer sp, CharterBookPacket p)
    {
        var sys = TorgSystem.Instance;
        if (sys == null || sp == null || p == null) return;
        // книга должна быть в руке
        var inv = sp.InventoryManager;
        var slot = inv?.ActiveHotbarSlot;
        if (slot?.Itemstack?.Collectible is not ItemCharterBook) { Err(sp, "evrorex:charterbook-nohand"); return; }

        var reg = Reg;
        // The attribute tree is created on a blank book, so its id reads as empty.
        var book = slot.Itemstack.Attributes.GetOrAddTreeAttribute("lhbook");
        var bookId = book.GetString("id", "");
        var rec = bookId == "" ? null : Book(bookId);
        // Both a blank book and one whose id is not in the registry get a new record. A non-empty
        // id is reused, so the item keeps it.
        if (rec == null)
        {
            if (!MayGovern(sp)) { Err(sp, "evrorex:charterbook-notgov"); return; }
            if (bookId == "") { bookId = Guid.NewGuid().ToString("N"); }
            rec = new CharterBookRec { OwnerUid = sp.PlayerUID, OwnerName = sp.PlayerName };
            reg.Books[bookId] = rec;
            book.SetString("id", bookId);
            book.SetString("owner", sp.PlayerUID);
            book.SetString("ownerName", sp.PlayerName);
            slot.MarkDirty();
            sys.MarkDirty(Key);
        }
        // This runs after binding too, so a book just claimed always passes.
        if (rec.OwnerUid != sp.PlayerUID) { Err(sp, "evrorex:charterbook-notyours", rec.OwnerName); return; }

        // Values are clamped for every operation: 80 becomes 50 and -3 becomes 0.
        int sell = Math.Clamp(p.Sell, 0, 50), buy = Math.Clamp(p.Buy, 0, 50);
        string hname = (p.Holder ?? "").Trim();
        if (hname.Length > 32) hname = hname.Substring(0, 32);
        // Looked up before the switch for set, revoke and restore. Issue replaces it with the new
        // entry.
        var e = rec.Entries.Find(x => x.N == p.N);
        switch (p.Op)
        {
            case "open":
                break;
            case "issue":
            {
                if (!TakeParchment(sp)) { Err(sp, "evrorex:charterbook-noparchment"); return; }
                // Post-increment: the first issue gets N 1 and leaves Next at 2.
                e = new CharterEntry { N = rec.Next++, Holder = hname, Sell = sell, Buy = buy,
                    Date = sp.Entity.World.Calendar.PrettyDate() };
                rec.Entries.Add(e);
                rec.DefSell = sell; rec.DefBuy = buy;
                var item = sp.Entity.World.GetItem(new AssetLocation("evrorex:marketcharter"));
                if (item != null)
                {
                    var st = new ItemStack(item, 1);
                    new CharterInfo { SignerUid = sp.PlayerUID, SignerName = sp.PlayerName,
                        Holder = e.Holder, Sell = sell, Buy = buy, Date = e.Date, Book = bookId, N = e.N }
                        .WriteTo(st);
                    // не влезло в инвентарь — бросаем под ноги
                    if (!inv.TryGiveItemstack(st, true) || st.StackSize > 0)
                        sp.Entity.World.SpawnItemEntity(st, sp.Entity.Pos.XYZ);
                }
                sp.Entity.World.PlaySoundAt(new AssetLocation("game:sounds/effect/writing"),
                    (Entity)sp.Entity, null, true);
                sp.SendMessage(GlobalConstants.GeneralChatGroup,
                    Lang.GetL(sp.LanguageCode, "evrorex:charterbook-issued", e.N, sell, buy), EnumChatType.Notification);
                break;
            }
            case "set":
                // An unknown N ends the request with no save and no reply. The same holds for
                // revoke and restore.
                if (e == null) return;
                e.Holder = hname; e.Sell = sell; e.Buy = buy;
                break;
            case "revoke":
                if (e == null) return;
                e.Revoked = true;
                break;
            case "restore":
                if (e == null) return;
                e.Revoked = false;
                break;
            case "all":
                // Revoked entries keep their old rates.
                foreach (var x in rec.Entries) if (!x.Revoked) { x.Sell = sell; x.Buy = buy; }
                rec.DefSell = sell; rec.DefBuy = buy;
                sp.SendMessage(GlobalConstants.GeneralChatGroup,
                    Lang.GetL(sp.LanguageCode, "evrorex:charterbook-all-done", sell, buy), EnumChatType.Notification);
                break;
            default:
                // Unknown operations return with no save and no reply. A book bound above was
                // already marked dirty.
                return;
        }
        // "open" saves nothing here. A newly created book was already marked dirty when it was
        // bound.
        if (p.Op != "open") sys.MarkDirty(Key);
        // ответ на каждый пакет книги — текущий снимок реестра
        try
        {
            var st = ((sp.Entity?.Api) as ICoreServerAPI)?.Network.GetChannel("lhtorg");
            st?.SendPacket(new CharterBookState { Json = JsonConvert.SerializeObject(rec), Open = p.Op == "open" }, sp);
        }
        catch (Exception ex)
        {
            sp.Entity.Api.Logger.Warning("[evrorex] рыночная книга: ответ {0} не ушёл: {1}",
                sp.PlayerName, ex.Message);
        }
    }
}
