// Stand-in for Solbero's civil path planner: its own physical route search for settlers.
// Each module's members stand in their own file (CivilPathPlanner.<Module>.cs).
namespace Solbero
{
    public partial class CivilPathPlanner
    {
    }
}
