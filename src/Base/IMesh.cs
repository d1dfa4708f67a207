/*
 * A read-only mesh description: primitive type and counts, 16-bit indices, per-channel vertex data
 * with strides, the vertex format, and the raw bytes of a channel looked up by its vertex
 * semantic.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Engine.Base
{
    /// <summary>
    /// 描述
    /// Vertex Stream支持用户自定义，通过VertDesc和data长度来描述用户自定义的vertex数据。
    /// </summary>
    public interface IMesh : IUniqueObject
    {
        PrimitiveType PrimitiveType { get; }
        int VertsNum { get; }
        int PrimitiveNum { get; }
        ushort[] Indices { get; }
        VertexChannelDesc[] Channels { get; }
        VertexFormat VertexDescs { get; }
        byte[] GetChannelDataBySemantic(VertexDataSemantic semantic);
        bool IsContainVertexColor { get; }
    }
}
