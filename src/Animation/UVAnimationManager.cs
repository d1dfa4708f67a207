using System;
using System.IO;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;

namespace Engine.Animation
{
    public class UVAnimationManager
    {
        public static UVAnimationManager Instance => throw null;

        public int GetTimeTick() => throw null;
        public IUVAnimationController CreateController(int animType, int playMode, float playTime, float interval, Vector4 data) => throw null;
        public void Update(float deltaTime) => throw null;
    }
}
