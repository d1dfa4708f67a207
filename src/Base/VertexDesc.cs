/*
 * Groups per-vertex elements (a semantic plus a data type) into shared vertex formats and converts
 * each element to the XNA element format and usage. GetVertexDescs searches a static list linearly
 * and returns the recorded VertexFormat whose elements match in count, order, type and semantic,
 * so equal layouts share one instance and one unique ID. Callers size elements through
 * VertexDataSize, indexed by the data type's integer value, and pad strides with GetAlignedSize.
 * VertexFormat keeps the element array and can trace it.
 */
using System.Collections.Generic;
using System.Diagnostics;

using Microsoft.Xna.Framework.Graphics;

namespace Engine.Base
{
    public struct VertexDesc
    {
        /// <summary>
        /// Combined with dataType, decides the XNA usage and usage index in GetFormat.
        /// </summary>
        public VertexDataSemantic semantic;
        public VertexDataType dataType;

        public VertexDesc(VertexDataSemantic s, VertexDataType d)
        {
            semantic = s;
            dataType = d;
        }

        /// <summary>
        /// Byte size per data type, read by casting dataType to int, so the entry order must follow
        /// the enum's integer values.
        /// </summary>
        public static readonly int[] VertexDataSize = { 
                                                      4, //Single
                                                      8, //Vector2
                                                      12, //Vector3
                                                      16, //Vector4
                                                      4 //Color
                                                  };
        /// <summary>
        /// Every distinct format recorded so far, searched in insertion order by GetVertexDescs.
        /// </summary>
        private static List<VertexFormat> _vertexDescsList = new List<VertexFormat>();

        /// <summary>
        /// Rounds up to the next multiple of sizeAlignment: 21 aligned to 8 gives mod 5 and returns
        /// 21 + 8 - 5 = 24, while 16 stays 16. An alignment of 0 throws DivideByZeroException.
        /// </summary>
        public static int GetAlignedSize(int originalSize, int sizeAlignment)
        {
            int mod = originalSize % sizeAlignment;
            if (mod == 0)
            {
                return originalSize;
            }

            return originalSize + sizeAlignment - mod;
        }

        /// <summary>
        /// Returns a shared instance, so callers can compare formats by identity or unique ID. A
        /// new format stores the caller's array itself, not a copy, so later changes to that array
        /// change the recorded format.
        /// </summary>
        public static VertexFormat GetVertexDescs(VertexDesc[] vertexDescs)
        {
            //Find if a format with same element has been recorded
            for (int i = 0; i < _vertexDescsList.Count; ++i)
            {
                VertexFormat desc = _vertexDescsList[i];

                // Do the lengths match?
                if ((desc.vertDescs.Length != vertexDescs.Length) ||

                // Do the types and semantics match?
                (!CompareVertexDescs(desc.vertDescs, vertexDescs)))
                    continue;

                // Matching format found
                return desc;
            }

            //Not found, this is a new vertex format
            VertexFormat rsVertexDescs = new VertexFormat();
            rsVertexDescs.vertDescs = vertexDescs;
            _vertexDescsList.Add(rsVertexDescs);

            return rsVertexDescs;
        }

        /// <summary>
        /// Compare equality of two vertex formats
        /// </summary>
        private static bool CompareVertexDescs(VertexDesc[] d1, VertexDesc[] d2)
        {
            for (int i = 0; i < d1.Length; ++i)
            {
                //Check element format
                if (d1[i].dataType != d2[i].dataType)
                    return false;

                //Check element semantic
                if (d1[i].semantic != d2[i].semantic)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The XNA element format, usage and usage index of this element, e.g. TEXCOORD2 as FLOAT2
        /// gives Vector2, TextureCoordinate, 2.
        /// </summary>
        public void GetFormat(out VertexElementFormat format, out VertexElementUsage usage, out byte usageIndex)
        {
            switch (dataType)
            {
                case VertexDataType.FLOAT: format = VertexElementFormat.Single; break;
                case VertexDataType.FLOAT2: format = VertexElementFormat.Vector2; break;
                case VertexDataType.FLOAT3: format = VertexElementFormat.Vector3; break;
                case VertexDataType.FLOAT4: format = VertexElementFormat.Vector4; break;
                // Any type other than the four float types is packed as 4 bytes: Byte4 for blend
                // indices, Color for everything else.
                default: format = semantic == VertexDataSemantic.BLENDINDICES ? VertexElementFormat.Byte4 : VertexElementFormat.Color; break;
            }
            usageIndex = 0;
            switch (semantic)
            {
                case VertexDataSemantic.POSITION: usage = VertexElementUsage.Position; break;
                case VertexDataSemantic.NORMAL: usage = VertexElementUsage.Normal; break;
                case VertexDataSemantic.TANGENT: usage = VertexElementUsage.Tangent; break;
                case VertexDataSemantic.BINORMAL: usage = VertexElementUsage.Binormal; break;
                case VertexDataSemantic.BLENDWEIGHTS: usage = VertexElementUsage.BlendWeight; break;
                case VertexDataSemantic.BLENDINDICES: usage = VertexElementUsage.BlendIndices; break;
                case VertexDataSemantic.COLOR0: usage = VertexElementUsage.Color; break;
                case VertexDataSemantic.POSITIONT: usage = VertexElementUsage.PositionTransformed; break;
                default:
                    usage = VertexElementUsage.TextureCoordinate;
                    // Any semantic not matched above is treated as a texture coordinate, so the
                    // TEXCOORD semantics must follow TEXCOORD0 in the enum for this subtraction to
                    // give their index.
                    usageIndex = (byte)(semantic - VertexDataSemantic.TEXCOORD0);
                    break;
            }
        }

        public void Dump()
        {
            // Writes one tab-indented line per element, used by VertexFormat.Dump.
            Trace.WriteLine(string.Format("\t\tSEMANTIC: {0} , DataType  {1}", semantic, dataType));
        }
    }
    /// <summary>
    /// Class used to record different vertex format
    /// </summary>
    public class VertexFormat : UniqueObject
    {
        #region Members

        /// <summary>
        /// Element list in vertex order; its unique ID (from UniqueObject) is used elsewhere as a
        /// cache key for declarations.
        /// </summary>
        public VertexDesc[] vertDescs;

        #endregion
        public void Dump()
        {
            Trace.WriteLine("Dumping Vertex Format--- ");
            for (int i = 0; i < vertDescs.Length; ++i)
            {
                vertDescs[i].Dump();
            }
        }
    }
}
