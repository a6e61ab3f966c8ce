// Stand-in for Solbero's settler roles (the value of SettlerController.CurrentRole).
namespace Solbero
{
    public enum SettlerRole { None, Caretaker, Lumberjack, Miner, Farmer, Forager, Hunter, Fisherman, Cook, Builder, Guard, Follower }
}
