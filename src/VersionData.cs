/*
 * Holds number, url, zipUrl and changeLog strings, all defaulting to empty strings.
 */
using System;

namespace RunWatch
{
    public class VersionData
    {
        public String url = "";
        public String number = "";
        public String zipUrl = "";
        public String changeLog = "";

        public VersionData()
        {
        }
    }
}
