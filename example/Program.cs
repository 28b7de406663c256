/*
 * The README's example: sells one item for cash on the register at the port given as the argument
 * (the host end of the socat pair), reads the drawer sum back, and prints the exchange and each
 * step's outcome.
 */
using System;
using FelixCore;
using FelixCore.Enums;

namespace Example
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            FrCore.DataSendEvent += (message, command) => Console.WriteLine($"-> {command}: {message}");
            FrCore.DataReceiveEvent += (message, command) => Console.WriteLine($"<- {command}: {message}");
            FrCore.StrPort = args[0];
            FrCore.Password = "0000";
            if (!FrCore.OpenPort())
            {
                Console.WriteLine(Globals.ErrorText);
                return;
            }
            FrCore.ModeEnter(1);
            Console.WriteLine(Globals.ErrorText);
            FrCore.OpenCheque(EnumSaleType.Sale);
            Console.WriteLine(Globals.ErrorText);
            FrCore.AddOrRefundInCheque(15000, 1000);
            Console.WriteLine(Globals.ErrorText);
            FrCore.CloseCheque(EnumPaymentType.Cash, 15000);
            Console.WriteLine(Globals.ErrorText);
            FrCore.GetSumInCashDrawer();
            Console.WriteLine(Globals.ErrorText);
            Console.WriteLine($"Sum in the cash drawer: {BitConverter.ToString(Globals.TempBuf, 3, 5).Replace("-", "")}");
            FrCore.ClosePort();
        }
    }
}
