/*
 * Sets up a message bus between modules. Each module derives from SysModBase and raises its
 * sysMessageEvent through sendMessage, which packs a destination module ID, a message ID and
 * arguments into a SysMessage. SysMods.handleMessage takes such a message and re-raises it on one
 * of three events, chosen by destination. Message IDs are grouped in numbered blocks per module,
 * and module IDs are a separate enum used for routing.
 */
using System;

namespace RunWatch
{
    public class SysMods
    {
        public SysMods()
        {
        }

        /// <summary>
        /// Each module owns a block of message IDs opened by a START entry with an explicit value;
        /// the entries after it count up by one, e.g. MSG_ID_UART_OPEN_REQ is 11 and
        /// MSG_ID_END_SAPD_ID_UART is 15.
        /// </summary>
        public enum SysMessagesEnum
        {
            /*Start*/
            MSG_ID_START_SAP_ID_INVALID = 0,
            MSG_ID_TEST = 1,
            MSG_ID_END_SAP_ID_INVALID,

            ////////////Source in dependancy order/////////////
            //*******MOD_ID_UART*************
            MSG_ID_START_SAP_ID_UART = 10,
            MSG_ID_UART_OPEN_REQ,
            MSG_ID_UART_CLOSE_REQ,
            MSG_ID_UART_DATA_REQ,
            MSG_ID_UART_DATA_IND,
            MSG_ID_END_SAPD_ID_UART,

            //*******MOD_ID_BTCUP*************
            MSG_ID_START_SAP_ID_CUP = 20,
            MSG_ID_CUP_DATA_REQ,
            MSG_ID_CUP_DATA_IND,
            MSG_ID_END_SAP_ID_CUP,

            //*******MOD_ID_BSLCP*************
            MSG_ID_START_SAP_ID_SLCP = 30,
            MSG_ID_SLCP_DATA_REQ,
            MSG_ID_SLCP_DATA_IND,
            MSG_ID_SLCP_READY_REQ,
            MSG_ID_END_SAP_ID_SLCP,

            //*******MOD_ID_BDLE*************
            MSG_ID_START_SAP_ID_BLE = 40,
            MSG_ID_BLE_START_REQ,
            MSG_ID_BLE_DATA_REQ,
            MSG_ID_BLE_DATA_IND,
            MSG_ID_END_SAP_ID_BLE,

            //////////*******MOD_ID_FBP*************
            MSG_ID_START_SAP_ID_FBP = 50,
            MSG_ID_FBP,
            MSG_ID_END_SAP_ID_FBP,

            //*******MOD_ID_BLP*************
            MSG_ID_START_SAP_ID_BLP = 60,
            MSG_ID_BLP_TICK_IND,
            MSG_ID_BLP_START_REQ,
            MSG_ID_BLP_TRANSFER_DOWNLOAD_AGENT_REQ,
            MSG_ID_BLP_TRANSFER_DOWNLOAD_AGENT_CNF,
            MSG_ID_END_SAP_ID_BLP,

            //*******MOD_ID_DAP*************
            MSG_ID_START_SAP_ID_DAP = 70,
            /// <summary>
            /// The DAP block counts from 71 up to MSG_ID_END_SAP_ID_DAP at 86, past 80; values stay
            /// distinct because the next explicit start is 100, so the block can grow to 99 before
            /// colliding.
            /// </summary>
            MSG_ID_DAP_START_REQ,
            MSG_ID_DAP_START_DOWNLOAD_AGENT_COMMAND_REQ,
            MSG_ID_DAP_START_DOWNLOAD_AGENT_COMMAND_CNF,
            MSG_ID_DAP_DOWNLOAD_APP_REQ,
            MSG_ID_DAP_DOWNLOAD_APP_CNF,
            MSG_ID_DAP_WRITE_COMMAND_REQ,
            MSG_ID_DAP_WRITE_COMMAND_CNF,
            MSG_ID_DAP_READ_COMMAND_REQ,
            MSG_ID_DAP_READ_COMMAND_CNF,
            MSG_ID_DAP_REBOOT_REQ,
            MSG_ID_DAP_REBOOT_CNF,
            MSG_ID_DAP_TUNNEL_DATA_REQ,
            MSG_ID_DAP_TUNNEL_DATA_CNF,
            MSG_ID_DAP_DEBUG_CARE_FORCE_BOOTLOADER_PACKET_REQ,
            MSG_ID_DAP_DEBUG_SLCP_SWITCH_TO_BOOTLOADER_REQ,
            MSG_ID_END_SAP_ID_DAP,

			//*******MOD_ID_APP_CONTROLLER*************
			MSG_ID_START_SAP_ID_APP_CONTROLLER = 100,
			MSG_ID_APP_CONTROLLER_PEER_BLP_READY_IND,
			MSG_ID_APP_CONTROLLER_PEER_DAP_READY_IND,
			MSG_ID_APP_CONTROLLER_PEER_DAP_TUNNEL_DATA_IND,
			MSG_ID_END_SAP_ID_APP_CONTROLLER,

            MSG_ID_START_SAP_ID_MAX = 500,
            MSG_ID_MAX = 501,
            MSG_ID_END_SAP_ID_MAX = 502,
        }

        /// <summary>
        /// Module IDs count from 0 for MOD_ID_INVALID up to 9 for MOD_ID_MAX and are not tied to
        /// the message-ID block values.
        /// </summary>
        public enum SysModsEnum
        {
            MOD_ID_INVALID = 0,
            MOD_ID_UART,
            MOD_ID_CUP,
            MOD_ID_SLC,
            MOD_ID_BLE,
            MOD_ID_APP_CONTROLLER,
            MOD_ID_BLP,
            MOD_ID_DAP,
            MOD_ID_APP_CONTROLLER_MAINFORM,
            MOD_ID_MAX
        }

        abstract public class SysModBase
        {
            protected MainForm _loggerForm;

            public event EventHandler<SysMessage> sysMessageEvent;
            /// <summary>
            /// Builds a SysMessage and raises sysMessageEvent synchronously with this module as
            /// sender. At least one handler must be attached first: with none, the copied delegate
            /// is null and the call throws NullReferenceException.
            /// </summary>
            public void sendMessage(SysModsEnum destModID, SysMessagesEnum messageID, EventArgs messageArgs)
            {
                SysMessage sysmessage = new SysMessage();
                sysmessage.destModID = destModID;
                sysmessage.messageID = messageID;
                sysmessage.messageArgs = messageArgs;

                EventHandler<SysMessage> handler = sysMessageEvent;
                handler(this, sysmessage);
            }

            abstract public void handleMessage(SysMessage sysMessage);
        }

        public class SysMessage : EventArgs
        {
            public SysModsEnum destModID { get; set; }
            public SysMessagesEnum messageID { get; set; }
            public EventArgs messageArgs { get; set; }
        }

        public event EventHandler<SysMessage> uartDataReqEvent;
        public event EventHandler<SysMessage> blpEvent;
        public event EventHandler<SysMessage> dapEvent;

        /// <summary>
        /// Its parameters accept any EventArgs, so it can be attached to a module's
        /// sysMessageEvent; the argument must be a SysMessage or the cast throws
        /// InvalidCastException. Each routed event also needs a subscriber, or raising it throws.
        /// </summary>
        public void handleMessage(object sender, EventArgs args)
        {
            SysMessage sysmsg = (SysMessage)args;
            // MOD_ID_UART goes to uartDataReqEvent, MOD_ID_APP_CONTROLLER to blpEvent and
            // MOD_ID_APP_CONTROLLER_MAINFORM to dapEvent; other destinations, such as MOD_ID_BLP
            // or MOD_ID_DAP, fall to default and are dropped.
            switch (sysmsg.destModID)
            {
                case SysModsEnum.MOD_ID_UART:
                    {
                        EventHandler<SysMessage> handler = uartDataReqEvent;
                        handler(this, sysmsg);
                    } break;
                case SysModsEnum.MOD_ID_APP_CONTROLLER:
                    {
                        EventHandler<SysMessage> handler = blpEvent;
                        handler(this, sysmsg);
                    } break;
                case SysModsEnum.MOD_ID_APP_CONTROLLER_MAINFORM:
                    {
                        EventHandler<SysMessage> handler = dapEvent;
                        handler(this, sysmsg);
                    } break;
				default:
					break;
			}
		}
		public void switchCupUpperLayer(SysModsEnum upperlayerModID)
		{
		}
    }
}
