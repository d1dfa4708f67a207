/*
 * Reads vertex data values from a byte array or memory stream through a BinaryReader, which
 * decodes little-endian values. Vectors are read as consecutive floats in X, Y, Z, W order,
 * matching VertexStreamWriter. Reading past the end of the data throws EndOfStreamException.
 */
using System.IO;

using Microsoft.Xna.Framework;

namespace Engine.Base
{
	public class VertexStreamReader
	{
		private static byte[] s_swapBuffer = new byte[4];
		private static BinaryWriter s_swapWriter = new BinaryWriter(new System.IO.MemoryStream(s_swapBuffer, true));
		private static BinaryReader s_swapReader = new BinaryReader(new System.IO.MemoryStream(s_swapBuffer, true));

		private BinaryReader _reader;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="buffer"></param>
		public VertexStreamReader(byte[] buffer)
		{
			// The stream wraps the caller's array without copying and is opened read-only.
			_reader = new BinaryReader(new MemoryStream(buffer, false));
		}

		public VertexStreamReader(MemoryStream stream)
		{
			// Reading starts at the stream's current position, not at its beginning.
			_reader = new BinaryReader(stream);
		}

		/// <summary>
		/// Reads
		/// </summary>
		/// <param name="value"></param>
		public void Read(out float value)
		{
			value = ReadSingle();
		}

		/// <summary>
		/// Reads a single-precision floating-point value from the stream
		/// </summary>
		/// <returns>System::Single</returns>
		private float ReadSingle()
		{
			return _reader.ReadSingle();
		}

		/// <summary>
		/// Reads
		/// </summary>
		/// <param name="value"></param>
		public void Read(out Vector2 value)
		{
			// C# evaluates arguments left to right, so the first float read becomes X.
			value = new Vector2(ReadSingle(), ReadSingle());
		}

        public void Read(out Vector3 value)
        {
            value = new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        }

		public void Read(out Vector4 value)
		{
			value = new Vector4(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
		}

        public void Read(out uint value)
		{
			// Reads four bytes as a little-endian unsigned integer.
			value = _reader.ReadUInt32();
		}
	}
}
