/*
 * Holds timeout values for device operations as public static fields that are not readonly, so any
 * code can change them at run time.
 */
namespace Mint.Hardware.CashRecycler.CpiBNR.BNRMainModule
{
    public static class BnrOperationsTimeouts
    {
        public static int CashInEnd = 10000;
        public static int CashInStart = 10000;
        public static int CashInRollback = 60000;
        public static int Cancel = 3000;
    }
}
