// Stand-in for the phonebook of an S200 NewSkyNode unit (a device, not rebuilt here): the first
// commit's NewSkyNodeTestStream plus answers to the phonebook class (0x56) from a small tree it
// holds. Directory 0 lists directories 1 ("Operations") and 2 ("ATC"), which hold entries.
// Directory info payload: node type (1 directories, 2 entries), element count. Entry payload:
// identifier (2, high byte first; the subdirectory's for a directory, 0 for an entry), name (25),
// number (16), priority (1), airport code (5), text fields zero-padded.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.Testing
{
    public class NewSkyNodePhonebookTestStream : NewSkyNodeTestStream
    {
        public class Node
        {
            public ushort Identifier;
            public string Name, Number = "", Airport = "";
            public byte Priority;
            public List<Node> Children = new List<Node>();
        }

        public Dictionary<ushort, Node> Directories = new Dictionary<ushort, Node>();

        public NewSkyNodePhonebookTestStream()
        {
            Node operations = new Node { Identifier = 1, Name = "Operations" };
            operations.Children.Add(new Node { Name = "Dispatch", Number = "+15551230001", Priority = 3, Airport = "KDEN" });
            operations.Children.Add(new Node { Name = "Maintenance", Number = "+15551230002", Priority = 4, Airport = "KDEN" });
            Node atc = new Node { Identifier = 2, Name = "ATC" };
            atc.Children.Add(new Node { Name = "Denver Center", Number = "+15559870000", Priority = 2, Airport = "KZDV" });
            Node root = new Node { Identifier = 0, Name = "root", Children = { operations, atc } };
            foreach (Node dir in new[] { root, operations, atc })
                Directories[dir.Identifier] = dir;
        }

        protected override byte[] selectReply(byte[] command)
        {
            Node dir;
            if (command[1] != DeviceConstants.PB_COMMAND || !Directories.TryGetValue((ushort)((command[5] << 8) + command[6]), out dir))
                return base.selectReply(command);

            bool holdsDirectories = dir.Children.Any(Directories.ContainsValue);
            if (command[2] == DeviceConstants.PB_DIRECTORY_INFO_GET)
                return Reply(command, (byte)(holdsDirectories ? 1 : 2), (byte)dir.Children.Count);
            if (command[2] != DeviceConstants.PB_DIRECTORY_ENTRY_GET || command[7] >= dir.Children.Count)
                return buildNAK(command);

            Node node = dir.Children[command[7]];
            List<byte> payload = new List<byte> { (byte)(node.Identifier >> 8), (byte)node.Identifier };
            payload.AddRange(Field(node.Name, 25));
            payload.AddRange(Field(node.Number, 16));
            payload.Add(node.Priority);
            payload.AddRange(Field(node.Airport, 5));
            return Reply(command, payload.ToArray());
        }

        private static byte[] Field(string text, int length)
        {
            byte[] field = new byte[length];
            Encoding.ASCII.GetBytes(text.Substring(0, System.Math.Min(text.Length, length))).CopyTo(field, 0);
            return field;
        }

        private byte[] Reply(byte[] command, params byte[] payload)
        {
            byte[] frame = new byte[DeviceConstants.HEADER_LENGTH + payload.Length + DeviceConstants.CRC_LENGTH];
            frame[0] = DeviceConstants.ACK;
            frame[1] = command[1];
            frame[2] = command[2];
            payload.CopyTo(frame, DeviceConstants.HEADER_LENGTH);
            return AddCRC(AddLength(frame));
        }
    }
}
