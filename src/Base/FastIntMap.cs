using System;
using System.IO;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;

namespace Engine.Base
{
    public class FastIntMap<T>
    {
        public FastIntMap() => throw null;
        public void Add(int key, T value) => throw null;
        public bool Find(int key, ref T value) => throw null;
        public int Count => throw null;

        public T GetData(int index) => throw null;
        public void Clear() => throw null;
    }
}
