/*
 * Payment kinds; Empty is 0, so an unset field reads Empty.
 */
namespace FelixCore.Enums
{
    public enum EnumPaymentType
    {
        Empty,
        Cash,
        Credit,
        Tara,
        Card
    }
}
