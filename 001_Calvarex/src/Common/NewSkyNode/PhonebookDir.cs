using System;
using System.Collections.Generic;
using Calvarex.Common.Utilities;

using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.NewSkyNode
{
	/// <summary>
	/// Used as part of the representation of the NewSkyNode Phonebook. Unlike
	/// the other avionics we've worked with, each directory introduced by an 
	/// ObdeNo.NewSkyNode target is almost entirely self-containing, in that we'll know for sure
	/// if the node exists at all based on what the directory says about how many nodes there 
	/// are after it in the tree. :) 
	/// </summary>
	public class PhonebookDir : PhonebookNode
	{
		/// <summary>
		/// Index has no uniqueness check; lookups return the first directory with a matching index.
		/// </summary>
		private int index;
		private NodeType type;
		private string name;
		private long timestamp;
		private int version;
		private int revision;
		/// <summary>
		/// Content is created once in the constructor and exposed without a setter. Adding through
		/// the list itself bypasses the type checks in addNode.
		/// </summary>
		private List<PhonebookNode> content;

		/// <summary>
		/// Unique identifier for finding individual PhonebookDir instances within a NewSkyNodePhonebook. 
		/// </summary>
		/// <value>Int representing the directory object.</value>
		public int Index
		{
			get { return index;  }
			set { index = value; }
		}

		/// <summary>
		/// The type property for the directory object. Indicates whether 
		/// entries nested in this object are Directories, PhonebookEntries, or
		/// a mix of both.
		/// </summary>
		public override NodeType Type
		{
			get { return type; }
		}

		/// <summary>
		/// ASCII representation of the directory's name.
		/// </summary>
		/// <value>String, maximum length 25.</value>
		public string Name
		{
			get { return name;      }
			set { name = value;  }
		}

		/// <summary>
		/// Estimation of the time, in Unix time, of the last time
		/// this directory was updated.
		/// 
		/// Currently not in use.
		/// </summary>
		/// <value>Long, representing the time in seconds since 
		/// midnight January 1, 1970, Coordinated Universal Time (UTC).</value>
		public long Timestamp
		{
			get { return timestamp;      }
			set { timestamp = value; }
		}

		// Currently not in use
		public int Version
		{
			get { return version;      }
			set { version = value; }
		}

		// Currently not in use
		public int Revision
		{
			get { return revision;      }
			set { revision = value; }
		}

		/// <summary>
		/// The content of this directory object. Can be a list of PhonebookEntry  
		/// objects or PhonebookDir objects.
		/// </summary>
		/// <value>A List of PhonebookNode objects.</value>
		public List<PhonebookNode> Content
		{
			get { return content;      }
		}
			
		/// <summary>
		/// Primary constructor for PhonebookDir objects.
		/// </summary>
		/// <param name="index">Random integer acting as a unique identifier for this directory.</param>
		/// <param name="name">ASCII representation of a name for this object.</param>
		/// <param name="type">Signals whether the nested content in this object is a list of directories or list of phonebook entries.</param>
		/// <param name="timestamp">Estimation of the time this directory was last updated.</param>
		/// <param name="version">Internal software version number associated with the directory, unused as of now.</param>
		/// <param name="revision">Internal software revision number associated with the directory, unused as of now.</param>
		public PhonebookDir(int index, string name, NodeType type, long timestamp, int version, int revision)
		{
			this.index = index;
			this.name = name;
			this.type = type;
			this.timestamp = timestamp;
			this.version = version;
			this.revision = revision;
			this.content = new List<PhonebookNode>();
		}

		/// <summary>
		/// Alternative constructor for PhonebookDir objects, with unused parameters automatically
		/// initialized.
		/// </summary>
		/// <param name="index">Random integer acting as a unique identifier for this directory.</param>
		/// <param name="name">ASCII representation of a name for this object.</param>
		/// <param name="type">Signals whether the nested content in this object is a list of directories or list of phonebook entries.</param>
		public PhonebookDir(int index, string name, NodeType type) : this(index, name, type, 0, 0, 0)
		{
		}

		/// <summary>
		/// API for adding nodes (entries or directories) to the content List of the object.
		/// </summary>
		/// <param name="node">Node to be added to the object.</param>
		public void addNode(PhonebookNode node)
		{
			// Check that we don't have entries or directories mixed together
			if (this.Type == NodeType.ContainsEntries && node is PhonebookDir)
			{
				throw new InvalidOperationException("Bottom-level phonebook dir must only contain Entries.");
			}
			if (this.Type == NodeType.ContainsDirectories && node is PhonebookEntry)
			{
				throw new InvalidOperationException("Non bottom-level phonebook dir must only contain Directories.");
			}

			content.Add(node);
		}
    }
}
