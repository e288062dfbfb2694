/*
 * Runs a stop-and-wait firmware download to the care device over UART. doDfuFirmwareDownload loads
 * the Intel HEX image and either sends the force-bootloader packet or, with the flag off, fakes
 * its ack. Each ack that handleUartInd recognises moves careDfuState one step, through the start,
 * init, data and stop packets, and sends the next packet. DfuPacket writes every packet into the
 * shared _careBlpPduBuffer at offset 8, _addUartTransportHeader frames it, and uartDataReqEvent
 * hands it out, while a one-shot one-second timer resends the same frame when no ack comes. The
 * result goes to downloadResultIndEvent, which, like uartDataReqEvent, needs a subscriber before
 * the download starts because both are invoked directly.
 */
using System;
using System.Linq;
using System.Text;
using static RunWatch.SysMods;
using System.Timers;

namespace RunWatch
{
    public class CareDfuUart
    {
        /**
         * \brief The size of Uart Transport overhead, without any CARE BLP DFU Protocol PDU payload.
         * \note The following is FYI:
         UART Transport Packet Format : 4 + 4 + [variable bytes of Payload] + 1 + 1
            Tag : Variable Bytes [4]
            Length : Variable Bytes [4], LittleEndian
                     The length of Payload field in bytes.
            Payload : Variable Bytes [0-n]
            CRC : Variable Bytes [1] : 1 byte XOR. Range covered from Length field through Payload field.
            End Byte : Variable Bytes [1]
         */
        const int _CARE_BLP_DFU_PROTOCOL_OVERHEAD = 14;
        const int _CARE_BLP_PDU_BUFFER_SIZE = 246;  // 80% of O2B message pool's maximum limit of 307.
        const int CARE_BLP_UART_TRANSPORT_TAG_SIZE = 4;
        const int CARE_BLP_UART_TRANSPORT_LENGTH_SIZE = 4;
        const int CARE_BLP_UART_TRANSPORT_CRC_SIZE = 1;
        const int CARE_BLP_UART_TRANSPORT_END_BYTE_SIZE = 1;
        /// <summary>
        /// Ten bytes of framing surround each payload: 4 tag bytes, 4 length bytes, 1 CRC byte and
        /// 1 end byte. Payloads are written at offset 8, right after the tag and length.
        /// </summary>
        const int CARE_BLP_UART_TRANSPORT_OVERHEAD = (CARE_BLP_UART_TRANSPORT_TAG_SIZE +
                                                      CARE_BLP_UART_TRANSPORT_LENGTH_SIZE +
                                                      CARE_BLP_UART_TRANSPORT_CRC_SIZE +
                                                      CARE_BLP_UART_TRANSPORT_END_BYTE_SIZE);
        const int CARE_BLP_OPCODE_SIZE = 4;
        private static byte _CARE_BLP_END_BYTE = 0xF0;

        /// <summary>
        /// Records which packet was sent last; handleUartInd picks the next packet from it.
        /// </summary>
        private CareDfuUartStateEnum careDfuState;
        private IntelHexInputStream _cpAppImageInputStream;
        private DfuPacket _dfuPacket;
        /// <summary>
        /// Holds the frame currently in flight. A resend sends it again unchanged, so it is only
        /// rebuilt after an ack.
        /// </summary>
        private byte[] _careBlpPduBuffer;
        private int _transmissionLen;                       // Data size with the uart transport header.

        /* Reporting events for threads ( Since the UI main thread does not accept control from non-main thread directly. */
        public delegate void RaiseLoggingEventLoggingEvent(string messageToLog);
        public delegate void ProgressMaxReportEventHandler(int max);
        public delegate void ProgressUpdateReportEventHandler(int inc);

        /// <summary>
        /// Raised for every frame to send, resends included.
        /// </summary>
        public event EventHandler<SysMessage> uartDataReqEvent;
        /// <summary>
        /// Raised once with true after the stop packet is acked, or with false when a packet stays
        /// unacked after all retries.
        /// </summary>
        public event EventHandler<EventArgsCareDfuDownloadResultInd> downloadResultIndEvent;

        /* Timer to check the ack from care */
        private Timer _t702WaitForPeerAckTimer;
        /// <summary>
        /// Up to three resends per packet after the first try; the fourth timeout reports failure.
        /// An ack starts the count again for the next packet.
        /// </summary>
        private int _N702_MAX = 3;
        /// <summary>
        /// Counts timer expiries for the packet in flight; every ack from the device resets it to
        /// 0.
        /// </summary>
        private int _n702;
        /// <summary>
        /// The eight bytes that count as an ack, matched anywhere in the received stream.
        /// </summary>
        private byte[] _ACK_PATTERN = new byte[] { 0x63, 0x61, 0x72, 0x65, 0x01, 0x05, 0x05, _CARE_BLP_END_BYTE };
        private RaiseLoggingEventLoggingEvent _raiseLoggingEventLoggingEvent;
        private ProgressMaxReportEventHandler _progressMaxReportEventHandler;
        private ProgressUpdateReportEventHandler _progressUpdateReportEventHandler;
        /// <summary>
        /// True by default; when false, the force-bootloader packet isn't sent and a fake ack
        /// starts the download from the start packet.
        /// </summary>
        private bool _isForceBootloaderPacketNeeded;
        /// <summary>
        /// Number of leading _ACK_PATTERN bytes matched so far, kept across calls so that an ack
        /// split between UART reads is still found.
        /// </summary>
        private int _ackedIndex;

        /* Debug */
        int _debugTotalLen;

        public enum CareDfuUartStateEnum
        {
            CARE_DFU_STATE_INVALID = 0,
            CARE_DFU_STATE_INIT = 1,
            CARE_DFU_STATE_FORCE_BOOTLOADER_PACKET_SENT = 2,
            CARE_DFU_STATE_START_PACKET_SENT = 3,
            CARE_DFU_STATE_INIT_PACKET_SENT_AND_DATA_PACKET_IN_PROGRESS = 4,
            CARE_DFU_STATE_DATA_PACKETS_FINISHED = 5,
            CARE_DFU_STATE_STOP_PACKET_SENT = 6,
            CARE_DFU_STATE_MAX
        }

        /// <summary>
        /// The three callbacks are stored as given; the logging one is called without a null check,
        /// so it must be non-null.
        /// </summary>
        public CareDfuUart(RaiseLoggingEventLoggingEvent raiseLoggingEventLoggingEvent,
                           ProgressMaxReportEventHandler progressMaxReportEventHandler,
                           ProgressUpdateReportEventHandler progressUpdateReportEventHandler)
        {
            _raiseLoggingEventLoggingEvent = raiseLoggingEventLoggingEvent;
            _progressMaxReportEventHandler = progressMaxReportEventHandler;
            _progressUpdateReportEventHandler = progressUpdateReportEventHandler;
            _isForceBootloaderPacketNeeded = true;

            _careBlpPduBuffer = new byte[_CARE_BLP_PDU_BUFFER_SIZE];
            _t702WaitForPeerAckTimer = new System.Timers.Timer();
            // One-shot with a 1000 ms interval, so each Start allows one second for the next ack.
            _t702WaitForPeerAckTimer.AutoReset = false;
            _t702WaitForPeerAckTimer.Interval = 1000;
            _t702WaitForPeerAckTimer.Elapsed += _t702WaitForPeerAckTimer_onExpiryGenericHandler;
            _n702 = 0;
            _ackedIndex = 0;

            careDfuState = CareDfuUartStateEnum.CARE_DFU_STATE_INIT;
        }

        /// <summary>
        /// Must be called before doDfuFirmwareDownload, which is where the flag is read.
        /// </summary>
        public void setIsForceBootloaderPacketNeeded(bool isForceBootloaderPacketNeeded)
        {
            _isForceBootloaderPacketNeeded = isForceBootloaderPacketNeeded;
        }

        /// <summary>
        /// Reads the image size and CRC before DfuPacket is built, so any error there reaches the
        /// caller before anything is sent.
        /// </summary>
        public void doDfuFirmwareDownload(String cpAppHexFilePath)
        {
            // open the hex file
            _cpAppImageInputStream = new IntelHexInputStream(cpAppHexFilePath);
            try
            {
                _cpAppImageInputStream.calculateBinSizeAndCrc();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            _dfuPacket = new DfuPacket(_cpAppImageInputStream);

            // DFU-STEP: 1. Start with Send Force BL Packet
            int payloadLen = _dfuPacket.getForceBootloaderPacket(_careBlpPduBuffer, CARE_BLP_UART_TRANSPORT_TAG_SIZE + CARE_BLP_UART_TRANSPORT_LENGTH_SIZE);
            _transmissionLen = _addUartTransportHeader(payloadLen);
            // The state is set before the write, so an ack arriving before this method returns is
            // treated as the answer to this packet; in INIT, no branch of handleUartInd would act
            // on it.
            careDfuState = CareDfuUartStateEnum.CARE_DFU_STATE_FORCE_BOOTLOADER_PACKET_SENT;
            if (_isForceBootloaderPacketNeeded)
            {
                _writeData2Care(_careBlpPduBuffer, _transmissionLen);
                // Started after the write; this is the first of up to four one-second waits for
                // this packet.
                _t702WaitForPeerAckTimer.Start();
                _raiseLoggingEventLoggingEvent("Send FORCE BOOTLOADER PACKET [size = " + _cpAppImageInputStream.getAppImageBinSize() + " bytes]");
            }
            else
            {
                // Builds a message shaped like a UART indication that holds exactly the ack
                // pattern, and passes it with this as sender. handleUartInd then leaves the timer
                // alone and sends the start packet at once.
                SysMessage uartInd = new SysMessage();
                uartInd.destModID = SysModsEnum.MOD_ID_INVALID;

                SysModUart.EventArgsUartDataInd fakeAck = new SysModUart.EventArgsUartDataInd();
                fakeAck.rxBytes = new byte[_ACK_PATTERN.Length];
                Buffer.BlockCopy(_ACK_PATTERN, 0, fakeAck.rxBytes, 0, _ACK_PATTERN.Length);

                uartInd.messageArgs = fakeAck;
                handleUartInd(this, uartInd);
            }
        }

        /// <summary>
        /// Closes the image file stream, which doDfuFirmwareDownload must have opened first.
        /// </summary>
        public void doCloseFirmware()
        {
            _cpAppImageInputStream._appImageBinFileStream.Close();
        }

        /// <summary>
        /// Logs the first dataLen bytes in hex, then raises uartDataReqEvent with the buffer and
        /// the length, so only that prefix of the 246-byte buffer is meant to go out.
        /// </summary>
        private void _writeData2Care(byte[] pData, Int32 dataLen)
        {
            String strData2Care = convertBytesToHexStr("[_writeData2Care] ", pData, dataLen);
            _raiseLoggingEventLoggingEvent(strData2Care);
            // Send UART_DATA_REQ message to UART module.
            SysModUart.EventArgsUartDataReq args = new SysModUart.EventArgsUartDataReq();
            args.txBytes = pData;
            args.txBytesLen = dataLen;
            SysMessage UartDataReq = new SysMessage();
            UartDataReq.destModID = SysModsEnum.MOD_ID_INVALID;
            UartDataReq.messageID = SysMessagesEnum.MSG_ID_UART_DATA_REQ;
            UartDataReq.messageArgs = args;
            EventHandler<SysMessage> handler = uartDataReqEvent;
            handler(this, UartDataReq);
        }

        /// <summary>
        /// Synchronized like handleUartInd, so a resend and an ack never run at the same time on
        /// this object. On the fourth expiry for a packet it reports failure and leaves the timer
        /// stopped.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private void _t702WaitForPeerAckTimer_onExpiryGenericHandler(Object Sender, EventArgs e)
        {
            // Post-increment: resends happen while _n702 is 0, 1 and 2.
            if (_n702++ < _N702_MAX)
            {
                _raiseLoggingEventLoggingEvent("RETRANSMISSION : DFU no ack during [" + careDfuState.ToString() + "] state");
                _writeData2Care(_careBlpPduBuffer, _transmissionLen);
                // Stop followed by Start restarts the one-shot timer for a full interval after the
                // resend.
                _t702WaitForPeerAckTimer.Stop();
                _t702WaitForPeerAckTimer.Start();
                return;
            }
            String strState = "No luck : DFU no ack during [" + careDfuState.ToString() + "] state";
            _raiseLoggingEventLoggingEvent(strState);
            EventHandler<EventArgsCareDfuDownloadResultInd> result = downloadResultIndEvent;
            EventArgsCareDfuDownloadResultInd e1 = new EventArgsCareDfuDownloadResultInd();
            e1.downloadResult = false;
            result(this, e1);
        }

        /// <summary>
        /// Scans the received bytes for the ack pattern, then sends the next packet for the current
        /// state. Bytes after a complete ack in the same chunk are not examined, and a chunk
        /// without a complete ack changes nothing except _ackedIndex.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void handleUartInd(Object sender, EventArgs args)
        {
            // 1. Check if the acked pattern is true.
            SysMessage UartInd = (SysMessage)args;
            SysModUart.EventArgsUartDataInd e = (SysModUart.EventArgsUartDataInd)UartInd.messageArgs;
            System.Byte[] rxBytes = e.rxBytes;
            int rxBytesLen = e.rxBytes.Length;

            bool isAckedBytes = false;
            int i = 0;
            for (; i < rxBytesLen; ++i)
            {
                // A mismatched byte resets the match, and may itself start an ack.
                if (rxBytes[i] != _ACK_PATTERN[_ackedIndex])
                {
                    // Example: after three bytes have matched, a byte equal to _ACK_PATTERN[0]
                    // leaves the index at 1, and any other mismatching byte sets it to 0.
                    _ackedIndex = rxBytes[i] == _ACK_PATTERN[0] ? 1 : 0;
                    continue;
                }
                ++_ackedIndex;
                if (_ackedIndex == _ACK_PATTERN.Length)
                {
                    _raiseLoggingEventLoggingEvent("Successfully received ack during [" + careDfuState.ToString() + "] state");
                    isAckedBytes = true;
                    _ackedIndex = 0;
                    break;
                }
            }
            if (!isAckedBytes)
            {
                return;
            }

            if (sender != this)
            {
                // Stop timer only when the UART event is really from CARE
                _t702WaitForPeerAckTimer.Stop();
                _n702 = 0;
            }

            int dataLen;
            // 2. Service Execution
            if (careDfuState == CareDfuUartStateEnum.CARE_DFU_STATE_FORCE_BOOTLOADER_PACKET_SENT)
            {
                // DFU-STEP: 3. Send Start Packet
                dataLen = _dfuPacket.getStartDataPacket(_careBlpPduBuffer, CARE_BLP_UART_TRANSPORT_TAG_SIZE + CARE_BLP_UART_TRANSPORT_LENGTH_SIZE);
                _transmissionLen = _addUartTransportHeader(dataLen);
                _writeData2Care(_careBlpPduBuffer, _transmissionLen);
                // The progress maximum is the image size in bytes, set once before any data
                // packet.
                if (this._progressMaxReportEventHandler != null)
                {
                    this._progressMaxReportEventHandler(_dfuPacket.getAppImageBinSize());
                }
                careDfuState = CareDfuUartStateEnum.CARE_DFU_STATE_START_PACKET_SENT;

                // Each sending branch starts the timer after its write, so the ack for the new
                // packet is waited for and resent on silence.
                _t702WaitForPeerAckTimer.Start();
                _raiseLoggingEventLoggingEvent("Send START DATA PACKET [size = " + _cpAppImageInputStream.getAppImageBinSize() + " bytes]");
            }
            else if (careDfuState == CareDfuUartStateEnum.CARE_DFU_STATE_START_PACKET_SENT)
            {
                // DFU-STEP: 5. Send Init Packet
                dataLen = _dfuPacket.getInitPacket(_careBlpPduBuffer, CARE_BLP_UART_TRANSPORT_TAG_SIZE + CARE_BLP_UART_TRANSPORT_LENGTH_SIZE);
                _transmissionLen = _addUartTransportHeader(dataLen);
                _writeData2Care(_careBlpPduBuffer, _transmissionLen);
                careDfuState = CareDfuUartStateEnum.CARE_DFU_STATE_INIT_PACKET_SENT_AND_DATA_PACKET_IN_PROGRESS;

                _t702WaitForPeerAckTimer.Start();
                _raiseLoggingEventLoggingEvent("Send INIT PACKET [crc = " + String.Format("{0:X2}", _cpAppImageInputStream.getCrc()) + "]");
                // The debug byte total starts again from zero before the first data packet.
                _debugTotalLen = 0;
            }
            else if (careDfuState == CareDfuUartStateEnum.CARE_DFU_STATE_INIT_PACKET_SENT_AND_DATA_PACKET_IN_PROGRESS)
            {
                // DFU-STEP: 7. Send Data Packets
                dataLen = _dfuPacket.getDataPacket(_careBlpPduBuffer, CARE_BLP_UART_TRANSPORT_TAG_SIZE + CARE_BLP_UART_TRANSPORT_LENGTH_SIZE, _careBlpPduBuffer.Length - CARE_BLP_UART_TRANSPORT_OVERHEAD);
                // getDataPacket is limited to 246 - 10 = 236 payload bytes, so a full data packet
                // fills the buffer with a 246-byte frame.
                _transmissionLen = _addUartTransportHeader(dataLen);
                _writeData2Care(_careBlpPduBuffer, _transmissionLen);
                if (this._progressUpdateReportEventHandler != null)
                {
                    this._progressUpdateReportEventHandler(dataLen);
                }

                // Adds the frame length minus the 10 framing bytes and 4 more bytes for each
                // packet.
                _debugTotalLen += (_transmissionLen - CARE_BLP_UART_TRANSPORT_OVERHEAD - 4);
                _raiseLoggingEventLoggingEvent("Send DATA PACKET [size = " + _transmissionLen + ", total = " + _debugTotalLen + " bytes]");
                // A packet shorter than the 236-byte limit is taken as the last one. Example: a
                // return of 236 means the next ack sends another data packet, while a return of
                // 100 moves to DATA_PACKETS_FINISHED, so the next ack sends the stop packet.
                if (dataLen < (_careBlpPduBuffer.Length - CARE_BLP_UART_TRANSPORT_OVERHEAD))
                {
                    careDfuState = CareDfuUartStateEnum.CARE_DFU_STATE_DATA_PACKETS_FINISHED;
                }
                _t702WaitForPeerAckTimer.Start();
            }
            else if (careDfuState == CareDfuUartStateEnum.CARE_DFU_STATE_DATA_PACKETS_FINISHED)
            {
                // DFU-STEP: Send STOP packet. We got ACK packet without CRC check
                dataLen = _dfuPacket.getStopDataPacket(_careBlpPduBuffer, CARE_BLP_UART_TRANSPORT_TAG_SIZE + CARE_BLP_UART_TRANSPORT_LENGTH_SIZE);
                _transmissionLen = _addUartTransportHeader(dataLen);
                _writeData2Care(_careBlpPduBuffer, _transmissionLen);
                careDfuState = CareDfuUartStateEnum.CARE_DFU_STATE_STOP_PACKET_SENT;

                _t702WaitForPeerAckTimer.Start();
                _raiseLoggingEventLoggingEvent("Send STOP DATA PACKET");
            }
            else if (careDfuState == CareDfuUartStateEnum.CARE_DFU_STATE_STOP_PACKET_SENT)
            {
                // Last step
                _raiseLoggingEventLoggingEvent("DFU successfully completed, congratulations!!!");
                // Report back Dfu download result to DfuApp module.
                EventHandler<EventArgsCareDfuDownloadResultInd> result = downloadResultIndEvent;
                // No timer is started here, so after the stop packet's ack nothing more is sent or
                // resent.
                EventArgsCareDfuDownloadResultInd e1 = new EventArgsCareDfuDownloadResultInd();
                e1.downloadResult = true;
                result(this, e1);
            }
        }

        /// <summary>
        /// Frames the payload that DfuPacket already wrote at offset 8: the tag at 0–3, the
        /// little-endian length at 4–7, then a CRC byte and the end byte after the payload. Returns
        /// the frame length, dataLen + 10; for example, a 236-byte payload gives 246, the whole
        /// buffer, so dataLen must be at most 236 to fit.
        /// </summary>
        private int _addUartTransportHeader(int dataLen)
        {
            int i = 0;
            int index = 0;
            int crc = 0;
            //Add UART Tag
            _careBlpPduBuffer[index++] = (byte)0x63;
            _careBlpPduBuffer[index++] = (byte)0x61;
            _careBlpPduBuffer[index++] = (byte)0x72;
            _careBlpPduBuffer[index++] = (byte)0x65;

            //Add UART TLV length Field - 4 bytes Little EndianFormat
            index += DfuPacket.writeFourBytesLittleEndian(dataLen, _careBlpPduBuffer, index);

            //Add Payload - Variable
            for (i = 0; i < dataLen; i++)
            {
                // The CRC is the XOR of the payload bytes only, starting after the length field;
                // for a payload of 01 02 04 it is 07.
                crc ^= _careBlpPduBuffer[(index + i)];
            }
            index += dataLen;

            //Add CRC 1 Byte
            _careBlpPduBuffer[index++] = (byte)(crc & 0xff);

            //Add END Byte 1 Byte
            _careBlpPduBuffer[index++] = _CARE_BLP_END_BYTE;

            return index;
        }

        /* DEBUG API */
        private String convertBytesToHexStr(String tag, byte[] byteArray, Int32 numBytes)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(tag);
            for (int i = 0; i < numBytes; i++)
            {
                if (i > 0)
                {
                    sb.Append(':');
                }
                sb.AppendFormat("{0:X2}", byteArray[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// downloadResult is true after the stop packet's ack and false once the retries run out.
        /// </summary>
        public class EventArgsCareDfuDownloadResultInd : EventArgs
        {
            public bool downloadResult { get; set; }
            public EventArgsCareDfuDownloadResultInd() : base() { }
        }
    }
}
