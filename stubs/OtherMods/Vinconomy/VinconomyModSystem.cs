// Stand-in for the outside trade mod (Vinconomy): its mod system, which registers the shelf and opens the database.
using Commercially.Vinconomy.Database;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Commercially.Vinconomy
{
    /// <summary>The mod's entry point; runs before the mod's fix system (1.0).</summary>
    public class VinconomyModSystem : ModSystem
    {
        /// <summary>The stock database; server side only.</summary>
        public VinconomyDatabase Database { get; private set; }

        public override double ExecuteOrder() => 0.3;

        public override void Start(ICoreAPI api)
        {
            api.RegisterBlockClass("VinconomyShelf", typeof(BlockShelf));
            api.RegisterBlockEntityClass("VinconomyShelf", typeof(BEShelf));
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            Database = new VinconomyDatabase(api);
        }
    }
}
