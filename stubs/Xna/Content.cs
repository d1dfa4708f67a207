// Stand-in for XNA Framework 3.1 (Microsoft.Xna.Framework.Content) written for this engine: only the
// members the engine calls. There is no content pipeline: Load<T>(asset) needs a file
// RootDirectory/asset.<any extension> and gives a blank asset of T, cached by asset name.
//
// Effect asset format (plain text, an .fx source holding declarations only):
//   - Comments (// ... and /* ... */) and preprocessor lines (# ...) are ignored.
//   - Each top-level declaration
//         [shared|uniform] <type> <name> [ '[' <n> ']' ] [ : <Semantic> ] [ = <initializer> ] ;
//     declares one EffectParameter with Name <name> and Semantic <Semantic> exactly as written
//     (case kept), or "" without one. Examples:
//         float4x4 World : World;    texture DiffuseMap : DiffuseMap;    float4 LightCol0 : LightCol0;
//         float Weights[7];          sampler DiffuseSampler = sampler_state { Texture = <DiffuseMap>; };
//     The initializer may hold one { } block; annotations < ... > are skipped. A parameter declared
//     `shared` is one object in every effect this ContentManager loads that declares that name (as an
//     EffectPool shares it in XNA), so a value set through one effect shows in all of them.
//   - Each  technique <name> { ... }  declares one EffectTechnique, with one EffectPass for each
//     pass [<name>] { ... }  inside it, in order; a technique without passes gets one pass.
//   - A file without a technique gets one technique named "" with one pass.
//   - Everything else (functions, structs, static declarations, register bindings) is ignored.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework.Content
{
    public class ContentManager : IDisposable
    {
        private readonly Dictionary<string, object> _loaded = new Dictionary<string, object>();
        private readonly Dictionary<string, EffectParameter> _shared = new Dictionary<string, EffectParameter>();

        /// <summary>The service provider is not needed: assets are blank and hold no device.</summary>
        public ContentManager(IServiceProvider serviceProvider)
        {
            RootDirectory = "";
        }

        /// <summary>May be relative; it is resolved against the current directory on each Load.</summary>
        public string RootDirectory { get; set; }

        /// <summary>
        /// The asset name may use '/' or '\' and may be relative or absolute. Texture2D, TextureCube,
        /// Texture3D and Effect are known; an Effect is read from the file as described above.
        /// </summary>
        public virtual T Load<T>(string assetName)
        {
            string key = assetName.Replace('\\', '/');
            object asset;
            if (!_loaded.TryGetValue(key, out asset))
            {
                string file = FindFile(key);
                if (file == null)
                    throw new ContentLoadException(string.Format("File not found: {0}.* in {1}", key, RootPath));
                asset = Create(typeof(T), file);
                _loaded.Add(key, asset);
            }
            if (!(asset is T))
                throw new ContentLoadException(string.Format("Asset {0} is a {1}, not a {2}", key, asset.GetType().Name, typeof(T).Name));
            return (T)asset;
        }

        public void Dispose()
        {
            foreach (object asset in _loaded.Values)
            {
                IDisposable disposable = asset as IDisposable;
                if (disposable != null)
                    disposable.Dispose();
            }
            _loaded.Clear();
        }

        /// <summary>The root resolved against the current directory.</summary>
        private string RootPath
        {
            get { return Path.Combine(Directory.GetCurrentDirectory(), RootDirectory.Replace('\\', '/')); }
        }

        private string FindFile(string assetName)
        {
            string path = Path.Combine(RootPath, assetName);
            string directory = Path.GetDirectoryName(path);
            string name = Path.GetFileName(path);
            if (!Directory.Exists(directory))
                return null;
            return Directory.EnumerateFiles(directory)
                .Where(f => Path.GetExtension(f) != "" && Path.GetFileNameWithoutExtension(f) == name)
                .OrderBy(f => f, StringComparer.Ordinal)
                .FirstOrDefault();
        }

        private object Create(Type type, string file)
        {
            if (type == typeof(Effect))
                return EffectReader.Read(File.ReadAllText(file), _shared);
            if (type == typeof(Texture2D))
                return new Texture2D(null, 1, 1);
            if (type == typeof(TextureCube))
                return new TextureCube(null);
            if (type == typeof(Texture3D))
                return new Texture3D(null);
            throw new ContentLoadException(string.Format("The stand-in cannot load a {0} ({1})", type.Name, file));
        }
    }

    public class ContentLoadException : Exception
    {
        public ContentLoadException(string message) : base(message)
        {
        }
    }

    /// <summary>Reads the effect asset format described at the top of this file.</summary>
    internal static class EffectReader
    {
        private static readonly Regex _ignored = new Regex(@"//[^\n]*|/\*.*?\*/|^[ \t]*#[^\n]*", RegexOptions.Singleline | RegexOptions.Multiline);
        private static readonly Regex _declaration = new Regex(@"^((?:(?:shared|uniform)\s+)*)(\w+)\s+(\w+)\s*(?:\[\s*\w*\s*\])?\s*(?::\s*(\w+))?\s*(?:=.*)?$", RegexOptions.Singleline);
        private static readonly Regex _initializerOpen = new Regex(@"=\s*(\w+\s*)?$");
        private static readonly Regex _technique = new Regex(@"^technique\s+(\w+)$");
        private static readonly Regex _pass = new Regex(@"\bpass\b\s*(\w*)\s*(?=[{<])");

        /// <summary>Shared parameters are taken from, or added to, the shared table by name.</summary>
        internal static Effect Read(string text, Dictionary<string, EffectParameter> shared)
        {
            List<EffectParameter> parameters = new List<EffectParameter>();
            List<EffectTechnique> techniques = new List<EffectTechnique>();
            StringBuilder statement = new StringBuilder();
            text = _ignored.Replace(text, " ");
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '<')
                {
                    // An annotation.
                    i = text.IndexOf('>', i);
                    if (i < 0)
                        break;
                }
                else if (c == '{')
                {
                    int end = ClosingBrace(text, i);
                    string header = statement.ToString().Trim();
                    Match technique = _technique.Match(header);
                    if (technique.Success)
                    {
                        techniques.Add(new EffectTechnique(technique.Groups[1].Value, Passes(text.Substring(i + 1, end - i - 1))));
                        statement.Clear();
                    }
                    else if (_initializerOpen.IsMatch(header))
                        statement.Append(" {}");
                    else
                        statement.Clear();
                    i = end;
                }
                else if (c == ';')
                {
                    Match declaration = _declaration.Match(statement.ToString().Trim());
                    if (declaration.Success)
                    {
                        string name = declaration.Groups[3].Value;
                        bool isShared = declaration.Groups[1].Value.Contains("shared");
                        EffectParameter parameter;
                        if (!isShared || !shared.TryGetValue(name, out parameter))
                            parameter = new EffectParameter(name, declaration.Groups[4].Value, isShared);
                        if (isShared)
                            shared[name] = parameter;
                        parameters.Add(parameter);
                    }
                    statement.Clear();
                }
                else
                    statement.Append(c);
            }
            if (techniques.Count == 0)
                techniques.Add(new EffectTechnique("", new[] { new EffectPass("") }));
            return new Effect(null, parameters, techniques);
        }

        private static EffectPass[] Passes(string body)
        {
            EffectPass[] passes = _pass.Matches(body).Select(m => new EffectPass(m.Groups[1].Value)).ToArray();
            return passes.Length > 0 ? passes : new[] { new EffectPass("") };
        }

        private static int ClosingBrace(string text, int open)
        {
            int depth = 0;
            for (int i = open; i < text.Length; i++)
            {
                if (text[i] == '{')
                    depth++;
                else if (text[i] == '}' && --depth == 0)
                    return i;
            }
            return text.Length - 1;
        }
    }
}
