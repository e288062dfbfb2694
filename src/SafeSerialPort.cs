/*
 * Wraps SerialPort so that a failed Open throws nothing and the port's base stream is kept out of
 * finalization while open. Dispose closes that stream itself, puts it back under finalization and
 * swallows any error. That includes the error raised when Open never succeeded and the stream
 * field is still null.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Runtime;
using System.Security;
using System.Security.Permissions;

namespace RunWatch
{
    public class SafeSerialPort : SerialPort
    {
        Stream theBaseStream;
        /// <summary>
        /// new only hides the base Open, so calls made through a SerialPort reference run the base
        /// method instead.
        /// </summary>
        new public void Open()
        {
            try
            {
                base.Open();
                this.theBaseStream = this.BaseStream;
                
                GC.SuppressFinalize(this.BaseStream);
            }
            catch
            {
            }

        }
        public void Dispose()
        {
            Dispose(true);
        }

        protected override void Dispose(Boolean disposing)
        {
            if (disposing && this.Container != null)
            {
                this.Container.Dispose();
            }
            try
            {
                if (theBaseStream.CanRead)
                {
                    theBaseStream.Close();
                    GC.ReRegisterForFinalize(this.theBaseStream);
                }
            }
            catch
            {
            }

            base.Dispose(disposing);
        }
    }
}
