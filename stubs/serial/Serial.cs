// Stand-in for the native layer of ZalraRo.Ports.SerialPort: the native serial library
// (serial.Serial), the C++ standard library's string (std.basic_string) and the native calls that
// the mixed-mode class made through Module1. It does the real work on the tty through libc (open,
// termios raw mode and baud rate, poll for the read timeout, read, write, ioctl FIONREAD, close)
// and keeps its native memory through Marshal.AllocHGlobal/FreeHGlobal.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace serial
{
    /// <summary>
    /// A native port: its file descriptor (-1 while closed), read timeout in ms, baud rate and
    /// name.
    /// </summary>
    internal struct Serial
    {
        public int fd;
        public int timeout;
        public int baudrate;
        public IntPtr port;
    }
}

namespace std
{
    /// <summary>
    /// A native string: its bytes and their count.
    /// </summary>
    internal unsafe struct basic_string
    {
        public byte* text;
        public ulong size;
    }
}

namespace ZalraRo.Ports
{
    internal static unsafe class Module1
    {
        const int O_RDWR = 2, O_NOCTTY = 0x100, O_NONBLOCK = 0x800;
        const int EAGAIN = 11, TCSANOW = 0;
        const ulong FIONREAD = 0x541B;
        const short POLLIN = 1, POLLOUT = 4;

        struct pollfd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] static extern long read(int fd, byte* buffer, ulong count);
        [DllImport("libc", SetLastError = true)] static extern long write(int fd, byte* buffer, ulong count);
        [DllImport("libc", SetLastError = true)] static extern int poll(pollfd* fds, ulong nfds, int timeout);
        [DllImport("libc", SetLastError = true)] static extern int ioctl(int fd, ulong request, out int value);
        [DllImport("libc", SetLastError = true)] static extern int tcgetattr(int fd, byte* termios);
        [DllImport("libc", SetLastError = true)] static extern int tcsetattr(int fd, int actions, byte* termios);
        [DllImport("libc")] static extern void cfmakeraw(byte* termios);
        [DllImport("libc", SetLastError = true)] static extern int cfsetspeed(byte* termios, uint speed);

        // serial::Serial::isOpen
        public static bool serialIsOpen(serial.Serial* port)
        {
            return port->fd >= 0;
        }

        // serial::Serial::available
        public static ulong serialAvailable(serial.Serial* port)
        {
            int count;
            if (port->fd < 0 || ioctl(port->fd, FIONREAD, out count) < 0)
                return 0;
            return (ulong)count;
        }

        // operator new[]
        public static void* newArray(ulong size)
        {
            return (void*)Marshal.AllocHGlobal((IntPtr)(long)size);
        }

        // serial::Serial::read(uint8_t*, size_t)
        public static ulong serialRead(serial.Serial* port, byte* buffer, ulong size)
        {
            // A closed port gives 0 here because wait fails when fd is -1. The serial library's
            // read throws a port-not-opened exception instead.
            return readBy(port, buffer, size, Environment.TickCount + port->timeout);
        }

        // Reads up to size bytes, waiting for them until the deadline (in Environment.TickCount).
        static ulong readBy(serial.Serial* port, byte* buffer, ulong size, int deadline)
        {
            ulong done = 0;
            while (done < size && wait(port, POLLIN, deadline - Environment.TickCount)) {
                long got = read(port->fd, buffer + done, size - done);
                if (got > 0)
                    done += (ulong)got;
                else if (got == 0 || Marshal.GetLastWin32Error() != EAGAIN)
                    break;
            }
            return done;
        }

        // operator delete[]
        public static void deleteArray(void* buffer)
        {
            Marshal.FreeHGlobal((IntPtr)buffer);
        }

        // new serial::Serial(port, baudrate, timeout), which opens the port at once
        public static serial.Serial* newSerial(string portName, int baudRate, int timeout)
        {
            var port = (serial.Serial*)Marshal.AllocHGlobal(sizeof(serial.Serial));
            port->fd = -1;
            port->timeout = timeout;
            port->baudrate = baudRate;
            port->port = Marshal.StringToHGlobalAnsi(portName);
            try {
                serialOpen(port);
            } catch {
                deleteSerial(port);
                throw;
            }
            return port;
        }

        // serial::Serial::open
        public static void serialOpen(serial.Serial* port)
        {
            if (port->fd >= 0)
                return;
            string name = Marshal.PtrToStringAnsi(port->port);
            int fd = open(name, O_RDWR | O_NOCTTY | O_NONBLOCK);
            if (fd < 0)
                throw new IOException("Could not open " + name + ", errno " + Marshal.GetLastWin32Error());
            byte* termios = stackalloc byte[256];
            bool ready = tcgetattr(fd, termios) == 0;
            if (ready) {
                cfmakeraw(termios);
                ready = cfsetspeed(termios, (uint)port->baudrate) == 0 && tcsetattr(fd, TCSANOW, termios) == 0;
            }
            if (!ready) {
                int errno = Marshal.GetLastWin32Error();
                close(fd);
                throw new IOException("Could not set up " + name + ", errno " + errno);
            }
            port->fd = fd;
        }

        // serial::Serial::close
        public static void serialClose(serial.Serial* port)
        {
            if (port->fd >= 0)
                close(port->fd);
            port->fd = -1;
        }

        // delete serial::Serial
        public static void deleteSerial(serial.Serial* port)
        {
            serialClose(port);
            Marshal.FreeHGlobal(port->port);
            Marshal.FreeHGlobal((IntPtr)port);
        }

        // new std::string from a managed string
        public static std.basic_string* newString(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            return newString(bytes, bytes.Length);
        }

        // std::string to a managed string
        public static string toManagedString(std.basic_string* str)
        {
            return Encoding.UTF8.GetString(str->text, (int)str->size);
        }

        // delete std::string
        public static void deleteString(std.basic_string* str)
        {
            deleteArray(str->text);
            Marshal.FreeHGlobal((IntPtr)str);
        }

        // serial::Serial::write(std::string)
        public static ulong serialWrite(serial.Serial* port, std.basic_string* data)
        {
            ulong done = 0;
            while (done < data->size) {
                long put = write(port->fd, data->text + done, data->size - done);
                if (put > 0)
                    done += (ulong)put;
                else if (Marshal.GetLastWin32Error() != EAGAIN || !wait(port, POLLOUT, port->timeout))
                    throw new IOException("Write failed on the port, errno " + Marshal.GetLastWin32Error());
            }
            return done;
        }

        // serial::Serial::readline(eol): the bytes up to and with eol, or those that came before
        // the timeout
        public static std.basic_string* serialReadline(serial.Serial* port, std.basic_string* eol)
        {
            // No byte limit is applied, unlike the serial library's readline, which also stops
            // after a maximum size. One deadline covers the whole line.
            int deadline = Environment.TickCount + port->timeout;
            var line = new MemoryStream();
            byte b;
            while (!endsWith(line, eol) && readBy(port, &b, 1, deadline) == 1)
                line.WriteByte(b);
            return newString(line.GetBuffer(), (int)line.Length);
        }

        static std.basic_string* newString(byte[] bytes, int count)
        {
            var str = (std.basic_string*)Marshal.AllocHGlobal(sizeof(std.basic_string));
            str->size = (ulong)count;
            // The extra byte is allocated but never set to zero, so the text is not
            // null-terminated the way a std::string's is.
            str->text = (byte*)newArray(str->size + 1);
            Marshal.Copy(bytes, 0, (IntPtr)str->text, count);
            return str;
        }

        static bool endsWith(MemoryStream line, std.basic_string* eol)
        {
            if (eol->size == 0 || (ulong)line.Length < eol->size)
                return false;
            byte[] bytes = line.GetBuffer();
            long start = line.Length - (long)eol->size;
            for (ulong i = 0; i < eol->size; i++)
                if (bytes[start + (long)i] != eol->text[i])
                    return false;
            return true;
        }

        static bool wait(serial.Serial* port, short events, int ms)
        {
            if (port->fd < 0)
                return false;
            pollfd p = new pollfd { fd = port->fd, events = events };
            return poll(&p, 1, Math.Max(ms, 0)) > 0;
        }
    }
}
