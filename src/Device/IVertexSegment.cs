/*
 * A vertex buffer region written through a locked MemoryStream, then uploaded to a stream.
 */
using System.IO;

namespace Engine.Device
{
    public interface IVertexSegment
    {
        bool IsValid();
        MemoryStream Lock();
        void Unlock();
        int Upload(int stream, bool avoidSwitch);
    }
}
