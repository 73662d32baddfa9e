namespace Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib
{
    /// <summary>
    /// Fills in and checks the last byte of a whole ccTalk frame.
    /// </summary>
    public interface ICctalkChecksum
    {
        void CalcAndApply(byte[] frame);

        bool Check(byte[] frame);
    }

    /// <summary>
    /// The simple 8-bit checksum: the last byte is chosen so that all bytes of the frame add up
    /// to 0 modulo 256.
    /// </summary>
    public class CctalkChecksum : ICctalkChecksum
    {
        public static readonly CctalkChecksum Instance = new CctalkChecksum();

        public void CalcAndApply(byte[] frame)
        {
            frame[frame.Length - 1] = (byte)(256 - Sum(frame, frame.Length - 1));
        }

        public bool Check(byte[] frame)
        {
            return frame.Length > 0 && Sum(frame, frame.Length) == 0;
        }

        private static byte Sum(byte[] frame, int count)
        {
            int sum = 0;
            for (int i = 0; i < count; i++)
                sum += frame[i];
            return (byte)sum;
        }
    }
}
