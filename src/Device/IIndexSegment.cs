/*
 * An index buffer region that can be checked for validity, written, locked and uploaded.
 */
namespace Engine.Device
{
    public interface IIndexSegment
    {
        bool IsValid();
        void SetData(int offset, ushort[] data, int startIndex, int elementCount);
        int Upload();
        ushort[] Lock();
        void Unlock();
    }
}
