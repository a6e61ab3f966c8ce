// Stand-in for Solbero's SettlerController: the settler's network view.
namespace Solbero
{
    public partial class SettlerController
    {
        public ZNetView _nview;
    }
}
