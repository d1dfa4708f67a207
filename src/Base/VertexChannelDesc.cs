namespace Engine.Base
{
    /// <summary>
    /// 顶点缓冲区结构描述。
    /// </summary>
    public struct VertexChannelDesc
    {
        /// <summary>
        /// 顶点尺度，这是流的真正长度，因为AGC建议按32字节对齐.
        /// </summary>
        public int stride;
        /// <summary>
        /// The raw bytes of the channel; its length is the vertex count times stride.
        /// </summary>
        public byte[] data;
    }
}
