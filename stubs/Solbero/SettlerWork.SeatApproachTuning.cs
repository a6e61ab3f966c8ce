// Stand-in for Solbero's SettlerWork: the kinds of target a settler walks to.
namespace Solbero
{
    public partial class SettlerWork
    {
        public enum TargetKind { Work, Storage, Seat, Chase }
    }
}
