using System;
using System.IO;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;

namespace Engine.Base
{
    public interface IUniqueObject
    {
        int GetUniqueID();
    }

    public class UniqueObject : IUniqueObject
    {
        public int GetUniqueID() => throw null;
    }
}
