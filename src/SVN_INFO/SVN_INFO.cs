/*
 * Holds fixed revision constants for the build; the console tool's banner prints
 * SVN_REVISION_BUILD from here.
 */
using System;

namespace SVN_INFO
{
    public class SVN_Info
    {
        public const int SVN_REVISION_NUMBER = 393;
        public const String SVN_REVISION = "1.0.393";
        public const String SVN_REVISION_BUILD = "1.0 build 393";
        public const Boolean MODIFICATION_FOUND = true;
        public const String SVN_REVISION_DATE = "2015/01/23 17:42:14";

    }
}
