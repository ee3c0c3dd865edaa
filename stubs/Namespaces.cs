// Stand-in: namespaces that src/ imports and uses nothing from (the maker's SDK, its network
// protocol, and the DOTween tweening library). A namespace only reaches a referencing assembly
// through a type, so each holds one internal marker.
namespace DragonU3DSDK
{
    internal class NamespaceMarker { }
}

namespace DragonU3DSDK.Network.API.ILProtocol
{
    internal class NamespaceMarker { }
}

namespace DG.Tweening
{
    internal class NamespaceMarker { }
}

namespace UnityEngine.UI
{
    internal class NamespaceMarker { }
}
