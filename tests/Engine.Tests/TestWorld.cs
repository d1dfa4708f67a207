using System;
using System.IO;
using Microsoft.Xna.Framework;

namespace Engine.Tests
{
    /// <summary>
    /// A scratch copy of the program's folder: the data that ships with the program (settings,
    /// effect table, blank assets) copied into a new temporary folder that becomes the current
    /// directory, as it is for the started program. Tests write their own files into it and run
    /// the program's Game there. Dispose restores the current directory and deletes the folder.
    /// </summary>
    public sealed class TestWorld : IDisposable
    {
        private readonly string _previousDirectory;

        public TestWorld()
        {
            Root = Path.Combine(Path.GetTempPath(), "enginetest-" + Guid.NewGuid().ToString("N"));
            string shipped = AppContext.BaseDirectory;
            Directory.CreateDirectory(Root);
            File.Copy(Path.Combine(shipped, Program.SettingsFile), Path.Combine(Root, Program.SettingsFile));
            CopyDirectory(Path.Combine(shipped, "data"), Path.Combine(Root, "data"));
            CopyDirectory(Path.Combine(shipped, "Content"), Path.Combine(Root, "Content"));
            _previousDirectory = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(Root);
        }

        public string Root { get; private set; }

        public string PathOf(string relativePath)
        {
            return Path.Combine(Root, relativePath);
        }

        public string Write(string relativePath, string text)
        {
            string path = PathOf(relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public string Write(string relativePath, byte[] bytes)
        {
            string path = PathOf(relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// Runs the program's Game on the scene file (null for none) for the given number of
        /// frames. loaded runs right after LoadContent, frame after each Update with its number.
        /// </summary>
        public TestProgram Run(string sceneFile, int frames, Action<TestProgram> loaded = null, Action<TestProgram, int> frame = null)
        {
            TestProgram program = new TestProgram(sceneFile, frames, loaded, frame);
            program.Run();
            return program;
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(_previousDirectory);
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }

        private static void CopyDirectory(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            }
            foreach (string dir in Directory.GetDirectories(from))
            {
                CopyDirectory(dir, Path.Combine(to, Path.GetFileName(dir)));
            }
        }
    }

    /// <summary>The program's Game, stopped after a given number of frames.</summary>
    public class TestProgram : Program
    {
        private readonly int _frames;
        private readonly Action<TestProgram> _loaded;
        private readonly Action<TestProgram, int> _frame;

        public TestProgram(string sceneFile, int frames, Action<TestProgram> loaded, Action<TestProgram, int> frame)
            : base(sceneFile)
        {
            _frames = frames;
            _loaded = loaded;
            _frame = frame;
        }

        public int Frames { get; private set; }

        protected override void LoadContent()
        {
            base.LoadContent();
            if (_loaded != null)
            {
                _loaded(this);
            }
        }

        protected override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
            Frames++;
            if (_frame != null)
            {
                _frame(this, Frames);
            }
            if (Frames >= _frames)
            {
                Exit();
            }
        }
    }
}
