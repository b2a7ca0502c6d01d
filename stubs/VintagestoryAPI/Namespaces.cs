// Stand-in for the game's API: placeholders so that every imported namespace exists.
namespace Vintagestory.API { internal class NamespaceMark { } }
namespace Vintagestory.GameContent.Mechanics { internal class NamespaceMark { } }
