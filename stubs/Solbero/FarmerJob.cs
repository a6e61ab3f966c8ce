// Stand-in for Solbero's farmer job (Solbero.Jobs.FarmerJob): what a settler does at a farm
// field. Each module's members are in FarmerJob.<Module>.cs.
namespace Solbero.Jobs
{
    public partial class FarmerJob
    {
    }
}
