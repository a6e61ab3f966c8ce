// Stand-in for Solbero's FarmMarker: the piece that marks a farm field and its crop. Each
// module's members are in FarmMarker.<Module>.cs.
using UnityEngine;

namespace Solbero
{
    public partial class FarmMarker : MonoBehaviour
    {
    }
}
