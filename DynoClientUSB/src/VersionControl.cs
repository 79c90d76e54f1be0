/*
 * Holds a version number as three byte constants: major, minor and sub.
 */
namespace DynoClientUSB
{
    static class VersionControl
    {
        public const byte versionMajor = 1;
        public const byte versionMinor = 0;
        public const byte versionSub = 0;
    }
}
