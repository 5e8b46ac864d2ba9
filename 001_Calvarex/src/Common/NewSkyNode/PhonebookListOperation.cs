/*
 * Builds a NewSkyNodePhonebook by a depth-first walk of the unit's phonebook tree, printing an
 * indented listing to the console as it goes. Each node costs one directory-info conversation,
 * then one entry conversation per element. Elements of a type 1 node name child nodes to recurse
 * into, while elements of a type 2 node are leaf entries. A failed or inconsistent reply ends only
 * the node being read.
 */
using System;
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.LFA;

namespace Calvarex.Common.NewSkyNode
{
    /// <summary>
    /// Get phonebook entries beginning with the directory indicated.
    /// </summary>
    public class PhonebookListOperation : Operation
    {
        // shift distance per nest
        const byte nestMult = 4;

        /// <summary>
        /// The node the walk starts from; NewSkyNodeConnectionManager passes 0, the index of the
        /// phonebook's built-in root.
        /// </summary>
        private ushort Identifier { get; set; }

        /// <summary>
        /// The tree read by the listing.
        /// </summary>
        public NewSkyNodePhonebook Phonebook { get; } = new NewSkyNodePhonebook();
        /// <summary>
        /// A running count that numbers leaf entries 0, 1, 2 ... in the order they are visited
        /// across the whole tree.
        /// </summary>
        private int entryCount;
            
        /// <summary>
        /// Default Constructor required for LFA and MessageConversation
        /// </summary>
        public PhonebookListOperation() 
        {}

        /// <summary>
        /// Alternate Constructor
        /// </summary>
        public PhonebookListOperation(ushort identifier,
                                      Operation.OperationCompletedCallback callback)
            : base(callback)
        {
            Identifier = identifier;
        }

        /// <summary>
        /// Reads the node with this Identifier, which hides the property of the same name, and
        /// attaches it under parent when it has a name; nest is the indentation in spaces, 4 more
        /// per level.
        /// </summary>
        protected void PhonebookListNest(ushort Identifier, byte nest, ushort parent = 0, string name = null) {
            RequestPhonebookDirectoryInfoConversation messageDir =
                new RequestPhonebookDirectoryInfoConversation(Identifier);
            if (! messageDir.Run(connection)) {
                Console.WriteLine(String.Format("RequestPhonebookDirectoryInfoConversation failed on {0}", Identifier));
                return;
                }

            PhonebookDirInfo info = messageDir.DirInfo;
            // The directory is added before its children are read because AddDirectory and
            // AddEntry find the parent by index; the starting node has no name, so its children go
            // under the directory that already has its index.
            if (name != null && (info.NodeType == 1 || info.NodeType == 2))
                Phonebook.AddDirectory(parent, new PhonebookDir(Identifier, name, info.NodeType == 1 ? PhonebookNode.NodeType.ContainsDirectories : PhonebookNode.NodeType.ContainsEntries));
            switch (info.NodeType) {
                // In a type 1 node each element's Identifier is a child node, so a zero there is
                // rejected and a non-zero one is walked recursively.
                case 01:
                    // directory
                    // loop for each entry
                    for (byte entryIndex = 0; entryIndex < info.NumElements; entryIndex++) {
                        RequestPhonebookEntryConversation messageEntry =
                            new RequestPhonebookEntryConversation(Identifier, entryIndex);
                        if (! messageEntry.Run(connection)) {
                            Console.WriteLine($"RequestPhonebookEntryConversation failed on {Identifier}, index {entryIndex}");
                            return;
                            }
                        var entry = messageEntry.Entry;
                        // It must be a not-yet-seen PB id
                        if (entry.Identifier == 0) {
                            Console.WriteLine(String.Format("unexpected entry identifier {0}", Identifier));
                            return;
                           }
                        // n spaces of indentation
                        Console.WriteLine(new String(' ', nest) + "Subdir: |" + entry.Name + "|");
                        // A failure inside the child returns only from that call, and the loop
                        // goes on to the next sibling.
                        PhonebookListNest(entry.Identifier, (byte) (nest + nestMult), Identifier, entry.Name);
                        }
                    break;
                // In a type 2 node the elements are leaf entries and must carry identifier 0. For
                // example, two such nodes with 3 and 2 entries yield entries numbered 0-2 and 3-4.
                case 02:
                    // entry
                    // loop for each entry
                    for (byte entryIndex = 0; entryIndex < info.NumElements; entryIndex++) {
                        RequestPhonebookEntryConversation messageEntry =
                            new RequestPhonebookEntryConversation(Identifier, entryIndex);
                        if (! messageEntry.Run(connection)) {
                            Console.WriteLine($"RequestPhonebookEntryConversation failed on {Identifier}, index {entryIndex}");
                            return;
                            }
                        var entry = messageEntry.Entry;
                        // It must have PB id 0
                        if (entry.Identifier != 0) {
                            Console.WriteLine(String.Format("unexpected entry identifier {0}", Identifier));
                            return;
                           }
                        // n spaces of indentation
                        Console.WriteLine(new String(' ', nest) + "Entry: |" + entry.Name + "|, Number: |" + entry.Number + "|, Priority: |" + entry.Priority.ToString() + "|, Airport: |" + entry.AirportCode + "|");
                        Phonebook.AddEntry(Identifier, new PhonebookEntry(entryCount++, entry.Name, entry.Number, true));
                        }
                    break;
                default:
                    Console.WriteLine(String.Format("Invalid node type on {0}: {1}", Identifier, info.NodeType));
                    return;
                }
            }

        protected void PhonebookList(ushort Identifier) {
            Console.WriteLine("Phonebooks:");
            PhonebookListNest(Identifier, 0);
            }

        /// <summary>
        /// The result is true even when a conversation failed partway; Phonebook then holds only
        /// what was read.
        /// </summary>
        protected override bool RunOperation()
        {
            PhonebookList(Identifier);
            return true;
        }
    }
}
