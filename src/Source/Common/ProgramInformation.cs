/*
 * Reads the FileVersion string from a file's version resource, either the running assembly's or
 * the one at a given path.
 */
using System.Diagnostics;
using System.Reflection;

namespace DorteRo.System
{
    class ProgramInformation
    {
        public static string GetVersion()
        {
            return (FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion.ToString());
        }
        public static string GetVersion(string filePath)
        {
            return (FileVersionInfo.GetVersionInfo(filePath).FileVersion.ToString());
        }
    }
}
