/*
 * Drives SettingUnitConfig.exe over loopback UDP: packets go to port 50127, and answers are
 * received on port 50126. Server starts the program in a StartUpSwitcher unit whose web page runs
 * on the devices stub, so an accepted "SM" packet shows up as a POST read back with Devices.Take.
 * Each packet is 256 bytes: type at offset 0, MAC at 8, and the XOR of bytes 0 to 254 in byte 255.
 * SettingPacketRuleTests checks those rules, the subnet bit count and the password hash in
 * process.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using SettingUnitConfig;
using Xunit;

namespace Tests
{
    public class SettingUnitConfigTests
    {
        /// <summary>
        /// Six zero bytes; the tests expect this MAC in answers and accept SM packets carrying it.
        /// </summary>
        static readonly byte[] NoMac = new byte[6];

        /// <summary>
        /// webPage is the stub option for the unit's port 8080, such as "8080:closed"; the extra
        /// second after the start message gives the program time to be ready before packets arrive.
        /// </summary>
        static Unit Server(string webPage = "8080")
        {
            var unit = new Unit("StartUpSwitcher", false, webPage);
            unit.Start("SettingUnitConfig.exe");
            unit.WaitFor("Start UnitSettingServer.");
            System.Threading.Thread.Sleep(1000);
            return unit;
        }

        static byte[] Seal(byte[] packet)
        {
            // Byte 255 is zeroed first, so the XOR of all 256 bytes comes out 0; for a packet
            // holding only "RM" the sum is 0x52 ^ 0x4D = 0x1F.
            packet[255] = 0;
            for (int i = 0; i < 255; i++)
            {
                packet[255] ^= packet[i];
            }
            return packet;
        }

        /// <summary>
        /// "RM" plus 254 zero bytes makes 256 bytes.
        /// </summary>
        static byte[] Rm() => Seal(Encoding.ASCII.GetBytes("RM").Concat(new byte[254]).ToArray());

        static byte[] Sm(string user, string password, byte[] mac, string hashMac = "000000000000")
        {
            var packet = new byte[256];
            Encoding.ASCII.GetBytes("SM").CopyTo(packet, 0);
            mac.CopyTo(packet, 8);
            packet[14] = 0x1F; packet[15] = 0x90;                                  // port 8080
            new byte[] { 192, 168, 1, 30, 255, 255, 255, 0, 192, 168, 1, 1, 192, 168, 1, 2 }.CopyTo(packet, 16);
            Encoding.ASCII.GetBytes(user).CopyTo(packet, 32);
            // Nonce 0x01020304; the hash covers user, password, nonce and hashMac, and a different
            // hashMac is refused below.
            var nonce = new clsUnitPassword(user, password, 0x01020304, hashMac);
            nonce.getNonceNumber().CopyTo(packet, 64);
            nonce.getPasswordHash().CopyTo(packet, 68);
            return Seal(packet);
        }

        /// <summary>Sends a packet to the unit's port and returns its answer, or null.</summary>
        static byte[] Exchange(byte[] packet, int timeoutMs = 3000)
        {
            // The receiver is bound before sending so the answer cannot arrive early; fixed ports
            // are another reason tests must not run in parallel.
            using (var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 50126)))
            using (var sender = new UdpClient())
            {
                sender.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, 50127));
                var answer = receiver.ReceiveAsync();
                // Null on timeout, which the bad-packet tests read as the packet being ignored.
                return answer.Wait(timeoutMs) ? answer.Result.Buffer : null;
            }
        }

        [Fact]
        public void RmAnswersTheUnitInformation()
        {
            using (var unit = Server())
            {
                var answer = Exchange(Rm());
                Assert.Equal("rm", Encoding.ASCII.GetString(answer, 0, 2));
                Assert.Equal(NoMac, answer.Skip(8).Take(6));
                // Bytes 14 and 15 hold the port big-endian and must equal the stub port mapped
                // from 8080.
                Assert.Equal(unit.Port(8080), answer[14] * 256 + answer[15]);
                Assert.Equal(new byte[] { 192, 168, 1, 20, 255, 255, 255, 0, 192, 168, 1, 1, 192, 168, 1, 1 }, answer.Skip(16).Take(16));
                // A valid answer's bytes XOR to 0, the same rule Seal applies.
                Assert.Equal(0, answer.Aggregate(0, (sum, b) => sum ^ b));
            }
        }

        [Theory]
        [InlineData("8080", 0x72)]
        [InlineData("8080:body={\"message\":\"refused\",\"status\":\"1\"}", 0x61)]
        [InlineData("8080:closed", 0x61)]
        public void SmPostsTheSettingsToTheWebPage(string webPage, byte result)
        {
            using (var unit = Server(webPage))
            {
                var answer = Exchange(Sm("admin", "password", NoMac), 8000);
                Assert.Equal("sm", Encoding.ASCII.GetString(answer, 0, 2));
                Assert.Equal(result, answer[2]);
                if (!webPage.EndsWith("closed"))
                {
                    Assert.Equal("POST /cgi-bin/setNetworkInfo.php ipaddr1=192&ipaddr2=168&ipaddr3=1&ipaddr4=30&subnet=24"
                        + "&gateway1=192&gateway2=168&gateway3=1&gateway4=1&http_port=8080&dns1=192&dns2=168&dns3=1&dns4=2",
                        unit.Devices.Take(unit.Port(8080)).Single());
                }
            }
        }

        [Fact]
        public void SmRefusesOtherAccountsAndIgnoresBadPackets()
        {
            using (var unit = Server())
            {
                // 0x70 for another user, a wrong password, and a hash built with a different MAC.
                Assert.Equal(0x70, Exchange(Sm("guest", "password", NoMac))[2]);
                Assert.Equal(0x70, Exchange(Sm("admin", "wrong", NoMac))[2]);
                Assert.Equal(0x70, Exchange(Sm("admin", "password", NoMac, "0A0B0C0D0E0F"))[2]);
                var badSum = Sm("admin", "password", NoMac);
                // Flipping one checksum bit, or a MAC that is not the unit's, gets no answer at
                // all.
                badSum[255] ^= 1;
                Assert.Null(Exchange(badSum, 1500));
                Assert.Null(Exchange(Sm("admin", "password", new byte[] { 1, 2, 3, 4, 5, 6 }), 1500));
                // No refused or ignored packet reaches the web page.
                Assert.Empty(unit.Devices.Take(unit.Port(8080)));
            }
        }

        [Fact]
        public void SecondCopyLeavesTheRunningOneInCharge()
        {
            using (var unit = Server())
            {
                // after the refused bind Mono's shutdown now and then waits about 46 s for the pool thread
                var (code, output) = Run.Program("SettingUnitConfig.exe", "FileList.xml", 60000, unit.Config);
                Assert.Equal(1, code);
                Assert.StartsWith("Start UnitSettingServer.", output);
                Assert.Contains("Address already in use", output);
                // The first copy still answers after the second has exited.
                Assert.NotNull(Exchange(Rm()));
            }
        }
    }

    public class SettingPacketRuleTests
    {
        static byte[] Packet(string type, byte[] mac = null, int length = 256)
        {
            var packet = new byte[length];
            Encoding.ASCII.GetBytes(type).CopyTo(packet, 0);
            (mac ?? new byte[6]).CopyTo(packet, 8);
            // The sum covers length - 1 bytes, so a 255-byte packet still has a matching sum and
            // fails only on its length.
            for (int i = 0; i < length - 1; i++)
            {
                packet[length - 1] ^= packet[i];
            }
            return packet;
        }

        [Fact]
        public void ValidCommandNeedsLengthSumTypeAndForSmOurMac()
        {
            var mac = new byte[] { 1, 2, 3, 4, 5, 6 };
            Assert.True(clsChoyStickCommand.isValidCommand(Packet("RM"), mac));
            Assert.True(clsChoyStickCommand.isValidCommand(Packet("SM", mac), mac));
            // SM with the zero MAC fails against MAC 1..6, while RM passes with it.
            Assert.False(clsChoyStickCommand.isValidCommand(Packet("SM"), mac));
            Assert.False(clsChoyStickCommand.isValidCommand(Packet("XM"), mac));
            Assert.False(clsChoyStickCommand.isValidCommand(Packet("RM", length: 255), mac));
            var bad = Packet("RM");
            // Changing one byte without updating the sum makes the packet invalid.
            bad[100] = 1;
            Assert.False(clsChoyStickCommand.isValidCommand(bad, mac));
        }

        [Fact]
        public void SubnetBitCountRefusesInvalidMasks()
        {
            var bits = typeof(clsChoyStickCommand).GetMethod("getSubnetMaskBit", BindingFlags.NonPublic | BindingFlags.Static);
            // Private static method called through reflection; its result is unboxed as a byte.
            int Bits(params byte[] mask) => (byte)bits.Invoke(null, new object[] { mask });
            Assert.Equal(24, Bits(255, 255, 255, 0));
            Assert.Equal(8, Bits(255, 0, 0, 0));
            Assert.Equal(30, Bits(255, 255, 255, 252));
            Assert.Throws<TargetInvocationException>(() => Bits(255, 255, 0, 255));
            Assert.Throws<TargetInvocationException>(() => Bits(254, 0, 0, 0));
            Assert.Throws<TargetInvocationException>(() => Bits(255, 255, 255, 254));
            Assert.Throws<TargetInvocationException>(() => Bits(255, 255, 255, 255));
        }

        [Fact]
        public void HashCoversUserNoncePasswordAndMac()
        {
            var unit = new clsUnitPassword("admin", "password", 7, "02FC00000001");
            // A second instance with the same inputs gives the hash string a client would send.
            var hash = Encoding.UTF8.GetString(new clsUnitPassword("admin", "password", 7, "02FC00000001").getPasswordHash());
            Assert.True(unit.isAuth("admin", hash));
            Assert.False(unit.isAuth("guest", hash));
            // Changing only the nonce from 7 to 8, or the MAC's last digit, produces a hash that
            // is refused.
            Assert.False(unit.isAuth("admin", Encoding.UTF8.GetString(new clsUnitPassword("admin", "password", 8, "02FC00000001").getPasswordHash())));
            Assert.False(unit.isAuth("admin", Encoding.UTF8.GetString(new clsUnitPassword("admin", "password", 7, "02FC00000002").getPasswordHash())));
        }
    }
}
