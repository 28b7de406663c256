/*
 * Chooses between a discount and a surcharge; 0 is discount and 1 is surcharge.
 */
namespace FelixCore.Enums
{
    public enum EnumPath
    {
        Discount = 0,
        Surcharge = 1
    }
}
