using System;
using System.IO;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;

namespace Engine.Base
{
    public static class Utility
    {
        public static bool GetBoolAttribute(XmlNode node, string name, bool defaultValue) => throw null;
        public static float GetFloatAttribute(XmlNode node, string name, float defaultValue) => throw null;
        public static int GetIntAttribute(XmlNode node, string name, int defaultValue) => throw null;
        public static uint GetUintAttribute(XmlNode node, string name, uint defaultValue) => throw null;
        public static ulong GetUInt64Attribute(XmlNode node, string name, ulong defaultValue) => throw null;
        public static string GetStringAttribute(XmlNode node, string name) => throw null;
        public static Matrix GetMatrixAttribute(XmlNode node, string name) => throw null;
        public static Matrix[] GetMatrixArrayAttribute(XmlNode node, string name) => throw null;
        public static Vector3 GetVector3Attribute(XmlNode node, string name) => throw null;
        public static Vector3 GetVector3Attribute(XmlNode node, string name, Vector3 defaultValue) => throw null;
        public static Vector4 GetVector4Attribute(XmlNode node, string name) => throw null;
        public static Vector4 GetVector4Attribute(XmlNode node, string name, Vector4 defaultValue) => throw null;
        public static Vector4[] GetVector4ArrayAttribute(XmlNode node, string name) => throw null;
        public static Matrix GetMatrixFromString(string s) => throw null;
        public static Vector2 GetVector2FromString(string s) => throw null;
        public static Vector3 GetVector3FromString(string s) => throw null;
        public static Vector4 GetVector4FromString(string s) => throw null;
        public static int GetStringHash(string s) => throw null;
        public static bool SplitStringGroup(string s, out string[] groups) => throw null;
    }
}
