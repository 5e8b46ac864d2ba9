using System;
using System.Collections.Generic;
using Calvarex.Common.Utilities;
using System.Linq;

using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.NewSkyNode
{
	/// <summary>
	/// Representation of an ObdeNo.NewSkyNode device's phonebook. 
	/// Note that this is different from the file structure that we were 
	/// previously working with, in that instead of storing information at the most granular
	/// level (Entries), this class allows the storage of NewSkyNode's phonebook structure as is.
	/// (Directories are nodes, Entries are leaves.)
	/// 
	/// Also note that each node is assigned a random int, used for searches later on.
	/// </summary>
    public class NewSkyNodePhonebook
	{
		/// <summary>
		/// The root has index 0 and holds directories, so AddDirectory(0, ...) attaches directories
		/// at the top level.
		/// </summary>
		private PhonebookDir phonebook;

		/// <summary>
		/// Default constructor.
		/// </summary>
		public NewSkyNodePhonebook()
		{
			// Root node of the phonebook.
			phonebook = new PhonebookDir(0, "root", PhonebookNode.NodeType.ContainsDirectories);
		}

		/// <summary>
		/// API for adding a directory to the phonebook.
		/// </summary>
		/// <param name="parent">Index of desired parent directory.</param>
		/// <param name="dir">Directory to be added to the phonebook.</param>
		public void AddDirectory(int parent, PhonebookDir dir)
		{
			// Throws NullReferenceException when no directory has that index, because the result
			// is not checked.
			PhonebookDir parentDir = FindDirectoryByIndex(parent);
			if (parentDir.Type != PhonebookNode.NodeType.ContainsDirectories)
			{
				throw new InvalidOperationException("Can't add directory to directory containing entries.");
			}

			parentDir.addNode(dir);
		}

		/// <summary>
		/// API for adding an entry to the phonebook.
		/// </summary>
		/// <param name="parent">Index of desired parent directory.</param>
		/// <param name="entry">Entry to be added to the phonebook.</param>
		public void AddEntry(int parent, PhonebookEntry entry)
		{
			// An unknown parent index fails here the same way, with NullReferenceException.
			PhonebookDir parentDir = FindDirectoryByIndex(parent);
			if (parentDir.Type != PhonebookNode.NodeType.ContainsEntries)
			{
				throw new InvalidOperationException("Can't add entry to directory containing directories.");
			}

			parentDir.addNode(entry);
		}

		/// <summary>
		/// API for finding a directory by its index. Simpler interface that calls
		/// the recursive method.
		/// </summary>
		/// <param name="index">Index of desired directory.</param>
		/// <returns>The first found directory by the given index, or null if no directory was found.</returns>
		public PhonebookDir FindDirectoryByIndex(int index)
		{
			// The search is depth-first and returns the first match, so duplicate indices hide the
			// later directories.
			return FindDirectoryByIndex(index, phonebook);
		}

		/// <summary>
		/// Recursive method for finding a directy by its index. 
		/// </summary>
		/// <param name="index">Index of desired directory.</param>
		/// <param name="currentDir">Directory currently being examined.</param>
		/// <returns>The first found directory by the given index, or null if no directory was found.</returns>
		public PhonebookDir FindDirectoryByIndex(int index, PhonebookDir currentDir)
		{
			// This is the directory
			if (index == currentDir.Index)
			{
				return currentDir;
			}

			// We've hit the leaf nodes
			if (currentDir.Type == PhonebookNode.NodeType.ContainsEntries)
			{
				return null;
			}

			// Not a match, and there are nodes to go deeper
			foreach (PhonebookDir dir in currentDir.Content)
			{
				PhonebookDir foundDir = FindDirectoryByIndex(index, dir);

				// Found directory in this branch
				if (foundDir != null)
				{
					return foundDir;
				}
			}

			// No matches
			return null;
		}

		/// <summary>
		/// API for finding an entry by its index. Simpler interface that calls
		/// the recursive method.
		/// </summary>
		/// <param name="index">Index of desired entry.</param>
		/// <returns>The first found entry by the given index, or null if no entry was found.</returns>
		public PhonebookEntry FindEntryByIndex(int index)
		{
			return FindEntryByIndex(index, phonebook);
		}

		/// <summary>
		/// Recursive method for finding a entry by its index. 
		/// </summary>
		/// <param name="index">Index of desired entry.</param>
		/// <param name="currentDir">Directory currently being examined.</param>
		/// <returns>The first found entry by the given index, or null if no entry was found.</returns>
		public PhonebookEntry FindEntryByIndex(int index, PhonebookDir currentDir)
		{
			// We've hit the leaf nodes, look for our match!
			if (currentDir.Type == PhonebookNode.NodeType.ContainsEntries)
			{
				foreach (PhonebookEntry entry in currentDir.Content)
				{
					if (entry.Index == index)
					{
						return entry;
					}
				}
			}
			else
			{
				// Not a match, and there are nodes to go deeper
				foreach (PhonebookDir dir in currentDir.Content)
				{
					PhonebookEntry foundEntry = FindEntryByIndex(index, dir);

					// Found directory in this branch
					if (foundEntry != null)
					{
						return foundEntry;
					}
				}
			}

			// No matches
			return null;
		}

        /// <summary>
        /// Return a list of all the entries held within this NSN's phonebook.
        /// </summary>
        /// <returns>List of PhonebookEntry objects within the phonebook.</returns>
        public List<PhonebookEntry> EntriesAsList()
        {
            return entriesAsList(phonebook);
        }

		/// <summary>
		/// Recursively traverse the representation of the phonebook, and return a list of 
		/// all the entries at the end.
		/// </summary>
		/// <param name="currentDir">The phonebook directory currently being examined.</param>
		/// <returns>A list of all the entries in this phonebook.</returns>
        private List<PhonebookEntry> entriesAsList(PhonebookDir currentDir)
        {
			List<PhonebookEntry> entries = new List<PhonebookEntry>();

			// We've hit the leaf nodes, add them all to the list.
			if (currentDir.Type == PhonebookNode.NodeType.ContainsEntries)
			{
				foreach(PhonebookNode child in currentDir.Content)
				{
				   if (child is PhonebookEntry)
				   {
					   entries.Add(child as PhonebookEntry);
				   }
				   else
				   {
					   Logger.Error("Phonebook Structure is corrupted.");
					   throw new FormatException("Phonebook Structure is corrupted.");
				   }
				}
			}
			else
			{
				// Recurse through the phonebook structure, searching for leaf nodes.
				foreach(PhonebookNode child in currentDir.Content)
				{
				   if (child is PhonebookDir)
				   {
					   entries.AddRange(entriesAsList(child as PhonebookDir));
				   }
				   else
				   {
					   Logger.Error("Phonebook Structure is corrupted.");
					   throw new FormatException("Phonebook Structure is corrupted.");
				   }
				}
			}

			return entries;
        }
    }
}
