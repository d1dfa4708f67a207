/*
 * A factory plugin for renderables. It is initialized with a device manager and root path, then
 * creates renderables by type name, optionally from an XML document, and reports its creator name.
 */
using System.Xml;
using Engine.Device;

namespace Engine.Scene
{
    public interface IRenderableCreator
    {
        void OnInitialize(DeviceManager devMgr, string root);
        void OnUninitialize();

        IRenderable Create(string renderableType, ResourceManager resMgr, bool newformat);        
        IRenderable Create(XmlDocument doc, string renderableType, ResourceManager resMgr, bool newformat);

        /// <summary>
        /// IRenderable对于Render类的标志性名称。
        /// </summary>
        string GetCreatorName();
    }
}
