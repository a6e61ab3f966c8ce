// Stand-in for Solbero's settler roles: the job a resident is given.
namespace Solbero
{
    public enum SettlerRole { None, Lumberjack, Miner, Farmer, Forager, Fisherman, Hunter, Guard, Caretaker, Cook }
}
