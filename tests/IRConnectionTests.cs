/*
 * Tests IRConnection against a module process that each test gets fresh, since xUnit builds a new
 * class instance per test and Dispose kills that module. The tests cover port probing, the packet
 * queue under single and concurrent use, and how packets and answer events expose their text and
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;
using ZalraRo.IRLib;

namespace Tests
{
    public class IRConnectionTests : IDisposable
    {
        readonly IRModule module = new IRModule();

        public void Dispose()
        {
            module.Dispose();
        }

        [Fact]
        public async Task CheckPortAsyncFindsOnlyAnAnsweringModule()
        {
            // A path that exists and answers gives true, while a path that does not exist gives
            // false with its own name instead of throwing.
            Assert.Equal(Tuple.Create(module.PortName, true), await IRConnection.CheckPortAsync(module.PortName));
            string missing = module.PortName + "-missing";
            Assert.Equal(Tuple.Create(missing, false), await IRConnection.CheckPortAsync(missing));
        }

        [Fact]
        public void CommandsQueueUntilCleared()
        {
            var connection = new IRConnection(module.PortName);
            connection.CommandSend(3);
            connection.CommandReadPronto(1);
            // Each Command call adds one packet, and ClearQueue drops them all.
            Assert.Equal(2, connection.PacketsInQueue());
            connection.ClearQueue();
            Assert.Equal(0, connection.PacketsInQueue());
            connection.Close();
        }

        [Fact]
        public void CommandsQueuedFromTwoThreadsAreAllKept()
        {
            var connection = new IRConnection(module.PortName);
            // Two workers queue 100000 packets each, and exactly 200000 must remain, so concurrent
            // queueing may lose none.
            Parallel.For(0, 2, i =>
            {
                for (int n = 0; n < 100000; n++)
                    connection.CommandSend(n);
            });
            Assert.Equal(200000, connection.PacketsInQueue());
            connection.Close();
        }

        [Fact]
        public void PacketsAreAtTextAndAnswersCarryTheCommand()
        {
            var send = new IRConnection.IRPacket(IRPacketType.SendCommand, "3", "500");
            // The command's arguments follow "=" joined by commas, and a packet with no arguments,
            // such as Init, has no "=" part.
            Assert.Equal("AT+SEND=3,500", send.ToString());
            Assert.Equal("AT+INIT", new IRConnection.IRPacket(IRPacketType.Init).ToString());
            // CommandID is the packet's first argument "3" read as a number.
            Assert.Equal(3, new SendPacketEventArgs(IRPacketType.SendCommand, IRResult.OK, null, send).CommandID);

            var read = new ProntoReadPacketEventArgs(IRPacketType.ReadPronto, IRResult.OK, new List<string> { "0000 006D 0022", "0000" }, new IRConnection.IRPacket(IRPacketType.ReadPronto, "1"));
            Assert.Equal(1, read.CommandID);
            // CommandBody is the first answer line, and the later "0000" is not part of it.
            Assert.Equal("0000 006D 0022", read.CommandBody);
        }
    }
}
