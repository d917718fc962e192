// Stand-in for the MeshFusion Pro asset (NGS.MeshFusionPro): a plain stand-in, not the real asset. A source
// hands its renderer to the fusion controller as it starts, after which it counts as static geometry.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace NGS.MeshFusionPro
{
    public partial class MeshFusionSource : MonoBehaviour
    {
        private bool fused;
        void Start() => AssignToController();
        [MethodImpl(MethodImplOptions.NoInlining)] private void AssignToController() => fused = true;
    }
}
