using System;
using System.IO;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;

namespace Engine.Base
{
    public class VertexElementArray
    {
        public VertexElementArray() => throw null;
        public VertexElementArray(VertexElement[] elements) => throw null;
        public VertexElement[] data;
        public int GetUniqueID() => throw null;
    }
}
