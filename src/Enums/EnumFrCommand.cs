/*
 * Names the command codes sent to the register, one per operation: status queries, modes, time,
 * printing, shifts, cheques, payments, registers and the drawer.
 */
namespace FelixCore.Enums
{
    /// <summary>
    /// Every defined code fits in one byte, from 0x3F up to 0xA5.
    /// </summary>
    public enum EnumFrCommand :int
    {
        /// <summary>
        /// Because Unknown is 0, a command field left at its default reads as Unknown.
        /// </summary>
        Unknown = 0,
        GetStatusPtk = 0x3f,
        GetStatusCodePtk = 0x45,
        ModeEnter = 0x56,
        ModeExit = 0x52,
        SetTime = 0x4B,
        SetDate = 0x64,
        PrintAccountNumber = 0x5F,        
        PrintText = 0x5E,
        PrintNameOfGood = 0x4C,
        XReport = 0x67,
        OpenShift = 0x9A,
        CloseShift = 0x5A,
        PayIn = 0x49,
        PayOut = 0x4F,
        OpenCheque = 0x92,
        CloseCheque = 0x4A,
        CancelCheque = 0x59,
        RegisterGoodInCheque = 0x48,
        ReturnGoodFromCheque = 0x57,
        AddPaymentInCheque = 0x99,
        GetSumInCashDrawer = 0x4D,
        OpenCashDrawer = 0x80,
        GetRegister = 0x91,
        GetLastXReportSum = 0x58,
        PrintHeaderOfCheque = 0x6C,
        PrintFooterOfCheque = 0x73,
        Discount = 0x43,
        Demo = 0x82,
        GetDeviceType = 0xA5
    }
}
