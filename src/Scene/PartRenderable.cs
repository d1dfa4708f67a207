/*
 * Builds a part description from an XML file and caches it by filename. The file names a model,
 * whose submeshes are cloned into a new part. It also names a SkinMesh renderable, whose skeleton
 * is used to bind each submesh listed in a node element after the submesh is given that node's
 * material. Later calls with the same filename return the cached object.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Engine.Base;
using com.talrerex.HurricaneXOL.Engine;

namespace Engine.Scene
{
    public class PartRenderable
    {

        public Dictionary<string, ModelData.SubMesh> _submeshs;
        
        /// <summary>
        /// Filled only on success and never emptied here, so all callers that pass the same
        /// filename share one instance.
        /// </summary>
        private static Dictionary<string, PartRenderable> _cachePart = new Dictionary<string, PartRenderable>();
        public static PartRenderable CreateFromFile(string filename, ResourceManager resMgr)
        {
            if (_cachePart.ContainsKey(filename))
            {
                return _cachePart[filename];
            }
            Stream stream = FileSystem.Instance.LoadStream(PackingOptions.Engine, filename);
            // A missing stream returns null without caching, so the next call tries the file
            // again.
            if (stream != null)
            {
                System.Xml.XmlDocument root = new System.Xml.XmlDocument();
                root.XmlResolver = null;
                root.Load(stream);

                System.Xml.XmlNode xmlRoot = root.SelectSingleNode("root");
                string modelName = Utility.GetStringAttribute(xmlRoot, "model");
                //读取文件


                ModelData md = resMgr.GetModelDataByName(modelName);
                //创建Mesh
                PartRenderable bodyPart = new PartRenderable();
                bodyPart._submeshs = new Dictionary<string,ModelData.SubMesh>();
                foreach (string name in md.subMeshes.Keys)
                {
                    // Cloned before the node loop writes mtl, mtlName and bindingInfo onto these
                    // submeshes.
                    bodyPart._submeshs.Add(name, md.subMeshes[name].Clone());
                }

                XmlNodeList nodelist = root.SelectNodes("root/node");
                string skinRenable = Utility.GetStringAttribute(xmlRoot, "SkinRenable");
                // Created with newformat true through the name-only overload of
                // RenderableFactory.Create, which looks up or reads the renderable's .rdb file.
                IRenderable iRenable = RenderableFactory.Instance.Create("SkinMesh",skinRenable, resMgr, true);
                SkinMeshRenderable smr = iRenable as SkinMeshRenderable;
                SkinMeshRenderable.TemplateData smrData = smr.GetData();
                int skeleID = smrData.animationInstance.GetFirstSkeletonID();
                int[] bones = new int[smrData.animationInstance.GetBoneNum()];
                smrData.animationInstance.GetBoneIDArray(bones);
                // Binding uses the bone count and animation depth of LOD 0 only.
                int nodeCount = smrData.animationInstance.GetBoneNumByDepth(smrData.lods[0].animDepth);
                foreach (XmlNode xn in nodelist)
                {
                    string name = xn.Attributes["name"].Value;
                    // Nodes that name no submesh of the model are skipped.
                    if (bodyPart._submeshs.ContainsKey(name))
                    {
                        Material2 material2 = resMgr.GetMaterialByName(xn.Attributes["mtl"].Value);
                        ModelData.SubMesh meshData = bodyPart._submeshs[name];
                        meshData.mtl = material2;
                        meshData.mtlName = xn.Attributes["mtl"].Value;
                        meshData.bindingInfo = resMgr.BindToSkeleton(meshData.skinMesh, skeleID, bones, smrData.animationInstance.BoneRelations, smrData.lods[0].animDepth, nodeCount);
                    }
                }
                _cachePart.Add(filename, bodyPart);
                return bodyPart;
            }
            return null;
        }
    }
}
