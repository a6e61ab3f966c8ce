// Stand-in for Solbero's settler roles.
namespace Solbero
{
    public enum SettlerRole { None, Caretaker, Lumberjack, Miner, Hunter, Forager, Farmer, Fisherman, Guard, Cook, Builder, Follower }
}
