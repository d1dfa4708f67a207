/*
 * Singleton that builds AmbientLight objects and fills them from a binary light record of matrix,
 * colors and far range, where the color layout depends on the file version.
 */
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Engine.Base;

namespace Engine.Scene
{
    /// <summary>
    /// 用球面谐波逼近的全局光
    /// </summary>
    public class AmbientLightCreator : ILightCreator
    {
        private static AmbientLightCreator _instance = new AmbientLightCreator();
        private int _detailedTypeHandle;

        private AmbientLightCreator()
        {

        }

        public static AmbientLightCreator Instance
        {
            get
            {
                return _instance;
            }
        }

        #region ILightCreator 成员

        public com.talrerex.HurricaneXOL.Engine.ILight Create(ResourceManager resMgr)
        {
            AmbientLight light = new AmbientLight();
            return light;
        }

        public bool LoadLightData(BinaryReader reader, com.talrerex.HurricaneXOL.Engine.ILight light, ResourceManager resMgr, float fileVersion)
        {
            // The light must be an AmbientLight; otherwise al is null and GetColorCube throws.
            AmbientLight al = light as AmbientLight;
            Matrix transform;
            A3DFile.ReadMatrix(out transform, reader);

            Color[] colorCube = al.GetColorCube();
            // From version 1.1 six face colors are stored; older records hold one Vector3 that is
            // copied to all six faces.
            if (fileVersion >= 1.1f)
            {
                for (int i = 0; i < 6; ++i)
                {
                    A3DFile.ReadColor(out colorCube[i], reader);
                }
            }
            else
            {
                Vector3 tmpColor;
                A3DFile.ReadVector3(out tmpColor, reader);
                for (int i = 0; i < 6; ++i)
                {
                    colorCube[i] = new Color(tmpColor);
                }
            }

            // The range follows the colors in the stream, and the transform read first is applied
            // only after every read.
            float farRange = reader.ReadSingle();
            al.SetTransform(transform);
            al.SetRange(farRange);
            return true;
        }

        /// <summary>
        /// Assigned from outside; AmbientLight.GetDetailedTypeHandle reads it back.
        /// </summary>
        public int DetailedTypeHandle
        {
            get
            {
                return this._detailedTypeHandle;
            }
            set
            {
                this._detailedTypeHandle = value;
            }
        }
        #endregion


    }
}
