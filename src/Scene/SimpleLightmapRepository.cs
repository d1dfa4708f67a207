/*
 * Holds a fixed-size array of lightmap textures loaded through its own ContentManager. The array
 * is indexed by lightmap ID and filled slot by slot with SetTexture. Dispose releases that
 * ContentManager.
 */
using System;
using System.IO;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Engine.Base;
using Engine.Device;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;

namespace Engine.Scene
{
	public class SimpleLightmapRepository : ILightmapRepository, IDisposable
	{
		private ContentManager _cm;
		private Texture2D[] _textures;

        public SimpleLightmapRepository(int lightmapCount, IServiceProvider serviceProvider)
		{
			_textures = new Texture2D[lightmapCount];
			_cm = new ContentManager(serviceProvider);
		}

		/// <summary>
		/// The extension is stripped and the directory kept, because the ContentManager loads
		/// assets by name without extension. An ID outside the array throws.
		/// </summary>
		public void SetTexture(int lightmapID, string path)
		{
			_textures[lightmapID] = _cm.Load<Texture2D>(Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path)));
		}

		#region ILightmapRepository Members

        /// <summary>
        /// A negative ID means no lightmap and returns null. IDs that were never set, or that lie
        /// beyond the count, also return null.
        /// </summary>
        public Microsoft.Xna.Framework.Graphics.Texture2D GetLightmap(int lightmapID)
		{
			if (lightmapID >= 0 && lightmapID < _textures.Length)
                return _textures[lightmapID];
            else
                return null;
		}

		public int GetLightmapCount()
		{
			return _textures.Length;
		}

		/// <summary>
		/// Disposing the ContentManager unloads every texture it loaded, so textures handed out by
		/// GetLightmap should not be used afterwards.
		/// </summary>
		public void Dispose()
		{
			_cm.Dispose();
		}

		#endregion
	}
}
