// Stand-in for the outside cartography mod (NullCartography): its mod system, its server part and the /ncchart command.
using System;
using NullCartography.Core;
using NullCartography.Server;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace NullCartography
{
    /// <summary>The mod's entry point; the server part holds the chart records.</summary>
    public class NullCartographyModSystem : ModSystem
    {
        public NullCartographyServer Server { get; private set; }

        public override void StartServerSide(ICoreServerAPI api)
        {
            Server = new NullCartographyServer(api);
        }
    }

    /// <summary>Server part: the record store, its saving, and /ncchart to make and change records.</summary>
    public class NullCartographyServer
    {
        private const string SaveKey = "nullcartography-charts";
        /// <summary>Stack attribute of a chart item bound to a record.</summary>
        public const string ChartAttr = "nc_chart";

        private readonly ICoreServerAPI sapi;
        private readonly RecordStore store = new RecordStore();

        public NullCartographyServer(ICoreServerAPI api)
        {
            sapi = api;
            api.Event.SaveGameLoaded += Load;
            api.Event.GameWorldSave += Save;
            Load();

            var p = api.ChatCommands.Parsers;
            api.ChatCommands.Create("ncchart")
                .WithDescription("Make and change chart records")
                .RequiresPrivilege(Privilege.chat)
                .BeginSubCommand("new")
                    .WithDescription("New chart record, a bound chart into the hotbar")
                    .RequiresPlayer()
                    .WithArgs(p.Int("size"), p.OptionalInt("sheetx"), p.OptionalInt("sheetz"), p.OptionalInt("scale", 1))
                    .HandleWith(CmdNew)
                .EndSubCommand()
                .BeginSubCommand("ink")
                    .WithDescription("Set one ink cell of a chart")
                    .WithArgs(p.Int("id"), p.Int("x"), p.Int("y"), p.Int("value"))
                    .HandleWith(CmdInk)
                .EndSubCommand()
                .BeginSubCommand("remove")
                    .WithDescription("Remove a chart record")
                    .WithArgs(p.Int("id"))
                    .HandleWith(CmdRemove)
                .EndSubCommand();
        }

        private void Load()
        {
            var data = sapi.WorldManager?.SaveGame?.GetData(SaveKey);
            try { store.FromBytes(data); }
            catch (Exception e)
            {
                sapi.Logger.Warning("[nullcartography] chart records unreadable, starting empty: {0}", e.Message);
                store.FromBytes(null);
            }
        }

        private void Save()
        {
            if (!store.Changed) return;
            sapi.WorldManager.SaveGame.StoreData(SaveKey, store.ToBytes());
        }

        private TextCommandResult CmdNew(TextCommandCallingArgs args)
        {
            int size = (int)args[0];
            if (size < 1 || size > 4096) return TextCommandResult.Error("Size must be between 1 and 4096");
            var item = sapi.World.GetItem(new AssetLocation("nullcartography:chart"));
            if (item == null) return TextCommandResult.Error("No chart item");

            ChartRecord rec = store.NewChart(size, (int)args[1], (int)args[2], (int)args[3]);
            var stack = new ItemStack(item);
            stack.Attributes.SetInt(ChartAttr, rec.Id);

            // Into the active hotbar slot when free, else a free hotbar slot, else wherever it fits.
            var inv = args.Caller.Player.InventoryManager;
            ItemSlot slot = inv.ActiveHotbarSlot;
            if (slot == null || !slot.Empty)
            {
                slot = null;
                var hotbar = inv.GetOwnInventory(GlobalConstants.hotBarInvClassName);
                if (hotbar != null) foreach (var s in hotbar) if (s.Empty) { slot = s; break; }
            }
            if (slot != null)
            {
                slot.Itemstack = stack;
                slot.MarkDirty();
            }
            else if (!inv.TryGiveItemstack(stack, true))
            {
                sapi.World.SpawnItemEntity(stack, args.Caller.Player.Entity.Pos.XYZ);
            }
            return TextCommandResult.Success("Chart " + rec.Id + " made (" + size + "x" + size + ")");
        }

        private TextCommandResult CmdInk(TextCommandCallingArgs args)
        {
            int id = (int)args[0], x = (int)args[1], y = (int)args[2], value = (int)args[3];
            var rec = store.GetChart(id);
            if (rec == null) return TextCommandResult.Error("No chart " + id);
            if (x < 0 || y < 0 || x >= rec.Size || y >= rec.Size) return TextCommandResult.Error("Cell outside the chart");
            if (value < 0 || value > 255) return TextCommandResult.Error("Value must be between 0 and 255");
            rec.Ink[y * rec.Size + x] = (byte)value;
            store.MarkChartDirty(id);
            return TextCommandResult.Success("Chart " + id + " ink " + x + " " + y + " = " + value);
        }

        private TextCommandResult CmdRemove(TextCommandCallingArgs args)
        {
            int id = (int)args[0];
            if (store.GetChart(id) == null) return TextCommandResult.Error("No chart " + id);
            store.RemoveChart(id);
            return TextCommandResult.Success("Chart " + id + " removed");
        }
    }
}
