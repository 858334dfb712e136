/*
 * Builds the program's folder and file paths from the current working directory, and creates the
 * folders it needs. Every path is recomputed on each read, so changing the working directory moves
 * all of them at once. CreateMissingPaths makes the library, session and container folders exist,
 * so files such as the connection set or daily statistics can be written under Sessions.
 */
using System.IO;

namespace CeUpgrader
{
    public class DirectoryPaths
    {
        /// <summary>
        /// Ends with a separator, so the derived paths only append a name; for example, working
        /// directory "/opt/app" gives ConnectionsLibFolderPath "/opt/app/Comm".
        /// </summary>
        public static string FramePath => Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar;

        public static string DevicesLibFolder => "Devices";

        public static string DevicesLibFolderPath => FramePath + DevicesLibFolder;

        public static string ConnectionsLibFolder => "Comm";

        public static string ConnectionsLibFolderPath => FramePath + ConnectionsLibFolder;

        public static string AdditionalLibsFolder => "AdditionalLibs";

        public static string AdditionalLibsFolderPath => FramePath + AdditionalLibsFolder;

        public static string AdditionalLibsFolderWin => "win";

        public static string AdditionalLibsFolderUnix => "unix";

        public static string ContainersFolder => "Containers";

        /// <summary>
        /// This path and SessionFolderPath end with a separator so file names can be appended
        /// directly; DevicesLibFolderPath and AdditionalLibsFolderPath do not, which is why their
        /// subfolders below add one.
        /// </summary>
        public static string ContainersFolderPath => FramePath + ContainersFolder + Path.DirectorySeparatorChar;

        /// <summary>
        /// Absolute path, not built on FramePath, unlike WinLogsPath.
        /// </summary>
        public static string UnixLogsDir => "/var/log";

        public static string WinLogsDir => "Logs";

        public static string WinLogsPath => FramePath + WinLogsDir;

        public static string SessionFolder => "Sessions";

        public static string SessionFolderPath => FramePath + SessionFolder + Path.DirectorySeparatorChar;

        public static string ConnectionSetFileName => "Connections.json";

        public static string ConnectionSetPath => SessionFolderPath + ConnectionSetFileName;

        public static string SerialsFilePath => FramePath + SerialsFileName;

        public static string SerialsFileName => "serials.txt";

        public static string StatInfoFileName => "dailystat.txt";

        /// <summary>
        /// Gives the same string as SessionFolderPath + StatInfoFileName.
        /// </summary>
        public static string StatInfoPath =>
            FramePath + SessionFolder + Path.DirectorySeparatorChar + StatInfoFileName;

        private static void CheckFolder(string path)
        {
            // Directory.CreateDirectory also creates any missing parent folders.
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
        }

        public static void CreateMissingPaths()
        {
            CheckFolder(DevicesLibFolderPath);
            CheckFolder(ConnectionsLibFolderPath);
            CheckFolder(AdditionalLibsFolderPath);
            CheckFolder(SessionFolderPath);
            CheckFolder(ContainersFolderPath);
            CheckFolder(AdditionalLibsFolderPath);
            CheckFolder(AdditionalLibsFolderPath + Path.DirectorySeparatorChar + AdditionalLibsFolderWin);
            CheckFolder(AdditionalLibsFolderPath + Path.DirectorySeparatorChar + AdditionalLibsFolderUnix);
        }
    }
}
