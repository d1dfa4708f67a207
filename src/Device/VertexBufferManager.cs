/*
 * Pools XNA vertex buffers. Static buffers of fixed stride are handed out as per-mesh segments
 * that stay cached, and dynamic buffers are handed out as short-lived segments. A caller writes a
 * segment by calling Lock, which returns a stream over a shared scratch array, then Unlock, which
 * copies the bytes into the GPU buffer. Upload then binds the segment and returns a base vertex
 * index. The static Current* fields record what is bound on stream 0, so that repeated SetSource
 * calls are skipped. OnResetting disposes the buffers and OnReset recreates them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Engine.Base;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Engine.Device
{
	public class VertexBufferManager : IDisposable
	{
		/// <summary>
		/// meshID is the cache key. stride must exactly equal some static buffer's stride, and size
		/// is in bytes.
		/// </summary>
		public struct StaticRequest
		{
			public int meshID;
			public int stride;
			public int size;
		}

		public struct StaticAllocResult
		{
			/// <summary>
			/// True when the segment was just allocated and still has to be filled through
			/// Lock/Unlock. False when a cached segment holding earlier data was reused.
			/// </summary>
			public bool dirty;
			public IVertexSegment segment;
		}

		/// <summary>
		/// Bump allocator over one VertexBuffer. Segments are never freed singly; the whole buffer
		/// is reclaimed only when _used is reset to zero.
		/// </summary>
		class StaticVertexBuffer
		{
			public VertexBuffer buffer;
			public int stride;
			public int size;
			int _used;

			public bool IsOutOfLimit {
				get { return _used > size; }
			}

			/// <summary>
			/// Example: size 1000 and _used 600. A request of 300 gives a segment at byte 600 and
			/// _used becomes 900. A following request of 200 needs 1100 &gt; 1000, so it returns
			/// null. It also returns null while the buffer is disposed.
			/// </summary>
			public StaticVertexSegment Allocate(GraphicsDevice device, int segmentSize)
			{
				if (buffer == null)
					return null;
				if (_used + segmentSize > size)
					return null;
				var segment = new StaticVertexSegment(buffer, stride, _used, segmentSize);
				_used += segmentSize;
				return segment;
			}

			public void OnResetting()
			{
				if (buffer != null) {
					buffer.Dispose();
					buffer = null;
				}
				_used = 0;
			}

			public void OnInvalidate()
			{
				_used = 0;
			}
		}

		class StaticVertexSegment : IVertexSegment
		{
			VertexBuffer _buffer;
			int _size;
			int _startOffset;
			int _stride;
			/// <summary>
			/// Shared by every StaticVertexSegment and only ever grown. Locking a second segment
			/// before the first is unlocked writes into the same bytes.
			/// </summary>
			static byte[] _tempLockBuffers = new byte[0];

			public MemoryStream Lock()
			{
				if (_tempLockBuffers.Length < _size)
					_tempLockBuffers = new byte[_size];
				// The stream spans the whole array, which may be longer than _size. Unlock copies
				// only the first _size bytes.
				return new MemoryStream(_tempLockBuffers, true);
			}

			public void Unlock()
			{
				// Unbinds this buffer if the cache says it is on stream 0, so it is not bound
				// while SetData writes it. Clearing the cache makes the next Upload rebind it.
				if (CurrentVertexBuffer == _buffer) {
					_buffer.GraphicsDevice.Vertices[0].SetSource(null, 0, 0);
					ResetStreamCache();
				}
				_buffer.SetData(_startOffset, _tempLockBuffers, 0, _size, 1);
			}

			public StaticVertexSegment(VertexBuffer buffer, int stride, int startOffset, int size)
			{
				_buffer = buffer;
				_size = size;
				_startOffset = startOffset;
				_stride = stride;
			}

			public void Invalidate()
			{
				_buffer = null;
			}

			public bool IsValid()
			{
				return _buffer != null;
			}

			/// <summary>
			/// The return value is a base vertex to add to draw calls. With avoidSwitch on stream
			/// 0, the whole buffer is bound at offset 0 so that segments of one buffer share a
			/// single binding. Example: stride 32 and startOffset 3200 return vertex 100.
			/// </summary>
			public int Upload(int stream, bool avoidSwitch)
			{
				if (_buffer == null)
					return 0;
				if (avoidSwitch && stream == 0 && _stride != 0) {
					if (CurrentVertexBuffer == _buffer &&
					    CurrentStride == _stride) {
						if (CurrentOffset == 0)
							return _startOffset / _stride;
						if (CurrentOffset == _startOffset)
							return 0;
					}

					_buffer.GraphicsDevice.Vertices[0].SetSource(_buffer, 0, _stride);
					CurrentVertexBuffer = _buffer;
					CurrentStride = _stride;
					CurrentOffset = 0;

					return _startOffset / _stride;
				}

				// Other streams, and calls without avoidSwitch, bind at the segment's byte offset
				// and return 0. Only stream 0 is recorded in the cache.
				if (stream == 0 &&
				    CurrentVertexBuffer == _buffer &&
				    CurrentStride == _stride &&
				    CurrentOffset == _startOffset)
					return 0;
				_buffer.GraphicsDevice.Vertices[stream].SetSource(_buffer, _startOffset, _stride);
				if (stream == 0) {
					CurrentVertexBuffer = _buffer;
					CurrentStride = _stride;
					CurrentOffset = _startOffset;
				}
				return 0;
			}
		}

		/// <summary>
		/// Owns a VertexBuffer sized exactly for one segment. Invalidate disposes that buffer
		/// instead of just dropping a reference to it.
		/// </summary>
		class XboxStaticVertexSegment : IVertexSegment
		{
			int _size;
			int _stride;
			VertexBuffer _vb;
			static byte[] _tempLockBuffers = new byte[0];

			public XboxStaticVertexSegment(GraphicsDevice device, int size, int stride)
			{
				_vb = new VertexBuffer(device, size, BufferUsage.WriteOnly);
				_size = size;
				_stride = stride;
			}

			public void Invalidate()
			{
				if (_vb == null)
					return;
				_vb.Dispose();
				_vb = null;
			}

			public bool IsValid()
			{
				return _vb != null;
			}

			public MemoryStream Lock()
			{
				if (_tempLockBuffers.Length < _size)
					_tempLockBuffers = new byte[_size];
				return new MemoryStream(_tempLockBuffers, true);
			}

			public void Unlock()
			{
				_vb.SetData(0, _tempLockBuffers, 0, _size, 1);
			}

			public int Upload(int stream, bool avoidSwitch)
			{
				// Skips binding whenever this buffer is the cached one, whatever the stream.
				// avoidSwitch is ignored and the result is always 0.
				if (CurrentVertexBuffer == _vb)
					return 0;
				_vb.GraphicsDevice.Vertices[stream].SetSource(_vb, 0, _stride);
				CurrentVertexBuffer = _vb;
				CurrentStride = _stride;
				CurrentOffset = 0;
				return 0;
			}
		}

		class DynamicVertexBuffer
		{
			public Microsoft.Xna.Framework.Graphics.DynamicVertexBuffer buffer;
			public int size;
			int _used;
			/// <summary>
			/// Set by Discard so that the next segment handed out writes with
			/// SetDataOptions.Discard.
			/// </summary>
			bool _discard;

			public void OnResetting()
			{
				if (buffer != null) {
					buffer.Dispose();
					buffer = null;
				}
				_discard = false;
				_used = 0;
			}

			public DynamicVertexSegment Allocate(int segmentSize, int stride)
			{
				if (buffer == null)
					return null;
				if (_used + segmentSize > size)
					return null;
				var segment = new DynamicVertexSegment(buffer, stride, _used, segmentSize, _discard);
				// Only the first segment after a discard carries the flag. Later ones use
				// NoOverwrite, so they do not disturb data already written earlier in this pass.
				_discard = false;
				_used += segmentSize;
				return segment;
			}

			/// <summary>
			/// Starts the buffer over from byte 0.
			/// </summary>
			public void Discard()
			{
				_used = 0;
				_discard = true;
			}
		}

		class DynamicVertexSegment : IVertexSegment
		{
			Microsoft.Xna.Framework.Graphics.DynamicVertexBuffer _buffer;
			int _size;
			int _stride;
			int _offset;
			SetDataOptions _option;
			static byte[] _tempLockBuffers = new byte[0];

			public DynamicVertexSegment(Microsoft.Xna.Framework.Graphics.DynamicVertexBuffer buffer,
				int stride, int offset, int size, bool discard)
			{
				_buffer = buffer;
				_size = size;
				_stride = stride;
				_offset = offset;
				if (discard)
					_option = SetDataOptions.Discard;
				else
					_option = SetDataOptions.NoOverwrite;
			}

			public bool IsValid()
			{
				return true;
			}

			public MemoryStream Lock()
			{
				if (_tempLockBuffers.Length < _size)
					_tempLockBuffers = new byte[_size];
				return new MemoryStream(_tempLockBuffers, true);
			}

			public void Unlock()
			{
				_buffer.SetData(_offset,
					_tempLockBuffers, 0, _size, 1, _option);
			}

			public int Upload(int stream, bool avoidSwitch)
			{
				if (_buffer == null)
					return 0;
				if (avoidSwitch && stream == 0 && _stride != 0) {
					if (CurrentVertexBuffer == _buffer &&
					    CurrentStride == _stride) {
						if (CurrentOffset == 0)
							return _offset / _stride;
						if (CurrentOffset == _offset)
							return 0;
					}
					// An offset that is not a whole number of vertices cannot be a base vertex, so
					// the buffer is bound at the byte offset instead. Example: with stride 24,
					// offset 96 binds at 0 and returns 4, while offset 100 binds at 100 and
					// returns 0.
					if (_offset % _stride == 0) {
						_buffer.GraphicsDevice
							.Vertices[0].SetSource(_buffer, 0, _stride);
						CurrentVertexBuffer = _buffer;
						CurrentStride = _stride;
						CurrentOffset = 0;

						return _offset / _stride;
					} else {
						_buffer.GraphicsDevice
							.Vertices[0].SetSource(_buffer, _offset, _stride);
						CurrentVertexBuffer = _buffer;
						CurrentStride = _stride;
						CurrentOffset = _offset;

						return 0;
					}
				}

				if (stream == 0 &&
				    CurrentVertexBuffer == _buffer &&
				    CurrentStride == _stride &&
				    CurrentOffset == _offset)
					return 0;
				_buffer.GraphicsDevice
					.Vertices[stream].SetSource(_buffer, _offset, _stride);
				if (stream == 0) {
					CurrentVertexBuffer = _buffer;
					CurrentStride = _stride;
					CurrentOffset = _offset;
				}
				return 0;
			}
		}

		/// <summary>
		/// One process-wide record of the stream 0 binding, shared by all segment types. Any code
		/// that changes stream 0 by other means must call ResetStreamCache.
		/// </summary>
		public static int CurrentOffset;
		public static int CurrentStride;
		public static VertexBuffer CurrentVertexBuffer;

		GraphicsDevice _device;
		/// <summary>
		/// Lets a mesh requested again get its existing segment back with dirty false.
		/// </summary>
		FastIntMap<StaticVertexSegment> _segments = new FastIntMap<StaticVertexSegment>();
		List<StaticVertexBuffer> _staticBuffers = new List<StaticVertexBuffer>();
		List<DynamicVertexBuffer> _dynamicBuffers = new List<DynamicVertexBuffer>();

		public VertexBufferManager(GraphicsDevice device,
			Settings.StaticVertexBufferManagerCfg config, Settings.BufferDesc[] dynamicConfig)
		{
			_device = device;
			// Each descriptor yields desc.Count separate buffers of desc.Size bytes.
			foreach (var desc in config.Buffers) {
				for (int i = 0; i < desc.Count; ++i) {
					var sb = new StaticVertexBuffer {
						size = desc.Size,
						stride = desc.Stride,
						buffer = new VertexBuffer(_device, desc.Size, BufferUsage.WriteOnly)
					};
					if (sb.buffer == null)
						throw new Exception("failed during static buffer creation!");
					_staticBuffers.Add(sb);
				}
			}

			foreach (var desc in dynamicConfig) {
				for (int i = 0; i < desc.Count; ++i) {
					var sb = new DynamicVertexBuffer {
						size = desc.Size,
						buffer = new Microsoft.Xna.Framework.Graphics.DynamicVertexBuffer(_device, desc.Size, BufferUsage.WriteOnly)
					};
					if (sb.buffer == null)
						throw new Exception("failed during dynamic buffer creation!");
					_dynamicBuffers.Add(sb);
				}
			}
		}

		public static void ResetStreamCache()
		{
			if (CurrentVertexBuffer != null) {
				CurrentVertexBuffer.GraphicsDevice.Vertices[0].SetSource(null, 0, 0);
				CurrentVertexBuffer = null;
			}
			CurrentOffset = 0;
			CurrentStride = 0;
		}

		/// <summary>
		/// results must be at least as long as requests. The first pass reuses cached segments, or
		/// takes the first buffer of matching stride that has room. If some request fits nowhere,
		/// the second pass empties every static buffer and reallocates the whole batch, all marked
		/// dirty. It returns false if the batch still does not fit, and results may then be only
		/// partly filled.
		/// </summary>
		public bool AllocStaticSegments(StaticRequest[] requests, ref StaticAllocResult[] results)
		{
			bool outOfMemory = false;
			for (int i = 0; i < requests.Length; ++i) {
				StaticVertexSegment seg = null;
				if (_segments.Find(requests[i].meshID, ref seg)) {
					results[i].segment = seg;
					results[i].dirty = false;
				} else {
					results[i].dirty = true;
					for (int j = 0; j < _staticBuffers.Count; ++j) {
						var vb = _staticBuffers[j];
						if (vb.stride != requests[i].stride)
							continue;
						seg = vb.Allocate(_device, requests[i].size);
						if (seg != null) {
							_segments.Add(requests[i].meshID, seg);
							results[i].segment = seg;
							break;
						}
					}
					if (seg == null) {
						outOfMemory = true;
						// The remaining requests are skipped here, because the second pass
						// allocates all of them again.
						break;
					}
				}
			}

			// realloc vertex buffer
			if (outOfMemory) {
				InvalidateAllSegments();
				for (int i = 0; i < requests.Length; ++i) {
					StaticVertexSegment seg = null;
					results[i].dirty = true;
					for (int j = 0; j < _staticBuffers.Count; ++j) {
						var vb = _staticBuffers[j];
						if (vb.stride != requests[i].stride)
							continue;
						seg = vb.Allocate(_device, requests[i].size);
						if (seg != null) {
							_segments.Add(requests[i].meshID, seg);
							results[i].segment = seg;
							break;
						}
					}
					if (seg == null)
						return false;
				}
			}
			return true;
		}

		public void InvalidateAllSegments()
		{
			for (int i = 0; i < _segments.Count; ++i)
				_segments.GetData(i).Invalidate();
			_segments.Clear();
			for (int i = 0; i < _staticBuffers.Count; ++i)
				_staticBuffers[i].OnInvalidate();
			ResetStreamCache();
		}

		/// <summary>
		/// Tries each buffer in list order. If none has room, every dynamic buffer is discarded and
		/// the search runs again. It returns null if size exceeds every buffer, or while the
		/// buffers are disposed between OnResetting and OnReset.
		/// </summary>
		public IVertexSegment AllocDynamicSegment(int size, int stride)
		{
			DynamicVertexSegment seg = null;
			for (int i = 0; i < _dynamicBuffers.Count; ++i) {
				seg = _dynamicBuffers[i].Allocate(size, stride);
				if (seg != null)
					return seg;
			}
			for (int i = 0; i < _dynamicBuffers.Count; ++i)
				_dynamicBuffers[i].Discard();
			for (int i = 0; i < _dynamicBuffers.Count; ++i) {
				seg = _dynamicBuffers[i].Allocate(size, stride);
				if (seg != null)
					return seg;
			}
			return null;
		}

		/// <summary>
		/// Static segments are invalidated before the static buffers behind them are disposed.
		/// </summary>
		public void Dispose()
		{
			InvalidateAllSegments();
			for (int i = 0; i < _staticBuffers.Count; ++i) {
				var vb = _staticBuffers[i];
				if (vb.buffer != null)
					vb.buffer.Dispose();
			}
		}

		public void OnEndScene()
		{
			// Unbinds stream 0 on the device even when the cache is empty, then clears the cache.
			_device.Vertices[0].SetSource(null, 0, 0);
			ResetStreamCache();
		}

		/// <summary>
		/// Order: unbind stream 0, drop all static segments, then dispose every buffer. Until
		/// OnReset runs, both allocators return null.
		/// </summary>
		public void OnResetting()
		{
			OnEndScene();
			InvalidateAllSegments();
			for (int i = 0; i < _staticBuffers.Count; ++i)
				_staticBuffers[i].OnResetting();
			for (int i = 0; i < _dynamicBuffers.Count; ++i)
				_dynamicBuffers[i].OnResetting();
		}

		/// <summary>
		/// Recreates only the buffers that were disposed, using their saved sizes. A cleared
		/// segment map means static meshes come back dirty and must be refilled.
		/// </summary>
		public void OnReset()
		{
			for (int i = 0; i < _staticBuffers.Count; ++i) {
				var vb = _staticBuffers[i];
				if (vb.buffer == null) {
					vb.buffer = new VertexBuffer(_device,
						vb.size, BufferUsage.WriteOnly);
				}
			}

			for (int i = 0; i < _dynamicBuffers.Count; ++i) {
				var vb = _dynamicBuffers[i];
				if (vb.buffer == null) {
					vb.buffer = new Microsoft.Xna.Framework.Graphics.DynamicVertexBuffer(_device,
						vb.size, BufferUsage.WriteOnly);
				}
			}
		}
	}
}
