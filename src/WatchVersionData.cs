/*
 * Holds timeZone and gid integers plus bootVer, fwVer and apVer strings, which default to empty.
 */
using System;

namespace RunWatch
{
    public class WatchVersionData
    {
        public int timeZone;
        public int gid;
        public String bootVer = "";
        public String fwVer = "";
        public String apVer = "";

        public WatchVersionData()
        {
        }
    }
}
