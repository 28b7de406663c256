/*
 * Picks the X-report variant by code; 4 has no member.
 */
namespace FelixCore.Enums
{
    public enum EnumReportType :int
    {
        XReport = 0x1,
        XReportBySection = 0x2,
        XReportByCashier = 0x3,
        XReportPerHours = 0x5
    }
}
