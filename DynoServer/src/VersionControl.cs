using System;

namespace DynoServer
{
    /// <summary>
    /// Message types for pings. Because no values are given, each member's number is its position,
    /// so the order must not change.
    /// </summary>
    enum PingType
    {
        /// <summary>
        /// Placeholder at value 0 so a zero value is never read as a real ping type.
        /// </summary>
        RESERVED,
        enabledDynoServer,
        disabledDynoServer,
        torpedoDynoServer
    }

    /// <summary>
    /// The major number must stay fixed once a release has been distributed, since the manager and
    /// comm libraries depend on it. Minor and sub changes stay backwards compatible.
    /// </summary>
    static class VersionControl
    {
        /*Version number changes as follows:
         
         Major revision:
         			an increment of the Major will cause a not-backwards-compatible change to occur in the DynoServer and will
         			also force a change to the DynoManager and the DynoComm libraries (in a not-backwards-compatible manner).
         			Once the system and DynoManager programs have been compiled, released, and distributed as an installer for one revision,
         			this major revision number MUST NOT change as this activity will cause backwards compatibility issues
         			between the various other activities associated with the DynoServer, such as databases and services.
         
         		A change of the Major number does not indicate a problem nor a reason to avoid the newer revisions,
         			but rather added and invaluable improvements to the system that will affect other software
         			activites that interact with the DynoServer.

         Minor revision:
         			an increment of the Minor will cause a backwards-compatible change to occur in the DynoServer and will also
         			force a backwards-compatible change to the DynoManager and the DynoComm libraries whereby new features and functions will be added,
         			though they will not be required for correct operation of the DynoServer - aka: the DynoServer still works
         			in version x.0.0 as it did in version x.1.0, and however, x.1.0 will have shiny new things that didn't
         			exist in earlier releases.

         Sub revision:
         			an increment of the Sub will cause a backwards-compatible change to occur in the DynoServer and will also
         			force a backwards-compatible change to the DynoManager and the DynoComm libraries whereby new features and functions
         			will be added, fixed, or changed though NONE of them will be required for correct operation of the DynoServer,
         			DynoManager, nor the DynoComm libraries, though it most likely will for proper execution of any other external activities.

         		The sub revision will be indicated by a number that is incremented per each official "release", whereby the "numbering" is as follows.
         			Last integer is for lab-use only and does not count as an actual installer candidate. The lab-use only integer is automatically
         			incremented on each built. Then once loaded onto different channels, the next number is more stable and the sub revision is
         			then incremented as follows, with live equaling released and the lab-use integer starts over:
         
         			#.#.##.align((0-9))	:	lab-use only
         			#.#.##.dev	:	developers
         			#.#.##.inlab	:	lab testing
         			#.#.##.xcl	:	customer logic
         			#.#.##.xcc	:	customer complete

         THESE RULES ARE IN EFFECT STARTING WITH #.0.0 and each associated release version.*/

        public const byte versionMajor = 1;
        /// <summary>
        /// Raise this for a compatible change that adds optional features.
        /// </summary>
        public const byte versionMinor = 0;
        /// <summary>
        /// Raise this for each official release along the dev, inlab, xcl and xcc path; the lab-use
        /// build counter starts over after each one.
        /// </summary>
        public const byte versionSub = 12;
    }
}
