/*
 * Empty is 0xFF, not 0, so an unset field reads as Sales.
 */
namespace FelixCore.Enums
{
    /// <summary>
    /// тип позиции - продажа/покупка
    /// </summary>
    public enum EnumTotalType
    {
        Empty = 0xff,
        Sales = 0,
        Purchases = 1
    }
}
