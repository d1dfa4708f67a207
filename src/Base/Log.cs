using System;
using System.IO;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;

namespace Engine.Base
{
    public class Log
    {
        public enum Category
        {
            Anim,
            Resource
        }

        public static Log Instance => throw null;

        public void Info(string format, params object[] args) => throw null;
        public void Info(Category category, string format, params object[] args) => throw null;
        public void Warn(string format, params object[] args) => throw null;
        public void Error(string format, params object[] args) => throw null;
        public void StartTick() => throw null;
        public long EndTick() => throw null;
    }
}
