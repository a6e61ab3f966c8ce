// Stand-in for Solbero's SettlerController: the link to the settler's AI.
namespace Solbero
{
    public partial class SettlerController
    {
        /// <summary>The settler's AI (on the same GameObject).</summary>
        public SettlerAI _ai;
    }
}
