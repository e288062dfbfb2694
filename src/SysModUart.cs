/*
 * Defines the UART message module: argument types for outgoing bytes with a length and for
 * received bytes, plus a handleMessage override that ignores every message.
 */
using System;

namespace RunWatch
{
    public class SysModUart:SysMods.SysModBase
    {

        public SysModUart()
        {
        }   

        public class EventArgsUartDataReq : EventArgs
        {
            public byte[] txBytes { get; set; }
            public int txBytesLen { get; set; }
        }
        public class EventArgsUartDataInd : EventArgs
         {
             public byte[] rxBytes { get; set; }
         }
 

        override public void handleMessage(SysMods.SysMessage sysMessage)
        {
            
        }
    }
}
