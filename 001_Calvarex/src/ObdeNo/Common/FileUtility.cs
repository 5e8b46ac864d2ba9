using System.IO;
namespace Calvarex.ObdeNo.Common
{
    public class FileUtility
    {
        // To append two IELFs into one. Don't foget to remove the header from subsequent ones.
        public static void Append(string targetFile, string extraFile)
        {
            using (FileStream f1 = File.Open(targetFile, FileMode.Append))
            {
                using (FileStream f2 = File.Open(extraFile, FileMode.Open))
                {
                    byte[] x = new byte[f2.Length];
                    // One Read call is assumed to fill the buffer. Files over 2 GB overflow the
                    // int cast.
                    f2.Read(x, 0, (int)f2.Length);
                    f1.Write(x, 0, (int)f2.Length);
                }
            }
        }
        
        // even though it's named "CRC" it really isn't. we don't need to be 
        // bothered with complex CRC32 crap, we're not looking for anything 
        // fancy like detecting bit errors, we just need to ensure the file 
        // won't be loaded into memory if it's still being written to.
        // Input: Filename to perform the CRC check on
        // Output: simple value representing the files CRC
        public static int SimpleCRC(string extraFile)
        {
            int retVal = 0;
            using (FileStream f2 = File.Open(extraFile, FileMode.Open))
            {
                byte[] x = new byte[f2.Length];
                f2.Read(x, 0, (int)f2.Length);

                for(int i=0; i<x.Length; i++)
                {
                    retVal += x[i];
                }
            }
            return retVal;
        }

    }
}
