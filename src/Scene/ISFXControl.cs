/*
 * Updates a particle's billboard angle, instance data, scale, rotation and translation in place
 * for a frame and generation.
 */
using Microsoft.Xna.Framework;

namespace Engine.Scene
{
    public interface ISFXControl
    {
        void Update(SFXDataTable dataTable, ref float billboardAngle, ref Vector4 instanceData,
            ref Vector3 scale, ref Quaternion rotate, ref Vector3 translate,
            int frame, int genIndex, int totalGenNum, int genID, int controlIndex);
    }
}
