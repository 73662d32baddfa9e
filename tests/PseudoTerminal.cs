using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Mint.Hardware.CashRecycler.CpiBNR.Tests
{
    /// <summary>
    /// A pseudo-terminal pair: SlavePath is opened as the serial port, the test plays the device
    /// through Master. The slave fd stays open so the master never sees a hang-up.
    /// </summary>
    internal sealed class PseudoTerminal : IDisposable
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termios, IntPtr winsize);

        [DllImport("libc", SetLastError = true)]
        private static extern int close(int fd);

        private readonly int _slave;

        public PseudoTerminal()
        {
            if (openpty(out int master, out _slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
                throw new IOException("openpty failed, errno " + Marshal.GetLastWin32Error());
            SlavePath = new FileInfo($"/proc/self/fd/{_slave}").LinkTarget;
            Master = new FileStream(new SafeFileHandle(master, true), FileAccess.ReadWrite, 0);
        }

        public string SlavePath { get; }

        public FileStream Master { get; }

        public void Dispose()
        {
            Master.Dispose();
            close(_slave);
        }
    }
}
