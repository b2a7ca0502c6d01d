/*
 * Runs the trading layer on both sides. It registers one network channel with all packet types,
 * and on the server it wires packet handlers, player events, world-save hooks and the /torg chat
 * commands. Server data lives in a registry of named sections: each is read lazily from world save
 * data under the "lhtorg-" prefix on its first Get, kept as a live object, and written back as
 * JSON on world save only if marked dirty. Tester and away modes are in-memory uid sets that last
 * one session, and the tester state is sent to the client by packet.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Newtonsoft.Json;
using LHCore;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace EvroRex;

/// <summary>Торг: деньги (SyriLor), лавки, режим тестера; реестр торга хранится в данных мира.</summary>
public class TorgSystem : ModSystem
{
    /// <summary>
    /// Set only in StartServerSide, so on a pure client it stays null and the static checks fall
    /// back to client state or false.
    /// </summary>
    public static TorgSystem Instance;

    // --- Реестр торга: секции «lhtorg-<ключ>» в данных мира ---
    private readonly Dictionary<string, object> sections = new();
    /// <summary>
    /// Keys changed since the last save; Save serializes only these.
    /// </summary>
    private readonly HashSet<string> dirty = new();
    /// <summary>
    /// Neither set is stored in the world; a player's entries are removed on disconnect, so both
    /// modes start off on every login.
    /// </summary>
    private readonly HashSet<string> testers = new();   // uid игроков в режиме тестера: своё — как чужое
    private readonly HashSet<string> away = new();      // uid отошедших: админ проверяет приказчика без второго аккаунта (/torg away)
    private ICoreServerAPI sapi;
    public ICoreServerAPI Api => sapi;

    /// <summary>
    /// Loads on both sides because Start must register the channel on client and server alike.
    /// </summary>
    public override bool ShouldLoad(EnumAppSide side) => true;

    /// <summary>
    /// Money data is initialised once assets are final, on both sides.
    /// </summary>
    public override void AssetsFinalize(ICoreAPI api) => SyriLor.Init(api);

    public override void Start(ICoreAPI api)
    {
        // Start runs on client and server, so both register the same message types in the same
        // order.
        api.Network.RegisterChannel("lhtorg")
            .RegisterMessageType<TorgTesterPacket>()
            .RegisterMessageType<StallPlanPacket>()
            .RegisterMessageType<CounterPlanPacket>()
            .RegisterMessageType<CharterBookPacket>()
            .RegisterMessageType<CharterBookState>()
            .RegisterMessageType<MarketQuery>()
            .RegisterMessageType<MarketState>()
            .RegisterMessageType<StallJournalQuery>()
            .RegisterMessageType<StallJournalState>();
    }

    // ============================== КЛИЕНТ ===================================

    public override void StartClientSide(ICoreClientAPI api)
    {
        // Statics outlive a client session, so the flag is reset here; otherwise a previous
        // world's tester state would carry over.
        ClientTester = false;   // чистый старт на каждую сессию
        api.Network.GetChannel("lhtorg")
            .SetMessageHandler<TorgTesterPacket>(p => ClientTester = p.On)
            .SetMessageHandler<CharterBookState>(s => GuiDialogCharterBook.OnState(api, s))
            .SetMessageHandler<MarketState>(s => MarketClient.OnState(api, s))
            .SetMessageHandler<StallJournalState>(s => GuiDialogStallJournal.OnState(api, s));
    }

    // =============================== СЕРВЕР ==================================

    /// <summary>Режим тестера — клиентская копия из пакета сервера.</summary>
    public static bool ClientTester;

    /// <summary>
    /// Server end of the channel; it is null until StartServerSide runs, which is why the tester
    /// command sends through a null-conditional.
    /// </summary>
    private IServerNetworkChannel schan;

    public override void StartServerSide(ICoreServerAPI api)
    {
        sapi = api;
        Instance = this;
        // A failure to register the privilege is only logged at debug level, so server start
        // continues without it.
        try { api.Permissions.RegisterPrivilege("evrorex.crown", "Manage crown stalls (LorriVel)", false); }
        catch (Exception ex) { api.Logger.Debug("[evrorex] привилегия {0}: {1}", "evrorex.crown", ex.Message); }
        // Replaces TorgConfig.Current once per server start, before any packet handler or command
        // can read it.
        TorgConfig.Load(api);
        schan = api.Network.GetChannel("lhtorg");
        schan.SetMessageHandler<StallPlanPacket>(StallPlanner.OnPacket);
        schan.SetMessageHandler<CounterPlanPacket>(CounterPlanner.OnPacket);
        schan.SetMessageHandler<CharterBookPacket>(CharterBookServer.OnPacket);
        schan.SetMessageHandler<MarketQuery>(MarketBoard.OnQuery);
        schan.SetMessageHandler<StallJournalQuery>(StallJournalServer.OnQuery);
        api.Event.PlayerNowPlaying += CharterServer.OnJoin;
        // On disconnect the player's purse is noted and both session modes are dropped.
        api.Event.PlayerDisconnect += p => { MarketBoard.NotePurse(p); testers.Remove(p.PlayerUID); away.Remove(p.PlayerUID); };
        // Cached sections are cleared when a save loads, so the next Get reads from that world and
        // not from objects left by an earlier one.
        api.Event.SaveGameLoaded += () => { sections.Clear(); };
        // World save is the only point where dirty sections reach the save file.
        api.Event.GameWorldSave += Save;
        RegisterCommands(api);
        StallAudit.Hook(api);
        MoneyCensus.Start(api);
    }

    public override void Dispose()
    {
        // The census is stopped only if the server side started, since sapi is set only there.
        if (sapi != null) MoneyCensus.Stop();
        if (Instance == this) Instance = null;
    }

    /// <summary>Секция реестра: в памяти — живой экземпляр, иначе из мира.</summary>
    public T Get<T>(string key) where T : class, new()
    {
        // A cache hit never touches the world; the cast throws if the same key was first loaded as
        // a different type.
        if (sections.TryGetValue(key, out var obj)) return (T)obj;
        T data = null;
        try
        {
            // Section "x" is stored as UTF-8 JSON under "lhtorg-x"; a missing entry gives null and
            // falls through to a new default.
            var raw = sapi.WorldManager.SaveGame.GetData("lhtorg-" + key);
            if (raw != null) data = JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(raw));
        }
        catch (Exception ex) { Mod.Logger.Error("[evrorex] реестр «{0}» не прочитан: {1}", key, ex.Message); }
        // Missing data and read errors both end in a fresh default T that is cached; if that key
        // is later marked dirty, the next save replaces the stored bytes with it.
        if (data == null) data = new T();
        sections[key] = data;
        return data;
    }

    /// <summary>
    /// Marking a key that was never loaded has no effect on save, because Save skips keys absent
    /// from sections.
    /// </summary>
    public void MarkDirty(string key) => dirty.Add(key);

    /// <summary>Вызывается перед записью реестра в мир.</summary>
    public event Action Saving;

    /// <summary>
    /// True only for sections loaded this session; data stored in the world but not yet read counts
    /// as not held.
    /// </summary>
    public bool Holds(string key) => sections.ContainsKey(key);

    private void Save()
    {
        // Subscribers run first so they can move pending state into sections and mark them dirty
        // before anything is written; an exception there is logged and the write still goes ahead.
        try { Saving?.Invoke(); }
        catch (Exception ex) { Mod.Logger.Error("[evrorex] перед сохранением реестра: {0}", ex); }
        // Player price data is trimmed on every world save, before the sections are written.
        PlayerPrices.Trim(sapi);
        // Each dirty key is written as the full JSON of its live object.
        foreach (string key in dirty)
            if (sections.TryGetValue(key, out var obj))
                sapi.WorldManager.SaveGame.StoreData("lhtorg-" + key,
                    Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(obj)));
        // Cleared even for dirty keys that were skipped because no section was loaded for them.
        dirty.Clear();
    }

    /// <summary>Режим тестера: в своих лавках и книгах игрок — чужой.</summary>
    public static bool IsTester(IPlayer p)
    {
        if (p == null) return false;
        // A server player counts only through the uid set. Any other player object also counts
        // when the ClientTester flag from the server packet is set; the uid set adds to it when a
        // server instance runs in the same process, and on a pure client Instance is null, so the
        // flag alone decides.
        return p is IServerPlayer ? (Instance?.testers.Contains(p.PlayerUID) ?? false) : ClientTester || (Instance?.testers.Contains(p.PlayerUID) ?? false);
    }

    /// <summary>Игрок отметил себя отошедшим (/torg away): его лавки считают, что его нет в игре.</summary>
    public static bool IsAway(string uid) => Instance != null && uid != null && Instance.away.Contains(uid);

    /// <summary>Хозяин ли игрок; в режиме тестера — нет.</summary>
    public static bool IsOwner(IPlayer p, string ownerUid) => p != null && p.PlayerUID == ownerUid && !IsTester(p);

    // ============================ Команды ================================

    private void RegisterCommands(ICoreServerAPI api)
    {
        // Argument parsers, shared by all subcommands below.
        var parsers = api.ChatCommands.Parsers;
        // The root needs chat privilege and a player caller, so handlers can cast Caller.Player to
        // IServerPlayer.
        api.ChatCommands
            .Create("torg")
            .WithDescription("Торг: деньги, режим тестера")
            .RequiresPrivilege(Privilege.chat)
            .RequiresPlayer()

            .BeginSubCommand("money")
                .WithDescription("Сколько у тебя денег (кошель, сумки, пояс). Админ: где деньги — /torg money [сколько мест, 50] [вид: player chest stall ground drop entity changer cash tax]")
                .WithArgs(parsers.OptionalInt("max", 50), parsers.OptionalWord("kind"))
                .HandleWith(a =>
                {
                    var asker = a.Caller.Player as IServerPlayer;
                    // Callers without controlserver get only their own balance; admins instead get
                    // the census listing, limited by max places and filtered by an optional
                    // lowercased kind.
                    if (asker == null || !asker.HasPrivilege(Privilege.controlserver))
                        return TextCommandResult.Success(Lang("evrorex:torg-money",
                            SyriLor.Format(SyriLor.Count(a.Caller.Player))));
                    // a[0] falls back to 50 when omitted; a missing kind is passed as null.
                    return TextCommandResult.Success(MoneyCensus.WhereText(api, asker, (int)a[0], (a[1] as string)?.Trim().ToLowerInvariant()));
                })
            .EndSubCommand()

            .BeginSubCommand("pay")
                .WithDescription("Проверка оплаты: списать сумму в шиллингах, сдача — монетами")
                .WithArgs(parsers.Int("shillings"))
                .HandleWith(a =>
                {
                    // The int argument is widened to long for the money API.
                    long sum = (int)a[0];
                    var p = (IServerPlayer)a.Caller.Player;
                    // On failure nothing is taken and the reply shows the player's current
                    // balance.
                    if (!SyriLor.TryPay(p, sum, out long change))
                        return TextCommandResult.Error(Lang("evrorex:torg-nomoney", SyriLor.Format(SyriLor.Count(p))));
                    return TextCommandResult.Success(Lang("evrorex:torg-paid",
                        SyriLor.Format(sum), SyriLor.Format(change - sum)));
                })
            .EndSubCommand()

            .BeginSubCommand("tester")
                .WithDescription("Режим тестера: в своих лавках и книгах ты — чужой (для проверки в одиночку)")
                .HandleWith(a =>
                {
                    string uid = a.Caller.Player.PlayerUID;
                    // HashSet.Add returns false when the uid is already there, so one command
                    // toggles the mode: absent becomes added and on, present becomes removed and
                    // off.
                    bool on = testers.Add(uid);
                    if (!on) testers.Remove(uid);
                    // The client gets the new state so its ClientTester matches the server set.
                    schan?.SendPacket(new TorgTesterPacket { On = on }, (IServerPlayer)a.Caller.Player);
                    return TextCommandResult.Success(Lang(on ? "evrorex:torg-tester-on" : "evrorex:torg-tester-off"));
                })
            .EndSubCommand()

            .BeginSubCommand("away")
                .WithDescription("Проверка приказчика: твои лавки считают, что тебя нет в игре (повтор — вернуться)")
                .HandleWith(a =>
                {
                    string uid = a.Caller.Player.PlayerUID;
                    // The same toggle as tester mode, but no packet is sent; the set is read only
                    // through IsAway.
                    bool now = away.Add(uid);
                    if (!now) away.Remove(uid);
                    return TextCommandResult.Success(Lang(now ? "evrorex:torg-away-on" : "evrorex:torg-away-off"));
                })
            .EndSubCommand()

            // «по рукам с собой» — отладка полного контура торга
            .BeginSubCommand("deal")
                .WithDescription("«По рукам» с самим собой (режим тестера): /torg deal self")
                .WithArgs(parsers.WordRange("who", new[] { "self" }))
                .HandleWith(a => { string msg = DealSystem.Instance?.StartSelf((IServerPlayer)a.Caller.Player); return msg == null ? TextCommandResult.Success("") : TextCommandResult.Error(msg); })
            .EndSubCommand()

            // передача лавки и прилавков иному игроку
            .BeginSubCommand("transfer")
                .WithDescription("Передать лавку или прилавок, на который вы смотрите, другому игроку (хозяин — свою, админ — любую)")
                .WithArgs(parsers.Word("player"))
                .HandleWith(a =>
                {
                    var p = (IServerPlayer)a.Caller.Player;
                    var pos = p.CurrentBlockSelection?.Position;
                    var ba = api.World.BlockAccessor;
                    // The looked-at block may be a stall's own block entity or one part of a big
                    // stall, in which case BlockBigStallPart.Base finds the base entity; no
                    // selection gives null.
                    var stall = pos != null ? ba.GetBlockEntity(pos) as BEStall ?? BlockBigStallPart.Base(ba, pos, out var _, out var _) as BEStall : null;
                    if (stall == null) return TextCommandResult.Error(Vintagestory.API.Config.Lang.GetL(p.LanguageCode, "evrorex:transfer-look"));
                    // TransferTo receives the caller and the raw name, so ownership checks and
                    // replies are left to the stall.
                    stall.TransferTo(p, a[0] as string);
                    return TextCommandResult.Success("");
                })
            .EndSubCommand()

            // совладельцы лавки
            .BeginSubCommand("partner")
                .WithDescription("Совладельцы лавки, на которую вы смотрите: /torg partner add|remove <имя> (хозяин или админ; совладелец может убрать себя)")
                .WithArgs(parsers.WordRange("op", new[] { "add", "remove" }), parsers.Word("player"))
                .HandleWith(a =>
                {
                    var p = (IServerPlayer)a.Caller.Player;
                    var pos = p.CurrentBlockSelection?.Position;
                    var ba = api.World.BlockAccessor;
                    var stall = pos != null ? ba.GetBlockEntity(pos) as BEStall ?? BlockBigStallPart.Base(ba, pos, out var _, out var _) as BEStall : null;
                    if (stall == null) return TextCommandResult.Error(Vintagestory.API.Config.Lang.GetL(p.LanguageCode, "evrorex:transfer-look"));
                    // WordRange admits only add or remove, so any value other than "add" means
                    // remove.
                    if ((string)a[0] == "add") stall.AddPartner(p, a[1] as string); else stall.RemovePartner(p, a[1] as string);
                    return TextCommandResult.Success("");
                })
            .EndSubCommand()

            // выдать себе монеты (админ)
            .BeginSubCommand("mint")
                .WithDescription("Выдать себе сумму монетами (админ)")
                .RequiresPrivilege(Privilege.controlserver)
                .WithArgs(parsers.Int("shillings"))
                .HandleWith(a => { long v = (int)a[0]; SyriLor.Give((IServerPlayer)a.Caller.Player, v); MarketBoard.Minted(v); EconJournal.Note(sapi, a.Caller.Player, "mint", null, null, 0, v, null, "/torg mint"); return TextCommandResult.Success(SyriLor.Format(v)); })
            .EndSubCommand()

            // средние цены рынка
            .BeginSubCommand("prices")
                .WithDescription("Средние цены рынка за неделю (всем): /torg prices [что искать]")
                .WithArgs(parsers.OptionalAll("filter"))
                .HandleWith(a => TextCommandResult.Success(MarketBoard.PricesText(api, (a[0] as string)?.Trim(), (a.Caller.Player as IServerPlayer)?.LanguageCode ?? "ru")))
            .EndSubCommand()

            // карточка цены вещи в руке
            .BeginSubCommand("worth")
                .WithDescription("Карточка цены вещи в руке: сделки игроков и медиана (админ)")
                .RequiresPrivilege(Privilege.controlserver).RequiresPlayer()
                .HandleWith(a => TextCommandResult.Success(PlayerPrices.WorthText((IServerPlayer)a.Caller.Player)))
            .EndSubCommand()

            // где деньги: игроки, лавки, ящики, земля, менялы
            .BeginSubCommand("economy")
                .WithDescription("Сколько денег на сервере: у игроков, в лавках, сундуках, на земле, у менял (админ)")
                .RequiresPrivilege(Privilege.controlserver).RequiresPlayer()
                .HandleWith(a => TextCommandResult.Success(MoneyCensus.Summary(api, (IServerPlayer)a.Caller.Player)))
            .EndSubCommand()

            // аудит прилавка: какие вещи игры и модов некуда выложить; отчёт — в ModData
            .BeginSubCommand("audit")
                .WithDescription("Аудит прилавка: какие вещи игры и модов некуда выложить (админ; отчёт в ModData)")
                .RequiresPrivilege(Privilege.controlserver)
                .HandleWith(a => TextCommandResult.Success(StallAudit.Run(api, null)))
            .EndSubCommand()

            .BeginSubCommand("skipdays")
                .WithDescription("Перемотать игровой календарь на N дней (админ; сроки податей)")
                .RequiresPrivilege(Privilege.controlserver)
                .WithArgs(parsers.Int("days"))
                .HandleWith(a => { int d = (int)a[0]; api.World.Calendar.Add(d * api.World.Calendar.HoursPerDay); return TextCommandResult.Success(Lang("evrorex:torg-skipped", d)); })
            .EndSubCommand();
    }

    /// <summary>
    /// Formats with Lang.Get in the default language, unlike the look-at errors above, which use
    /// the player's LanguageCode.
    /// </summary>
    private static string Lang(string key, params object[] args) => Vintagestory.API.Config.Lang.Get(key, args);

}

// =============================== Пакеты ======================================

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class TorgTesterPacket
{
    /// <summary>
    /// ImplicitFields.AllPublic makes protobuf serialize this public field without a member
    /// attribute.
    /// </summary>
    public bool On;
}
