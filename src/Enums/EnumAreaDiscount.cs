/*
 * Tells whether a discount covers the whole cheque or one position.
 */
namespace FelixCore.Enums
{
    public enum EnumAreaDiscount
    {
        ByCheque,//Скидка на операцию
        ByPosition//Скидка на продажу
    }
}
