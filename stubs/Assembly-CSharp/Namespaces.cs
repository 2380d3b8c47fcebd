// Stand-in: namespaces the plug-ins import but take nothing from; each holds an empty marker so the import compiles.
namespace Lamb.UI.FollowerSelect { internal class __NsMarker {} }
namespace Lamb.UI.PauseScreen { internal class __NsMarker {} }
namespace Lamb.UI.BuildMenu { internal class __NsMarker {} }
namespace Lamb.UI.BiomeMap { internal class __NsMarker {} }
namespace src.UI { internal class __NsMarker {} }
namespace src.UI.Overlays.TwoChoiceOverlay { internal class __NsMarker {} }
namespace src.UI.Menus { internal class __NsMarker {} }
namespace src.Map { internal class __NsMarker {} }
namespace src.Extensions { internal class __NsMarker {} }
namespace MapChallengeMode { internal class __NsMarker {} }
namespace Map { internal class __NsMarker {} }
