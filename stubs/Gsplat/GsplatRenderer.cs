// Stand-in for the Gsplat package's GsplatRenderer: holds the splat arrays that a splat asset
// would upload to the GPU (positions; colours = SH DC in xyz and opacity in w; linear scales;
// rotations as x,y,z,w). Nothing is drawn.
using UnityEngine;

namespace Gsplat
{
    public class GsplatRenderer : MonoBehaviour
    {
        Vector3[] positions = new Vector3[0], scales = new Vector3[0];
        Vector4[] colors = new Vector4[0], rotations = new Vector4[0];

        public uint SplatCount { get; private set; }
        public bool Valid => SplatCount > 0;
        public Vector3[] GetPositions() => positions;
        public Vector4[] GetColors() => colors;
        public Vector3[] GetScales() => scales;
        public Vector4[] GetRotations() => rotations;
        public void UpdateGPUData() { }
        public void UpdateRuntimeData(Vector3[] pos, Vector4[] col, Vector3[] scl, Vector4[] rot, uint count)
        {
            positions = pos; colors = col; scales = scl; rotations = rot; SplatCount = count;
        }
    }
}
