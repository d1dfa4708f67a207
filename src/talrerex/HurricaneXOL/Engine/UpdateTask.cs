using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace com.talrerex.HurricaneXOL.Engine
{
    using com.talrerex.HurricaneXOL.Base;
    public class UpdateTask
    {
        public delegate void Execute(float deltaTime, ViewState viewState);
        public Execute excute;
        public void DoExecute(float deltaTime, ViewState viewState) => throw null;
    }
}
