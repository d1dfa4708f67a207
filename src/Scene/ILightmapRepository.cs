/*
 * A disposable store of lightmap textures, fetched by lightmap ID, with a count.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Engine.Scene
{
    public interface ILightmapRepository : IDisposable
    {
        Texture2D GetLightmap(int lightmapID);
        int GetLightmapCount();
    }
}
