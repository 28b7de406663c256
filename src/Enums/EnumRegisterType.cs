/*
 * Numbers the register values that can be read from the device, covering sums, counts, date and
 * time, cheque, shift and serial data.
 */
namespace FelixCore.Enums
{
    public enum EnumRegisterType
    {
        RegistrationSum = 0x1,
        StornoSum = 0x2,
        TotalPaymentSum = 0x3,
        TotalPayInSum = 0x4,
        TotalPayOutSum = 0x5,
        StornoAmount = 7,
        PayInAmout = 8,
        PayOutAmount = 9,
        CashDrawerSum = 0xa,
        TotalIncomingSum = 11,
        TotalSum = 12,
        /// <summary>
        /// The numbering jumps from 12 to 0x11 (17); 6 and 13 to 16 have no member.
        /// </summary>
        CurrentDateTime = 0x11,
        CurrentTime = 0x12,
        ChequeInfo = 0x13,
        ChequeSum = 20,
        ShiftNumber = 0x15,
        SerialNumber = 0x16
    }
}
