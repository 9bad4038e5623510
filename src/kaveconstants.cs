/*
 * Numeric codes shared with the native engine: callback event types, scanning-mode bits,
 * object-processing choices and the key-file name length that sizes KAV_LICENSE_INFO.KeyFileName.
 * They are uint constants, so they fit directly into the uint parameters and fields used in
 * KaveFunctions.
 */
using System;

namespace KAVSDK7
{
    public class KaveConstants
    {
        //------------------------------------------------------------------------
        //-    Callback event type
        //------------------------------------------------------------------------

        public const uint EVENT_ERROR =                      0x00000001;
        public const uint EVENT_INPROGRESS =                 0x00000002;
        public const uint EVENT_DETECT =                     0x00000004;
        public const uint EVENT_SUSPECTED =                  0x00000008;
        /// <summary>
        /// 0x0A is 0x08 | 0x02, and 0x0C and 0x0E overlap the lower codes the same way. Event codes
        /// must therefore be told apart by equality, since a bit test for 0x08 also matches 0x0A.
        /// </summary>
        public const uint EVENT_DISINFECTED =                0x0000000A;
        public const uint EVENT_DELETED =                    0x0000000C;
        public const uint EVENT_OK =                         0x0000000E;
        public const uint EVENT_REQUEST =                    0x00000010;
        public const uint EVENT_RESULT =                     0x00000020;
        public const uint EVENT_CLEANFAILED =                0x00000040;
        public const uint EVENT_NEWSIZE =                    0x00000080;
        public const uint EVENT_OBJECT_INTERCEPTED =         0x00000100;
        public const uint EVENT_OBJECT_BEGIN =               0x00000101;
        public const uint EVENT_FIRSTBYTES =                 0x00000102;
        public const uint EVENT_MAX_DEPTH_EXCEEDED =         0x00000103;
        public const uint EVENT_RELOAD_DATABASES_STARTED =   0x00000200;
        public const uint EVENT_RELOAD_DATABASES_FINISHED =  0x00000400;

        //------------------------------------------------------------------------
        //-    Scanning and Cleaning mode
        //------------------------------------------------------------------------

        public const uint KAV_O_M_PACKED =                   0x00000001;
        /// <summary>
        /// Each mode constant is a distinct power of two, so several can be OR-ed into one mode
        /// value; 0x01 | 0x02 gives 0x03, covering both packed and archived objects.
        /// </summary>
        public const uint KAV_O_M_ARCHIVED =                 0x00000002;
        public const uint KAV_O_M_CA =                       0x00000004;
        public const uint KAV_O_M_MAILBASES =                0x00000020;
        public const uint KAV_O_M_MAILPLAIN =                0x00000040;
        public const uint KAV_O_M_NTFS_ADS =                 0x00000080;
        public const uint KAV_O_M_ICHECKER =                 0x00000100;

        public const uint KAV_O_M_HEURISTIC_LEVEL_SHALLOW =  0x00002000;
        public const uint KAV_O_M_HEURISTIC_LEVEL_MEDIUM =   0x00004000;
        public const uint KAV_O_M_HEURISTIC_LEVEL_DETAIL =   0x00008000;

        //------------------------------------------------------------------------
        //-    Object processing
        //------------------------------------------------------------------------

        public const uint KAV_SKIP =                         0x00000001;
        /// <summary>
        /// These run 1 to 5, and 3 equals 1 | 2, so each is a single choice rather than a
        /// combinable flag.
        /// </summary>
        public const uint KAV_DELETE =                       0x00000002;
        public const uint KAV_CLEAN_DELETE =                 0x00000003;
        public const uint KAV_CLEAN_SKIP   =                 0x00000004;
        public const uint KAV_REQUEST   =                    0x00000005;

        /// <summary>
        /// This is the SizeConst of KAV_LICENSE_INFO.KeyFileName, an inline buffer of 256 UTF-16
        /// chars (512 bytes), with the last char holding the terminator.
        /// </summary>
        public const uint KAV_MAX_KEYFILE_NAME =             256;
    }
}
