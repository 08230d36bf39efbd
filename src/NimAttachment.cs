/*
 * Holds one attachment's file name, MIME content type, transfer encoding, part reference and raw
 * bytes as a plain settable record. Custom serialization carries only the four strings and never
 * the bytes, so Content is null after a round trip. Dispose releases the data by setting every
 * field to null.
 */
using System;
using System.Runtime.Serialization;
namespace Priveren.Web.Mail
{
	#region NimAttachment
	[Serializable]
	public class NimAttachment :	IAttachment, ISerializable,
									IDisposable
	{
		private string _filename;
		private byte[] _content;
		private string _contenttype;
		private string _encoding;
		private string _partreference;

		public NimAttachment()
		{
			_filename = string.Empty;
			_content = null;
			_contenttype = string.Empty;
			_encoding = string.Empty;
			_partreference = string.Empty;
		}

		public NimAttachment(	string filename,
								string contenttype,
								string encoding,
								string partreference)
		{
			_filename = filename;
			_content = null;
			_contenttype = contenttype;
			_encoding = encoding;
			_partreference = partreference;
		}

		/// <summary>
		/// Reads the same four keys that GetObjectData writes; renaming a key on only one side
		/// makes GetString throw a SerializationException during deserialization.
		/// </summary>
		public NimAttachment(SerializationInfo info, StreamingContext ctxt)
		{
			_filename = info.GetString("FileName");
			_content = null;
			_contenttype = info.GetString("ContentType");
			_encoding = info.GetString("Encoding");
			_partreference = info.GetString("PartReference");
		}

		public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
		{
			info.AddValue("FileName", _filename);
			info.AddValue("ContentType", _contenttype);
			info.AddValue("Encoding", _encoding);
			info.AddValue("PartReference", _partreference);
		}

		#region Properties
		public string FileName
		{
			get { return _filename; }
			set { _filename = value; }
		}
		public byte[] Content
		{
			get { return _content; }
			set { _content = value; }
		}
		public string ContentType
		{
			get { return _contenttype; }
			set { _contenttype = value; }
		}
		public string Encoding
		{
			get { return _encoding; }
			set { _encoding = value; }
		}
		public string PartReference
		{
			get { return _partreference; }
			set { _partreference = value; }
		}
		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// Dispose() passes true and there is no finalizer; afterwards every property returns null,
		/// even the strings that the constructors set to empty.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				_content = null;
				_filename = null;
				_contenttype = null;
				_encoding = null;
				_partreference = null;
			}
		}

		#endregion
	}
	#endregion	// NimAttachment
}
