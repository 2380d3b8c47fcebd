// Stand-in: namespaces the plug-ins import but take nothing from; each holds an empty marker so the import compiles.
namespace UnityEngine.EventSystems { internal class __NsMarker {} }
namespace UnityEngine.Animations { internal class __NsMarker {} }
namespace UnityEngine.Playables { internal class __NsMarker {} }
namespace UnityEngine.Scripting { internal class __NsMarker {} }
namespace UnityEngine.ResourceManagement.AsyncOperations { internal class __NsMarker {} }
namespace Unity.Mathematics { internal class __NsMarker {} }
namespace I2.Loc { internal class __NsMarker {} }
namespace Fingers { internal class __NsMarker {} }
namespace SimpleJSON { internal class __NsMarker {} }
