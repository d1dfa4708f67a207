using System;
using System.IO;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;

namespace Engine.Base
{
    public class ObjectAreana<T>
    {
        public ObjectAreana(int capacity, int growBy) => throw null;
        public T GetObject() => throw null;
        public T GetUsedObject(int index) => throw null;
        public int CurrentUsage => throw null;

        public void Reset() => throw null;
    }
}
