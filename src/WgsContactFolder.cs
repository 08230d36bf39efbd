/*
 * Folder record whose id, name, owner and shared status are fixed by the constructor, while parent
 * and access level can be reassigned later. GetObjectData adds nothing to the SerializationInfo.
 */
using System;
using System.Runtime.Serialization;

namespace Priveren.Web.Mail
{
	[Serializable]
	public class WgsContactFolder : IContactFolder, ISerializable
	{
		private int id;
		private string name;
		private int parent;
		private int accessLevel;
		private string owner;
		private bool shared;

		public WgsContactFolder(int id, string name, int parent, int accessLevel, string owner, bool shared)
		{
			this.id = id;
			this.name = name;
			this.parent = parent;
			this.accessLevel = accessLevel;
			this.owner = owner;
			this.shared = shared;
		}

		#region IContactFolder Members
		public int Id
		{
			get { return id; }
		}
		public string Name
		{
			get { return name; }
		}
		public int Parent
		{
			get { return parent; }
			set { parent = value; }
		}
		public int AccessLevel
		{
			get { return accessLevel; }
			set { accessLevel = value; }
		}
		public string Owner
		{
			get { return owner; }
		}
		public bool Shared
		{
			get { return shared; }
		}
		#endregion

		public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
		{}
	}
}
