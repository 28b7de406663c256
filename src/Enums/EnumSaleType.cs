/*
 * Empty is 0, so an unset field reads as neither sale nor return.
 */
namespace FelixCore.Enums
{
    /// <summary>
    /// тип позиции - продажа/возврат
    /// </summary>
    public enum EnumSaleType
    {
        Empty = 0,
        Sale = 1,
        SaleReturn = 2
    }
}
