using System;
using System.IO;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;

namespace Engine.Scene
{
    public class Node
    {
        public enum RenderType
        {
            COLOR,
            DEPTH_INFO,
            DISTORTION_ENV,
            TRANSMISSIVE
        }
    }
}
