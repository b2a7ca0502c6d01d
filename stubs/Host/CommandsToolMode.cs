// Stand-in game (the host): the tool mode dialog. `key toolmodeselect` lists the held item's tool modes
// (GetToolModes on the client); `click N` picks the N-th, as the game does: SetToolMode on the client
// and on the server. `gui` shows the list while it is open.
using Vintagestory.API.Common;
using Vintagestory.API.Client;

namespace Host;

public partial class Game
{
    SkillItem[] toolModes;

    void OpenToolModes()
    {
        var slot = CS.Me.Inv.ActiveHotbarSlot;
        toolModes = slot.Empty ? null : slot.Itemstack.Collectible.GetToolModes(slot, CS.Me, CS.Me.CurrentBlockSelection);
        if (toolModes == null || toolModes.Length == 0) { toolModes = null; Print("key toolmodeselect: no tool modes"); return; }
        Print("key toolmodeselect: handled");
        PrintToolModes();
    }

    bool PrintToolModes()
    {
        if (toolModes == null) return false;
        int cur = CS.Me.Inv.ActiveHotbarSlot.Itemstack?.Collectible.GetToolMode(CS.Me.Inv.ActiveHotbarSlot, CS.Me, CS.Me.CurrentBlockSelection) ?? -1;
        Print("dialog toolmodeselect");
        for (int i = 0; i < toolModes.Length; i++) Print($"  [{i + 1}] {toolModes[i]?.Name ?? toolModes[i]?.Code?.ToString()}{(i == cur ? " (selected)" : "")}");
        return true;
    }

    /// <summary>Picks the n-th (from 1) mode; false when the tool mode dialog is not open.</summary>
    bool PickToolMode(int n)
    {
        if (toolModes == null) return false;
        if (n < 1 || n > toolModes.Length) throw new Exception("no tool mode " + n);
        var cslot = CS.Me.Inv.ActiveHotbarSlot;
        cslot.Itemstack?.Collectible.SetToolMode(cslot, CS.Me, CS.Me.CurrentBlockSelection, n - 1);
        var sslot = SP.Inv.ActiveHotbarSlot;
        sslot.Itemstack?.Collectible.SetToolMode(sslot, SP, SP.CurrentBlockSelection, n - 1);
        toolModes = null;
        Print($"tool mode {n - 1}");
        Flush();
        return true;
    }
}
