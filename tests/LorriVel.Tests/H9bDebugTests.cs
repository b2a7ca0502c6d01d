namespace LorriVel.Tests;
public class H9bDebugTests
{
    [Fact]
    public void Trace()
    {
        var p = new Play();
        p.Run("join alice creative", "give evrorex:stallplan", "held 0 0 -4 up", "click \"Build at once\"", "use -1 1 -6", "click 16", "click \"Mannequin\"", "click \"Build at once\"", "close",
            "give game:clothes-upperbody-tunic", "give game:armor-head-leather", "give game:plank-oak 2", "give game:armor-head-leather", "use -1 1 -6", "slot 13");
        var sp = p.Game.Server.Players["alice"];
        var hot = ((Host.InvManager)sp.InventoryManager).Hotbar;
        string log = "";
        hot.SlotModified += i => { if (i == 4) log += Environment.StackTrace + "\n----\n"; };
        string St(Host.InvManager m) => string.Join(",", Enumerable.Range(0, 10).Select(i => m.Hotbar[i].Itemstack?.Collectible.Code.Path ?? "-")) + " mouse " + m.MouseItemSlot.Itemstack?.Collectible.Code.Path;
        var cm = (Host.InvManager)((Vintagestory.API.Client.ICoreClientAPI)p.Game.Clients["alice"].Api).World.Player.InventoryManager;
        log += "before S " + St((Host.InvManager)sp.InventoryManager) + "\nbefore C " + St(cm) + "\n";
        p.Run("click 9");
        log += "after S " + St((Host.InvManager)sp.InventoryManager) + "\nafter C " + St(cm) + "\n";
        File.WriteAllText("/tmp/h9b-dbg/trace.txt", log);
    }
}
