/*
 * Hands out pieces of index buffers to meshes, keyed by mesh ID, packing them one after another
 * into device index buffers made up front from configuration. A mesh that already has a piece gets
 * it back unchanged; otherwise the first buffer with room cuts a new one, and the caller is told
 * to fill it. When no buffer has room, every piece is dropped, each buffer is rewound to empty and
 * the whole request is placed again from the start. A static field remembers which buffer is bound
 * to the device, so binds are skipped when nothing changed, and it must be cleared whenever the
 * binding changes elsewhere. On device loss OnResetting frees the buffers and OnReset remakes them
 * at their old sizes.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using Engine.Base;

namespace Engine.Device
{
    public class IndexBufferManager : IDisposable
    {
        /// <summary>
        /// One device index buffer used as a bump allocator: _used counts bytes handed out so far
        /// and only goes back to zero on invalidate or reset.
        /// </summary>
        private class StaticIndexBuffer
        {
            public IndexBuffer buffer = null;
            public int size = 0;

            private int _used = 0;

            /// <summary>
            /// True once every byte has been handed out.
            /// </summary>
            public bool IsOutOfLimit { get { return _used >= size; } }

            /// <summary>
            /// Returns null when the buffer was freed by OnResetting or too few bytes remain; e.g.
            /// size 1024 with 1000 used refuses a 48-byte request because 1048 &gt; 1024.
            /// </summary>
            public StaticIndexSegment Allocate(GraphicsDevice device, int segmentSize)
            {
                if (buffer == null)
                    return null;
                if (_used + segmentSize > size)
                    return null;
                StaticIndexSegment seg = new StaticIndexSegment(buffer, _used, segmentSize);
                _used += segmentSize;
                return seg;
            }

            /// <summary>
            /// Frees the device buffer before a device reset; the manager's OnReset recreates it.
            /// </summary>
            public void OnResetting()
            {
                if (buffer != null)
                {
                    buffer.Dispose();
                    buffer = null;
                }
                _used = 0;
            }

            /// <summary>
            /// Keeps the device buffer and only rewinds the cursor, so later pieces overwrite the
            /// old ones from byte zero.
            /// </summary>
            public void OnInvalidate()
            {
                _used = 0;
            }
        }

        /// <summary>
        /// A byte range inside a shared buffer: _startOffset and _size are in bytes, while callers
        /// count in 16-bit indices.
        /// </summary>
        private class StaticIndexSegment : IIndexSegment
        {
            /// <summary>
            /// Scratch array shared by every segment of this type and never shrunk, so one
            /// segment's Lock must be followed by its Unlock before another segment locks.
            /// </summary>
            private static ushort[] _tempLockBuffers = new ushort[0];

            private IndexBuffer _buffer;
            private int _size;
            private int _startOffset;
            public StaticIndexSegment(IndexBuffer buffer, int startOffset, int size)
            {
                _buffer = buffer;
                _size = size;
                _startOffset = startOffset;
            }
            public bool IsValid()
            {
                return _buffer != null;
            }

            /// <summary>
            /// Returns at least _size / 2 elements; a 600-byte segment needs 300 ushorts.
            /// </summary>
            public ushort[] Lock()
            {
                if (_tempLockBuffers.Length < _size / sizeof(ushort))
                    _tempLockBuffers = new ushort[_size / sizeof(ushort)];
                return _tempLockBuffers;
            }

            public void Unlock()
            {
                // XNA refuses SetData on a buffer bound to the device, so the binding and the
                // cached copy are cleared together first.
                if (IndexBufferManager.CurrentIndexBuffer == _buffer)
                {
                    IndexBufferManager.CurrentIndexBuffer = null;
                    _buffer.GraphicsDevice.Indices = null;
                }
                // Writes the whole segment from the scratch array, starting at the segment's byte
                // offset.
                _buffer.SetData<ushort>(_startOffset, _tempLockBuffers, 0, _size / sizeof(ushort));
            }


            public void SetData(int offset, ushort[] data, int startIndex, int elementCount)
            {
                if (IndexBufferManager.CurrentIndexBuffer == _buffer)
                {
                    IndexBufferManager.CurrentIndexBuffer = null;
                    _buffer.GraphicsDevice.Indices = null;
                }
                // The offset counts indices, so doubling it gives bytes; with the segment at byte
                // 200, offset 5 writes from byte 210.
                _buffer.SetData<ushort>(_startOffset + (offset + offset), data, startIndex, elementCount);
            }

            /// <summary>
            /// Only drops the reference, since the buffer is shared; holders then see IsValid false
            /// and Upload returns 0 without binding.
            /// </summary>
            public void Invalidate()
            {
                _buffer = null;
            }

            /// <summary>
            /// Binds the buffer only when it differs from the cached one, and returns the segment's
            /// first index: byte offset 200 gives index 100.
            /// </summary>
            public int Upload()
            {
                if (_buffer == null)
                    return 0;
                if (IndexBufferManager.CurrentIndexBuffer != _buffer)
                {
                    IndexBufferManager.CurrentIndexBuffer = _buffer;
                    _buffer.GraphicsDevice.Indices = _buffer;
                }
                return _startOffset / sizeof(ushort);
            }
        }
        /// <summary>
        /// A segment that owns a whole buffer of its own, so its data starts at byte zero and
        /// Upload always returns index 0.
        /// </summary>
        private class XboxStaticIndexSegment : IIndexSegment
        {
            private static ushort[] _tempLockBuffers = new ushort[0];

            private IndexBuffer _buffer;
            private int _size;

            public XboxStaticIndexSegment(GraphicsDevice device, int size)
            {
                _buffer = new IndexBuffer(device, size, BufferUsage.WriteOnly, IndexElementSize.SixteenBits);
                _size = size;
            }
            public bool IsValid()
            {
                return _buffer != null;
            }

            public ushort[] Lock()
            {
                if (_tempLockBuffers.Length < _size / sizeof(ushort))
                    _tempLockBuffers = new ushort[_size / sizeof(ushort)];
                return _tempLockBuffers;
            }

            public void Unlock()
            {
                _buffer.SetData<ushort>(0, _tempLockBuffers, 0, _size / sizeof(ushort));
            }

            public void SetData(int offset, ushort[] data, int startIndex, int elementCount)
            {
                // Same index-to-byte doubling as the shared segment, with no start offset to add.
                _buffer.SetData<ushort>(offset + offset, data, startIndex, elementCount);
            }

            /// <summary>
            /// Disposes the buffer because this segment alone owns it.
            /// </summary>
            public void Invalidate()
            {
                if (_buffer != null)
                {
                    _buffer.Dispose();
                    _buffer = null;
                }
            }

            public int Upload()
            {
                if (_buffer == null)
                    return 0;
                if (IndexBufferManager.CurrentIndexBuffer != _buffer)
                {
                    IndexBufferManager.CurrentIndexBuffer = _buffer;
                    _buffer.GraphicsDevice.Indices = _buffer;
                }
                return 0;
            }
        }
        public struct StaticRequest
        {
            public int meshID;
            /// <summary>
            /// Size in bytes, i.e. index count times two.
            /// </summary>
            public int size;
        }

        public struct StaticAllocResult
        {
            /// <summary>
            /// True when the segment was just allocated and the caller must write its indices.
            /// </summary>
            public bool dirty;
            public IIndexSegment segment;
        }

        private GraphicsDevice _device;
        /// <summary>
        /// Live segments by mesh ID; emptied whenever all segments are invalidated.
        /// </summary>
        private FastIntMap<StaticIndexSegment> _segments = new FastIntMap<StaticIndexSegment>();
        private List<StaticIndexBuffer> _staticBuffers = new List<StaticIndexBuffer>();
        /// <summary>
        /// Shared by all managers and segments; mirrors what was last set on the device's Indices
        /// so Upload can skip redundant binds.
        /// </summary>
        public static IndexBuffer CurrentIndexBuffer = null;
        //! This method is used to reset stream cache.
        public static void ResetStreamCache()
        {
            // Clears the device binding and the cache together so the next Upload binds again.
            if (CurrentIndexBuffer != null)
            {
                CurrentIndexBuffer.GraphicsDevice.Indices = null;
                CurrentIndexBuffer = null;
            }
        }

        public IndexBufferManager(GraphicsDevice device, Settings.BufferDesc[] staticConfig)
        {
            this._device = device;
            foreach (Settings.BufferDesc desc in staticConfig)
            {
                // Each description gives Count buffers of Size bytes; Size 65536 and Count 2 make
                // two buffers of 32768 indices each.
                for (int i = 0; i < desc.Count; ++i)
                {
                    StaticIndexBuffer b = new StaticIndexBuffer();
                    b.size = desc.Size;
                    b.buffer = new IndexBuffer(_device, typeof(ushort), desc.Size / sizeof(ushort), BufferUsage.WriteOnly);
                    if (b.buffer == null)
                        throw new Exception("failed during static buffer creation!");
                    _staticBuffers.Add(b);
                }
            }
        }

        public bool AllocStaticSegments(StaticRequest[] requests, ref StaticAllocResult[] results)
        {
            bool invalidateOccured = false;
            for (int i = 0; i < requests.Length; ++i)
            {
                StaticIndexSegment seg = null;
                // A cached mesh gets its existing segment with dirty false, since its indices are
                // already in the buffer.
                if (_segments.Find(requests[i].meshID, ref seg))
                {
                    results[i].segment = seg;
                    results[i].dirty = false;
                }
                else
                {
                    results[i].dirty = true;
                    // First fit: buffers are tried in configuration order and the first with room
                    // wins.
                    for (int j = 0; j < _staticBuffers.Count; ++j)
                    {
                        StaticIndexBuffer b = _staticBuffers[j];
                        seg = b.Allocate(_device, requests[i].size);
                        if (seg != null)
                        {
                            _segments.Add(requests[i].meshID, seg);
                            results[i].segment = seg;
                            break;
                        }
                    }
                    // One miss ends the first pass; whatever it has already put in results is
                    // overwritten by the second pass.
                    if (seg == null)
                    {
                        invalidateOccured = true;
                        break;
                    }
                }
            }
            if (invalidateOccured)
            {
                // Every segment is dropped, including ones this call has just returned, so all
                // requests are placed again from empty buffers.
                InvalidateAllSegments();
                for (int i = 0; i < requests.Length; ++i)
                {
                    StaticIndexSegment seg = null;
                    results[i].dirty = true;
                    for (int j = 0; j < _staticBuffers.Count; ++j)
                    {
                        StaticIndexBuffer b = _staticBuffers[j];
                        seg = b.Allocate(_device, requests[i].size);
                        if (seg != null)
                        {
                            _segments.Add(requests[i].meshID, seg);
                            results[i].segment = seg;
                            break;
                        }
                    }
                    // Returns false when the requests cannot fit even in empty buffers; results
                    // before the failing request are already filled.
                    if (seg == null)
                        return false; // if failed anyway, simply return;
                }
            }
            return true;
        }

        public void InvalidateAllSegments()
        {
            Engine.Base.Log.Instance.Warn("IndexBufferManager InvalidateAllSegments Happened!");
            // Each segment object is invalidated, not just unmapped, so meshes still holding one
            // see IsValid false.
            for (int i = 0; i < _segments.Count; ++i)
                _segments.GetData(i).Invalidate();
            _segments.Clear();
            for (int i = 0; i < _staticBuffers.Count; ++i)
            {
                StaticIndexBuffer b = _staticBuffers[i];
                b.OnInvalidate();
            }
            ResetStreamCache();
        }

        #region IDisposable 成员

        public void Dispose()
        {
            // Segments go first, so no holder keeps a reference to a buffer that is then disposed.
            InvalidateAllSegments();
            for (int i = 0; i < _staticBuffers.Count; ++i)
            {
                StaticIndexBuffer b = _staticBuffers[i];
                if (b.buffer != null)
                    b.buffer.Dispose();
            }
        }

        #endregion

        /// <summary>
        /// Clears the device's index binding along with the cache.
        /// </summary>
        public void OnEndScene()
        {
            ResetStreamCache();
            _device.Indices = null;
        }

        /// <summary>
        /// Unbinds first, then drops every segment, then frees the buffers, so nothing stays bound
        /// to a freed buffer; afterwards every mesh comes back as dirty.
        /// </summary>
        public void OnResetting()
        {
            OnEndScene();
            InvalidateAllSegments();
            for (int i = 0; i < _staticBuffers.Count; ++i)
            {
                StaticIndexBuffer b = _staticBuffers[i];
                b.OnResetting();
            }
        }

        /// <summary>
        /// Remakes only buffers that OnResetting freed, keeping each one's configured byte size.
        /// </summary>
        public void OnReset()
        {
            for (int i = 0; i < _staticBuffers.Count; ++i)
            {
                StaticIndexBuffer b = _staticBuffers[i];
                if (b.buffer == null)
                    b.buffer = new IndexBuffer(_device, typeof(ushort), b.size / sizeof(ushort), BufferUsage.WriteOnly);
            }
        }
    }
}
