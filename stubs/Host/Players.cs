// Stand-in game (the host): players with their inventories (hotbar of 10, backpack of 4 bag slots and
// their contents, mouse slot, character gear), privileges, game mode, groups and a chat record.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Common;

namespace Host;

/// <summary>A plain player inventory of survival slots.</summary>
public class PlayerInv : InventoryBasePlayer
{
    ItemSlot[] slots;
    public PlayerInv(string className, string playerUID, ICoreAPI api, int count) : base(className, playerUID, api)
    {
        slots = new ItemSlot[count];
        for (int i = 0; i < count; i++) slots[i] = new ItemSlotSurvival(this);
    }
    public override int Count => slots.Length;
    public override ItemSlot this[int slotId] { get => slotId >= 0 && slotId < slots.Length ? slots[slotId] : null; set => slots[slotId] = value; }
    public override void FromTreeAttributes(ITreeAttribute tree) => slots = SlotsFromTreeAttributes(tree, slots);
    public override void ToTreeAttributes(ITreeAttribute tree) => SlotsToTreeAttributes(slots, tree);
}

public class InvManager : IPlayerInventoryManager
{
    public readonly HostPlayer Player;
    public readonly Dictionary<string, InventoryBase> Own = new();
    public int ActiveSlot;

    public InvManager(HostPlayer player, ICoreAPI api)
    {
        Player = player;
        var uid = player.PlayerUID;
        Add(new PlayerInv(GlobalConstants.hotBarInvClassName, uid, api, 10), api);
        Add(new InventoryPlayerBackpacks(GlobalConstants.backpackInvClassName, uid, api), api);
        Add(new PlayerInv(GlobalConstants.mousecursorInvClassName, uid, api, 1), api);
        Add(new PlayerInv(GlobalConstants.characterInvClassName, uid, api, 15), api);
    }

    void Add(InventoryBase inv, ICoreAPI api)
    {
        inv.LateInitialize(inv.InventoryID, api);
        Own[inv.ClassName] = inv;
    }

    public InventoryBase Hotbar => Own[GlobalConstants.hotBarInvClassName];
    public InventoryBase Backpack => Own[GlobalConstants.backpackInvClassName];
    public ItemSlot ActiveHotbarSlot => Hotbar[ActiveSlot];
    public ItemSlot MouseItemSlot => Own[GlobalConstants.mousecursorInvClassName][0];
    public readonly List<IInventory> Opened = new();
    public Dictionary<string, IInventory> Inventories
    {
        get
        {
            var d = Own.Values.ToDictionary(i => i.InventoryID, i => (IInventory)i);
            foreach (var o in Opened) d[o.InventoryID] = o;
            return d;
        }
    }

    public IInventory GetOwnInventory(string inventoryClassName) => Own.GetValueOrDefault(inventoryClassName);
    public IInventory GetInventory(string inventoryId) => Inventories.GetValueOrDefault(inventoryId);
    public InventoryBase FindInventory(string id) => id == null ? null : GetInventory(id) as InventoryBase;

    public object OpenInventory(IInventory inventory)
    {
        if (!Opened.Contains(inventory)) Opened.Add(inventory);
        return inventory.Open(Player);
    }

    public object CloseInventory(IInventory inventory)
    {
        Opened.Remove(inventory);
        return inventory.Close(Player);
    }

    /// <summary>Bag slots with a special storage flag the item also has first, then the hotbar, then the backpack.</summary>
    public bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false)
    {
        if (itemstack == null || itemstack.StackSize <= 0) return false;
        var world = Player.Side.World;
        var src = new DummySlot(itemstack);
        int before = itemstack.StackSize;
        var flags = itemstack.Collectible?.StorageFlags ?? EnumItemStorageFlags.General;
        var special = Enumerable.Range(0, Backpack.Count).Select(i => Backpack[i])
            .Where(s => s is ItemSlotBagContent && (s.StorageType & ~EnumItemStorageFlags.General) != 0 && (s.StorageType & flags & ~EnumItemStorageFlags.General) != 0).ToList();
        Fill(world, src, special);
        Fill(world, src, Enumerable.Range(0, Hotbar.Count).Select(i => Hotbar[i]).ToList());
        Fill(world, src, Enumerable.Range(0, Backpack.Count).Select(i => Backpack[i]).Where(s => s is ItemSlotBagContent).ToList());
        return src.StackSize < before;
    }

    static void Fill(IWorldAccessor world, ItemSlot src, List<ItemSlot> slots)
    {
        foreach (var pass in new[] { true, false })
            foreach (var s in slots)
            {
                if (src.Empty) return;
                if (pass != (s.Itemstack != null)) continue;
                if (!s.CanHold(src)) continue;
                int space = s.GetRemainingSlotSpace(src.Itemstack);
                if (space <= 0) continue;
                src.TryPutInto(world, s, Math.Min(space, src.StackSize));
            }
    }
}

public abstract class HostPlayer : IPlayer, IWorldPlayerData
{
    public readonly SideApi Side;
    public readonly HostPlayerData Data;
    public InvManager Inv;
    public EntityPlayer EntityP;
    protected HostPlayer(SideApi side, HostPlayerData data) { Side = side; Data = data; }

    public string PlayerUID => Data.Uid;
    public string PlayerName => Data.Name;
    public EntityPlayer Entity => EntityP;
    public IPlayerInventoryManager InventoryManager => Inv;
    public IWorldPlayerData WorldData => this;
    public PlayerGroupMembership[] Groups => Data.Groups.Select(id => Side.Game.Server.GroupById(id)).Where(g => g != null)
        .Select(g => new PlayerGroupMembership { GroupUid = g.Uid, GroupName = g.Name }).ToArray();
    public BlockSelection CurrentBlockSelection { get; set; }
    public EntitySelection CurrentEntitySelection { get; set; }
    public PlayerGroupMembership GetGroup(int groupId) => Groups.FirstOrDefault(g => g.GroupUid == groupId);

    static readonly string[] Defaults = { "build", "useblock", "chat", "attackcreatures", "attackplayers", "areamodify" };
    /// <summary>
    /// Privileges here come only from the admin flag, the granted set and this fixed default list,
    /// unlike the game, which grants them through server roles.
    /// </summary>
    public bool HasPrivilege(string privilegeCode) => Data.Admin || Data.Privileges.Contains(privilegeCode) || Defaults.Contains(privilegeCode);

    // ---- IWorldPlayerData ----
    public EnumGameMode CurrentGameMode { get => Data.Creative ? EnumGameMode.Creative : EnumGameMode.Survival; set => Data.Creative = value == EnumGameMode.Creative; }
    public bool FreeMove { get; set; }
    public float PickingRange { get; set; } = 4.5f;
}

public class ServerPlayer : HostPlayer, IServerPlayer
{
    public ServerPlayer(SideApi side, HostPlayerData data) : base(side, data) { }
    public EnumClientState ConnectionState { get; set; } = EnumClientState.Connecting;
    /// <summary>
    /// Always "en" in this stub, unlike the game, where it is the language the player's client
    /// reports.
    /// </summary>
    public string LanguageCode => "en";

    /// <summary>
    /// Only records the line in the host's chat log, ignoring group, chat type and data, unlike the
    /// game, which sends the message to the player's client.
    /// </summary>
    public void SendMessage(int groupId, string message, EnumChatType chatType, string data = null) => Side.Game.Chat(PlayerName, message);

    public void SendIngameError(string code, string message = null, params object[] langparams)
    {
        var text = message ?? Lang.Get("game:ingameerror-" + code, langparams);
        Side.Game.Chat(PlayerName, "error: " + text);
    }

    /// <summary>
    /// Ignores sendInventory and copies inventories to this player's own client only, unlike the
    /// game, which sends the player's data to the connected clients.
    /// </summary>
    public void BroadcastPlayerData(bool sendInventory = false) => Side.Game.Server.SyncPlayer(this);
}

public class ClientPlayer : HostPlayer, IClientPlayer
{
    public ClientPlayer(SideApi side, HostPlayerData data) : base(side, data) { }
    /// <summary>
    /// Does nothing in this stub; the game plays the first-person hand animation.
    /// </summary>
    public void TriggerFpAnimation(EnumHandInteract anim) { }
}

public partial class Game
{
    public readonly Dictionary<string, List<string>> ChatLog = new();

    /// <summary>Records a line the player was sent (chat, notices, errors).</summary>
    public void Chat(string player, string line)
    {
        if (!ChatLog.TryGetValue(player, out var l)) ChatLog[player] = l = new();
        l.Add(line);
    }
}
