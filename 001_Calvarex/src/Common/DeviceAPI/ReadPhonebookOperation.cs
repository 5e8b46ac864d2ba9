using System;
using System.Collections.Generic;
using System.Linq;
using Calvarex.Common.SkyNode;

namespace Calvarex.Common.DeviceAPI
{
    /// <summary>
    /// Reads phonebook slots, numbered 0 to 19, and is supported only on SkyNode devices.
    /// </summary>
    public class ReadPhonebookOperation : Operation
    {
        #region Private Members
        private List<int> slotsToRead;
        private List<PhonebookEntry> entriesRead;
        #endregion

        #region Properties
        public List<PhonebookEntry> EntriesRead
        {
            get { return entriesRead; }
        }
        #endregion


        #region Public Methods
        /// <summary>
        /// Create a new ReadPhonebookOperation.  This constructor will construct an operation to read all
        /// 20 phonebook slots.
        /// </summary>
        /// <param name="callback">The method to call when the operation is completed.</param>
        public ReadPhonebookOperation(OperationCompletedCallback callback) : base(callback)
        {
            // Slots 0 through 19, matching the range checked in the single-slot constructor.
            this.slotsToRead = Enumerable.Range(0, DeviceConstants.PHONEBOOK_SIZE).ToList();
        }

        /// <summary>
        /// Create a new ReadPhonebookOperation. This constructor will construct an operation to read all 20 phonebook slots.
        /// </summary>
        public ReadPhonebookOperation() : this(null)
        {
        }

        /// <summary>
        /// Create a new ReadPhonebookOperation. This constructor will construct an operation to read a single phonebook slot.
        /// </summary>
        /// <param name="slot">The slot number to read.</param>
        public ReadPhonebookOperation(int slot) : this(slot, null) 
        { }

        /// <summary>
        /// Create a new ReadPhonebookOperation. This constructor will construct an operation to read a single phonebook slot.
        /// </summary>
        /// <param name="slot">The slot number to read.</param>
        /// <param name="callback">The method to call when the operation is completed.</param>
        public ReadPhonebookOperation(int slot, OperationCompletedCallback callback) : base(callback)
        {
            // Rejects a bad slot at construction rather than when the conversation runs.
            if (slot < 0 || slot >= DeviceConstants.PHONEBOOK_SIZE)
            {
                throw new ArgumentException("SkyNode has 20 phonebook slots");
            }
            this.slotsToRead = new List<int>();
            this.slotsToRead.Add(slot);
        }

        #region Operation Methods
        protected override bool RunOperation()
        {
            // The device type is checked only at run time, so a valid slot can still fail here on
            // the wrong device.
            if(connection.DeviceType == DeviceConstants.DeviceType.SkyNode)
            {
                var readConversation = new ReadPhonebookConversation(this.slotsToRead);
                var result = readConversation.Run(this.connection);
                // Taken even when result is false, so EntriesRead may hold only part of the slots;
                // it stays null if Run is never called.
                this.entriesRead = readConversation.EntriesRead;
                return result;
            }
            else if (connection.DeviceType == DeviceConstants.DeviceType.NewSkyNode)
            {
                // These exceptions pass through Operation.Run, which records them, fires the
                // callback and rethrows.
                throw new NotImplementedException("New SkyNode phonebook system is as yet unknown.");
            }
            else
            {
                throw new NotSupportedException("Only SkyNodes have phonebooks.");
            }

        }
    #endregion
        #endregion
    }
}
