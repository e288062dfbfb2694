/*
 * Checks, with no watch attached, the helper rules the program rests on. These are string lookup
 * and form relabelling by language, the string encryption round trip, and the ini reader and
 * writer. They also cover the Intel HEX reader that sizes the firmware image and computes its CRC,
 * and the framing and acknowledgement pacing of the firmware download. Each test drives the real
 * classes directly and asserts on returned values, sent bytes or changed control texts. Env.Init
 * prepares the shared test directory and settings that later steps read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RunWatch.Tests
{
    public class RulesTests
    {
        [Fact]
        public void L10nLooksUpTheCurrentLanguageAndFallsBackToZhTwThenToTheKey()
        {
            Env.Init();
            // SetResources loads the table once. Later changes of CurrentLang are made without
            // calling it again, yet the lookups still change with the language.
            L10n.CurrentLang = "en-us";
            L10n.SetResources();
            Assert.Equal("Cannot find the watch.", L10n.getL10nStr("CantFindDevice"));
            // An unknown language and an empty one both fall back to the zh-tw text. A key found
            // in no table comes back unchanged.
            L10n.CurrentLang = "xx-yy";
            Assert.Equal("找不到手錶。", L10n.getL10nStr("CantFindDevice"));
            L10n.CurrentLang = "";
            Assert.Equal("找不到手錶。", L10n.getL10nStr("CantFindDevice"));
            Assert.Equal("NoSuchKey", L10n.getL10nStr("NoSuchKey"));

            // btnBack sits one level down inside a panel, so the relabelling pass must reach child
            // controls. The label named other has no entry and keeps its text.
            Form form = new Form { Name = "PreferenceForm" };
            Panel panel = new Panel();
            Button back = new Button { Name = "btnBack", Text = "x" };
            Label other = new Label { Name = "other", Text = "kept" };
            panel.Controls.Add(back);
            form.Controls.Add(panel);
            form.Controls.Add(other);
            L10n.SwitchLanguage(form, "zh-cn");
            Assert.Equal("返回", back.Text);
            Assert.Equal("kept", other.Text);
        }

        [Fact]
        public void EncDecRoundTripsAndGivesEmptyForMissingOrUnreadableValues()
        {
            // Encrypt and Decrypt take the same key. The cipher text must differ from the input
            // and decrypt back to it.
            string cipher = EncDec.Encrypt("runner@example.com", Globals.values.uniqueKey);
            Assert.NotEqual("runner@example.com", cipher);
            Assert.Equal("runner@example.com", EncDec.Decrypt(cipher, Globals.values.uniqueKey));
            // Decrypt answers an empty string, instead of throwing, in three cases: for null, for
            // text that is not Base64, and for 40 bytes of valid Base64 that do not decrypt.
            Assert.Equal("", EncDec.Decrypt(null, Globals.values.uniqueKey));
            Assert.Equal("", EncDec.Decrypt("not base64!", Globals.values.uniqueKey));
            Assert.Equal("", EncDec.Decrypt(System.Convert.ToBase64String(new byte[40]), Globals.values.uniqueKey));
        }

        [Fact]
        public void IniFileWritesReadsAndRemovesThroughTheProfileStandIn()
        {
            Env.Init();
            string path = Path.Combine(Env.Dir, "rules.ini");
            // The instance is opened with true, and the first read finds the key empty. The last
            // assertion shows that a second such instance on the same path does not see what this
            // one wrote.
            IniFile ini = new IniFile(path, true);
            Assert.Equal("", ini.IniReadValue("user", "language"));
            ini.IniWriteValue("user", "language", "ja-jp");
            ini.IniWriteValue("server", "runServer", "http://127.0.0.1:1");
            // Section and key names match without regard to case. USER reaches user and Language
            // overwrites language, so the mixed-case read returns zh-cn.
            ini.IniWriteValue("USER", "china", "true");
            ini.IniWriteValue("user", "Language", "zh-cn");
            Assert.Equal("zh-cn", ini.IniReadValue("User", "LANGUAGE"));
            Assert.Equal("http://127.0.0.1:1", ini.IniReadValue("server", "runServer"));
            // ReadSection lists each entry of the section as key=value.
            Assert.Equal(new[] { "runServer=http://127.0.0.1:1" }, ini.ReadSection("server"));
            // Writing null removes the key, which then reads back empty.
            ini.IniWriteValue("user", "china", null);
            Assert.Equal("", ini.IniReadValue("user", "china"));
            // A 300-character value comes back cut to 254 characters.
            ini.IniWriteValue("user", "long", new string('x', 300));
            Assert.Equal(254, ini.IniReadValue("user", "long").Length);
            Assert.Equal("", new IniFile(path, true).IniReadValue("user", "language"));
        }
    }

    /// <summary>
    /// The HEX reader's and the packet builder's rules, with no device.
    /// </summary>
    public class CareRulesTests
    {
        [Fact]
        public void TheHexReaderTakesDataRecordsOnlyPadsToFourAndComputesTheCrc()
        {
            string file = Path.Combine(Env.Dir, "rules.hex");
            // The type 4 and type 2 address records and the type 1 end record give no data. The
            // two data records put bytes 1 to 5 at offset 0 and bytes 6 and 7 at offset 5, seven
            // bytes in all, laid end to end.
            File.WriteAllText(file, CareTests.Record(4, 0, new byte[] { 0, 1 }) + CareTests.Record(0, 0, new byte[] { 1, 2, 3, 4, 5 })
                + CareTests.Record(2, 0, new byte[] { 0x10, 0 }) + CareTests.Record(0, 5, new byte[] { 6, 7 }) + CareTests.Record(1, 0, new byte[0]));
            IntelHexInputStream hex = new IntelHexInputStream(file);
            hex.calculateBinSizeAndCrc();
            // Seven bytes are padded with zero to the next multiple of four, 8, and the CRC is
            // taken over the padded image.
            byte[] padded = { 1, 2, 3, 4, 5, 6, 7, 0 };
            Assert.Equal(8, hex.getAppImageBinSize());
            Assert.Equal(CareTests.Crc(padded), hex.getCrc());
            byte[] read = new byte[20];
            // A read asking for 20 bytes gets only the 8 of the image.
            Assert.Equal(8, hex.readPacket(read, 0, 20));
            Assert.Equal(padded, read.Take(8));
            string five = Path.Combine(Env.Dir, "five.hex");
            File.WriteAllText(five, CareTests.Record(0, 0, new byte[] { 1, 2, 3, 4, 5 }) + CareTests.Record(1, 0, new byte[0]));
            hex = new IntelHexInputStream(five);
            hex.calculateBinSizeAndCrc();
            byte[] three = new byte[3];
            List<byte> pieces = new List<byte>();
            // Reading three bytes at a time gives 3, then 3, then 2 (five data bytes plus three
            // pad bytes), and a read returning 0 ends the loop.
            for (int n; (n = hex.readPacket(three, 0, 3)) > 0; pieces.AddRange(three.Take(n)))
            {
            }
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 0, 0, 0 }, pieces);

            string longLine = Path.Combine(Env.Dir, "long.hex");
            // A 17-byte data record makes the size pass throw, with the size in the message. A
            // file with no end record throws as not a HEX file.
            File.WriteAllText(longLine, CareTests.Record(0, 0, new byte[17]) + CareTests.Record(1, 0, new byte[0]));
            Assert.Contains("size = 17", Assert.ThrowsAny<Exception>(() => new IntelHexInputStream(longLine).calculateBinSizeAndCrc()).Message);
            string noEnd = Path.Combine(Env.Dir, "noend.hex");
            File.WriteAllText(noEnd, CareTests.Record(0, 0, new byte[] { 1 }));
            Assert.Contains("Not a HEX file", Assert.ThrowsAny<Exception>(() => new IntelHexInputStream(noEnd).calculateBinSizeAndCrc()).Message);
        }

        [Fact]
        public void EachPacketIsFramedAndTheNextGoesOutOnlyOnAWholeAck()
        {
            string file = Path.Combine(Env.Dir, "frames.hex");
            // The assertions below show that the image has 325 bytes, sent as a 232-byte piece and
            // a 93-byte piece.
            byte[] data = CareTests.Hex(file);
            List<byte[]> sent = new List<byte[]>();
            bool? result = null;
            CareDfuUart dfu = new CareDfuUart(line => { }, max => { }, inc => { });
            // Outgoing frames are caught from uartDataReqEvent and cut to txBytesLen. Incoming
            // bytes are fed back through handleUartInd, wrapped as a port indication.
            dfu.uartDataReqEvent += (sender, message) =>
            {
                SysModUart.EventArgsUartDataReq request = (SysModUart.EventArgsUartDataReq)message.messageArgs;
                sent.Add(request.txBytes.Take(request.txBytesLen).ToArray());
            };
            dfu.downloadResultIndEvent += (sender, e) => result = e.downloadResult;
            Action<byte[]> receive = bytes =>
            {
                SysMods.SysMessage indication = new SysMods.SysMessage();
                indication.messageArgs = new SysModUart.EventArgsUartDataInd { rxBytes = bytes };
                dfu.handleUartInd("port", indication);
            };
            // A whole acknowledgement is these eight bytes. Its first four match the four that
            // open every frame sent.
            byte[] ack = { 0x63, 0x61, 0x72, 0x65, 0x01, 0x05, 0x05, 0xF0 };

            dfu.doDfuFirmwareDownload(file);
            // A frame is the four opening bytes, a four-byte little-endian payload length, the
            // payload, the XOR of the payload bytes, and 0xF0. The first frame holds the single
            // byte 0xA5, so its check byte is also 0xA5.
            Assert.Equal(new byte[] { 0x63, 0x61, 0x72, 0x65, 1, 0, 0, 0, 0xA5, 0xA5, 0xF0 }, sent.Last());
            // The acknowledgement arrives split, with a stray byte between its halves. The joined
            // bytes are not a whole acknowledgement, so nothing more is sent.
            receive(ack.Take(5).ToArray());
            receive(new byte[] { 0x00 });
            receive(ack.Skip(5).ToArray());
            Assert.Single(sent);
            // The same split without the stray byte is joined across the two reads and releases
            // the next frame.
            receive(ack.Take(5).ToArray());
            receive(ack.Skip(5).ToArray());
            Assert.Equal(2, sent.Count);
            // The second frame carries 2, then 0x148 = 328, which is the 325-byte image padded to
            // a multiple of four; each is written as four little-endian bytes.
            byte[] start = { 2, 0, 0, 0, 0x48, 1, 0, 0 };
            Assert.Equal(new byte[] { 0x63, 0x61, 0x72, 0x65, 8, 0, 0, 0 }.Concat(start).Concat(new byte[] { (byte)start.Aggregate(0, (x, b) => x ^ b), 0xF0 }), sent.Last());
            // Four more acknowledgements release four more frames: one whose payload starts with
            // 1, the two image pieces, and one starting with 4.
            for (int i = 0; i < 4; i++)
            {
                receive(ack);
            }
            Assert.Equal(6, sent.Count);
            Assert.Equal(new byte[] { 1, 0, 0, 0 }, sent[2].Skip(8).Take(4));
            // 246 bytes = 4 opening + 4 length + 4 leading payload bytes + 232 image bytes + check
            // byte + 0xF0. The last piece is 93 bytes plus three zero pad bytes.
            Assert.Equal(246, sent[3].Length);
            Assert.Equal(data.Take(232), sent[3].Skip(12).Take(232));
            Assert.Equal(data.Skip(232).Concat(new byte[3]), sent[4].Skip(12).Take(96));
            Assert.Equal(new byte[] { 4, 0, 0, 0 }, sent[5].Skip(8).Take(4));
            // The result is raised only on the acknowledgement of the sixth and last frame.
            Assert.Null(result);
            receive(ack);
            Assert.True(result);
            dfu.doCloseFirmware();

            // Each packet is resent once before its ack: an ack starts the three resends again.
            result = null;
            dfu.doDfuFirmwareDownload(file);
            // Each round waits up to 3 seconds (30 × 100 ms) for exactly one new frame, equal to
            // the frame before it, and then acknowledges it. Because sent still holds the frames
            // of the first run, count - 1 always names the latest frame.
            for (int i = 0; i < 6; i++)
            {
                int count = sent.Count;
                for (int wait = 0; wait < 30 && sent.Count == count; wait++)
                {
                    System.Threading.Thread.Sleep(100);
                }
                Assert.Equal(count + 1, sent.Count);
                Assert.Equal(sent[count - 1], sent[count]);
                receive(ack);
            }
            // A resend of every frame still ends in success.
            Assert.True(result);
            dfu.doCloseFirmware();
        }
    }
}
