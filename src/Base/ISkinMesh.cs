using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Engine.Base
{
    /// <summary>
    /// 描述蒙皮的骨骼节点。
    /// </summary>
    public struct SkinBone
    {
        /// <summary>
        /// 蒙皮所绑定的骨骼绘制顺序的编号。
        /// </summary>
        public int boneID;
        /// <summary>
        /// 未经划分前的骨骼逆矩阵。
        /// </summary>
        public Matrix initInvTM;
    };

    /// <summary>
    /// 关节点属性。
    /// </summary>
    public struct SkinLink
    {
        /// <summary>
        /// 绑定的骨骼在蒙皮所绑定的骨骼集合中的索引。
        /// </summary>
        public int index;
        /// <summary>
        /// 矩阵权重。
        /// </summary>
        public float weight;
    }

    /// <summary>
    /// 绘制顶点数据。
    /// </summary>
    public struct SkinVert
    {
        /// <summary>
        /// 关节点组中的第一个关节点id。
        /// </summary>
        public int firstLink;
        /// <summary>
        /// 关节点组中关节点的数量。
        /// </summary>
        public int linkNum;
    }

    /// <summary>
    /// 模型蒙皮的骨骼。
    /// </summary>
    /// <remarks>
    /// 骨骼节点的局部信息就是它的逆矩阵，全局信息是由父节点的全局矩阵和自己的本地矩阵组合而成。
    /// </remarks>
    public interface ISkinMesh : IMesh, IUniqueObject
    {
        /// <summary>
        /// Each SkinVert selects its range of SkinLinks through firstLink and linkNum.
        /// </summary>
        SkinBone[] SkinBones { get; }
        SkinLink[] SkinLinks { get; }
        SkinVert[] SkinVerts { get; }
        /// <summary>
        /// The fixed number of influences per vertex expected by the batch uploader, from 1 to 4.
        /// </summary>
        int LinkNum { get; }

        /// <summary>
        /// Builds a mapping from the mesh's bone indices to the given skeleton's bones; the batch
        /// uploader reads this mapping through bindingData.
        /// </summary>
        BindingInfo BindToSkeleton(int skeletonID, int[] skeletonBoneIDs, int[] boneRelations, int animDepth, int depthBoneCount);

        VertexFormat SkinVertexDescs { get; }
        /// <summary>
        /// Returns the SkinLinks index of the linkIndex-th influence of a vertex.
        /// </summary>
        int GetSkinLinkIndex(int vertIndex, int linkIndex);
        ISkinCalculator SkinCalculator { get; }
    }    
}
