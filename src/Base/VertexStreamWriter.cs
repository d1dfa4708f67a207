/*
 * Writes vertex data into a fixed byte array or memory stream through a BinaryWriter, in
 * little-endian order, with vectors written as consecutive floats. Seek and Skip move the write
 * position, so a caller can interleave separate channels into one vertex layout by writing one
 * field, skipping the rest of the vertex and repeating.
 */
using System.IO;

using Microsoft.Xna.Framework;

namespace Engine.Base
{
	public class VertexStreamWriter
	{
		private static byte[] s_swapBuffer = new byte[4];
		private static BinaryWriter s_swapWriter = new BinaryWriter(new System.IO.MemoryStream(s_swapBuffer, true));

		private BinaryWriter _writer;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="buffer"></param>
		public VertexStreamWriter(byte[] buffer)
		{
			// The stream wraps the caller's array and cannot grow, so writing past its end throws
			// NotSupportedException.
			_writer = new BinaryWriter(new MemoryStream(buffer, true));
		}

		public VertexStreamWriter(MemoryStream stream)
		{
			_writer = new BinaryWriter(stream);
		}

		/// <summary>
		/// Writes the specified data
		/// </summary>
		/// <param name="buffer"></param>
		/// <param name="index"></param>
		/// <param name="count"></param>
		public void Write(byte[] buffer, int index, int count)
		{
			// Copies count raw bytes from buffer starting at index; the uploader uses this to copy
			// one vertex's worth of a channel.
			_writer.Write(buffer, index, count);
		}

		public void Write(float value)
		{
			_writer.Write(value);
		}

		public void Write(Vector2 value)
		{
            _writer.Write(value.X);
            _writer.Write(value.Y);
		}

        public void Write(Vector3 value)
        {
            _writer.Write(value.X);
            _writer.Write(value.Y);
            _writer.Write(value.Z);
        }

		public void Write(Vector4 value)
		{
			_writer.Write(value.X);
			_writer.Write(value.Y);
			_writer.Write(value.Z);
			_writer.Write(value.W);
		}

        public void Write(uint value)
		{
			_writer.Write(value);
		}

		public void Skip(int count)
		{
			// Moves forward relative to the current position, leaving the skipped bytes as they
			// were.
			_writer.Seek(count, System.IO.SeekOrigin.Current);
		}

		public void Seek(int pos)
		{
			// Absolute byte offset from the start of the buffer.
			_writer.Seek(pos, System.IO.SeekOrigin.Begin);
		}
	}
}
