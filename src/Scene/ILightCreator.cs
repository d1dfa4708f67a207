/*
 * Creates a light and loads its data from a versioned binary stream.
 */
using System.IO;
using com.talrerex.HurricaneXOL.Engine;

namespace Engine.Scene
{
    public interface ILightCreator
    {
        ILight Create(ResourceManager resMgr);
        bool LoadLightData(BinaryReader reader, ILight light, ResourceManager resMgr, float fileVersion);
    }
}
