namespace Engine.Base
{
    /// <summary>
    /// 顶点数据类型。
    /// </summary>
    public enum VertexDataType
    {
        /// <summary>
        /// 浮点类型
        /// </summary>
        FLOAT,
        /// <summary>
        /// 双单精度浮点类型。
        /// </summary>
        FLOAT2,
        /// <summary>
        /// 3单精度浮点类型。
        /// </summary>
        FLOAT3,
        /// <summary>
        /// 4单精度浮点类型。
        /// </summary>
        FLOAT4,
        /// <summary>
        /// 亮度值类型 
        /// </summary>
        UBYTE4,
    };

    /// <summary>
    /// 顶点语义
    /// </summary>
    public enum VertexDataSemantic
    {
        /// <summary>位置</summary>
        POSITION,
        /// <summary>法线</summary>
        NORMAL,
        /// <summary>切线</summary>
        TANGENT,
        /// <summary>副法线</summary>
        BINORMAL,
        /// <summary>蒙皮权重</summary>
        BLENDWEIGHTS,
        /// <summary>蒙皮索引</summary>
        BLENDINDICES,
        /// <summary>亮度值</summary>
        COLOR0,
        /// <summary>纹理坐标0</summary>
        TEXCOORD0,
        /// <summary>纹理坐标1</summary>
        TEXCOORD1,
        /// <summary>纹理坐标2</summary>
        TEXCOORD2,
        /// <summary>纹理坐标3</summary>
        TEXCOORD3,
        /// <summary>纹理坐标4</summary>
        TEXCOORD4,
        /// <summary>纹理坐标5</summary>
        TEXCOORD5,
        /// <summary>纹理坐标6</summary>
        TEXCOORD6,
        /// <summary>纹理坐标7</summary>
        TEXCOORD7,
        /// <summary>已变换顶点，不需顶点着色处理的变换部分</summary>
        POSITIONT,
    };
}
