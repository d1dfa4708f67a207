/*
 * Singleton that creates ProjectLight objects and loads them from a binary record: matrix, color,
 * texture name, near and far range, angle, aspect ratio and, from version 1.09, a depth bias. All
 * fields are read before any of them is applied.
 */
using System.IO;
using Microsoft.Xna.Framework;

using Engine.Base;

namespace Engine.Scene
{
    public class ProjectLightCreator : ILightCreator
    {
        private static ProjectLightCreator _instance = new ProjectLightCreator();
        private int _detailedTypeHandle;

        private ProjectLightCreator()
        {

        }

        public static ProjectLightCreator Instance
        {
            get
            {
                return _instance;
            }
        }

        #region ILightCreator 成员

        public com.talrerex.HurricaneXOL.Engine.ILight Create(ResourceManager resMgr)
        {
            ProjectLight light = new ProjectLight();
            return light;
        }

        public bool LoadLightData(BinaryReader reader, com.talrerex.HurricaneXOL.Engine.ILight light, ResourceManager resMgr, float fileVersion)
        {
            // The light must be a ProjectLight; otherwise pl is null and the first use of pl
            // throws.
            ProjectLight pl = light as ProjectLight;

            Matrix transform;
            A3DFile.ReadMatrix(out transform, reader);
            Vector3 color;
            A3DFile.ReadVector3(out color, reader);
            string textureName = A3DFile.ReadString(reader);
            float nearRange = reader.ReadSingle();
            float farRange = reader.ReadSingle();
            float angle = reader.ReadSingle();
            float aspectRatio = reader.ReadSingle();
            // Older records stop after the aspect ratio and keep the default bias.
            if (fileVersion >= 1.09f)
            {
                pl.DepthBias = reader.ReadSingle();
            }
            pl.SetTransform(transform);
            pl.Color = color;
            // SetRange runs first, and SetAngleAndAspectRatio then recomputes the radius from the
            // stored far range, so the final radius reflects both.
            pl.SetRange(nearRange, farRange);
            pl.SetAngleAndAspectRatio(angle, aspectRatio);
            pl.Texture = resMgr.GetTextureByName(textureName, false);
            return true;
        }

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
