// Stands in for libraries the game ships whose namespaces the plug-in imports without calling any of their members
// (Comfort, Comfort.Unity, Comfort.Audio, RootMotion.FinalIK, LowPolyAuroraSky, FluffyUnderware.Curvy(.Controllers),
// ChartAndGraph, AnimationFramework, TarkovIK, Movement, MasterClient, DrakiaXYZ.*,
// SoundChanger.Presets, AnimationSystem.Types, Diz.Skinning): each holds one internal marker so the
// namespace exists.
namespace Comfort { internal static class NamespaceMarker { } }
namespace Comfort.Unity { internal static class NamespaceMarker { } }
namespace Comfort.Audio { internal static class NamespaceMarker { } }
namespace RootMotion.FinalIK { internal static class NamespaceMarker { } }
namespace LowPolyAuroraSky { internal static class NamespaceMarker { } }
namespace FluffyUnderware.Curvy { internal static class NamespaceMarker { } }
namespace FluffyUnderware.Curvy.Controllers { internal static class NamespaceMarker { } }
namespace ChartAndGraph { internal static class NamespaceMarker { } }
namespace AnimationFramework { internal static class NamespaceMarker { } }
namespace TarkovIK { internal static class NamespaceMarker { } }
namespace Movement { internal static class NamespaceMarker { } }
namespace MasterClient { internal static class NamespaceMarker { } }
namespace DrakiaXYZ.VersionChecker { internal static class NamespaceMarker { } }
namespace DrakiaXYZ.AnimationSystem.Types { internal static class NamespaceMarker { } }
namespace SoundChanger.Presets { internal static class NamespaceMarker { } }
namespace AnimationSystem.Types { internal static class NamespaceMarker { } }
namespace Diz.Skinning { internal static class NamespaceMarker { } }
