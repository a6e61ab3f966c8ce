// Stand-in for Solbero's settler roles: the job a resident is given.
namespace Solbero
{
    public enum SettlerRole { None = 0, Guard, Follower, Hunter, Lumberjack, Miner, Builder, Caretaker, Farmer, Fisherman, Cook, Forager }
}
