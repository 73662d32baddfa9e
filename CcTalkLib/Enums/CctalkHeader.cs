namespace Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Enums
{
    /// <summary>
    /// Header numbers of the generic ccTalk commands (the CP6000 commands are in CP6000CctalkDevice).
    /// </summary>
    public enum CctalkHeader : byte
    {
        Ack = 0,
        Nak = 5,
        ModifyMasterInhibitStatus = 228,
        RequestSerialNumber = 242,
        RequestProductCode = 244,
        RequestEquipmentCategoryId = 245,
        RequestManufacturerId = 246,
        SimplePoll = 254
    }
}
