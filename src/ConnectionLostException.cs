using System;

namespace RunWatch
{
    /// <summary>
    /// Thrown by a watch step whose retries ran out; syncData and upgradeFirmware catch it.
    /// </summary>
    public class ConnectionLostException : Exception
    {
    }
}
