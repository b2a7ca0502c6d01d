// Stand-in for the outside widget library: placeholders so that every imported namespace exists.
namespace Gui { internal class NamespaceMark { } }
namespace Gui.Widgets { internal class NamespaceMark { } }
namespace Gui.Widgets.Typography { internal class NamespaceMark { } }
namespace Gui.Widgets.Gradient { internal class NamespaceMark { } }
namespace Gui.Widgets.Controls { internal class NamespaceMark { } }
namespace Gui.Widgets.Animation { internal class NamespaceMark { } }
