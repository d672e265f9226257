/*
 * Plain record of one published version, filled by VersionInfo.Load: id, name, date, four numeric
 * version parts and two display strings, which the constructor leaves null.
 */
using System;

namespace BSL_Tools.Settings
{
    public class VersionEntry
    {
        public string id;
        public string name;
        public int v_major;
        public int v_minor;
        public int v_sub1;
        public int v_sub2;
        public DateTime date;
        public string vtext;
        public string vtextBuild;

        public VersionEntry()
        {
            id = "";
            name = "";
            date = DateTime.MinValue;
            v_major = 0;
            v_minor = 0;
            v_sub1 = 0;
            v_sub2 = 0;
        }
    };
}
