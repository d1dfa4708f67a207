using System;
using System.IO;

namespace com.talrerex.HurricaneXOL.Engine
{

    /// <summary>
    /// Loose files on disk. A path is used as given: a relative one from the current directory, an
    /// absolute one as it is; '\' is taken as a separator. The package option names where a file
    /// would come from and does not change where it is looked up. The Get*Path methods give names
    /// in the same form, which ResourceManager and EffectManager hand to the ContentManager (as
    /// asset names under its root) or back to this class; texture names keep their '\', as the
    /// engine compares them, and are converted where the file is opened.
    /// </summary>
    public class FileSystem
    {
        private static readonly FileSystem _instance = new FileSystem();

        public static FileSystem Instance { get { return _instance; } }

        public bool FileExist(PackingOptions option, string path)
        {
            return File.Exists(ToLocal(path));
        }

        /// <summary>A stream to read the file, or null when there is no such file.</summary>
        public Stream LoadStream(PackingOptions option, string path)
        {
            string local = ToLocal(path);
            if (!File.Exists(local))
            {
                return null;
            }
            return new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        public string GetDataPath(string path)
        {
            return ToLocal(path);
        }

        /// <summary>The .mtl file of a material name, which comes without the extension.</summary>
        public string GetMaterialPathRelative(string name)
        {
            string path = ToLocal(name);
            return path.EndsWith(".mtl", StringComparison.OrdinalIgnoreCase) ? path : path + ".mtl";
        }

        public string GetPath(string relativePath)
        {
            return ToLocal(relativePath);
        }

        public string GetTexturePath(string name)
        {
            return name;
        }

        public string GetTexturePathRelative(string name)
        {
            return name;
        }

        private static string ToLocal(string path)
        {
            return path.Replace('\\', '/');
        }
    }
}
