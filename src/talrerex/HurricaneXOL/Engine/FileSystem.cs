using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace com.talrerex.HurricaneXOL.Engine
{
    using com.talrerex.HurricaneXOL.Base;
    public class FileSystem
    {
        public static FileSystem Instance => throw null;

        public bool FileExist(PackingOptions option, string path) => throw null;
        public Stream LoadStream(PackingOptions option, string path) => throw null;
        public string GetDataPath(string path) => throw null;
        public string GetMaterialPathRelative(string name) => throw null;
        public string GetPath(string relativePath) => throw null;
        public string GetTexturePath(string name) => throw null;
        public string GetTexturePathRelative(string name) => throw null;
    }
}
