using System;
using System.IO;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;

namespace Engine.Base
{
    public class ObjectPool<T>
    {
        public ObjectPool(int capacity) => throw null;
        public void GetObject(out T obj) => throw null;
        public void PutObject(T obj) => throw null;
    }
}
