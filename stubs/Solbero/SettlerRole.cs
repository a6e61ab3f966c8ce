// Stand-in for Solbero's resident roles (the job a settler does).
namespace Solbero
{
    public enum SettlerRole { None = 0, Guard, Follower, Hunter, Lumberjack, Miner, Builder, Caretaker, Farmer, Fisherman, Cook }
}
