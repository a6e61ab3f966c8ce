// Stand-in for Solbero's FarmFieldPanel: the farm field's settings panel. Each module's
// members are in FarmFieldPanel.<Module>.cs.
using UnityEngine;

namespace Solbero
{
    public partial class FarmFieldPanel : MonoBehaviour
    {
    }
}
