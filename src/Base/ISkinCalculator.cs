/*
 * Skinning helpers. They transform the normals or the positions of one channel in a vertex stream
 * using bone matrices and binding indices. The ApplyInvMatrix overloads combine source bones with
 * inverse matrices picked by inverse binding indices, writing either full matrices or three
 * Vector4 column arrays, optionally from a destination offset.
 */
using Microsoft.Xna.Framework;

namespace Engine.Base
{
    public interface ISkinCalculator
    {
        void TransformNormals(VertexStreamWriter writer, int stride, int channelIndex,
            Matrix[] skeletonBones, int[] bindingIndices);
        void TransformCoordinates(VertexStreamWriter writer, int stride, int channelIndex,
            Matrix[] skeletonBones, int[] bindingIndices);

        void ApplyInvMatrix(Matrix[] destBones, Matrix[] srcBones, int boneCount, int[] inverseBindingIndices);

        void ApplyInvMatrix(Vector4[] destCol0, Vector4[] destCol1, Vector4[] destCol2, Matrix[] srcBones,
            int boneCount, int[] inverseBindingIndices);

        void ApplyInvMatrix(Vector4[] destCol0, Vector4[] destCol1, Vector4[] destCol2, int destOffset, Matrix[] srcBones,
            int boneCount, int[] inverseBindingIndices);
    }
}
