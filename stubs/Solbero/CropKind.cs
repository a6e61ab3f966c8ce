// Stand-in for Solbero's CropKind: one crop of the catalogue (seedling prefab, planting item,
// what it yields). Each module's fields are in CropKind.<Module>.cs.
namespace Solbero
{
    public partial class CropKind
    {
    }
}
