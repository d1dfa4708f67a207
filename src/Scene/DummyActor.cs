using System;
using System.IO;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;

namespace Engine.Scene
{
    public class DummyActor : BaseActor
    {
        public DummyActor() => throw null;
        public Vector3 Size { get => throw null; set => throw null; }
    }
}
