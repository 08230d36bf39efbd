// Stand-in for Hunny.Base, the byte string types of the Hunny MIME library, which cannot be had
// here. Own code written from its callers: a ByteString holds bytes, and its text form maps one
// char to one byte (ISO-8859-1).
using System;
using System.IO;
using System.Text;

namespace Hunny.Base
{
    public class ByteString
    {
        internal static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        public static readonly ByteString Empty = new ByteString(new byte[0]);
        private readonly byte[] _data;

        public ByteString(string text) : this(Latin1.GetBytes(text ?? string.Empty)) { }

        /// <summary>The text in the given charset; an unknown charset throws ArgumentException.</summary>
        public ByteString(string text, string charset) : this(Encoding.GetEncoding(charset).GetBytes(text ?? string.Empty)) { }

        public ByteString(byte[] data)
        {
            _data = data ?? new byte[0];
        }

        public int Length { get { return _data.Length; } }
        public int Offset { get { return 0; } }
        public byte[] Data { get { return _data; } }
        public byte this[int index] { get { return _data[index]; } }

        public void CopyTo(int sourceIndex, byte[] destination, int destinationIndex, int count)
        {
            Array.Copy(_data, sourceIndex, destination, destinationIndex, count);
        }

        public byte[] ToByteArray()
        {
            return (byte[])_data.Clone();
        }

        public override string ToString()
        {
            return Latin1.GetString(_data);
        }
    }

    public class ByteStringBuilder
    {
        private readonly MemoryStream _buffer;

        public ByteStringBuilder() : this(256) { }

        public ByteStringBuilder(int capacity)
        {
            _buffer = new MemoryStream(capacity);
        }

        public int Capacity { set { if (value > _buffer.Capacity) _buffer.Capacity = value; } }

        public void Append(byte b) { _buffer.WriteByte(b); }

        public void Append(byte[] data, int offset, int count) { _buffer.Write(data, offset, count); }

        public void Append(ByteString s) { Append(s.Data, s.Offset, s.Length); }

        public void Append(string s) { Append(new ByteString(s)); }

        public ByteString ToByteString() { return new ByteString(_buffer.ToArray()); }

        public override string ToString() { return ToByteString().ToString(); }
    }
}
