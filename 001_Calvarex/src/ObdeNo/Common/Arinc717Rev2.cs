namespace Calvarex.ObdeNo.Common
{
    /// <summary>
    /// ARINC 717 records are 37 bytes long.
    /// </summary>
    public class Arinc717Rev2 : ION100Log
    {
        /// <summary>
        /// With 24 words, 22 remain between the first and last sync words.
        /// </summary>
        public int WordCount = 24; // number of 32 wide bit words (first and last one serve as sync words)

        public byte[] Data;
        public int Subframe;
        public bool NoSync;

        public Arinc717Rev2()
        {
        }
    }
}
