/*
 * Creates point lights and loads them from binary light data as a single shared instance. The data
 * is read in a fixed order: a matrix, a color vector, then the near and far ranges as floats.
 * DetailedTypeHandle starts at 0 and is assigned from outside; each PointLight reports it.
 */
using System.IO;

using Engine.Device;
using Engine.Base;
using com.talrerex.HurricaneXOL.Engine;

namespace Engine.Scene
{
    public class PointLightCreator : ILightCreator
    {
        private PointLightCreator()
        {
        }

        private static PointLightCreator _instance = new PointLightCreator();

        public static PointLightCreator Instance
        {
            get
            {
                return _instance;
            }
        }

        public ILight Create(ResourceManager resMgr)
        {
            PointLight light = new PointLight();
            return light;
        }

        public bool LoadLightData(BinaryReader reader, ILight light, ResourceManager resMgr, float fileVersion)
        {
            // If the light is not a PointLight this gives null, and the values are read before the
            // SetTransform call throws NullReferenceException.
            PointLight l = light as PointLight;
            Microsoft.Xna.Framework.Matrix transform;
            A3DFile.ReadMatrix(out transform, reader);

            Microsoft.Xna.Framework.Vector3 color;
            A3DFile.ReadVector3(out color, reader);

            float nearRange = reader.ReadSingle();
            float farRange = reader.ReadSingle();

            // Only the matrix's translation is kept by the light.
            l.SetTransform(transform);
            l.Color = color;
            l.NearRange = nearRange;
            l.FarRange = farRange;

            // Returns true whenever reading does not throw.
            return true;
        }

        public int DetailedTypeHandle
        {
            get
            {
                return _detailedTypeHandle;
            }
            set
            {
                _detailedTypeHandle = value;
            }
        }

        private int _detailedTypeHandle = 0;
    }
}
