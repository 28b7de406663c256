/*
 * Stand-in for the fiscal register, a device that isn't on these machines: a plain register that
 * serves FrCore's line protocol on one end of a pseudo-terminal pair made by socat, through the
 * SerialPortStream stand-in. Start it as: mono FiscalRegister.exe <path of its end of the pair>.
 * Each exchange: ENQ -> ACK; the frame (STX, two zero bytes, the command with DLE escapes, ETX,
 * XOR checksum) -> ACK, or NAK on a bad checksum; EOT; then its own ENQ, the reply frame after
 * the host's ACK, and EOT after the host's ACK. It keeps only the state below, all of it computed
 * from what it receives, and prints one line per command: its bytes in hex and the status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RJCP.IO.Ports;

namespace FiscalRegister
{
    internal static class Program
    {
        private const byte Stx = 2;
        private const byte Etx = 3;
        private const byte Eot = 4;
        private const byte Enq = 5;
        private const byte Ack = 6;
        private const byte Dle = 16;
        private const byte Nak = 21;
        private const byte Cash = 1;
        private const byte SaleReturn = 2;

        private static readonly SerialPortStream _port = new SerialPortStream { ReadTimeout = 2000 };

        private static byte _mode;
        /// <summary>
        /// Date as DD MM YY and time as HH MM SS, each in BCD as the commands carry them.
        /// </summary>
        private static byte[] _date = { 0x01, 0x01, 0x26 };
        private static byte[] _time = new byte[3];
        private static byte[] _pendingDate;
        /// <summary>
        /// The open cheque's EnumSaleType value, 0 when no cheque is open.
        /// </summary>
        private static byte _chequeType;
        private static long _drawerSum;
        private static long _lastXReportSum;
        private static int _shiftCount;

        private static void Main(string[] args)
        {
            _port.PortName = args[0];
            _port.Open();
            while (true)
            {
                if (ReadByte() != Enq)
                {
                    continue;
                }
                WriteByte(Ack);
                var command = ReadFrame();
                if (command == null || ReadByte() != Eot)
                {
                    continue;
                }
                var (status, reply) = Answer(command);
                Console.WriteLine($"{BitConverter.ToString(command)} -> {status:X2}");
                WriteByte(Enq);
                if (ReadByte() != Ack)
                {
                    continue;
                }
                var frame = Frame(reply);
                _port.Write(frame, 0, frame.Length);
                if (ReadByte() == Ack)
                {
                    WriteByte(Eot);
                }
            }
        }

        /// <summary>
        /// Applies one command to the register's state and returns its status and reply bytes:
        /// 'U', the status, then data; for 0x3F 'D' then data; for 0xA5 the status then data.
        /// </summary>
        private static (byte status, byte[] reply) Answer(byte[] command)
        {
            byte status = 0;
            var data = new byte[0];
            switch (command[0])
            {
                case 0x56:
                    _mode = command[1];
                    break;
                case 0x52:
                    _mode = 0;
                    break;
                case 0x64:
                    var date = command.Skip(1).Take(3).ToArray();
                    if (_pendingDate != null && _pendingDate.SequenceEqual(date))
                    {
                        _date = date;
                        _pendingDate = null;
                    }
                    else
                    {
                        _pendingDate = date;
                        status = 0x16;
                    }
                    break;
                case 0x4B:
                    _time = command.Skip(1).Take(3).ToArray();
                    break;
                case 0x92:
                    if (_chequeType != 0)
                    {
                        status = 0x9B;
                    }
                    else
                    {
                        _chequeType = command[2];
                    }
                    break;
                case 0x48:
                case 0x57:
                case 0x43:
                case 0x99:
                case 0x4A:
                case 0x59:
                    if (_chequeType == 0)
                    {
                        status = 0x9A;
                        break;
                    }
                    if ((command[0] == 0x99 || command[0] == 0x4A) && command[2] == Cash)
                    {
                        var sum = FromBcd(command, 3);
                        status = MoveCash(_chequeType == SaleReturn ? -sum : sum);
                    }
                    if (status == 0 && (command[0] == 0x4A || command[0] == 0x59))
                    {
                        _chequeType = 0;
                    }
                    break;
                case 0x49:
                    status = MoveCash(FromBcd(command, 2));
                    break;
                case 0x4F:
                    status = MoveCash(-FromBcd(command, 2));
                    break;
                case 0x9A:
                    _shiftCount++;
                    break;
                case 0x67:
                    _lastXReportSum = _drawerSum;
                    break;
                case 0x3F:
                    return (0, new byte[] { 0x44 }.Concat(_date).Concat(_time).Concat(new[] { _mode, _chequeType }).ToArray());
                case 0x45:
                    data = new[] { _mode };
                    break;
                case 0x4D:
                    data = ToBcd(_drawerSum);
                    break;
                case 0x58:
                    data = ToBcd(_lastXReportSum);
                    break;
                case 0x91:
                    data = ToBcd(command[1] == 0x0A ? _drawerSum : command[1] == 0x15 ? _shiftCount : 0);
                    break;
                case 0xA5:
                    return (0, new byte[] { 0 }.Concat(Encoding.ASCII.GetBytes("REGISTER STAND-IN")).ToArray());
            }
            return (status, new byte[] { 0x55, status }.Concat(data).ToArray());
        }

        /// <summary>
        /// Adds to the drawer, or takes from it for a negative sum; status 0x98 when it holds
        /// less than is taken.
        /// </summary>
        private static byte MoveCash(long sum)
        {
            if (_drawerSum + sum < 0)
            {
                return 0x98;
            }
            _drawerSum += sum;
            return 0;
        }

        /// <summary>
        /// Reads the five BCD bytes (ten digits) that start at index.
        /// </summary>
        private static long FromBcd(byte[] bytes, int index)
        {
            return long.Parse(BitConverter.ToString(bytes, index, 5).Replace("-", ""));
        }

        private static byte[] ToBcd(long value)
        {
            var digits = value.ToString("0000000000");
            return Enumerable.Range(0, 5).Select(i => Convert.ToByte(digits.Substring(i * 2, 2), 16)).ToArray();
        }

        /// <summary>
        /// Waits for STX, then takes the frame up to its unescaped ETX and the checksum after it.
        /// A bad checksum is answered NAK and the resent frame is read; a good one ACK. Returns the
        /// unescaped command without the two zero bytes, or null when the line falls silent.
        /// </summary>
        private static byte[] ReadFrame()
        {
            while (true)
            {
                int next;
                while ((next = ReadByte()) != Stx)
                {
                    if (next < 0)
                    {
                        return null;
                    }
                }
                var body = new List<byte>();
                byte checksum = 0;
                while ((next = ReadByte()) != Etx)
                {
                    if (next < 0)
                    {
                        return null;
                    }
                    checksum ^= (byte)next;
                    if (next == Dle)
                    {
                        next = ReadByte();
                        checksum ^= (byte)next;
                    }
                    body.Add((byte)next);
                }
                checksum ^= Etx;
                if (ReadByte() == checksum)
                {
                    WriteByte(Ack);
                    return body.Skip(2).ToArray();
                }
                WriteByte(Nak);
            }
        }

        /// <summary>
        /// STX, the bytes with a DLE before each 0x10 or 0x03, ETX, then the XOR of every byte
        /// after STX through ETX, as sent.
        /// </summary>
        private static byte[] Frame(byte[] reply)
        {
            var frame = new List<byte> { Stx };
            foreach (var b in reply)
            {
                if (b == Dle || b == Etx)
                {
                    frame.Add(Dle);
                }
                frame.Add(b);
            }
            frame.Add(Etx);
            frame.Add(frame.Skip(1).Aggregate((byte)0, (sum, b) => (byte)(sum ^ b)));
            return frame.ToArray();
        }

        /// <summary>
        /// The next byte, or -1 when none comes within the read timeout.
        /// </summary>
        private static int ReadByte()
        {
            var buffer = new byte[1];
            return _port.Read(buffer, 0, 1) == 1 ? buffer[0] : -1;
        }

        private static void WriteByte(byte value)
        {
            _port.Write(new[] { value }, 0, 1);
        }
    }
}
