/*
 * Drives SerialPort against a fresh module for each test, covering line and byte I/O, the read
 * timeout, reopening, and a failing open.
 */
using System;
using System.Text;
using System.Threading;
using Xunit;
using ZalraRo.Ports;

namespace Tests
{
    public class SerialPortTests : IDisposable
    {
        readonly IRModule module = new IRModule();

        public void Dispose()
        {
            module.Dispose();
        }

        [Fact]
        public void WritesAndReadsLinesAndBytes()
        {
            using (var port = new SerialPort(module.PortName, 9600, 1000))
            {
                port.NewLine = "\r\n";
                port.WriteLine("AT+INIT");
                // The module first echoes the command line, then answers "#OK".
                Assert.Equal("AT+INIT", port.ReadLine());
                Assert.Equal("#OK", port.ReadLine());

                port.WriteLine("ATI");
                // Polls for up to 50 × 20 ms = 1 s until the full answer is buffered.
                // "ATI\r\n#OK\r\n" is 3+2+3+2 = 10 bytes.
                for (int i = 0; i < 50 && port.Available() < 10; i++)
                    Thread.Sleep(20);
                Assert.Equal(10, port.Available());
                var buffer = new byte[10];
                Assert.Equal(10UL, port.Read(buffer, 10));
                Assert.Equal("ATI\r\n#OK\r\n", Encoding.ASCII.GetString(buffer));
            }
        }

        [Fact]
        public void ReadLineTimesOutAndClosedPortReopens()
        {
            using (var port = new SerialPort(module.PortName, 9600, 200))
            {
                // Nothing has been sent, so no line arrives within 200 ms and ReadLine throws.
                Assert.Throws<TimeoutException>(() => port.ReadLine());
                port.Close();
                Assert.False(port.IsOpen());
                port.Open();
                Assert.True(port.IsOpen());
                port.NewLine = "\r\n";
                port.WriteLine("hello");
                Assert.Equal("hello", port.ReadLine());
                // An unknown command is echoed and then answered "#ERROR".
                Assert.Equal("#ERROR", port.ReadLine());
            }
        }

        [Fact]
        public void MissingPortThrowsFromTheConstructor()
        {
            // The path does not exist, so opening fails inside the constructor.
            Assert.ThrowsAny<Exception>(() => new SerialPort(module.PortName + "-missing", 9600, 100));
        }
    }
}
