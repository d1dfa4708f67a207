/*
 * Loads and caches the engine's disk assets (2D, cube and volume textures, skeletons, skeleton
 * part maps, model data and materials), builds post-process pipelines and SFX systems from XML
 * scripts, and wraps XNA sound banks and cues. Most getters follow one pattern: look the caller's
 * name string up in a per-type dictionary, otherwise read through FileSystem.Instance or the XNA
 * ContentManager, and cache only non-null results, so a failed load is tried again on the next
 * call. Material parsing calls back into the texture getters, and SFX loading calls both the
 * texture and material getters, so those caches are shared by all three paths. ClearAllCache
 * empties the texture, skeleton, material and model caches, and GetCueByName only finds sound
 * banks that InitSoundResource, or other code using the public maps, has registered.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Engine.Base;
using Engine.Device;
using Engine.Scene;
using Engine.Animation;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content; 
using Color = Microsoft.Xna.Framework.Graphics.Color;
using com.talrerex.HurricaneXOL.Engine;

namespace Engine
{
    /// <summary>
    /// Implements IMaterialProvider2 and passes itself into ModelData.FromA3DFile and
    /// SFXSystem.CreateInstance, so those loaders receive this same instance and its caches.
    /// </summary>
    public class ResourceManager : IMaterialProvider2
    {
        /// <summary>
        /// May be null; InitSoundResource then registers no banks, and GetCueByName only calls
        /// Update on it after a bank has been found.
        /// </summary>
        AudioEngine _audioEngine;


        /**
        * A resource manager (one per application)
        *  queries files and create proper resources (textures, models...) 
        * from disk file with some filename post_processing.
        */
        DeviceManager _mgr;

        /// <summary>
        /// Root folders are relative strings joined to names by plain concatenation, so each keeps
        /// its trailing '/'; for example _sfxRoot + "fire" + ".sfx" gives "data/sfx/fire.sfx".
        /// </summary>
        public string _modelRoot;
        public string _mtlRoot;
        public string _skeDefRoot;
        public string _skeletonRoot;
        public string _lightmapRoot;
        public string _postScriptRoot;
        public string _sfxRoot;
        public string _shaderRoot;
        /// <summary>
        /// Absolute path of the Content folder, resolved once in the constructor; InitSoundResource
        /// appends bank file names to it directly.
        /// </summary>
        public string _contentRoot;
        /// <summary>
        /// Every texture load, whether 2D, cube or volume, goes through this manager with the file
        /// extension removed from the asset name.
        /// </summary>
        ContentManager _contentManager;
        /// <summary>
        /// Produces the empty pipelines that GetPostProcessPipelineByName fills from a script.
        /// </summary>
        PostProcessSystem _postProcessSys;
        /// <summary>
        /// Keyed by model name only, so the forceLinkNum of whichever call loads a name first is
        /// the one built into the cached ModelData.
        /// </summary>
        Dictionary<string, ModelData> _modelDataCache = new Dictionary<string, ModelData>();
        /// <summary>
        /// Cache of skin-mesh bindings; it is a list scanned linearly on each BindToSkeleton call,
        /// and nothing in this class removes entries, not even ClearAllCache.
        /// </summary>
        List<SkinMeshBindingUnit> _boneBindingPool = new List<SkinMeshBindingUnit>();
        /// <summary>
        /// The key is the name exactly as it reaches the loader, before the '\' to '/' change, so
        /// two spellings of one path are cached twice.
        /// </summary>
        Dictionary<string, Texture2D> _texture2DCache = new Dictionary<string, Texture2D>();
        Dictionary<string, TextureCube> _textureCubeCache = new Dictionary<string, TextureCube>();
        Dictionary<string, Texture3D> _textureVolumeCache = new Dictionary<string, Texture3D>();
        /// <summary>
        /// Keyed by name only; the optimizeForDifferenceAnimation flag of the first load decides
        /// the cached skeleton.
        /// </summary>
        Dictionary<string, Skeleton> _skeletonCache = new Dictionary<string, Skeleton>();
        /// <summary>
        /// Bone-to-part maps from skeleton definition XML; ClearAllCache does not empty this one.
        /// </summary>
        Dictionary<string, SkeletonDefinition> _skeDefCache = new Dictionary<string, SkeletonDefinition>();
        /// <summary>
        /// Keyed by the string GetMaterialByName(string) receives, which for the bool overload is
        /// the path after GetDataPath.
        /// </summary>
        Dictionary<string, Material2> _materialCache = new Dictionary<string, Material2>();

        //为声音添加的成员
        public Dictionary<string, WaveBank> _nameWaveBankMap = new Dictionary<string,WaveBank>();
        /// <summary>
        /// Bank names such as "sounddata/UISoundBank" map to loaded XNA sound banks; GetCueByName
        /// resolves its bankName argument here.
        /// </summary>
        public Dictionary<string, SoundBank> _nameSoundBankMap = new Dictionary<string, SoundBank>();

        //已经加载过的媒体
        private Dictionary<string, Cue> _cueCache = new Dictionary<string, Cue>();

        //音效系统
        Dictionary<string, SFXSystem> _sfxSysMap = new Dictionary<string, SFXSystem>();
		

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="mgr">device manager</param>
        ///
        public ResourceManager(DeviceManager mgr, AudioEngine audioEngine, string dataRoot, ContentManager cm)
        {
            // The constructor stores collaborators and fixed root paths only; it loads no asset,
            // and sound banks need a separate InitSoundResource call.
            this._mgr = mgr;
            _modelRoot = "data/models/";
            _mtlRoot = "data/materials/";
            _skeDefRoot = "data/skeDefs/";
            _skeletonRoot = "data/skeletons/";
            _lightmapRoot = "data/lightmaps/";
            _postScriptRoot = "data/postscripts/";
            _sfxRoot = "data/sfx/";
            _shaderRoot = "data/shaders/";
            _postProcessSys = new PostProcessSystem(mgr);

			_postProcessSys = new PostProcessSystem(mgr);

            DirectoryInfo dr = new DirectoryInfo("Content/");
            // FullName resolves "Content/" against the current working directory at construction
            // time, so a later directory change does not move it.
            _contentRoot = dr.FullName;

            _audioEngine = audioEngine;
            _contentManager = cm;

        }

        /// <summary>
        /// Returns a cached binding when skeleton ID, the mesh's unique ID and depthBoneCount all
        /// match; skeletonBoneIDs, boneRelations and animDepth are not part of the key, so a later
        /// call that differs only in those gets the BindingInfo computed for the first call.
        /// </summary>
        public BindingInfo BindToSkeleton(ISkinMesh skinMesh, int skeletonID, int[] skeletonBoneIDs, int[] boneRelations, int animDepth, int depthBoneCount)
        {
            for (int i = 0; i < _boneBindingPool.Count; i++)
            {
                if (_boneBindingPool[i].skeletonID == skeletonID && _boneBindingPool[i].meshID == skinMesh.GetUniqueID() && _boneBindingPool[i].depthBoneCount == depthBoneCount)
                {
                    BindingInfo info = _boneBindingPool[i].bindingInfo;
                    return info;
                }
            }
            // On a miss the mesh computes the binding itself; the struct is filled field by field,
            // and all four fields are assigned before it is stored and returned.
            SkinMeshBindingUnit unit;

            
                unit.skeletonID = skeletonID;
                unit.meshID = skinMesh.GetUniqueID();
                unit.depthBoneCount = depthBoneCount;
                unit.bindingInfo = skinMesh.BindToSkeleton(skeletonID, skeletonBoneIDs, boneRelations, animDepth, depthBoneCount);
                _boneBindingPool.Add(unit);
                return unit.bindingInfo;

            
        }

        /// <summary>
        /// Builds a path string only, without touching disk: repository "town" and lightmap
        /// "lm0.dds" give "data/lightmaps/town/lm0.dds".
        /// </summary>
        public string GetLightmapByName(string repositoryName, string lightmapName)
        {
            return _lightmapRoot + repositoryName + "/" + lightmapName;
        }

        /// <summary>
        /// With fromRoot the name is first mapped through FileSystem.GetTexturePathRelative; either
        /// way loading and caching happen in the callback overload, keyed by whatever string
        /// reaches it.
        /// </summary>
        public Texture2D GetTextureByName(string name, bool fromRoot)
        {
            if (fromRoot)
                return GetTextureByName(FileSystem.Instance.GetTexturePathRelative(name), LoadTextureCallback);
            else
                return GetTextureByName(name, LoadTextureCallback);
        }

        /// <summary>
        /// Same as the callback overload with the class-wide static LoadTextureCallback passed
        /// along.
        /// </summary>
        public Texture2D GetTextureByName(string name)
        {
            return GetTextureByName(name, LoadTextureCallback);
        }

         
        /// <summary>
        /// Note: SM2 does not support texture2darray.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public Texture2D GetTextureByName(string name, Func1<string, bool> callback)
        {
            // This one asset name is replaced by the string EngineX.GetControllerStr returns
            // before the cache lookup, so the replaced name is what gets cached.
            if (name == @"Hint\Instruction.dds")
            {
                name = EngineX.GetControllerStr(name, 4);
            }

            // Cache hit returns the shared instance; callers all hold the same Texture2D object
            // for one name.
            if (_texture2DCache.ContainsKey(name))
            {
                return _texture2DCache[name];
            }
            else
            {
                //磁盘上存储的是dds格式的文件
                //可移处的格式有.dds。我们读取的图片格式只有dds一种
                // Names keep the separator they are written with; Path only splits a folder at '\' on Windows.
                string filename = name.Replace('\\', '/');
                // The ContentManager asset name is the folder plus the file name without
                // extension: "textures/rock.dds" becomes "textures/rock", while a bare "rock.dds"
                // has an empty folder and becomes "/rock".
                try
                {
                    Trace.WriteLine( string.Format( "GetTextureByName {0}", name ) );
                    Texture2D ddsTexture =                         
                    _contentManager.Load<Texture2D>(Path.GetDirectoryName(filename) + "/" + Path.GetFileNameWithoutExtension(filename));

                    //测试资源               
                    if (ddsTexture != null)
                    {
                        // Only a non-null texture is cached; an exception goes to the catch below,
                        // which logs a warning and returns null without an entry, so the next call
                        // reads from disk again.
                        _texture2DCache.Add(name, ddsTexture);
                    }
                    return ddsTexture;
                }
                catch (Exception ex)
                {
                    Log.Instance.Warn("Error loading texture: {0} , {1}", name, ex.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// With fromRoot the name is mapped through FileSystem.GetTexturePathRelative first, as for
        /// 2D textures.
        /// </summary>
        public TextureCube GetTextureCubeByName(string name, bool fromRoot)
        {
            if (fromRoot)
                return GetTextureCubeByName(FileSystem.Instance.GetTexturePathRelative(name));
            else
                return GetTextureCubeByName(name);
        }

        /// <summary>
        /// Same lookup, key and asset-name rules as the 2D loader but with no try/catch: a failing
        /// ContentManager.Load throws to the caller, which inside CreateMaterialByName ends in its
        /// catch and a null material.
        /// </summary>
        public TextureCube GetTextureCubeByName(string name)
        {
            if (_textureCubeCache.ContainsKey(name))
            {
                return _textureCubeCache[name];
            }
            else
            {
                //磁盘上存储的是dds格式的文件
                //可移处的格式有.dds。我们读取的图片格式只有dds一种
                string filename = name.Replace('\\', '/');
                TextureCube texture =
                    _contentManager.Load<TextureCube>(Path.GetDirectoryName(filename) + "/" + Path.GetFileNameWithoutExtension(filename));
                //测试资源             
                if (texture != null)
                {
                    _textureCubeCache.Add(name, texture);
                }
                return texture;
            }
        }

        /// <summary>
        /// With fromRoot the name is mapped through FileSystem.GetTexturePathRelative first.
        /// </summary>
        public Texture3D GetTextureVolumeByName(string name, bool fromRoot)
        {
            if (fromRoot)
                return GetTextureVolumeByName(FileSystem.Instance.GetTexturePathRelative(name));
            else
                return GetTextureVolumeByName(name);
        }

        /// <summary>
        /// Same pattern as the cube loader, also without a catch; a post-process "volumetexture"
        /// parameter that fails to load therefore aborts GetPostProcessPipelineByName.
        /// </summary>
        public Texture3D GetTextureVolumeByName(string name)
        {
            if (_textureVolumeCache.ContainsKey(name))
            {
                return _textureVolumeCache[name];
            }
            else
            {
                //磁盘上存储的是dds格式的文件
                //可移处的格式有.dds。我们读取的图片格式只有dds一种
				string filename = name.Replace('\\', '/');
                Texture3D texture =
                    _contentManager.Load<Texture3D>(Path.GetDirectoryName(filename) + "/" + Path.GetFileNameWithoutExtension(filename));
                //测试资源                
                if (texture!=null)
				{
					_textureVolumeCache.Add(name, texture);
				}
				return texture;
			}
		}

        /// <summary>
        /// Drops this class's references only; the ContentManager keeps its own loaded assets and
        /// hands back its instance on the next Load of the same asset name. The skeleton-definition
        /// cache, binding pool, SFX systems and sound maps are left as they are.
        /// </summary>
        public void ClearAllCache()
        {
            _skeletonCache.Clear();
            _materialCache.Clear();
            _texture2DCache.Clear();
            _textureCubeCache.Clear();
            _textureVolumeCache.Clear();
            _modelDataCache.Clear();

        }

        public void ReloadAllSkeletons()
        {

	    }
       


        /// <summary>
        /// Because the key is the name alone, optimizeForDifferenceAnimation only matters on the
        /// first load of a name; later calls get that first skeleton whatever flag they pass.
        /// </summary>
        public Skeleton GetSkeletonByName(string name, bool optimizeForDifferenceAnimation)
        {
            if (_skeletonCache.ContainsKey( name ) )
                return _skeletonCache[name];

            // A missing stream or a null parse result returns null without caching; the using
            // block closes the stream on every path out.
            using (Stream stream = FileSystem.Instance.LoadStream(PackingOptions.Skeleton, name))
            {
                if (stream == null)
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("Load skeleton failed... {0}, check if the skeleton file exist", name));
                    return null;
                }

                // StartTick and EndTick bracket the parse, and the elapsed tick count goes to the
                // info log.
                Log.Instance.StartTick();
                Skeleton skeleton = Skeleton.FromA3DFile( A3DFile.FromStream( stream ), optimizeForDifferenceAnimation);
                Log.Instance.Info("Load {0} used {1} ticks", name, Log.Instance.EndTick());
                if (skeleton == null)
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("Load skeleton failed... {0}, seems to be a format problem", name));
                    return null;
                }
                else
                {
                    _skeletonCache.Add(name, skeleton);
                    return skeleton;
                }
            }

        }

        /// <summary>
        /// Reads "&lt;name&gt;.xml" from the skeleton package: each &lt;part name=...&gt; under
        /// &lt;root&gt; lists &lt;bone&gt; elements, and the result maps each bone's inner XML text
        /// to its part name.
        /// </summary>
        public SkeletonDefinition GetSkeletonDefinitionByName(string name)
        {
            if (_skeDefCache.ContainsKey(name))
                return _skeDefCache[name];

            // Any exception, such as malformed XML, a missing <root>, or a bone listed twice so
            // that Dictionary.Add throws, returns null and caches nothing.
            try
            {
                XmlDocument doc = new XmlDocument();

				string filePath = name + ".xml";
				using (Stream stream = FileSystem.Instance.LoadStream(PackingOptions.Skeleton, filePath))
				{
					if (stream == null)
						return null;

					doc.Load(stream);

					XmlNode root = doc.SelectSingleNode("root");
					XmlNodeList part = root.SelectNodes("part");

					Dictionary<string, string> map = new Dictionary<string, string>();
					foreach (XmlNode partNode in part)
					{

						string name_p = Utility.GetStringAttribute(partNode, "name");
						XmlNodeList bone = partNode.SelectNodes("bone");
						foreach (XmlNode boneNode in bone)
						{
							// Example: <part
							// name="upper"><bone>Spine</bone><bone>Head</bone></part> yields
							// Spine→upper and Head→upper; the same bone appearing under two parts
							// throws here.
							map.Add(boneNode.InnerXml, name_p); //Key is bone name , Value is part name
						}
					}

					SkeletonDefinition def = new SkeletonDefinition(map);
					if (def == null)
						return null;

					_skeDefCache.Add(name, def);
					return def;

				}
			}
			catch (Exception)
			{
			    return null;
			}
		}

		/// <summary>
		/// Uses -1 as forceLinkNum and shares the cache with the two-argument overload.
		/// </summary>
		public Engine.Base.ModelData GetModelDataByName(string name)
		{
			return GetModelDataByName(name, -1);
		}

        /// <summary>
        /// 
        /// </summary>
        /// <param name="name"></param>
        /// <param name="forceLinkNum">override the bone link number of skin_mesh setting, to reduce GPU workload</param>
        /// <returns></returns>
        public ModelData GetModelDataByName(string name, int forceLinkNum)
        {
            // The cache is checked before forceLinkNum is looked at, so a name already loaded with
            // another value comes back unchanged.
            if (_modelDataCache.ContainsKey(name))
                return _modelDataCache[name];

            // A missing packed stream is traced and returns null without caching.
            using (Stream stream = FileSystem.Instance.LoadStream(PackingOptions.ModelData , name))
            {
                if (stream == null)
                {
                    Trace.WriteLine(string.Format("Loading packed stream from {0} failed", name));
                    return null;
                }
                

                Log.Instance.StartTick();
                // The A3D parse is timed and logged under the animation category before the model
                // is built from it.
                A3DFile file = A3DFile.FromStream(stream);
                Log.Instance.Info(Log.Category.Anim, "Load {0} used {1} ticks", name, Log.Instance.EndTick());

                // The model builder is handed this manager; a null model is returned uncached, so
                // a retry re-reads the stream.
                ModelData model = ModelData.FromA3DFile(file, name, forceLinkNum, this );
                if (model != null)
                    _modelDataCache.Add(name, model);

                return model;
            }

        }
        /// <summary>
        /// Delegates to the device manager's effect manager; nothing is cached here.
        /// </summary>
        public StdEffect GetEffectByName(string name)
        {
            return _mgr.EffectManager.GetEffectByName(name);
        }
		/// <summary>
		/// Doubles 1 code times, giving 2 to the power code: code 3 runs 1→2→4→8 and returns 8.
		/// From code 64 on, the doubling passes bit 63 and the ulong wraps to 0.
		/// </summary>
		public ulong GetFlag(uint code)
		{
			ulong flag=1;
            for (uint i=0; i<code; i++)
            {
                flag += flag;
            }
			return flag;
		}
        //get shader based on "define" word
        //get "maxCode" directly
        public ulong GetDefinedMaxCode(string templateFile)
        {
            // Reads a shader template straight from the given disk path (not through FileSystem)
            // and sets bit i for each of FlagNames[0..36] whose "defined(NAME)" or "defined
            // (NAME)" text appears. Example: if the template contains "defined(X)" and X is
            // FlagNames[3], bit 3 (value 8) is set.
            StreamReader sr1 = new StreamReader(templateFile);
            string allt = sr1.ReadToEnd();
            sr1.Close();
            ulong retVal = 0;
            for (uint i = 0; i < 37; i++)
            {
                // A plain substring test: matches inside comments or disabled code count too, and
                // spacing other than these two forms, such as "defined( NAME )", is not
                // recognised.
                if (allt.Contains("defined(" + Engine.Base.EffectCacheManager.FlagNames[i] + ")") ||
                    allt.Contains("defined (" + Engine.Base.EffectCacheManager.FlagNames[i] + ")"))
                    retVal |= GetFlag(i);
            }
            return retVal;
        }

        /// <summary>
        /// 获取相对路径   
        /// </summary>
        /// <param name="strPath1">第一个路径</param>   
        /// <param name="strPath2">第二个路径</param>   
        /// <returns>dirPath2对于dictPath1的相对路径</returns>
        public static string GetRelativePath(string strPath1, string strPath2)
        {
            //保证路径以“\”结尾   
            if (!strPath1.EndsWith("\\"))
                strPath1 += "\\";

            //保存共有子路径的末尾位置   
            int commonPos = -1;

            //保存上一次的位置   
            int startPos = 0;

            //循环查找，直到找不到或一个字符串结束   
            while ((startPos = strPath1.IndexOf('\\', startPos)) >= 0)
            {
                //比较完该子路径的位置（加1，表示把右斜杆算进去）   
                startPos++;

                //比较至较短字符串的长度不同，表示已经完成   
                if (string.Compare(strPath1, 0, strPath2, 0, startPos, true) != 0)
                    break;

                //相同则记录下共有子路径的末尾位置   
                commonPos = startPos;
            }

            //两个字符串有共有子路径   
            if (commonPos >= 0)
            {
                //获取dictPath2中不同的子路径   
                strPath2 = strPath2.Substring(commonPos);

                //在dictPath1中剩余的子目录数   
                startPos = commonPos - 1;

                //添加相应的目录移动   
                while ((startPos = strPath1.IndexOf("\\", startPos + 1)) >= 0)
                    strPath2 = "..\\" + strPath2;
            }

            // Walks strPath1 (given a trailing '\') one '\'-ended segment at a time, comparing the
            // same prefix of strPath2 case-insensitively and keeping the end of the longest match;
            // it then drops that prefix from strPath2 and prepends one "..\" per '\' left in
            // strPath1. Example: "C:\a\b" and "C:\a\c\d.txt" share "C:\a\" (5 characters), leaving
            // "c\d.txt"; one '\' remains after that in "C:\a\b\", giving "..\c\d.txt". With no
            // common first segment, strPath2 comes back unchanged. Only '\' counts as a separator.
            return strPath2;
        }


        // openFilePath 没有使用了

        /// <summary>
        /// 获取绝对路径
        /// </summary>
        /// <param name="relativePath">第一个路径</param>
        /// <param name="openFilePath">第二个路径</param>
        /// <returns>dirPath2的绝对路径</returns>
        public static string GetAbsolutePath(string relativePath, string openFilePath)
        {
            // Resolves relativePath through FileSystem.GetPath alone.
            return FileSystem.Instance.GetPath(relativePath); 
        }

        /// <summary>
        /// Sorts one feature flag into exactly one of three masks: std_only wins over lit_only, and
        /// with neither set the flag goes to baseFlag. emit is sticky: the attribute's default is
        /// the current value and the result is OR-ed, so once any node sets it true it stays true.
        /// Example: std_only="true" lit_only="true" puts the flag in stdOnlyFlag only.
        /// </summary>
        private void CheckMatProperty(XmlNode node, ulong flag, ref bool emit, ref ulong baseFlag, ref ulong stdOnlyFlag, ref ulong litOnlyFlag)
        {
            bool std_only = Utility.GetBoolAttribute(node, "std_only", false);
            bool lit_only = Utility.GetBoolAttribute(node, "lit_only", false);
            emit = emit || Utility.GetBoolAttribute(node, "emit", emit);

			if (std_only)
                stdOnlyFlag = stdOnlyFlag | flag;
			else if (lit_only)
                litOnlyFlag = litOnlyFlag | flag;
			else
				baseFlag = baseFlag | flag;
        }
        /// <summary>
        /// Builds a new, uncached Material2 from the &lt;material&gt; XML found via
        /// GetMaterialPathRelative: render passes and template codes first, then switches, vertex
        /// registers, UV animation, constant colours and texture maps, each present element adding
        /// its feature flag, and finally one SetShaderFlags call. Any exception is logged with its
        /// stack trace and becomes a null return; GetMaterialByName is the caching entry point.
        /// </summary>
        public Material2 CreateMaterialByName(string name)
        {
            try
            {
                string filePath = FileSystem.Instance.GetMaterialPathRelative(name);
                //从FilePackage中读不到name文件时，
                if (!FileSystem.Instance.FileExist(PackingOptions.Material, filePath))
                {
                    Log.Instance.Warn(string.Format("Material {0} does not exist!", filePath));
                    return null;
                }

                Log.Instance.StartTick();
                XmlDocument mtlDoc = new XmlDocument();
                using (Stream stream = FileSystem.Instance.LoadStream(PackingOptions.Material, filePath))
                {
                    if (stream == null)
                    {
                        Debugger.Break();
                    }
                    mtlDoc.Load(stream);
                }
                
                XmlNode node = mtlDoc.SelectSingleNode("material");

                Material2 mat = new Material2();
                
                string effectFile = Engine.Base.Utility.GetStringAttribute(node, "effect");
                // templateCode starts from the top-level effect, but every renderPass overwrites
                // it, so SetTemplateCode below gets the last pass's code when passes exist.
                // Example: material effect A with passes using B then C registers (type, B) and
                // (type, C) and ends with C's code.
                int templateCode = Engine.Base.EffectCacheManager.GetTemplateCode(effectFile);

                XmlNodeList passNodeList = node.SelectNodes("renderPass");
                foreach (XmlNode passNode in passNodeList)
                {
                    int passType = Engine.Base.Utility.GetIntAttribute(passNode, "type", 0);
                    effectFile = Engine.Base.Utility.GetStringAttribute(passNode, "effect");
                    templateCode = Engine.Base.EffectCacheManager.GetTemplateCode(effectFile);
                    // A pass with no maxCode attribute registers 0.
                    ulong maxCode = Engine.Base.Utility.GetUInt64Attribute(passNode, "maxCode", 0);
                    mat.AddTemplateCode(passType, templateCode, maxCode);
                }

                // These switches are read up front and only applied in SetShaderFlags; note the
                // defaults: ambient, lightmap, litable, vertex_color, enable_fog and both shadow
                // switches default to true, the rest to false.
                bool doubleFace = Utility.GetBoolAttribute(node, "double_face", false);
                bool alphaTest = Utility.GetBoolAttribute(node, "alpha_test", false);
                bool specularDiffMapAlpha = Utility.GetBoolAttribute(node, "specInDiffMapAlpha", false);
                bool mirrorReflection = Utility.GetBoolAttribute(node, "mirror_reflection", false);
                bool uvAnimation = Utility.GetBoolAttribute(node, "uv_animation", false);
                bool simpleTransmissive = Utility.GetBoolAttribute(node, "simple_transmissive", false);
                bool screenRefraction = Utility.GetBoolAttribute(node, "screen_refraction", false);
				bool translucent =  Utility.GetBoolAttribute(node, "translucent", false);
                bool ambient = Utility.GetBoolAttribute(node, "ambient", true);
                bool lightMap = Utility.GetBoolAttribute(node, "lightmap", true);
                bool litable = Utility.GetBoolAttribute(node, "litable", true);
                bool vertexColor = Utility.GetBoolAttribute(node, "vertex_color", true);
                bool waterTransmissive = Utility.GetBoolAttribute(node, "water_transmissive", false);
                bool useInstanceData = Utility.GetBoolAttribute(node, "use_instancedata", false);
				bool enableFog = Utility.GetBoolAttribute(node, "enable_fog", true);
				bool enableCastShadow = Utility.GetBoolAttribute(node, "enable_cast_shadow", true);
                bool enableReceiveShadow = Utility.GetBoolAttribute(node, "enable_receive_shadow", true);
				bool enableSSAO = Utility.GetBoolAttribute(node, "enable_ssao", false);
                bool isWindBend = Utility.GetBoolAttribute(node, "windBend", false);
				bool independentZFill = Utility.GetBoolAttribute(node, "independent_zfill", false);

                string blendFunc = Engine.Base.Utility.GetStringAttribute(node, "blend");

                bool emit = false; // 有没有 emit ， mtl

                // All three masks start empty; only the UV-animation block writes baseFlag
                // directly, and every other feature goes through CheckMatProperty.
                UInt64 baseFlag = 0;  // std and lit
                UInt64 stdOnlyFlag = 0;// std
                UInt64 litOnlyFlag = 0; // lit

                XmlNode tmpNode;
                // Each VS_REG_PM element carries a Vector4 in its value attribute and sets no
                // shader flag.
                tmpNode = node.SelectSingleNode("VS_REG_PM_1");
                if (tmpNode != null)
                {
                    Vector4 customParam = Engine.Base.Utility.GetVector4Attribute(tmpNode, "value");
                    mat.SetVS_REG_PM_1(customParam);
                }
                tmpNode = node.SelectSingleNode("VS_REG_PM_2");
                if (tmpNode != null)
                {
                    Vector4 customParam = Engine.Base.Utility.GetVector4Attribute(tmpNode, "value");
                    mat.SetVS_REG_PM_2(customParam);
                }
                tmpNode = node.SelectSingleNode("VS_REG_PM_3");
                if (tmpNode != null)
                {
                    Vector4 customParam = Engine.Base.Utility.GetVector4Attribute(tmpNode, "value");
                    mat.SetVS_REG_PM_3(customParam);
                }
                Vector4 timeFunction = new Vector4(0, 0, 0, 0);
                tmpNode = node.SelectSingleNode("edit");
                timeFunction = Engine.Base.Utility.GetVector4Attribute(tmpNode, "time_function");
                mat.SetTemplateCode( templateCode );
                mat.SetInstance(Utility.GetBoolAttribute(node, "bInstance", false));
                mat.SetInheritDiffMap(Utility.GetBoolAttribute(node, "bInheritDiffMap", false));

				// Read UVAnimation info
                XmlNode uvAnim = node.SelectSingleNode("uvanimation");
				// UV animation is gated by its enable attribute, not by the element merely
				// existing, and its flag always lands in baseFlag whatever std_only or lit_only
				// say.
				if (uvAnim != null && Engine.Base.Utility.GetBoolAttribute(uvAnim, "enable", false))
				{	
					baseFlag |= Engine.Base.EffectCacheManager.Flags[(int)EffectCacheManager.Flag.UVAnimation];

					int animType = Engine.Base.Utility.GetIntAttribute(uvAnim, "anim_type", 0);
					int playMode = Engine.Base.Utility.GetIntAttribute(uvAnim, "play_mode", 0);
					float playTime = Engine.Base.Utility.GetFloatAttribute(uvAnim, "play_time", 0);
					float interval = Engine.Base.Utility.GetFloatAttribute(uvAnim, "interval", 0);
					Vector4 data = Engine.Base.Utility.GetVector4Attribute(uvAnim, "data");
					mat.SetUVAnimation(animType, playMode, playTime, interval, data);
				}

                // HeightMapScale contributes only its flag and its emit/std/lit attributes; no
                // value is read from it.
                tmpNode = node.SelectSingleNode("HeightMapScale"); 
                if (tmpNode != null)
                {
                    ulong flag = Engine.Base.EffectCacheManager.Flags[(int)EffectCacheManager.Flag.HeightScale];
                    CheckMatProperty(tmpNode, flag, ref emit, ref baseFlag, ref stdOnlyFlag, ref litOnlyFlag);
                }

                // The constant blocks share one shape: when the element exists, its value Vector4
                // is stored on the material and its flag is sorted by CheckMatProperty; a missing
                // element adds neither.
                tmpNode = node.SelectSingleNode("TranslucentConstant"); // transmissive
                if (tmpNode != null)
                {
                    ulong flag = Engine.Base.EffectCacheManager.Flags[(int)EffectCacheManager.Flag.TranslucentConstant];

                    Vector4 value = Engine.Base.Utility.GetVector4Attribute(tmpNode, "value");
                    mat.SetTranslucentConstant(value);

                    CheckMatProperty(tmpNode, flag, ref emit, ref baseFlag, ref stdOnlyFlag, ref litOnlyFlag);
                }

                tmpNode = node.SelectSingleNode("DiffuseColor");
                if (tmpNode != null)
                {
                    ulong flag = Engine.Base.EffectCacheManager.Flags[(int)EffectCacheManager.Flag.DiffuseColor];

                    Vector4 value = Engine.Base.Utility.GetVector4Attribute(tmpNode, "value");
                    mat.SetDiffuseColor(value);

                    CheckMatProperty(tmpNode, flag, ref emit, ref baseFlag, ref stdOnlyFlag, ref litOnlyFlag);
                }

                tmpNode = node.SelectSingleNode("EmitColor");
                if (tmpNode != null)
                {
                    ulong flag = Engine.Base.EffectCacheManager.Flags[(int)EffectCacheManager.Flag.EmitColor];

                    Vector4 value = Engine.Base.Utility.GetVector4Attribute(tmpNode, "value");
                    mat.SetEmitColor(value);

                    CheckMatProperty(tmpNode, flag, ref emit, ref baseFlag, ref stdOnlyFlag, ref litOnlyFlag);
                }
                tmpNode = node.SelectSingleNode("SpecularColor");
                if (tmpNode != null)
                {
                    ulong flag = Engine.Base.EffectCacheManager.Flags[(int)EffectCacheManager.Flag.SpecularColor];

                    Vector4 value = Engine.Base.Utility.GetVector4Attribute(tmpNode, "value");
                    mat.SetSpecularColor(value);

                    CheckMatProperty(tmpNode, flag, ref emit, ref baseFlag, ref stdOnlyFlag, ref litOnlyFlag);
                }
                tmpNode = node.SelectSingleNode("ReflectionColor");
                if (tmpNode != null)
                {
                    ulong flag = Engine.Base.EffectCacheManager.Flags[(int)EffectCacheManager.Flag.ReflectionColor];

                    Vector4 value = Engine.Base.Utility.GetVector4Attribute(tmpNode, "value");
                    mat.SetReflectionColor(value);

                    CheckMatProperty(tmpNode, flag, ref emit, ref baseFlag, ref stdOnlyFlag, ref litOnlyFlag);
                }
                tmpNode = node.SelectSingleNode("BumpConstant"); // 法线贴图的平坦因子
                if (tmpNode != null)
                {
                    ulong flag = Engine.Base.EffectCacheManager.Flags[(int)EffectCacheManager.Flag.BumpConstant];

                    Vector4 value = Engine.Base.Utility.GetVector4Attribute(tmpNode, "value");
                    mat.SetBumpConstant(value);

                    CheckMatProperty(tmpNode, flag, ref emit, ref baseFlag, ref stdOnlyFlag, ref litOnlyFlag);
                }
                tmpNode = node.SelectSingleNode("RefractionConstant");
                if (tmpNode != null)
                {
                    ulong flag = Engine.Base.EffectCacheManager.Flags[(int)EffectCacheManager.Flag.RefractionConstant];

                    Vector4 value = Engine.Base.Utility.GetVector4Attribute(tmpNode, "value");
                    mat.SetRefractionConstant(value);

                    CheckMatProperty(tmpNode, flag, ref emit, ref baseFlag, ref stdOnlyFlag, ref litOnlyFlag);
                }

                // Map blocks choose the loader by the cubetexture attribute: true uses the
                // TextureCube cache, otherwise the Texture2D cache, both with the path from
                // GetTexturePath. A failed 2D load sets a null map while the flag is still sorted;
                // a failed cube load throws into this method's catch.
                tmpNode = node.SelectSingleNode("TranslucentMap");
                if (tmpNode != null)
                {
                    ulong flag = Engine.Base.EffectCacheManager.Flags[(int)EffectCacheManager.Flag.TranslucentMap];

                    if (Engine.Base.Utility.GetBoolAttribute(tmpNode, "cubetexture", false))
                    {
                        string value = GetTexturePath(tmpNode);
                        mat.SetTranslucentMap(GetTextureCubeByName(value));
                    }
                    else
                    {
                        string value = GetTexturePath(tmpNode);
                        mat.SetTranslucentMap(GetTextureByName(value));
                    }

                    CheckMatProperty(tmpNode, flag, ref emit, ref baseFlag, ref stdOnlyFlag, ref litOnlyFlag);
                }
                tmpNode = node.SelectSingleNode("EmitMap");
                if (tmpNode != null)
                {
                    ulong flag = Engine.Base.EffectCacheManager.Flags[(int)EffectCacheManager.Flag.EmitMap];

                    if (Engine.Base.Utility.GetBoolAttribute(tmpNode, "cubetexture", false))
                    {
                        string value = GetTexturePath(tmpNode);
                        mat.SetEmitMap(GetTextureCubeByName(value));
                    }
                    else
                    {
                        string value = GetTexturePath(tmpNode);
                        mat.SetEmitMap(GetTextureByName(value));
                    }

                    CheckMatProperty(tmpNode, flag, ref emit, ref baseFlag, ref stdOnlyFlag, ref litOnlyFlag);
                }
                tmpNode = node.SelectSingleNode("DiffuseMap");
                if (tmpNode != null)
                {
                    ulong flag = Engine.Base.EffectCacheManager.Flags[(int)EffectCacheManager.Flag.DiffuseMap];

                    if (Engine.Base.Utility.GetBoolAttribute(tmpNode, "cubetexture", false))
                    {
                        string value = GetTexturePath(tmpNode);
                        mat.SetDiffuseMap(GetTextureCubeByName(value));
                    }
                    else
                    {
                        string value = GetTexturePath(tmpNode);
                        mat.SetDiffuseMap(GetTextureByName(value));
                    }

                    CheckMatProperty(tmpNode, flag, ref emit, ref baseFlag, ref stdOnlyFlag, ref litOnlyFlag);
                }
                tmpNode = node.SelectSingleNode("SpecularMap"); // 高光贴图 r:色彩,g:指数,b:强光,a:金属性
                if (tmpNode != null)
                {
                    ulong flag = Engine.Base.EffectCacheManager.Flags[(int)EffectCacheManager.Flag.SpecularMap];

                    if (Engine.Base.Utility.GetBoolAttribute(tmpNode, "cubetexture", false))
                    {
                        string value = GetTexturePath(tmpNode);
                        mat.SetSpecularMap(GetTextureCubeByName(value));
                    }
                    else
                    {
                        string value = GetTexturePath(tmpNode);
                        mat.SetSpecularMap(GetTextureByName(value));
                    }

                    CheckMatProperty(tmpNode, flag, ref emit, ref baseFlag, ref stdOnlyFlag, ref litOnlyFlag);
                }
                // specInDiffMapAlpha has no element of its own, so its std_only, lit_only and emit
                // attributes are read from the <material> element itself.
                if (specularDiffMapAlpha)
                {
                    ulong flag = Engine.Base.EffectCacheManager.Flags[(int)EffectCacheManager.Flag.SpecInDiffMapAlpha];

                    CheckMatProperty(node, flag, ref emit, ref baseFlag, ref stdOnlyFlag, ref litOnlyFlag);
                }

				tmpNode = node.SelectSingleNode("ReflectionMap"); // 环境映射，参见MentalRay
                if (tmpNode != null)
                {
                    ulong flag = Engine.Base.EffectCacheManager.Flags[(int)EffectCacheManager.Flag.ReflectionMap];

                    if (Engine.Base.Utility.GetBoolAttribute(tmpNode, "cubetexture", false))
                    {
                        string value = GetTexturePath(tmpNode);
                        mat.SetReflectionMap(GetTextureCubeByName(value));
                    }
                    else
                    {
                        // Unlike the other maps, the 2D reflection map resolves its value through
                        // FileSystem.GetPath instead of GetTexturePath.
                        string value = FileSystem.Instance.GetPath(Utility.GetStringAttribute(tmpNode, "value"));
                        mat.SetReflectionMap(GetTextureByName(value));
                    }

                    CheckMatProperty(tmpNode, flag, ref emit, ref baseFlag, ref stdOnlyFlag, ref litOnlyFlag);
                }

                tmpNode = node.SelectSingleNode("NormalMap"); // 法线贴图
                if (tmpNode != null)
                {
                    ulong flag = Engine.Base.EffectCacheManager.Flags[(int)EffectCacheManager.Flag.NormalMap];

                    if (Engine.Base.Utility.GetBoolAttribute(tmpNode, "cubetexture", false))
                    {
                        string value = GetTexturePath(tmpNode);
                        mat.SetNormalMap(GetTextureCubeByName(value));
                    }
                    else
                    {
                        string value = GetTexturePath(tmpNode);
                        mat.SetNormalMap(GetTextureByName(value));
                    }

                    CheckMatProperty(tmpNode, flag, ref emit, ref baseFlag, ref stdOnlyFlag, ref litOnlyFlag);
                }
                tmpNode = node.SelectSingleNode("EnvironmentMap");
                if (tmpNode != null)
                {
                    ulong flag = Engine.Base.EffectCacheManager.Flags[(int)EffectCacheManager.Flag.EnvironmentMap];

                    if (Engine.Base.Utility.GetBoolAttribute(tmpNode, "cubetexture", false))
                    {
                        string value = GetTexturePath(tmpNode);
                        mat.SetEnvironmentMap(GetTextureCubeByName(value));
                    }
                    else
                    {
                        string value = GetTexturePath(tmpNode);
                        mat.SetEnvironmentMap(GetTextureByName(value));
                    }

                    CheckMatProperty(tmpNode, flag, ref emit, ref baseFlag, ref stdOnlyFlag, ref litOnlyFlag);
                }
                tmpNode = node.SelectSingleNode("CustomMap0");
                if (tmpNode != null)
                {
                    ulong flag = Engine.Base.EffectCacheManager.Flags[(int)EffectCacheManager.Flag.CustomMap0];

                    if (Engine.Base.Utility.GetBoolAttribute(tmpNode, "cubetexture", false))
                    {
                        string value = GetTexturePath(tmpNode);
                        mat.SetCustomMap0(GetTextureCubeByName(value));
                    }
                    else
                    {
                        string value = GetTexturePath(tmpNode);
                        mat.SetCustomMap0(GetTextureByName(value));
                    }

                    CheckMatProperty(tmpNode, flag, ref emit, ref baseFlag, ref stdOnlyFlag, ref litOnlyFlag);
                }
                tmpNode = node.SelectSingleNode("CustomMap1");
                if (tmpNode != null)
                {
                    ulong flag = Engine.Base.EffectCacheManager.Flags[(int)EffectCacheManager.Flag.CustomMap1];

                    if (Engine.Base.Utility.GetBoolAttribute(tmpNode, "cubetexture", false))
                    {
                        string value = GetTexturePath(tmpNode);
                        mat.SetCustomMap1(GetTextureCubeByName(value));
                    }
                    else
                    {
                        string value = GetTexturePath(tmpNode);
                        mat.SetCustomMap1(GetTextureByName(value));
                    }

                    CheckMatProperty(tmpNode, flag, ref emit, ref baseFlag, ref stdOnlyFlag, ref litOnlyFlag);
                }
                tmpNode = node.SelectSingleNode("CustomMap2");
                if (tmpNode != null)
                {
                    ulong flag = Engine.Base.EffectCacheManager.Flags[(int)EffectCacheManager.Flag.CustomMap2];

                    if (Engine.Base.Utility.GetBoolAttribute(tmpNode, "cubetexture", false))
                    {
                        string value = GetTexturePath(tmpNode);
                        mat.SetCustomMap2(GetTextureCubeByName(value));
                    }
                    else
                    {
                        string value = GetTexturePath(tmpNode);
                        mat.SetCustomMap2(GetTextureByName(value));
                    }

                    CheckMatProperty(tmpNode, flag, ref emit, ref baseFlag, ref stdOnlyFlag, ref litOnlyFlag);
                }

                // The three masks and all switches are locals until this call hands them over
                // together.
                mat.SetShaderFlags(	baseFlag, stdOnlyFlag, litOnlyFlag, emit, alphaTest, doubleFace, screenRefraction,
                                    mirrorReflection, simpleTransmissive, translucent, ambient,
                                    lightMap, litable, vertexColor, timeFunction, waterTransmissive, useInstanceData, enableFog,
                                    enableCastShadow, enableReceiveShadow, enableSSAO, isWindBend, independentZFill,
                                    blendFunc);

                // Pairs with the StartTick after the existence check; an exception skips it and
                // goes to the catch.
                Log.Instance.Info("Load material {0} in {1} ms", name, Log.Instance.EndTick());

                return mat;
            }
            catch (Exception ex)
            {
                Log.Instance.Error("material loading error [{0}] stack[{1}]", ex.Message, ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Maps an element's value attribute to a texture path through FileSystem.GetTexturePath;
        /// every map except the 2D reflection map uses it.
        /// </summary>
        private string GetTexturePath(XmlNode node)
        {
            string texFile = Engine.Base.Utility.GetStringAttribute(node, "value");
            string texFilePath = FileSystem.Instance.GetTexturePath(texFile);

            return texFilePath;
        }

        /// <summary>
        /// With fromDataRoot the name is first mapped through FileSystem.GetDataPath, and that
        /// mapped string becomes the cache key.
        /// </summary>
        public Material2 GetMaterialByName(string name, bool fromDataRoot)
        {
            if (fromDataRoot)
                return GetMaterialByName(FileSystem.Instance.GetDataPath(name));
            else
                return GetMaterialByName(name);
        }

        public Material2 GetMaterialByName(string name)
        {
            // Cache then create: a null result from a missing file or parse error is not cached,
            // so each later call repeats the attempt and its log entry.
            if (_materialCache.ContainsKey( name ))
                return _materialCache[name];

            Material2 mtl = CreateMaterialByName( name );
            if (mtl != null)
                _materialCache.Add(name, mtl);

            return mtl;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public PostProcessPipeline GetPostProcessPipelineByName(string name)
        {
            // Builds a new pipeline on every call, without caching: reads
            // "<_postScriptRoot><name>.pfx", then handles all <param> elements, then all
            // <rendertarget> elements, then all <node> elements, in that fixed order whatever the
            // XML order, so nodes can name any param or target. XML load errors, a node with an
            // unknown effect and a node without a valid output0 throw to the caller; smaller
            // problems are only reported through Debug.WriteLine.
            string path = _postScriptRoot + name + ".pfx";

            // load the pipeline from script file
            XmlDocument xmlDoc = new XmlDocument();
            using (Stream stream = FileSystem.Instance.LoadStream(PackingOptions.PostScript , path))
            {
                xmlDoc.Load(stream);
            }

            XmlNode node = xmlDoc.SelectSingleNode("root");

            PostProcessPipeline pipeline = _postProcessSys.CreatePipeline();

            // read global param
            float width = _mgr.RenderTargetManager.BackBufferWidth;
            // Sizes and pixel-scaled values below come from the back buffer size at load time and
            // are stored as constants in the pipeline.
            float height = _mgr.RenderTargetManager.BackBufferHeight;

            // One over the size per axis; at 1280x720 this is (1/1280, 1/720, 1/1280, 1/720), used
            // by the screen_div scaling below.
            Vector4 screenTransform = new Vector4( 1.0f/width, 1.0f/height, 1.0f/width, 1.0f/height );

            XmlNodeList paramList = node.SelectNodes("param");
            foreach ( XmlNode paramNode in paramList )
            {
                
                string param_name = Utility.GetStringAttribute(paramNode, "name");
                string type = Utility.GetStringAttribute(paramNode, "type");

                string valueString = Utility.GetStringAttribute(paramNode, "default");
                string scale = Utility.GetStringAttribute(paramNode, "scale");

                // viewport_size stores (width, height, 1/width, 1/height), e.g. (1280, 720,
                // 0.00078, 0.00139); time_function registers a float starting at 0.
                if (type == "viewport_size")
                {
                    int handle = pipeline.AddGlobalParamVector4(param_name, 1);
                    Vector4 v = new Vector4(width, height, 1.0f/width, 1.0f/height);
                    pipeline.SetValue(handle, v);
                }
                else if (type == "time_function")
                {
                    float v = 0.0f;
                    int handle = pipeline.AddGlobalParamFloat(param_name);
                    pipeline.SetValue(handle, v);
                }
                // float, int, vector and matrix params register their handle even without a
                // default, leaving the value unset; with scale width_div a float default of 640 on
                // a 1280-wide buffer becomes 0.5.
                if (type == "float")
                {
                    int handle = pipeline.AddGlobalParamFloat(param_name);

                    if (valueString != "")
                    {
                        float v = Utility.GetFloatAttribute(paramNode, "default", 0.0f);
                        if (scale == "width_div")
                            v = v / width;
                        else if (scale == "height_div")
                            v = v / height;

                        pipeline.SetValue(handle, v);
                    }
                }
                else if (type == "int")
                {
                    int handle = pipeline.AddGlobalParamInt(param_name);

                    if (valueString != "")
                    {
                        int v = Utility.GetIntAttribute(paramNode, "default", 0);
                        pipeline.SetValue(handle, v);
                    }
                }
                else if (type == "vector")
                {
                    int handle = pipeline.AddGlobalParamVector4(param_name, 1);

                    if (valueString != "")
                    {
                        Vector4 v = Utility.GetVector4Attribute(paramNode, "default");
                        // width_div and height_div divide all four components; screen_div
                        // multiplies X and Z by 1/width and Y and W by 1/height, so (2,2,4,4) at
                        // 1280x720 becomes (2/1280, 2/720, 4/1280, 4/720).
                        if (scale == "width_div")
                            v /= width;
                        else if (scale == "height_div")
                            v /= height;
                        else if (scale == "screen_div")
                        {
                            v.X = v.X * screenTransform.X;
                            v.Y = v.Y * screenTransform.Y;
                            v.Z = v.Z * screenTransform.Z;
                            v.W = v.W * screenTransform.W;
                        }

                        pipeline.SetValue(handle, v);
                    }
                }
                else if (type == "matrix")
                {
                    int handle = pipeline.AddGlobalParamMatrix(param_name, 1);

                    if (valueString != "")
                    {
                        Matrix m = Utility.GetMatrixAttribute(paramNode, "default");
                        pipeline.SetValue(handle, m);
                    }
                }
                else if (type == "vector[]")
                {
                    // Array params are sized by their default's length; with no default a
                    // two-element slot is registered and its handle is not kept.
                    if (valueString != "")
                    {
                        Vector4[] vs = Utility.GetVector4ArrayAttribute(paramNode, "default");
                        if (scale == "width_div")
                        {
                            for (int i = 0; i < vs.Length; i++)
                            {
                                vs[i] /= width;
                            }
                        }
                        else if (scale == "height_div")
                        {
                            for (int i = 0; i < vs.Length; i++)
                            {
                                vs[i] /= height;
                            }
                        }
                        else if (scale == "screen_div")
                        {
                            for (int i = 0; i < vs.Length; i++)
                            {
                                vs[i].X *= screenTransform.X;
                                vs[i].Y *= screenTransform.Y;
                                vs[i].Z *= screenTransform.Z;
                                vs[i].W *= screenTransform.W;
                            }
                        }
                        else
                        {
                            // Any other scale text is tried as a Vector2 string, then as one
                            // number used for both axes, and otherwise stays (1,1); only X and Y
                            // are scaled. Example: if "2" is not accepted as a Vector2 it becomes
                            // (2,2), turning (3,4,5,6) into (6,8,5,6).
                            Vector2 factor = Vector2.One;
                            try
                            {
                                factor = Utility.GetVector2FromString(scale);
                            }
                            catch (Exception)
                            {
                                // make it work with both syntax
                                try
                                {
                                    factor.X = Convert.ToSingle(scale);
                                    factor.Y = factor.X;
                                }
                                catch (Exception)
                                {
                                    factor = Vector2.One;
                                }
                            }

                            for (int i = 0; i < vs.Length; i++)
                            {
                                vs[i].X *= factor.X;
                                vs[i].Y *= factor.Y;
                            }
                        }

                        int handle = pipeline.AddGlobalParamVector4(param_name, vs.Length);
                        pipeline.SetValue(handle, vs);
                    }
                    else
                    {
                        pipeline.AddGlobalParamVector4(param_name, 2);
                    }
                }
                else if (type == "matrix[]")
                {
                    if (valueString != "")
                    {
                        Matrix[] ms = Utility.GetMatrixArrayAttribute(paramNode, "default");
                        // Matrix arrays are sized by their default the same way, with no scaling
                        // applied.
                        int handle = pipeline.AddGlobalParamMatrix(param_name, ms.Length);
                        pipeline.SetValue(handle, ms);
                    }
                    else
                    {
                        pipeline.AddGlobalParamMatrix(param_name, 2);
                    }
                }
                else if (type == "texture")
                {
                    // Texture params load through the fromRoot overloads: a failed 2D load stores
                    // null, while a failed cube or volume load throws out of this method.
                    int handle = pipeline.AddGlobalParamTexture(param_name);

                    if (valueString != "")
                    {
                        pipeline.SetValue(handle, GetTextureByName(valueString, true));
                    }
                }
                else if (type == "cubetexture")
                {
                    int handle = pipeline.AddGlobalParamTexture(param_name);

                    if (valueString != "")
                    {
                        pipeline.SetValue(handle, GetTextureCubeByName(valueString, true));
                    }
                }
                else if (type == "volumetexture")
                {
                    int handle = pipeline.AddGlobalParamTexture(param_name);

                    if ( valueString != "" )
                    {
                        pipeline.SetValue(handle, GetTextureVolumeByName( valueString, true) );
                    }
                }
                else
                {
                    // Unknown types are reported and get no global parameter, so nodes naming them
                    // fail their lookup later.
                    Debug.WriteLine(string.Format("unknown param type : {0}", type));
                }
            }

            // read render tartget info
            XmlNodeList rtList = node.SelectNodes("rendertarget");
            foreach (XmlNode rtNode in rtList)
            {
                // rendertarget type "variable" or "persistent" maps to its own kind; any other
                // text, including none, gives a local target.
                string rtName = Utility.GetStringAttribute(rtNode, "name");
                string rtFormat = Utility.GetStringAttribute(rtNode, "format");
                string rtType = Utility.GetStringAttribute(rtNode, "type");
              
                PostProcessPipeline.RenderTargetType type;

                if ( rtType == "variable")
                {
                    type = PostProcessPipeline.RenderTargetType.RTT_Variable;
                }
                else if (rtType == "persistent")
                {
                    type = PostProcessPipeline.RenderTargetType.RTT_Persistent;
                }
                else
                {
                    type = PostProcessPipeline.RenderTargetType.RTT_Local;
                }

                // Known format names map to XNA surface formats; anything else falls back to Color
                // with a debug message.
                SurfaceFormat format;
                if (rtFormat == "A8R8G8B8")
                    format = SurfaceFormat.Color;
                else if (rtFormat == "G16R16")
                    format = SurfaceFormat.HalfVector2;
                else if (rtFormat == "A16B16G16R16F")
                    format = SurfaceFormat.HalfVector4;
                else if (rtFormat == "R32F")
                    format = SurfaceFormat.Single;
                else if (rtFormat == "R16F")
                    format = SurfaceFormat.HalfSingle;
                else if (rtFormat == "L8")
                    format = SurfaceFormat.Luminance8;
                else
                {
                    Debug.WriteLine(string.Format("unknown rendertarget format : {0}, reset to Color", rtFormat));
                    format = SurfaceFormat.Color;
                }

                // An explicit width above zero wins; otherwise the back-buffer width times
                // w_ratio, where a ratio outside [0,1] is reset to 1 and the product is truncated.
                // At 1280 wide: width 0 with w_ratio 0.5 gives 640, w_ratio 1.5 gives 1280, width
                // 256 gives 256 whatever the ratio.
                int textureWidth = Utility.GetIntAttribute(rtNode, "width", 0);
                float scaleWidth = Utility.GetFloatAttribute(rtNode, "w_ratio", 1);
                if (scaleWidth < 0.0f || scaleWidth > 1.0f)
                    scaleWidth = 1.0f;
                if (textureWidth <= 0)
                {
                    textureWidth = (int)(width * scaleWidth);
                }

                // Height follows the same rule with h_ratio: at 720 high, h_ratio 0.3 gives
                // (int)216.0 = 216.
                int textureHeight = Utility.GetIntAttribute(rtNode, "height", 0);
                float scaleHeight = Utility.GetFloatAttribute(rtNode, "h_ratio", 1);
                if (scaleHeight < 0.0f || scaleHeight > 1.0f)
                    scaleHeight = 1;
                if (textureHeight <= 0)
                {
                    textureHeight = (int)(height * scaleHeight);
                }

                pipeline.AddRenderTarget(type, rtName, textureWidth, textureHeight, format);
                
            }

            // read node info
            XmlNodeList nodeList = node.SelectNodes("node");
            foreach (XmlNode nodeNode in nodeList)
            {
                // read blend info
                string blend = Utility.GetStringAttribute(nodeNode, "blend");
                string nodeName = Utility.GetStringAttribute(nodeNode, "name");
                
                // load the effect
                string effectPath = Utility.GetStringAttribute(nodeNode,"effect");
                // Effects come from the effect manager; an unknown effect aborts the whole
                // pipeline with an exception after a debug message.
                StdEffect effect = this.GetEffectByName(effectPath);
				if (effect == null)
				{
					Debug.WriteLine( string.Format( "node [{0}] has invalid effect [{1}]", nodeName, effectPath ) );
					throw new Exception( "invalid effect " + effectPath );
				}

				// create node
                int nid;
                // A non-empty clear attribute is read again as a Vector4 and creates a node that
                // clears to that colour.
                string clear = Utility.GetStringAttribute(nodeNode, "clear");
                if ( clear != "" )
                {
                    Vector4 color = Utility.GetVector4Attribute(nodeNode, "clear");
                    nid = pipeline.AddNode(nodeName, effect, color);
                }
                else
                {
                    nid = pipeline.AddNode(nodeName, effect);
                }

                XmlNodeList paramNodeList = nodeNode.SelectNodes("param");
                foreach (XmlNode paramNode in paramNodeList)
                {
                    string paramSemantic = Utility.GetStringAttribute(paramNode, "semantic");
                    string shaderParamName = Utility.GetStringAttribute(paramNode, "shader_param_name");
                    string paramName = Utility.GetStringAttribute(paramNode, "param_name"); // global param handle

                    EffectParameter shaderParam = null;
                    // The shader parameter is found by semantic first, falling back to
                    // shader_param_name only when no semantic is given; a non-empty param_name
                    // binds a global param, otherwise rendertarget_name binds a render target,
                    // with -1 in the unused handle slot of AddNodeParam.
                    if (paramSemantic != "")
                    {
                        shaderParam = effect.GetParameterBySemantic(paramSemantic);
                    }
                    else if (shaderParamName != "")
                    {
                        shaderParam = effect.GetParameterByName(shaderParamName);
                    }
                    if (shaderParam != null)
                    {
                        if (paramName == "")// get from rendertarget_name
                        {
                            string rendertargetName = Utility.GetStringAttribute(paramNode, "rendertarget_name");
                            int rtHandle = pipeline.GetRenderTargetHandleByName(rendertargetName);
                            // A rendertarget_name that does not resolve is dropped without any
                            // message, unlike a bad global parameter name.
                            if ( rtHandle >= 0)
                            {
                                pipeline.AddNodeParam(nid, shaderParam, -1, rtHandle);
                            }
                        }
                        else // get from global param list
                        {
                            int gpHandle = pipeline.GetParameterHandleByName(paramName);
                            if (gpHandle >= 0 )
                            {
                                pipeline.AddNodeParam(nid, shaderParam, gpHandle, -1);
                            }
							else
							{
								Debug.WriteLine( string.Format( "node[{0}] param[{1}], refers to wrong global parameter [{2}]", nodeName, paramSemantic, paramName ) );
							}
						}
                    }
					else
					{
						Debug.WriteLine( string.Format( "node[{0}]'effect do not contains parameter for [{1}]", nodeName, paramSemantic ) );
					}

                }

                // Four output slots default to no target (-1) and all colour channels, so outputs
                // left out of the XML keep these values.
                int[] rthandle = {-1, -1, -1, -1};
                ColorWriteChannels[] outputMask = { DeviceManager.ColorWriteChannelsAll, DeviceManager.ColorWriteChannelsAll, DeviceManager.ColorWriteChannelsAll, DeviceManager.ColorWriteChannelsAll };
                PostProcessPipeline.BlendType blendType;

                // blend "add" and "translucent" select their modes; any other text, including
                // none, replaces the target.
                if ( blend == "add" )
                {
                    blendType = PostProcessPipeline.BlendType.BT_Add;
                }
                else if ( blend == "translucent" )
                {
                    blendType = PostProcessPipeline.BlendType.BT_Translucent;
                }
                else
                {
                    blendType = PostProcessPipeline.BlendType.BT_Replace;
                }

                XmlNode[] outputNode = new XmlNode[4];
                outputNode[0] = nodeNode.SelectSingleNode("output0");
                outputNode[1] = nodeNode.SelectSingleNode("output1");
                outputNode[2] = nodeNode.SelectSingleNode("output2");
                outputNode[3] = nodeNode.SelectSingleNode("output3");

                // output0 to output3 are read in slot order; an unresolved target is reported and
                // its slot stays -1, and a mask other than red, green, blue or alpha keeps all
                // channels.
                for (int i = 0; i < 4; i++)
                {
                    if (outputNode[i] != null)
                    {
                        string rendertarget = Utility.GetStringAttribute(outputNode[i], "rendertarget");
                        int htmp = pipeline.GetRenderTargetHandleByName(rendertarget);
                        if ( htmp < 0)
                        {
                            Debug.WriteLine(string.Format("node[{0}] refers to wrong rendertarget [{1}]", nodeName, rendertarget));
                        }
						else
						{
							rthandle[i] = htmp;
							string mask = Utility.GetStringAttribute(outputNode[i], "mask");
							if (mask == "red")
								outputMask[i] = ColorWriteChannels.Red;
							else if (mask == "green")
								outputMask[i] = ColorWriteChannels.Green;
							else if (mask == "blue")
								outputMask[i] = ColorWriteChannels.Blue;
							else if (mask == "alpha")
								outputMask[i] = ColorWriteChannels.Alpha;
						}
                    }
                }

				// output0 is mandatory: with no valid target there, loading stops with an
				// exception.
				if (rthandle[0] < 0)
				{
					throw new Exception( "invalid rendertarget for output0 in node[" + nodeName + "]");
				}

                pipeline.SetNodeOutput(nid, rthandle, outputMask, 4, blendType);
            }

            Debug.WriteLine(string.Format("loading postscript from {0} OK!", path));
            // The pipeline records the short script name, not the resolved path.
            pipeline._name = name;

            return pipeline;
        }

        //SFXNode[] nodes ,按顺序预构造好
        //LoadSFXNode中将数据填充进去
        //nodes中的每个元素中的域，填充后还要根据数据在调整
        private void LoadSFXNode(Engine.Scene.SFXData[] datas, XmlNode nodeNode, List<Engine.Scene.SFXNode> nodes)
        {
            //用来做root的节点
            Engine.Scene.SFXNode node = new Engine.Scene.SFXNode();

            //读取数据
            node.active = Engine.Base.Utility.GetBoolAttribute(nodeNode, "active", true);
            // Reads one <node> into a new SFXNode appended at the end of nodes; LoadSFXNode_r
            // relies on that append position. The node ID is the hash of its name, and start frame
            // and start delay are clamped to at least 0.
            node.nodeID = Engine.Base.Utility.GetStringHash(Engine.Base.Utility.GetStringAttribute(nodeNode, "name"));
            node.nodeName = Engine.Base.Utility.GetStringAttribute(nodeNode, "name");
            node.generateStartFrame = (int)System.Math.Max(0, Engine.Base.Utility.GetIntAttribute(nodeNode, "generate_start_frame", 0));
            node.generateStartDelayFrame = (int)System.Math.Max(0, Engine.Base.Utility.GetIntAttribute(nodeNode, "generate_start_delay_frame", 0));
            int generateDuration = Engine.Base.Utility.GetIntAttribute(nodeNode, "generate_duration", -1);
            // The end frame is start plus duration when the duration is positive, else -1: start
            // 10 with duration 30 gives 40, a missing duration gives -1.
            node.generateEndFrame = generateDuration > 0 ? node.generateStartFrame + generateDuration : -1;
            node.generateLifeMin = Engine.Base.Utility.GetIntAttribute(nodeNode, "generate_life_min", -1);
            node.generateLifeMax = Engine.Base.Utility.GetIntAttribute(nodeNode, "generate_life_max", -1);
            // generate_num and generate_interval are clamped to at least 1, with the interval
            // defaulting to 100; life, limit and the index attributes keep -1 as their default.
            node.generateNum = (int)System.Math.Max(1, Engine.Base.Utility.GetIntAttribute(nodeNode, "generate_num", 1));
            node.generateInterval = (int)System.Math.Max(1, Engine.Base.Utility.GetIntAttribute(nodeNode, "generate_interval", 100));
            node.generateLimit = (int)Engine.Base.Utility.GetIntAttribute(nodeNode, "generate_limit", -1);
            node.inheriteTranslationOnly = Engine.Base.Utility.GetBoolAttribute(nodeNode, "inherite_translation_only", false);
            node.lightIndex = (int)Engine.Base.Utility.GetIntAttribute(nodeNode, "light", -1);
            node.fullscreenEffectIndex = (int)Engine.Base.Utility.GetIntAttribute(nodeNode, "postproces", -1);
            node.appearanceIndex = (int)Engine.Base.Utility.GetIntAttribute(nodeNode, "appearance", -1);
            node.particleSystemIndex = (int)Engine.Base.Utility.GetIntAttribute(nodeNode, "particle_system", -1);
            node.soundIndex = (int)Engine.Base.Utility.GetIntAttribute(nodeNode, "sound", -1);

            //control
            XmlNodeList list = nodeNode.SelectNodes("control");
            // Two passes over <control>: the first counts enabled ones to size the array, the
            // second fills it, so both must apply the same enabled test.
            int cnum = 0;
            for (int j = 0; j < list.Count; j++)
            {
                if (Engine.Base.Utility.GetBoolAttribute(list[j], "enabled", true))
                    cnum++;
            }
            node.controllers = new Engine.Scene.ISFXControl[cnum];
            cnum = 0;
            for (int j = 0; j < list.Count; j++)
            {
                XmlNode iter = list[j];
                if (Engine.Base.Utility.GetBoolAttribute(iter, "enabled", true))
                {
                    string controlType = Engine.Base.Utility.GetStringAttribute(iter, "type");
                    int controlId = Engine.Base.Utility.GetStringHash(controlType);
                    // generateDuration is reused for each control's duration; the node's end frame
                    // was already computed from the earlier value.
                    int startFrame = Engine.Base.Utility.GetIntAttribute(iter, "start_frame", 0); //startTime/interval
                    int startDelayFrame = Engine.Base.Utility.GetIntAttribute(iter, "startDelay", 0);
                    generateDuration = Engine.Base.Utility.GetIntAttribute(iter, "duration", -1);
                    int durationDelayFrame = Engine.Base.Utility.GetIntAttribute(iter, "durationDelay", 0);
                    int interval = (int)Engine.Base.Utility.GetIntAttribute(iter, "interval", -1);
                    bool preApply = (bool)Engine.Base.Utility.GetBoolAttribute(iter, "pre_apply", false);
                    string parameters = Engine.Base.Utility.GetStringAttribute(iter, "value");

                    // Each control is built by the factory from its hashed type and receives the
                    // shared data array, so controls can refer to the file's <data> entries.
                    node.controllers[cnum++] = Engine.Scene.SFXControlFactory.Instance.CreateControl(
                        datas, controlId, startFrame, startDelayFrame, generateDuration, durationDelayFrame,
                        interval, preApply, parameters);
                }
            }

            //record the node
            nodes.Add(node);
        }

        /// <summary>
        /// Flattens the &lt;node&gt; tree into one list: all enabled children of a parent are
        /// appended side by side, and only then is each child's own subtree appended after them.
        /// Example: root with A (children A1, A2) and B (child B1) gives A=0, B=1, A1=2, A2=3,
        /// B1=4, with A.firstChild=2, A.childNum=2, B.firstChild=4, B.childNum=1.
        /// </summary>
        private void LoadSFXNode_r(Engine.Scene.SFXData[] datas, XmlNode parentNode, List<Engine.Scene.SFXNode> nodes, ref int childNum)
        {
            //都加到树里以后(在nodes-vect中)
            //再用firstChild、childNum,
            //修改"嵌套树"表达出sfxnode的父子关系
            System.Xml.XmlNodeList nodeList = parentNode.SelectNodes("node");

            //读出并计算出当前一级的真正node数目
            int realNum = 0;
            // Index where this level's siblings start; the second loop finds sibling i at
            // nodeBegin + realNum.
            int nodeBegin = nodes.Count;
            for (int i = 0; i < nodeList.Count; i++)
            {
                if (Engine.Base.Utility.GetBoolAttribute(nodeList[i], "enabled", true))
                {
                    LoadSFXNode(datas, nodeList[i], nodes);
                    realNum++;
                }
            }
            // Reports to the caller how many enabled direct children this parent has; disabled
            // nodes are skipped together with their whole subtree.
            childNum = realNum;
            realNum = 0;

            // The second loop must skip exactly the nodes the first loop skipped, or nodeBegin +
            // realNum would point at the wrong sibling.
            for (int i = 0; i < nodeList.Count; i++)
            {
                if (Engine.Base.Utility.GetBoolAttribute(nodeList[i], "enabled", true))
                {
                    //如果有孩子，紧接着把孩子们list好
                    int childBegin = nodes.Count;
                    int childNum_inner = 0;
                    // Everything the recursion appends starts at childBegin, so this sibling's
                    // children are contiguous from there.
                    LoadSFXNode_r(datas, nodeList[i], nodes, ref childNum_inner);
                    //And set
                    if (childNum_inner > 0)
                    {
                        nodes[nodeBegin + realNum].firstChild = childBegin;
                        nodes[nodeBegin + realNum].childNum = childNum_inner;
                    }
                    else
                    {
                        // A leaf is marked with firstChild -1 and childNum 0.
                        nodes[nodeBegin + realNum].firstChild = -1;
                        nodes[nodeBegin + realNum].childNum = 0;
                    }
                    realNum++;
                }
            }
        }

        /// <summary>
        /// load .sfx file into memory.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public ISFXSystemInstance GetSFXSystemInstanceByName(string name)
        {
            //说明:加载顺序也要按数组顺序，
            //		如：SFXNode[i]...SFXController[j]...SFXAppearance[k]
            //确保数据加载可用.特别是node中的一些索引

            if (_sfxSysMap.ContainsKey(name))
                return _sfxSysMap[name].CreateInstance( this );

            // A cached system yields a fresh instance on every call; a miss falls through to the
            // file loader, which also stores the parsed system.
            return GetSFXSystemInstanceFromFileByName( name );
        }

        /// <summary>
        /// Always re-parses the file and replaces any cached system for this name. The &lt;root&gt;
        /// is read as FPS, then &lt;data&gt;, the node tree, appearances, lights, post-process
        /// entries, particle systems and sounds; each array keeps the document order of its
        /// elements. The finished SFXSystem is cached under the given name and a new instance of it
        /// is returned.
        /// </summary>
        public ISFXSystemInstance GetSFXSystemInstanceFromFileByName(string name)
        {
			// once called, we always reload the sfx, do not use cached data.
            _sfxSysMap.Remove( name );

            string filePath = "";
            // A name with any slash is used as a path as given, otherwise it goes under _sfxRoot:
            // "fire" gives "data/sfx/fire.sfx", "fx/fire" gives "fx/fire.sfx".
            if (name.Contains("/") || name.Contains("\\"))
            {
                filePath = name + ".sfx";
            }
            else
            {
                filePath = _sfxRoot + name + ".sfx";
            }

            Log.Instance.Info("ResourceManager.GetSFXSystemInstanceFromFileByName({0})", filePath);

            XmlDocument doc = new XmlDocument();

            // Read or parse errors propagate to the caller; since the entry was removed first, a
            // failed reload leaves no cached system for this name.
            using (Stream stream = FileSystem.Instance.LoadStream(PackingOptions.ItemData , filePath))
            {
                doc.Load(stream);
            }

            XmlNode root = doc.SelectSingleNode("root");
            // Frame rate of the effect, 25 when the attribute is missing.
            float fFPS = Engine.Base.Utility.GetFloatAttribute(root, "FPS", 25);

            //datas
            XmlNodeList list = root.SelectNodes("data");
            // Each <data> entry becomes a hashed name plus a Vector3 default, zero when absent;
            // node controls receive this array.
            SFXData[] newDatas = new SFXData[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                newDatas[i].dataID = Engine.Base.Utility.GetStringHash(Engine.Base.Utility.GetStringAttribute(list[i], "name"));
                newDatas[i].defaultValue = Utility.GetVector3Attribute(list[i], "default", Vector3.Zero);
            }

            //nodes
            List<SFXNode> newNodes = new List<Engine.Scene.SFXNode>();
            int dmy = 0;
            // The top-level child count is not kept; top-level nodes start at index 0 because the
            // list begins empty.
            LoadSFXNode_r(newDatas, root, newNodes, ref dmy);

            //appearances
            list = root.SelectNodes("appearance");
            SFXAppearance[] newApps = new SFXAppearance[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                XmlNode iter = list[i];
                SFXAppearance sfxApp = new SFXAppearance();

                string creator = Utility.GetStringAttribute(iter, "creator");
                sfxApp.creatorID = Utility.GetStringHash(creator);

                // "common" gives 65535, "all" gives uint.MaxValue, and any other text is read as a
                // number with 65535 as the default.
                string litGroups = Utility.GetStringAttribute(iter, "lit_groups");
                if (litGroups == "common")
                    sfxApp.litGroups = 65535u;
                else if (litGroups == "all")
                    sfxApp.litGroups = uint.MaxValue;
                else
                    sfxApp.litGroups = Engine.Base.Utility.GetUintAttribute(iter, "lit_groups", 65535u);
                sfxApp.castShadow = Utility.GetBoolAttribute(iter, "cast_shadow", false);
                sfxApp.canBeUnderWater = Utility.GetBoolAttribute(iter, "underwater", false);
                sfxApp.reflectable = Utility.GetBoolAttribute(iter, "reflectable", false);
                sfxApp.sortLayer = Utility.GetIntAttribute(iter, "sort_layer", 0);
                sfxApp.userInstanceData = Utility.GetVector4Attribute(iter, "user_instance_data", Vector4.One);
                sfxApp.parameter1 = Engine.Base.Utility.GetStringAttribute(iter, "param1");

                // "true" and "camera" both mean full camera facing; the axis pairs map one to one,
                // and anything else, including no attribute, gives None.
                string face_to_camera = Engine.Base.Utility.GetStringAttribute(iter, "face_camera");
                if (face_to_camera == "true" || face_to_camera == "camera")
                    sfxApp.faceToCamera = FaceToCameraType.Camera;
                else if (face_to_camera == "z_x")
                    sfxApp.faceToCamera = FaceToCameraType.FixZCameraX;
                else if (face_to_camera == "z_y")
                    sfxApp.faceToCamera = FaceToCameraType.FixZCameraY;
                else if (face_to_camera == "x_y")
                    sfxApp.faceToCamera = FaceToCameraType.FixXCameraY;
                else if (face_to_camera == "x_z")
                    sfxApp.faceToCamera = FaceToCameraType.FixXCameraZ;
                else if (face_to_camera == "y_x")
                    sfxApp.faceToCamera = FaceToCameraType.FixYCameraX;
                else if (face_to_camera == "y_z")
                    sfxApp.faceToCamera = FaceToCameraType.FixYCameraZ;
                else
                    sfxApp.faceToCamera = FaceToCameraType.None;
                sfxApp.speedFactor = Engine.Base.Utility.GetFloatAttribute(iter, "speed_factor", 1);
                sfxApp.animStartTime = Engine.Base.Utility.GetFloatAttribute(iter, "animStartTime", 0);
                sfxApp.animEndTime = Engine.Base.Utility.GetFloatAttribute(iter, "animEndTime", 0);

                // Mesh creators map play_mode to AnimationPlayMode; text that matches none of the
                // listed values stays SinglePlay.
                if (creator == "StaticMesh" || creator == "SkinMesh")
                {
                    string play = Engine.Base.Utility.GetStringAttribute(iter, "play_mode");
					// Mesh play modes are AnimationPlayMode values (none given is SinglePlay).
					// Billboards below use a separate numbering where backward is 1, so the same
					// text maps to different codes per creator.
					sfxApp.playMode = (int)AnimationPlayMode.SinglePlay;
                    if (play == "forward")
						sfxApp.playMode = (int)AnimationPlayMode.ForwardClamp;
                    else if (play == "backward")
						sfxApp.playMode = (int)AnimationPlayMode.BackwardClamp;
                    else if (play == "forward_loop")
						sfxApp.playMode = (int)AnimationPlayMode.ForwardLoop;
                    else if (play == "backward_loop")
						sfxApp.playMode = (int)AnimationPlayMode.BackwardLoop;
					if (play == "section")
						sfxApp.playMode = (int)AnimationPlayMode.SectionClamp;
					if (play == "section_loop")
						sfxApp.playMode = (int)AnimationPlayMode.SectionLoop;
                }


                // A billboard template is built only for the Billboard creator with an empty
                // param1.
                if (sfxApp.parameter1 == "" && creator == "Billboard")
                {
                    int tailLength = Utility.GetIntAttribute(iter, "tail_length", 0);
                    // A tail template is created only when tail_length is above 1, so 0 or 1
                    // leaves the appearance without one.
                    if (tailLength > 1)
                    {
                        BillboardRenderable.TailTemplateData temp = new BillboardRenderable.TailTemplateData();
                        temp.tailLength = tailLength;
                        temp.sliceNum = Utility.GetIntAttribute(iter, "tail_slice", 0);
                        temp.attenuation = Utility.GetFloatAttribute(iter, "tail_attenuation", 0.0f);
                        temp.uvTile.X = Utility.GetFloatAttribute(iter, "tail_u_tile", 1.0f);
                        temp.uvTile.Y = Utility.GetFloatAttribute(iter, "tail_v_tile", 1.0f);
                        temp.recordOffset = Utility.GetFloatAttribute(iter, "tail_recordoffset", 0);
                        temp.viewAlign = Utility.GetBoolAttribute(iter, "view_align", true);
                        sfxApp.billboardTailTemplate = temp;
                    }

                    BillboardRenderable.TemplateData data = new BillboardRenderable.TemplateData();
                    string texFile = Engine.Base.Utility.GetStringAttribute(iter, "texture");
                    string texFilePath =FileSystem.Instance.GetTexturePath(texFile);
                    // The billboard texture goes through the 2D cache; a failed load leaves it
                    // null.
                    data.texture = GetTextureByName(texFilePath, false);

                    string details = Utility.GetStringAttribute(iter, "material");
                    if (!string.IsNullOrEmpty(details))
                    {
                        data.material = GetMaterialByName(details);
                    }

                    data.defaultWidth = Utility.GetFloatAttribute(iter, "width", 10);
                    data.defaultHeight = Utility.GetFloatAttribute(iter, "height", 10);
                    // The default radius is half the diagonal: width 10 and height 10 give
                    // sqrt(200) × 0.5 ≈ 7.07.
                    data.defaultRadius = (float)Math.Sqrt(
                        data.defaultWidth * data.defaultWidth + data.defaultHeight * data.defaultHeight) * 0.5F;

                    data.upAxis = Utility.GetVector3Attribute(iter, "axis", Vector3.UnitZ);
                    // The up axis defaults to +Z and is normalised, so any non-zero length in the
                    // file works.
                    data.upAxis.Normalize();

                    data.accurateFacing = Utility.GetBoolAttribute(iter, "accurateFacing", false);

                    string facingtype = Utility.GetStringAttribute(iter, "facingType");
                    // Known facing names set the facing type, and Free and Velocity also force
                    // accurateFacing off; an unknown name leaves the template's default facing.
                    switch (facingtype)
                    {
                        case "Camera":
							data.facingType = BillboardRenderable.TemplateData.EBillboardFacing.BillboardFacing_Camera;
                            break;
                        case "Free":
                            data.facingType = BillboardRenderable.TemplateData.EBillboardFacing.BillboardFacing_Free;
                            data.accurateFacing = false;
                            break;
                        case "Velocity":
                            data.facingType = BillboardRenderable.TemplateData.EBillboardFacing.BillboardFacing_Velocity;
                            data.accurateFacing = false;
                            break;
                        case "OrientAxis":
                            data.facingType = BillboardRenderable.TemplateData.EBillboardFacing.BillboardFacing_OrientAxis;
                            break;
                        default:
                            break;
                    }

                    data.orientToVelocity = Utility.GetBoolAttribute(iter, "orientToVelocity", false);

                    string blend = Utility.GetStringAttribute(iter, "blend");
                    // Each blended mode gets one fixed flag value and the opaque alpha-test
                    // fallback another; the fallback also covers a missing or unrecognised blend.
                    if (blend == "translucent_add")
                    {
						data.blend = BillboardRenderable.TemplateData.BlendMode.TranslucentAdd;
						data.flags = 34ul;
                    }
                    else if (blend == "translucent")
                    {
						data.blend = BillboardRenderable.TemplateData.BlendMode.Translucent;
						data.flags = 34ul;
                    }
                    else if (blend == "add")
                    {
						data.blend = BillboardRenderable.TemplateData.BlendMode.Add;
						data.flags = 34ul;
                    }
                    else if (blend == "modulate")
                    {
						data.blend = BillboardRenderable.TemplateData.BlendMode.Modulate;
						data.flags = 34ul;
                    }
                    else if (blend == "subtract")
                    {
						data.blend = BillboardRenderable.TemplateData.BlendMode.Subtract;
						data.flags = 34ul;
                    }
					else
					{
						data.blend = BillboardRenderable.TemplateData.BlendMode.OpaqueEmissiveAlphaTest;
						
						data.flags = 36ul;
					}

					// Soft edges are only read for blended modes and are forced off for the opaque
					// fallback.
					if (data.blend != BillboardRenderable.TemplateData.BlendMode.OpaqueEmissiveAlphaTest)
					{
						data.softEdge = Utility.GetBoolAttribute(iter, "soft_edge", false);
					}
					else
					{
						data.softEdge = false;
					}
					if (data.softEdge)
					{
						//alphastart is changed to  softscale,  alphaend is changed to softcontrast
						data.softScale = Utility.GetFloatAttribute(iter, "soft_scale", 2.0f);
						data.softContrast = Utility.GetFloatAttribute(iter, "soft_contrast", 3.0f);
					}
					else
					{
						// With soft edges off, scale 0 and contrast 1 are stored instead of the
						// file values.
						data.softScale = 0.0f;
						data.softContrast = 1.0f;
					}
                    data.col = Utility.GetIntAttribute(iter, "col", 1);
                    data.row = Utility.GetIntAttribute(iter, "row", 1);
                    data.frames = Utility.GetIntAttribute(iter, "frames", 1);
                    data.centerOffsetX = Utility.GetFloatAttribute(iter, "centerOffsetX", 0.5f);
                    // The vertical centre offset is flipped: a file value of 0.25 is stored as
                    // 0.75, and the 0.5 default stays 0.5.
                    data.centerOffsetY = 1 - Utility.GetFloatAttribute(iter, "centerOffsetY", 0.5f);
                    sfxApp.billboardTemplate = data;

                    //texture animation
                    sfxApp.texAnimStart = Utility.GetIntAttribute(iter, "anim_start", 0);
                    sfxApp.texAnimInterval = Utility.GetIntAttribute(iter, "anim_interval", 10);
					// The animation frame count is clamped to [1, frames]: with frames 16,
					// anim_frames 20 gives 16 and anim_frames 0 gives 1.
					sfxApp.texAnimFrames = Math.Max(1, Math.Min(data.frames, Utility.GetIntAttribute(iter, "anim_frames", data.frames)));
                    string play = Engine.Base.Utility.GetStringAttribute(iter, "play_mode");
                    // Billboard play codes are 0 to 3; "forward", an absent value or unknown text
                    // give 0.
                    sfxApp.playMode = 0;
                    if (play == "backward")
						sfxApp.playMode = 1;
                    else if (play == "forward_loop")
						sfxApp.playMode = 2;
                    else if (play == "backward_loop")
						sfxApp.playMode = 3;
                }

                newApps[i] = sfxApp;
            }

            //lights
            list = root.SelectNodes("light");
            SFXLight[] newLights = new SFXLight[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                XmlNode iter = list[i];
                SFXLight sfxLight = new SFXLight();

				// Light type is clamped to 0..3: 5 becomes 3 and -1 becomes 0.
				sfxLight.type = (int)Math.Min(3, Math.Max(0, Utility.GetIntAttribute(iter, "type", 0)));

				string litGroups = Utility.GetStringAttribute(iter, "lit_groups");
				if (litGroups == "common")
					sfxLight.litGroups = 65535u;
				else if (litGroups == "all")
					sfxLight.litGroups = uint.MaxValue;
				else
					sfxLight.litGroups = Engine.Base.Utility.GetUintAttribute(iter, "lit_groups", 65535u);
                sfxLight.litExclude = Utility.GetBoolAttribute(iter, "exclude", false);
                sfxLight.lightTexture = Utility.GetStringAttribute(iter, "texture");
                bool loop = Utility.GetBoolAttribute(iter, "loop", true);

                // Two passes over <set> as with controls: count enabled sets, then fill them in
                // order.
                XmlNodeList sets = iter.SelectNodes("set");
                int num = 0;
                for (int j = 0; j < sets.Count; j++)
                {
                    if (Utility.GetBoolAttribute(sets[j], "enabled", true))
                        num++;
                }
                sfxLight.dataSets = new SFXLight.DataSet[num];

                num = 0;
                int allduration = 0;
                for (int j = 0; j < sets.Count; j++)
                {
                    XmlNode iterr = sets[j];
                    if (Utility.GetBoolAttribute(iterr, "enabled", true))
                    {
                        sfxLight.dataSets[num].interpolateMode = Engine.Base.Utility.GetIntAttribute(iterr, "interpolate", -1);
                        // Each set lasts at least one frame, 25 when unspecified.
                        sfxLight.dataSets[num].duration = (int)System.Math.Max(1, Engine.Base.Utility.GetIntAttribute(iterr, "duration", 25));
                        allduration += sfxLight.dataSets[num].duration;

                        sfxLight.dataSets[num].color = Engine.Base.Utility.GetVector3Attribute(iterr, "color", Vector3.Zero);
                        sfxLight.dataSets[num].range = Engine.Base.Utility.GetVector4Attribute(iterr, "range", Vector4.Zero);
                        num++;
                    }
                }

                // A looping light's total is the sum of its set durations, e.g. 25 + 10 = 35; a
                // non-looping light stores -1.
                sfxLight.totalDuration = loop ? allduration : -1;

                newLights[i] = sfxLight;
            }

            //fullscreen effects
            list = root.SelectNodes("postprocess");
            SFXPostProcess[] newPfxs = new SFXPostProcess[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                XmlNode iter = list[i];
                SFXPostProcess sfxPfx = new SFXPostProcess();

                sfxPfx.processName = Utility.GetStringAttribute(iter, "file");

                // name_handles is a ';'-separated list of data names, stored as hashes in the same
                // order as each set's data vectors.
                string name_handles = Utility.GetStringAttribute(iter, "name_handles");
                if (name_handles != "")
                {
                    string[] name_handles_strs = name_handles.Split(';');
                    sfxPfx.dataNameHashes = new int[name_handles_strs.Length];
                    for (int j = 0; j < name_handles_strs.Length; j++)
                    {
                        sfxPfx.dataNameHashes[j] = Utility.GetStringHash(name_handles_strs[j]);
                    }

                    bool loop = Utility.GetBoolAttribute(iter, "loop", true);

                    XmlNodeList sets = iter.SelectNodes("set");
                    int num = 0;
                    for (int j = 0; j < sets.Count; j++)
                    {
                        if (Utility.GetBoolAttribute(sets[j], "enabled", true))
                            num++;
                    }
                    sfxPfx.dataSets = new SFXPostProcess.DataSet[num];

                    num = 0;
                    int allduration = 0;
                    for (int j = 0; j < sets.Count; j++)
                    {
                        XmlNode iterr = sets[j];
                        if (Utility.GetBoolAttribute(sets[j], "enabled", true))
                        {
                            sfxPfx.dataSets[num].interpolateMode = Engine.Base.Utility.GetIntAttribute(iterr, "interpolate", -1);
                            sfxPfx.dataSets[num].duration = (int)System.Math.Max(1, Engine.Base.Utility.GetIntAttribute(iterr, "duration", 25));
                            allduration += sfxPfx.dataSets[num].duration;

                            sfxPfx.dataSets[num].datas = Engine.Base.Utility.GetVector4ArrayAttribute(iterr, "datas");

                            //数量必须一致
                            System.Diagnostics.Debug.Assert(sfxPfx.dataSets[num].datas.Length == sfxPfx.dataNameHashes.Length);
                            // The count check throws in every build, while the Assert above only
                            // fires in debug builds.
                            if(sfxPfx.dataSets[num].datas.Length != sfxPfx.dataNameHashes.Length)
                                throw new Exception("invalid data sets, dataset number not match data Names");
                            num++;
                        }
                    }

                    sfxPfx.totalDuration = loop ? allduration : -1;
                }
                else
                {
                    // Without name_handles no sets are read, dataSets is not assigned here, and
                    // the total is -1.
                    sfxPfx.totalDuration = -1;
                }

                newPfxs[i] = sfxPfx;
            }

            //particle systems
            list = root.SelectNodes("particlesystem");
            SFXParticleSystem[] newParts = new SFXParticleSystem[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                XmlNode iter = list[i];
                SFXParticleSystem sfxPart = new SFXParticleSystem();

                sfxPart.local = Utility.GetBoolAttribute(iter, "local", false);
                sfxPart.orientToVelocity = Utility.GetBoolAttribute(iter, "orientToVelocity", false);
                sfxPart.stretch.fStretch = Utility.GetFloatAttribute(iter, "stretch", 0);
                sfxPart.stretch.fOffsetRatio = Utility.GetFloatAttribute(iter, "offsetRatio", 1);
                sfxPart.canBeUnderWater = Utility.GetBoolAttribute(iter, "underwater", false);
                sfxPart.reflectable = Utility.GetBoolAttribute(iter, "reflectable", false);
                sfxPart.sortLayer = Utility.GetIntAttribute(iter, "sort_layer", 0);

                // max_count defaults to 0 when absent.
                sfxPart.desc.maxParticleNum = Utility.GetIntAttribute(iter, "max_count", 0);
                sfxPart.desc.templateData = new ParticlePoolTemplateData();

                string texFile = Engine.Base.Utility.GetStringAttribute(iter, "texture");
                texFile = FileSystem.Instance.GetTexturePath(texFile);
                Trace.WriteLine( string.Format( "Load texture for particle system {0}", texFile ) );
                // The texture path comes from GetTexturePath and loads through the 2D cache; a
                // failed load leaves the template texture null.
                sfxPart.desc.templateData.texture = GetTextureByName(texFile);

                string material = Utility.GetStringAttribute(iter, "material");
                if (material != "")
                {
                    sfxPart.desc.templateData.material = GetMaterialByName(material, false);
                }

                // Particle systems fall back to Translucent for missing or unknown blends, whereas
                // billboards fall back to opaque alpha-test.
                string blend = Utility.GetStringAttribute(iter, "blend");
                if (blend == "translucent_add")
                {
                    sfxPart.desc.templateData.blend = ParticlePoolTemplateData.BlendMode.TranslucentAdd;
                }
                else if (blend == "add")
                {
                    sfxPart.desc.templateData.blend = ParticlePoolTemplateData.BlendMode.Add;
                }
                else if (blend == "modulate")
                {
                    sfxPart.desc.templateData.blend = ParticlePoolTemplateData.BlendMode.Modulate;
                }
                else if (blend == "subtract")
                {
                    sfxPart.desc.templateData.blend = ParticlePoolTemplateData.BlendMode.Subtract;
                }
                else
                {
                    sfxPart.desc.templateData.blend = ParticlePoolTemplateData.BlendMode.Translucent;
                }

                sfxPart.desc.templateData.animCols = Utility.GetIntAttribute(iter, "col", 1);
                sfxPart.desc.templateData.animRows = Utility.GetIntAttribute(iter, "row", 1);
                sfxPart.desc.templateData.animTotalFrames = Utility.GetIntAttribute(iter, "frames", 1);
                sfxPart.desc.templateData.centerOffsetX = Utility.GetFloatAttribute(iter, "centerOffsetX", 0.5f);
                // Same vertical flip as billboards: 0.25 in the file becomes 0.75.
                sfxPart.desc.templateData.centerOffsetY = 1 - Utility.GetFloatAttribute(iter, "centerOffsetY", 0.5f);

                string facingType = Utility.GetStringAttribute(iter, "facingType");
                sfxPart.desc.templateData.accurateFacing = Utility.GetBoolAttribute(iter, "accurateFacing", false);
                switch (facingType)
                {
                    case "Camera":
                        sfxPart.desc.templateData.facingType = ParticlePoolTemplateData.EBillboardFacing.BillboardFacing_Camera;
                        break;
                    case "Free":
                        sfxPart.desc.templateData.facingType = ParticlePoolTemplateData.EBillboardFacing.BillboardFacing_Free;
                        sfxPart.desc.templateData.accurateFacing = false;
                        break;
                    case "Velocity":
                        sfxPart.desc.templateData.facingType = ParticlePoolTemplateData.EBillboardFacing.BillboardFacing_Velocity;
                        sfxPart.desc.templateData.accurateFacing = false;
                        break;
                    case "OrientAxis":
                        sfxPart.desc.templateData.facingType = ParticlePoolTemplateData.EBillboardFacing.BillboardFacing_OrientAxis;
                        break;
                    default:
                        break;
                }
                sfxPart.desc.templateData.upAxis = Utility.GetVector3Attribute(iter, "axis", Vector3.UnitZ);
                sfxPart.desc.templateData.upAxis.Normalize();


				// Soft edges here default to scale 0.5 and contrast 2, not the billboard defaults,
				// and are allowed for every blend mode.
				sfxPart.desc.templateData.softEdge = Utility.GetBoolAttribute(iter, "soft_edge", false);
				if (sfxPart.desc.templateData.softEdge)
				{
					//alphastart is changed to  softscale,  alphaend is changed to softcontrast
					sfxPart.desc.templateData.softScale = Utility.GetFloatAttribute(iter, "soft_scale", 0.5f);
					sfxPart.desc.templateData.softContrast = Utility.GetFloatAttribute(iter, "soft_contrast", 2.0f);
				}
				else
				{
					sfxPart.desc.templateData.softScale = 0.0f;
					sfxPart.desc.templateData.softContrast = 1.0f;
				}
                
                // The local bound defaults to the cube from (-1,-1,-1) to (1,1,1).
                sfxPart.desc.templateData.localBound.max = Utility.GetVector3Attribute(iter, "bound_max", Vector3.One);
                sfxPart.desc.templateData.localBound.min = Utility.GetVector3Attribute(iter, "bound_min", -Vector3.One);

                // Same 0 to 3 play codes as billboards; anything else stays 0.
                string play = Engine.Base.Utility.GetStringAttribute(iter, "play_mode");
				sfxPart.desc.playMode = 0;
                if (play == "backward")
					sfxPart.desc.playMode = 1;
                else if (play == "forward_loop")
					sfxPart.desc.playMode = 2;
                else if (play == "backward_loop")
					sfxPart.desc.playMode = 3;

                sfxPart.desc.preRunFrames = Utility.GetIntAttribute( iter, "preRunFrames", 0 );
                sfxPart.desc.animStart = Utility.GetIntAttribute(iter, "anim_start", 0);
				sfxPart.desc.animDuration = Utility.GetIntAttribute(iter, "anim_frames", 1);
                sfxPart.desc.animInterval = Utility.GetIntAttribute(iter, "anim_interval", -1);
                // Two passes over <action>: count enabled actions, then fill them with their
                // hashed type and raw data string.
                XmlNodeList actionList = iter.SelectNodes("action");
                int actionNum = 0;
                for (int j = 0; j < actionList.Count; j++)
                {
                    XmlNode n = actionList[j];
                    if (Utility.GetBoolAttribute(n, "enabled", true))
                        actionNum++;
                }
                sfxPart.desc.actions = new ParticleSystemDesc.ActionDesc[actionNum];

                actionNum = 0;
                for (int j = 0; j < actionList.Count; j++)
                {
                    XmlNode n = actionList[j];
                    if (Utility.GetBoolAttribute(n, "enabled", true))
                    {
                        sfxPart.desc.actions[actionNum].start = Utility.GetIntAttribute(n, "start", 0);
                        sfxPart.desc.actions[actionNum].duration = Utility.GetIntAttribute(n, "duration", -1);
                        sfxPart.desc.actions[actionNum].interval = Utility.GetIntAttribute(n, "interval", -1);
                        sfxPart.desc.actions[actionNum].typeID = Engine.Base.Utility.GetStringHash(Engine.Base.Utility.GetStringAttribute(n, "type"));
                        sfxPart.desc.actions[actionNum].parameters = Utility.GetStringAttribute(n, "data");
                        actionNum++;
                    }
                }

                newParts[i] = sfxPart;
            }

            //sounds
            list = root.SelectNodes("sound");
            SFXSound[] newSound = new SFXSound[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                XmlNode iter = list[i];
                SFXSound sfxSound = new SFXSound();

                sfxSound.bankName = Engine.Base.Utility.GetStringAttribute(iter, "bank");
                // Backslashes in the bank name become '/', matching the "sounddata/..." keys
                // InitSoundResource uses.
                sfxSound.bankName = sfxSound.bankName.Replace("\\", "/");
                sfxSound.cue = Engine.Base.Utility.GetStringAttribute(iter, "cue");
                // Volume is read from the attribute spelled "volumn", defaulting to 1.
                sfxSound.volume = Utility.GetFloatAttribute(iter, "volumn", 1.0f);

                newSound[i] = sfxSound;
            }


            // The system owns all parsed arrays; it is cached under the caller's name, not the
            // resolved path, and each instance gets this manager as its resource source.
            SFXSystem newSys = new SFXSystem(newNodes.ToArray(), newPfxs, newParts, newApps, newLights, newSound, newDatas, fFPS, name);
            _sfxSysMap.Add(name, newSys);
            return newSys.CreateInstance( this );
        }

        //声音部分
        #region
        /// <summary>
        /// 初始化声音资源
        /// </summary>
        public void InitSoundResource()
        {
            // Without an audio engine nothing is registered, so every later GetCueByName returns
            // null.
            if (_audioEngine == null)
            {
                return;
            }

            //加载声音资源
            _nameWaveBankMap.Add(@"sounddata/FightWaveBank", new WaveBank(_audioEngine, _contentRoot + @"sounddata/FightWaveBank.xwb"));
            _nameWaveBankMap.Add(@"sounddata/UIWaveBank", new WaveBank(_audioEngine, _contentRoot + @"sounddata/UIWaveBank.xwb"));
            _nameWaveBankMap.Add(@"sounddata/MovieWaveBank", new WaveBank(_audioEngine, _contentRoot + @"sounddata/MovieWaveBank.xwb"));
            // The music wave bank uses XNA's streaming constructor (offset 0, packet size 16),
            // while the other wave banks are loaded in memory.
            _nameWaveBankMap.Add(@"sounddata/MusicWaveBank", new WaveBank(_audioEngine, _contentRoot + @"sounddata/MusicWaveBank.xwb", 0, 16));
            _nameWaveBankMap.Add(@"sounddata/InMemoryMusic", new WaveBank(_audioEngine, _contentRoot + @"sounddata/InMemoryMusic.xwb"));

            // Dictionary.Add throws on a duplicate key, so calling this method a second time fails
            // at the first bank.
            _nameSoundBankMap.Add(@"sounddata/MovieSoundBank", new SoundBank(_audioEngine, _contentRoot + @"sounddata/MovieSoundBank.xsb"));
            _nameSoundBankMap.Add(@"sounddata/FightSoundBank", new SoundBank(_audioEngine, _contentRoot + @"sounddata/FightSoundBank.xsb"));
            _nameSoundBankMap.Add(@"sounddata/UISoundBank", new SoundBank(_audioEngine, _contentRoot + @"sounddata/UISoundBank.xsb"));
            _nameSoundBankMap.Add(@"sounddata/MusicSoundBank", new SoundBank(_audioEngine, _contentRoot + @"sounddata/MusicSoundBank.xsb"));
        }

        /// <summary>
        /// 根据归类的文件名和cue名查找cue。
        /// </summary>
        /// <param name="cueName">cue</param>
        /// <param name="bankName">归类的文件名|"items"|"scenes"</param>
        /// <returns>返回Cue</returns>
        public Cue GetCueByName(string cueName, string bankName)
        {
            // An unknown bank name, or a null entry in the public map, returns null before the
            // audio engine is touched.
            SoundBank soundBank;
            if (!_nameSoundBankMap.TryGetValue(bankName, out soundBank) || soundBank == null)
            {
                return null;
            }
            
            // The audio engine is updated before each cue lookup, so callers need not update it
            // first.
            _audioEngine.Update();
            Cue cue = soundBank.GetCue(cueName);
            return cue;
           
        }
        #endregion
		#region  skinmesh bone binding cache struct
		/// <summary>
		/// Key (skeletonID, meshID, depthBoneCount) plus the cached result for BindToSkeleton; as a
		/// struct it is stored by value in the pool list.
		/// </summary>
		struct SkinMeshBindingUnit
		{
			public BindingInfo bindingInfo;
			public int meshID;
			public int skeletonID;
			public int depthBoneCount;
		};
		#endregion

        /// <summary>
        /// Static, so one callback is shared by every ResourceManager; the two texture overloads
        /// without a callback pass this value on.
        /// </summary>
        public static Func1<string, bool> LoadTextureCallback { get; set; }
	}
}
