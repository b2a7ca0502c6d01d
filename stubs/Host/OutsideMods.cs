// Stand-in game (the host): an outside mod left out with --without stays out of the mod's type
// look-ups (AccessTools.TypeByName) too. The real game never loads a left-out mod; here its
// stand-in assembly may already be loaded in the process by an earlier game (tests start many
// games in one process), so the look-up answers as if it were not.
using HarmonyLib;

namespace Host;

public partial class Game
{
    /// <summary>The game started last: its start options answer the look-ups.</summary>
    static Game current;
    static bool hooked;

    void HideLeftOutMods()
    {
        current = this;
        if (hooked || Without.Count == 0) return;
        hooked = true;
        new Harmony("host.outsidemods").Patch(AccessTools.Method(typeof(AccessTools), nameof(AccessTools.TypeByName)),
            postfix: new HarmonyMethod(typeof(Game), nameof(TypeByNamePostfix)));
    }

    static void TypeByNamePostfix(ref Type __result)
    {
        if (__result != null && current != null && current.LeftOut(__result)) __result = null;
    }

    /// <summary>A type of an outside mod left out of this game.</summary>
    public bool LeftOut(Type t)
    {
        var ns = t.Namespace ?? "";
        return ns.StartsWith("NullCartography") && Without.Contains("nullcartography")
            || ns.StartsWith("Commercially") && Without.Contains("vinconomy");
    }
}
