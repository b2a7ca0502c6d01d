// Stand-in game (the host): perishing of what players carry. The game updates the transition
// states of the stacks in a player's hotbar and bags as time passes, at the speed the inventory
// gives (OnAcquireTransitionSpeed); here that runs before and after each stretch of time.
using Vintagestory.API.Common;

namespace Host;

public partial class Game
{
    void PerishPass()
    {
        foreach (var sp in Server.Players.Values.ToList())
            foreach (var inv in new[] { sp.Inv.Hotbar, sp.Inv.Backpack })
                for (int i = 0; i < inv.Count; i++)
                {
                    var slot = inv[i];
                    if (slot?.Itemstack?.Collectible?.TransitionableProps == null) continue;
                    var was = slot.Itemstack;
                    slot.Itemstack.Collectible.UpdateAndGetTransitionStates(Server.HWorld, slot);
                    if (slot.Itemstack != was) slot.MarkDirty();
                }
    }
}
