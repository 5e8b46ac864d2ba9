/*
 * Trims ARINC 717 records from the two ends of a log list in place, counting only records whose
 * runtime type is exactly Arinc717. Afterwards the list's 717 data starts at a message type 20
 * record and ends at a type 51 record. Records of other types are never removed. Two private
 * helpers look ahead for a given 717 message type and delete 717 records up to the next type 20.
 */
using System;
using System.Collections.Generic;

namespace Calvarex.ObdeNo.Common
{
    class Arinc717Cleaner
    {

        public void Clean(List<ION100Log> iodata)
        {
            // Null or empty lists are left untouched.
            if (iodata == null || iodata.Count < 1)
                return;

            // Removes leading 717 records until the first type 20 is reached; if there is none,
            // every Arinc717 record is removed. Decrementing index after RemoveAt stops the loop
            // from skipping the element that slides into the freed slot.
            for (int index = 0; index < iodata.Count; ++index)
            {
                if (iodata[index].GetType() != typeof(Arinc717)) continue;
                if (((Arinc717)iodata[index]).msgType == 20) break;
                else{
                    iodata.RemoveAt(index);
                    index--;
                }
            }

            // Walks backwards, removing trailing 717 records until the last type 51. Going
            // backwards means a removal never shifts unvisited elements, so no index fix-up is
            // needed.
            for (int index = iodata.Count - 1; index >= 0; --index)
            {
                if (iodata[index].GetType() != typeof(Arinc717)) continue;
                if (((Arinc717)iodata[index]).msgType == 51) break;
                else{
                    iodata.RemoveAt(index);
                }
            }
        }

        //finds if the next arinc 717 record has the proper message type
        private bool NextAr717(List<ION100Log> iodata_, int pos, int match, ref int foundAt)
        {
            // Only the first Arinc717 record at or after pos is tested. A match sets foundAt and
            // returns true; any other type returns false and leaves foundAt unchanged.
            for (int index = pos; index < iodata_.Count; ++index)
            {
                if (iodata_[index].GetType() != typeof(Arinc717)) continue;
                if (((Arinc717)iodata_[index]).msgType == match)
                {
                    foundAt = index;
                    return true;
                }
                return false;

            }
            return false;
        }


        //removes extra 717 logs up to the next start message
        private bool RemoveAr717(List<ION100Log> iodata_, int pos)
        {
            bool removed = false;
            // Deletes every Arinc717 record from pos on until it meets a type 20 after at least
            // one deletion; that start record is kept and true is returned. A type 20 at the first
            // 717 position is itself deleted, because nothing has been removed yet. Reaching the
            // end returns false.
            for (int index = pos; index < iodata_.Count; ++index)
            {
                if (iodata_[index].GetType() != typeof(Arinc717)) continue;

                Arinc717 temp = (Arinc717)iodata_[index];

                if (removed && (temp.msgType == 20))
                {
                    return true;    
                }

                iodata_.RemoveAt(index);
                removed = true;
                index--;
            }
            return false;
        }
    }
}
