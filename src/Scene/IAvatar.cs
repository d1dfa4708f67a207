/*
 * Swaps skinned parts by slot, adds or removes static meshes on named nodes, and replaces the
 * materials of nodes.
 */
using Engine.Base;

namespace Engine.Scene
{
    public interface IAvatar
    {
        void AddSkinMesh(int slot, PartRenderable partname);
        void RemoveSkinMesh(int slot);
        void AddStaticMesh(string nodename, string meshname, string mtl);
        void RemoveStaticMesh(string nodename, string meshname);
        void ChangeMaterial(string nodename, Material2 mtl);
    }
}
