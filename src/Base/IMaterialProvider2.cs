/*
 * Supplies Material2 instances, looked up by their name string.
 */
namespace Engine.Base
{
    public interface IMaterialProvider2
    {
        Material2 GetMaterialByName(string name);
    }
}
