/*
 * Holds an upgrade flag plus url, newVersion and changeLog strings, each defaulting to empty.
 */
using System;

namespace RunWatch
{
    public class FwVersionData
    {
        public bool upgrade;
        public String url = "";
        public String newVersion = "";
        public String changeLog = "";

        public FwVersionData()
        {
        }
    }
}
