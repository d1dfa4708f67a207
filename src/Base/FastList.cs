using System;
using System.IO;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;

namespace Engine.Base
{
    public class FastList<T>
    {
        public FastList(int capacity, int growBy) => throw null;
        public T[] Data => throw null;
        public int Count => throw null;

        public void Add(T item) => throw null;
        public void Remove(T item) => throw null;
    }
}
