/*
 * Says whether a discount value is a percentage or a fixed sum.
 */
namespace FelixCore.Enums
{
    public enum EnumTypeDiscount
    {
        Percentage = 0,
        Sum = 1
    }
}
