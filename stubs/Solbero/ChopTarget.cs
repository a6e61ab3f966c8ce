// Stand-in for Solbero's ChopTarget: what a lumberjack chops, a standing tree (_tree) or a felled log.
using UnityEngine;

namespace Solbero
{
    public partial class ChopTarget
    {
        public TreeBase _tree;
        private readonly GameObject _go;

        public ChopTarget(GameObject go)
        {
            _go = go;
            _tree = go != null ? go.GetComponent<TreeBase>() : null;
        }

        public GameObject GameObject { get { return _go; } }
        public Vector3 Center { get { return _go != null ? _go.transform.position : Vector3.zero; } }
        public bool IsLog { get { return _go != null && _go.GetComponent<TreeLog>() != null; } }

        public bool IsValid() { return _go != null && _go.activeInHierarchy; }
    }
}
