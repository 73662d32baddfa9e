// Stand-in for the CP6000 coin recycler device (a ccTalk simulator on a pseudo-terminal):
// this file makes the pseudo-terminal with libc openpty and reads/writes its master side.
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Cp6000Simulator
{
    public sealed unsafe class Pty : IDisposable
    {
        private readonly int _master;
        private readonly int _slave;

        public string SlavePath { get; }

        private Pty(int master, int slave, string slavePath)
        {
            _master = master;
            _slave = slave;
            SlavePath = slavePath;
        }

        /// <summary>
        /// Opens a pty pair, puts the slave in raw mode (so bytes pass unchanged even before the
        /// driver's SerialPort sets it) and keeps the slave fd open, so that the driver can close
        /// and reopen the port without the master seeing a hang-up.
        /// </summary>
        public static Pty Open()
        {
            Check(openpty(out int master, out int slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero), "openpty");
            byte* termios = stackalloc byte[256];   // struct termios is 60 bytes on glibc
            Check(tcgetattr(slave, termios), "tcgetattr");
            cfmakeraw(termios);
            Check(tcsetattr(slave, 0 /* TCSANOW */, termios), "tcsetattr");
            byte* name = stackalloc byte[256];
            Check(ptsname_r(master, name, 256), "ptsname_r");
            return new Pty(master, slave, Marshal.PtrToStringUTF8((IntPtr)name));
        }

        /// <summary>Waits up to timeoutMs for bytes from the driver; returns 0 on timeout.</summary>
        public int Read(byte[] buffer, int timeoutMs)
        {
            var pfd = new PollFd { Fd = _master, Events = 1 /* POLLIN */ };
            if (poll(&pfd, 1, timeoutMs) <= 0) return 0;
            fixed (byte* p = buffer)
            {
                long n = read(_master, p, buffer.Length);
                if (n < 0) Thread.Sleep(20);   // EINTR/EIO: try again on the next call
                return (int)Math.Max(n, 0);
            }
        }

        public void Write(byte[] data, int count)
        {
            fixed (byte* p = data)
            {
                int done = 0;
                while (done < count)
                {
                    long n = write(_master, p + done, count - done);
                    if (n <= 0) Check(-1, "write");
                    done += (int)n;
                }
            }
        }

        public void Dispose()
        {
            close(_slave);
            close(_master);
        }

        private static void Check(long rc, string what)
        {
            if (rc != 0) throw new Win32Exception(Marshal.GetLastWin32Error(), what + " failed");
        }

        public static string Hex(byte[] data, int count) =>
            count == 0 ? "-" : BitConverter.ToString(data, 0, count).Replace('-', ' ');

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd { public int Fd; public short Events; public short Revents; }

        [DllImport("libc", SetLastError = true)]
        private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);
        [DllImport("libc", SetLastError = true)]
        private static extern int ptsname_r(int fd, byte* buf, nint buflen);
        [DllImport("libc", SetLastError = true)]
        private static extern int tcgetattr(int fd, byte* termios);
        [DllImport("libc", SetLastError = true)]
        private static extern int tcsetattr(int fd, int action, byte* termios);
        [DllImport("libc")]
        private static extern void cfmakeraw(byte* termios);
        [DllImport("libc", SetLastError = true)]
        private static extern int poll(PollFd* fds, nuint count, int timeoutMs);
        [DllImport("libc", SetLastError = true)]
        private static extern nint read(int fd, byte* buf, nint count);
        [DllImport("libc", SetLastError = true)]
        private static extern nint write(int fd, byte* buf, nint count);
        [DllImport("libc")]
        private static extern int close(int fd);
    }
}
