/*
 * Builds a SimpleVisibilitySystem from a binary stream in three sections read in order: reflect
 * planes, static primitives, then static lights. Each section starts with an Int32 count. Fields
 * are then read one after another, and several exist only from a given fileVersion, so the read
 * order here must match the writer exactly. Primitives are created through RenderableFactory and
 * may refer to a plane by ID. Lights come from a named creator that reads the rest of its own
 * record from the same reader.
 */
using System;
using System.IO;
using System.Diagnostics;

using Microsoft.Xna.Framework;
using com.talrerex.HurricaneXOL.Engine;
using com.talrerex.HurricaneXOL.Base;
using Engine.Base;

namespace Engine.Scene
{
    /// <summary>
    /// 对应SimpleVisibilitySystem的创建
    /// </summary>
    public class SimpleVisibilitySystemCreator : IVisibilitySystemCreator
    {
        /// <summary>
        /// The only instance. The constructor is private, so it is reached through Instance.
        /// </summary>
        private static SimpleVisibilitySystemCreator _instance = new SimpleVisibilitySystemCreator();

        public static SimpleVisibilitySystemCreator Instance
        {
            get
            {
                return _instance;
            }
        }

        private SimpleVisibilitySystemCreator()
        {
        }

        /*
		 * IVisibilitySystemCreator impl
		 */

        public IVisibilitySystem CreateFromStream(BinaryReader reader, ResourceManager resMgr, float fileVersion)
        {
            SimpleVisibilitySystem visSystem = new SimpleVisibilitySystem();

            // Create ReflectPlanes
            int planeCount = reader.ReadInt32();
            int[] planeIDs = null;
            IReflectPlaneHandle[] planes = null;
            // A count of zero or less leaves both arrays null. The plane lookup for primitives
            // then loops zero times, so any planeID finds nothing.
            if (planeCount > 0)
            {
                planeIDs = new int[planeCount];
                planes = new IReflectPlaneHandle[planeCount];

                for (int i = 0; i < planeCount; i++)
                {
                    int id = reader.ReadInt32();
                    Plane p = new Plane();
                    A3DFile.ReadVector3(out p.Normal, reader);
                    p.D = reader.ReadSingle();
                    Vector2 reflectScale = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                    float clipOffset = reader.ReadSingle();
                    int blurLevel = reader.ReadInt32();
                    float blurMul = reader.ReadSingle();
                    bool enableAttenuation = reader.ReadBoolean();
                    // From version 1.1 an extra float is stored here and passed to
                    // SetWaterAmplifier; older files use 0.
                    float unknown = (fileVersion >= 1.1f) ? reader.ReadSingle() : 0.0f;
                    Vector4 attenuationFactor;
                    Vector3 depthColor;
                    A3DFile.ReadVector4(out attenuationFactor, reader);
                    A3DFile.ReadVector3(out depthColor, reader);

                    // planeIDs and planes stay parallel, index for index, for the ID lookup when
                    // primitives are read.
                    planeIDs[i] = id;
                    planes[i] = visSystem.AddReflectPlane(p);
                    planes[i].SetReflectScale(reflectScale);
                    planes[i].SetClipOffset(clipOffset);
                    planes[i].SetBlurLevel(blurLevel);
                    planes[i].SetBlurMultiplier(blurMul);
                    planes[i].EnableAttenuation(enableAttenuation);
                    planes[i].SetAttenuationFactor(attenuationFactor);
                    planes[i].SetDepthColor(depthColor);
                    planes[i].SetWaterAmplifier(unknown);
                }
            }
            
            // Create static primitives
            int primNum = reader.ReadInt32();
            for (int i = 0; i < primNum; ++i)
            {
                string typeName = A3DFile.ReadString(reader);
                string filename = A3DFile.ReadString(reader);
                uint groupID = reader.ReadUInt32();
                bool frozen = reader.ReadBoolean();
                int planeID = reader.ReadInt32();
                int sortLayer = reader.ReadInt32();
                bool castShadow = reader.ReadBoolean();
                // Version gates: acceptShadow exists from 1.08, castLightmap from 1.1,
                // renderToLayer from 1.11 and userInstanceData from 1.12. Older files get false, 0
                // or zero defaults.
                bool acceptShadow = (fileVersion >= 1.08f) ? reader.ReadBoolean() : false;
                bool castLightmap = (fileVersion >= 1.1f) ? reader.ReadBoolean() : false;
                int renderToLayer = 0;
                if (fileVersion >= 1.11f)
                {
                    renderToLayer = reader.ReadInt32();
                    // A layer outside 0..15, such as 16 or -1, is replaced by 0.
                    if (renderToLayer < 0 || renderToLayer > 15)
                    {
                        renderToLayer = 0;
                    }
                }
                //new for 1.12
                Vector4 userInstanceData = Vector4.Zero;
                if (fileVersion >= 1.12f)
                {
                    A3DFile.ReadVector4(out userInstanceData, reader);
                }
                Matrix mat;
                A3DFile.ReadMatrix(out mat, reader);

                filename = filename.Replace('\\', '/'); // replace dos file separator to unix
                IRenderable r = RenderableFactory.Instance.Create(typeName, filename, resMgr);
                // The whole record has already been read, so a renderable that cannot be created
                // is logged and skipped without throwing the stream out of step.
                if (r != null)
                {
                    r.SetUserInstanceData(ref userInstanceData);
                    r.CastShadow = acceptShadow;
                    r.SortLayer = renderToLayer;
                    r.Freeze(frozen);
                    r.SetTransform(mat);
                    IReflectPlaneHandle prh = null;
                    // A planeID of zero or less means no plane. Otherwise the first plane with a
                    // matching ID is used, and no match leaves prh null.
                    if (planeID > 0)
                    {
                        for (int j = 0; j < planeCount; ++j)
                        {
                            if (planeIDs[j] == planeID)
                            {
                                prh = planes[j];
                                break;
                            }
                        }
                    }

                    visSystem.AddStaticPrimitive(r, groupID, castShadow, castLightmap, prh, sortLayer);
                }
                else
                {
                    Debug.WriteLine(string.Format("failed to create renderable [{0}] [{1}]", typeName, filename));
                }
            }

            // Create static lights
            int lightNum = reader.ReadInt32();
            for(int i=0;i<lightNum;++i)
            {
                string lightTypeName = A3DFile.ReadString(reader);
                uint groupID = reader.ReadUInt32();;
                bool frozen = reader.ReadBoolean();
                bool castShadow = (fileVersion >= 1.08f) ? reader.ReadBoolean() : false;
                
                ILightCreator creator = LightFactory.Instance.GetCreatorByName(lightTypeName);
                com.talrerex.HurricaneXOL.Engine.ILight light = creator.Create(resMgr);
                if (light != null )
                {
                    light.EnableShadow = castShadow;
                        
                    // The creator reads the rest of this light's record from the stream. Unlike
                    // primitives, a null light or failed data load aborts the whole load with an
                    // exception.
                    if ( !creator.LoadLightData(reader, light, resMgr, fileVersion) )
                    {
                        throw new Exception("loading light " + lightTypeName + " data failed...");
                    }
                    // frozen is applied when the light is added to the system, not on the light
                    // itself.
                    visSystem.AddStaticLight(light, groupID, frozen);
                }
                else
                {
                    throw new Exception("failed to create light" + lightTypeName);
                }
            }
            
            return visSystem;
        }
    }
}
