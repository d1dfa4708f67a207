using System;
using System.IO;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;

namespace Engine.Base
{
    public class FastUIntMap<T>
    {
        public FastUIntMap(int capacity) => throw null;
        public void Add(ulong key, T value) => throw null;
        public bool Find(ulong key, ref T value) => throw null;
    }
}
