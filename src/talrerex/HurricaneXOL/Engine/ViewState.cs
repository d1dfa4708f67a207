using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace com.talrerex.HurricaneXOL.Engine
{
    using com.talrerex.HurricaneXOL.Base;
    public class ViewState
    {
        public Vector3 eye;
        public Vector3 dir;
        public Vector3 up;
        public Matrix view;
        public Matrix proj;
        public Matrix viewProj;
        public Matrix invView;
        public Matrix invViewProj;
        public float fovy;
        public float aspect;
        public Vector2 clipRange;
        public Plane[] frustum;
        public Vector3 billboardLeftZAlign;
        public Vector3 billboardLeft;
        public Vector3 billboardUp;
        public Matrix faceToCamera;
        public static void ViewStateFromReflect(ViewState result, ViewState source, Plane plane, bool flag) => throw null;
    }
}
