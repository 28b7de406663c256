/*
 * Runs FrCore end to end over socat pseudo-terminal pairs. Each Line starts socat, waits for both
 * link files and, unless told not to, runs FiscalRegister.exe on the register end, while FrCore
 * opens the host end. PortTests cover a port that won't open, a register that never answers and
 * replies that stop short; for the short replies the test plays the register by hand through
 * SerialPortStream. RegisterTests build a fresh Line per test, record every exchange event, and
 * check FrCore's status text and the sums the register computes from what it received. FrCore and
 * Globals are static, so each test sets the port settings it relies on before opening.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FelixCore.Enums;
using RJCP.IO.Ports;
using Xunit;

// FrCore's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FelixCore.Tests
{
    /// <summary>
    /// A socat pseudo-terminal pair of the test's own, with the register stand-in on one end
    /// unless told otherwise; the host end is for FrCore.
    /// </summary>
    public sealed class Line : IDisposable
    {
        /// <summary>
        /// Each Line gets a fresh folder under the temp path, so link names never clash between
        /// tests and Dispose removes both links in one call.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly Process _socat;
        private readonly Process _register;

        public string HostEnd => Path.Combine(_folder, "host");
        public string RegisterEnd => Path.Combine(_folder, "register");

        public Line(bool withRegister = true)
        {
            Directory.CreateDirectory(_folder);
            _socat = Start("socat", $"pty,raw,echo=0,link={RegisterEnd} pty,raw,echo=0,link={HostEnd}");
            // socat makes the links after it starts, so this checks up to 50 times, 100 ms apart,
            // which is about five seconds. The constructor goes on whether or not the links
            // appeared.
            for (var i = 0; i < 50 && !(File.Exists(RegisterEnd) && File.Exists(HostEnd)); i++)
            {
                Thread.Sleep(100);
            }
            if (withRegister)
            {
                // The register's Main reads its end of the pair from args[0].
                _register = Start("mono", $"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FiscalRegister.exe")} {RegisterEnd}");
            }
        }

        private static Process Start(string program, string arguments)
        {
            // Redirecting standard output keeps the register's per-command lines out of the test
            // runner's console.
            return Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
        }

        public void Dispose()
        {
            // FrCore lets go of the host end before socat is killed. The register is killed only
            // when this Line started one.
            FrCore.ClosePort();
            _register?.Kill();
            _socat.Kill();
            _socat.WaitForExit();
            Directory.Delete(_folder, true);
        }
    }

    public class PortTests
    {
        [Fact]
        public void OpenPortFailsWithCode50OnNonNumericBaudOrMissingPort()
        {
            // The port and baud are static, so they are saved here and restored in finally, even
            // when an assertion fails.
            var (port, baud) = (FrCore.StrPort, FrCore.StrBaud);
            try
            {
                // The first case has a device that exists and a baud with a letter in it; the
                // second has a path that doesn't exist.
                foreach (var (badPort, badBaud) in new[] { ("/dev/null", "115200b"), ("/nonexistent/port", "115200") })
                {
                    FrCore.StrPort = badPort;
                    FrCore.StrBaud = badBaud;
                    // Zeroing the code first shows that the 50 comes from this OpenPort call and
                    // not from an earlier test.
                    Globals.ErrorCode = 0;
                    Assert.False(FrCore.OpenPort());
                    Assert.Equal(50, Globals.ErrorCode);
                    Assert.Equal("50 - Ошибка открытия порта.", Globals.ErrorText);
                }
            }
            finally
            {
                (FrCore.StrPort, FrCore.StrBaud) = (port, baud);
            }
        }

        [Fact]
        public void RegisterThatDoesNotAnswerGivesCode52()
        {
            // Nothing runs on the register end, so the status request gets no answer at all.
            using (var line = new Line(withRegister: false))
            {
                FrCore.StrPort = line.HostEnd;
                Assert.True(FrCore.OpenPort());
                FrCore.GetStatusPtk();
                Assert.Equal(52, Globals.ErrorCode);
                Assert.Equal("52 - Нет связи.", Globals.ErrorText);
            }
        }

        /// <summary>
        /// Each case is a reply cut short. An empty reply gives code 53 and no further byte from
        /// the host. The others start a frame and stop: after STX, after 'U', after ETX with no
        /// checksum, or on a DLE that escapes nothing. Each of these gives code 54 and a NAK from
        /// the host.
        /// </summary>
        [Fact]
        public async Task ACutShortReplyIsRefused()
        {
            // The reply, the code it gives and what the host answers it with (0x15 NAK, 0 nothing).
            foreach (var (reply, code, answer) in new[] { (new byte[0], 53, 0), (new byte[] { 2 }, 54, 0x15), (new byte[] { 2, 0x55 }, 54, 0x15), (new byte[] { 2, 0x55, 0, 3 }, 54, 0x15), (new byte[] { 2, 0x55, 0, 0x10 }, 54, 0x15) })
            {
                // Each case gets its own Line, so bytes left over from one case can't reach the
                // next.
                using (var line = new Line(withRegister: false))
                {
                    // With a five-second timeout, Answer returns 0 once the host stops sending.
                    var register = new SerialPortStream { PortName = line.RegisterEnd, ReadTimeout = 5000 };
                    register.Open();
                    // The fake register runs on another task so that it can answer while
                    // GetStatusCodePtk runs on this thread.
                    var device = Task.Run(() => Answer(register, reply));
                    FrCore.StrPort = line.HostEnd;
                    FrCore.StrBaud = "115200";
                    Assert.True(FrCore.OpenPort());
                    FrCore.GetStatusCodePtk();
                    Assert.Equal(code, Globals.ErrorCode);
                    Assert.Equal(answer, await device);
                    register.Close();
                }
            }
        }

        /// <summary>
        /// Plays the register up to its reply, then gives the host's next byte, or 0 if none came.
        /// </summary>
        private static int Answer(SerialPortStream register, byte[] reply)
        {
            // One Read takes whatever has arrived and only buffer[0] is looked at. A whole command
            // frame that arrives at once is therefore answered by its STX, with ACK.
            var buffer = new byte[260];
            while (register.Read(buffer, 0, buffer.Length) > 0)
            {
                // ENQ and STX get ACK, and the host's EOT gets the register's own ENQ. The host's
                // ACK to that ENQ gets the reply. Any other byte, such as NAK, ends the play and
                // is returned.
                switch (buffer[0])
                {
                    case 0x05:
                    case 0x02:
                        register.Write(new byte[] { 0x06 }, 0, 1);
                        break;
                    case 0x04:
                        register.Write(new byte[] { 0x05 }, 0, 1);
                        break;
                    case 0x06:
                        register.Write(reply, 0, reply.Length);
                        break;
                    default:
                        return buffer[0];
                }
            }
            return 0;
        }
    }

    public class RegisterTests : IDisposable
    {
        /// <summary>
        /// AssertDone compares the whole text, leading space included.
        /// </summary>
        private const string Done = " 00 - Ошибок нет. Команда выполнена.";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts a fresh register with an
        /// empty drawer, mode 0 and no cheque.
        /// </summary>
        private readonly Line _line = new Line();
        /// <summary>
        /// What the exchange events carried during the test, as "sent|received command message".
        /// </summary>
        private readonly List<string> _seen = new List<string>();

        public RegisterTests()
        {
            // FrCore's events are static, so the handlers are added here and removed in Dispose.
            // Otherwise they would keep filling the lists of finished tests.
            FrCore.DataSendEvent += OnSend;
            FrCore.DataReceiveEvent += OnReceive;
            FrCore.StrPort = _line.HostEnd;
            FrCore.StrBaud = "115200";
            FrCore.Password = "30";
            Assert.True(FrCore.OpenPort());
        }

        public void Dispose()
        {
            FrCore.DataSendEvent -= OnSend;
            FrCore.DataReceiveEvent -= OnReceive;
            _line.Dispose();
        }

        private void OnSend(string message, string command)
        {
            _seen.Add($"sent {command} {message}");
        }

        private void OnReceive(string message, string command)
        {
            _seen.Add($"received {command} {message}");
        }

        private List<string> Sent()
        {
            // Sent keeps only the command bytes, leaving out the replies.
            return _seen.FindAll(line => line.StartsWith("sent "));
        }

        /// <summary>
        /// The ten-digit BCD number that follows 'U' and the status in the last reply.
        /// </summary>
        private static long Number()
        {
            // Index 3 skips STX, 'U' and the status. For example, the bytes 00 00 00 14 00 read as
            // "0000001400", which is 1400.
            return long.Parse(BitConverter.ToString(Globals.TempBuf, 3, 5).Replace("-", ""));
        }

        private static void AssertDone()
        {
            Assert.Equal(Done, Globals.ErrorText);
            Assert.False(Globals.IsError);
        }

        [Fact]
        public void ConnectsAndClearsTheLine()
        {
            // ClearCommBuf is an instance method, hence new FrCore(). Closing and reopening
            // afterwards shows that the port works again.
            new FrCore().ClearCommBuf();
            FrCore.GetStatusCodePtk();
            AssertDone();
            Assert.True(FrCore.ClosePort());
            Assert.True(FrCore.OpenPort());
            FrCore.GetStatusCodePtk();
            AssertDone();
        }

        [Fact]
        public void EntersAndLeavesAMode()
        {
            FrCore.ModeEnter(2);
            AssertDone();
            FrCore.GetStatusCodePtk();
            // The first byte after 'U' and the status is the mode the register stored. ModeExit
            // sets it back to 0.
            Assert.Equal(2, Globals.TempBuf[3]);
            FrCore.ModeExit();
            AssertDone();
            FrCore.GetStatusCodePtk();
            Assert.Equal(0, Globals.TempBuf[3]);
        }

        [Fact]
        public void SetsDateAfterConfirmationAndTime()
        {
            // The register refuses a new date once with 0x16 and keeps it pending. The same date
            // sent again is set, so again is raised after the first call and cleared after the
            // second.
            Assert.True(FrCore.ProgDateFR("18.12.2026 10:20:30"));
            Assert.True(Globals.again);
            Assert.Equal(0x16, Globals.ErrorCode);
            Assert.True(FrCore.ProgDateFR("18.12.2026 10:20:30"));
            Assert.False(Globals.again);
            AssertDone();
            Assert.True(FrCore.ProgTimeFR("18.12.2026 10:20:30"));
            AssertDone();
            FrCore.GetStatusPtk();
            // From index 2, after 'D', come DD MM YY and then HH MM SS in BCD.
            Assert.Equal("18-12-26-10-20-30", BitConverter.ToString(Globals.TempBuf, 2, 6));
        }

        [Fact]
        public void SellsWithDiscountAndCashPayments()
        {
            FrCore.OpenCheque(EnumSaleType.Sale);
            AssertDone();
            FrCore.AddOrRefundInCheque(1500, 1000, 2);
            AssertDone();
            FrCore.AddDiscount(EnumAreaDiscount.ByCheque, EnumTypeDiscount.Sum, EnumPath.Discount, 100);
            AssertDone();
            FrCore.AddPaymentInCheque(EnumPaymentType.Cash, 1000);
            AssertDone();
            // The drawer counts only the cash steps: 1000 from the payment plus 400 at closing
            // gives 1400.
            FrCore.CloseCheque(EnumPaymentType.Cash, 400);
            AssertDone();
            FrCore.GetSumInCashDrawer();
            Assert.Equal(1400, Number());
        }

        [Fact]
        public void RefundsAndCancels()
        {
            // The 5000 paid in gives the refund cash to take. In a return cheque the register
            // subtracts, so 5000 − 1500 = 3500. Without that cash, the refund would be refused
            // with 0x98.
            FrCore.PayInOut(5000);
            FrCore.OpenCheque(EnumSaleType.SaleReturn);
            AssertDone();
            FrCore.AddOrRefundInCheque(1500, 1000, isRefund: true);
            AssertDone();
            FrCore.CloseCheque(EnumPaymentType.Cash, 1500);
            AssertDone();
            FrCore.GetSumInCashDrawer();
            Assert.Equal(3500, Number());
            // A second open succeeding shows that cancel closed the cheque; an open on an already
            // open cheque gets 0x9B.
            FrCore.OpenCheque(EnumSaleType.Sale);
            FrCore.CancelCheque();
            AssertDone();
            FrCore.OpenCheque(EnumSaleType.Sale);
            AssertDone();
        }

        [Fact]
        public void OpensAndClosesAShift()
        {
            Assert.True(FrCore.OpenShift("Смена номер один"));
            FrCore.CloseShift();
            AssertDone();
            FrCore.GetRegister(EnumRegisterType.ShiftNumber);
            // The register counts one shift for each close.
            Assert.Equal(1, Number());
        }

        [Fact]
        public void PrintsAnXReport()
        {
            FrCore.PayInOut(2500);
            Assert.True(FrCore.PrintXReport(EnumReportType.XReportBySection));
            FrCore.GetLastXReportSum();
            // The X report stores the drawer sum at that moment, which here is the 2500 paid in.
            Assert.Equal(2500, Number());
        }

        [Fact]
        public void PaysInAndOutAndOpensTheDrawer()
        {
            FrCore.PayInOut(5000);
            AssertDone();
            FrCore.PayInOut(2000, isOut: true);
            AssertDone();
            FrCore.OpenCashDrawer();
            AssertDone();
            FrCore.GetSumInCashDrawer();
            // 5000 in and 2000 out leave 3000.
            Assert.Equal(3000, Number());
        }

        [Fact]
        public void ReadsARegister()
        {
            FrCore.PayInOut(1234);
            FrCore.GetRegister(EnumRegisterType.CashDrawerSum, EnumPaymentType.Cash);
            AssertDone();
            Assert.Equal(1234, Number());
        }

        [Fact]
        public void PrintsTextInCodePage866()
        {
            // Modes 0, 1 and 2 each send a different command byte ahead of the same code page 866
            // text bytes.
            for (var mode = 0; mode < 3; mode++)
            {
                FrCore.PrintText("Привет", mode);
                AssertDone();
            }
            Assert.Equal(new[] { "sent PrintAccountNumber 5F-8F-E0-A8-A2-A5-E2", "sent PrintText 5E-8F-E0-A8-A2-A5-E2", "sent PrintNameOfGood 4C-8F-E0-A8-A2-A5-E2" }, Sent());
            FrCore.PrintHeaderOfCheque();
            AssertDone();
            FrCore.PrintFooterOfCheque();
            AssertDone();
            FrCore.DemoPrn();
            AssertDone();
        }

        [Fact]
        public void ReadsStatusAndDeviceType()
        {
            FrCore.ModeEnter(1);
            FrCore.OpenCheque(EnumSaleType.SaleReturn);
            FrCore.GetStatusPtk();
            AssertDone();
            // After 'D' and the six date and time bytes, indexes 8 and 9 hold the mode and cheque
            // type: 1 and 2 here.
            Assert.Equal(new byte[] { 1, 2 }, new[] { Globals.TempBuf[8], Globals.TempBuf[9] });
            FrCore.GetStatusCodePtk();
            Assert.Equal(1, Globals.TempBuf[3]);
            Assert.True(FrCore.DevType());
            AssertDone();
            // The device-type reply is a zero status followed by the name, so the text starts at
            // index 2.
            Assert.Equal("REGISTER STAND-IN", Encoding.ASCII.GetString(Globals.TempBuf, 2, 17));
        }

        [Fact]
        public void ReportsARefusedCommand()
        {
            // With no open cheque, the register answers 0x9A. The status request after it shows
            // that the error doesn't carry over.
            FrCore.CancelCheque();
            Assert.Equal(0x9A, Globals.ErrorCode);
            Assert.Equal(" 9A - Чек закрыт - операция невозможна.", Globals.ErrorText);
            Assert.True(Globals.IsError);
            FrCore.GetStatusCodePtk();
            AssertDone();
        }

        [Fact]
        public void RaisesExchangeEvents()
        {
            FrCore.GetLastXReportSum();
            // Sent shows only the command byte; received shows the whole frame. Its checksum 0x56
            // is 0x55 XOR 0x03, since the zero bytes leave the XOR unchanged.
            Assert.Equal(new[] { "sent GetLastXReportSum 58", "received GetLastXReportSum 02-55-00-00-00-00-00-00-03-56" }, _seen);
        }

        [Fact]
        public void EscapesDleAndEtxBothWays()
        {
            // 1003 in BCD ends in 10 03, so both bytes need a DLE on the line. The event shows
            // them unescaped. Reading 1003 back shows that both sides unescape correctly.
            FrCore.PayInOut(1003);
            Assert.Equal(new[] { "sent PayIn 49-00-00-00-00-10-03" }, Sent());
            AssertDone();
            FrCore.GetSumInCashDrawer();
            AssertDone();
            Assert.Equal(1003, Number());
        }
    }
}
