/*
 * Stand-in for the RJCP.SerialPortStream package, which no package registry here serves. It holds
 * only the members FrCore calls, and it drives a serial device or one end of a pseudo-terminal pair
 * (such as socat makes) through libc: open(2), poll(2) then read(2), write(2), tcflush(3) and
 * close(2). Mono's own System.IO.Ports.SerialPort can't open a pseudo-terminal, and no reader
 * thread runs here, so nothing outlives Close. The line settings stay as the device has them
 * (socat makes its pair raw): BaudRate is kept, not applied.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace RJCP.IO.Ports
{
    public class SerialPortStream
    {
        private const int OpenReadWrite = 2;
        private const int NoControllingTerminal = 0x100;
        private const short PollIn = 1;
        private const int Interrupted = 4;
        private const int FlushInput = 0;
        private const int FlushOutput = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int Fd;
            public short Events;
            public short Revents;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)]
        private static extern int close(int fd);
        [DllImport("libc", SetLastError = true)]
        private static extern int poll(ref PollFd fds, uint count, int timeout);
        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr read(int fd, byte[] buffer, UIntPtr count);
        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr write(int fd, byte[] buffer, UIntPtr count);
        [DllImport("libc", SetLastError = true)]
        private static extern int tcflush(int fd, int queue);

        private int _fd = -1;

        public string PortName { get; set; }
        public int BaudRate { get; set; }
        /// <summary>
        /// In milliseconds; -1 waits for ever.
        /// </summary>
        public int ReadTimeout { get; set; } = -1;
        public int WriteTimeout { get; set; } = -1;
        public bool IsOpen => _fd >= 0;

        public void Open()
        {
            _fd = (int)Call(() => open(PortName, OpenReadWrite | NoControllingTerminal));
        }

        public void Close()
        {
            close(_fd);
            _fd = -1;
        }

        public void DiscardInBuffer()
        {
            Call(() => tcflush(_fd, FlushInput));
        }

        public void DiscardOutBuffer()
        {
            Call(() => tcflush(_fd, FlushOutput));
        }

        /// <summary>
        /// Returns once every byte has been handed to the device.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                var chunk = new byte[count];
                Array.Copy(buffer, offset, chunk, 0, count);
                var written = (int)Call(() => (long)write(_fd, chunk, (UIntPtr)count));
                offset += written;
                count -= written;
            }
        }

        /// <summary>
        /// Waits at most ReadTimeout for data, then takes what has arrived, up to count bytes.
        /// Returns 0, leaving buffer untouched, when nothing came in time.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            var pollFd = new PollFd { Fd = _fd, Events = PollIn };
            if (Call(() => poll(ref pollFd, 1, ReadTimeout)) == 0)
            {
                return 0;
            }
            var chunk = new byte[count];
            var received = (int)Call(() => (long)read(_fd, chunk, (UIntPtr)count));
            Array.Copy(chunk, 0, buffer, offset, received);
            return received;
        }

        /// <summary>
        /// Runs a libc call again when a signal interrupted it, and turns any other failure into
        /// an IOException that carries errno.
        /// </summary>
        private long Call(Func<long> libcCall)
        {
            while (true)
            {
                var result = libcCall();
                if (result >= 0)
                {
                    return result;
                }
                var errno = Marshal.GetLastWin32Error();
                if (errno != Interrupted)
                {
                    throw new IOException($"{PortName}: libc error {errno}");
                }
            }
        }
    }
}
