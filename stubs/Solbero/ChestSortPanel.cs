// Stand-in for Solbero's chest-rules panel: opened by Use/Interact on a chest while the
// modifier (Shift) is held.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class ChestSortPanel
    {
        public static class OpenPatch
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool ModifierHeld()
            {
                return Input.GetKey(KeyCode.LeftShift);
            }
        }
    }
}
