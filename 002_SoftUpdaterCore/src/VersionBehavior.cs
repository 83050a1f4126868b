/*
 * Holds update-server settings and builds the update URL from them. The settings are parsed from
 * and written to a pipe-separated string host|port|exe|link|level|webapp. The class also holds the
 * manifest file name and root folder name shared with the manifest builder, and it forwards log
 * messages to the asynchronous log writer.
 */
using System;

namespace SoftUpdater.Core
{
    public class VersionBehavior
    {
        /// <summary>
        /// These are static and not read-only, so changing them affects every later URL and
        /// manifest path.
        /// </summary>
        public static string UpdaterRoot = "UpdaterRoot";
        public static string VersionFileName = "FileVersion.txt";

        public string ServerHost { get; private set; }
        public int ServerPort { get; private set; }
        public string ExeName { get; private set; }
        public string ServerLink { get; private set; }
        public int UpdaterLevel { get; private set; }
        public string WebApplication { get; private set; }


        public VersionBehavior(string serverHost, int serverPort, string exeName, string serverLink, int updaterLevel = 1, string webAppName = "Service")
        {
            this.ServerHost = serverHost;
            this.ServerPort = serverPort;
            this.ExeName = exeName;
            this.ServerLink = serverLink;
            this.UpdaterLevel = updaterLevel;
            this.WebApplication = webAppName;
        }
        /// <summary>
        /// At least five fields are required. An unparseable port or level becomes 0 because the
        /// TryParse result is ignored. The sixth field is used only when there are exactly six
        /// fields; otherwise the application name defaults to "Service", so "h|8080|a.exe|v1|2"
        /// gives "Service".
        /// </summary>
        public static VersionBehavior CreateVersionBehavior(string param)
        {
            if (string.IsNullOrEmpty(param)) return null;
            var objs = param.Split(new char[] { '|' });

            if (objs == null || objs.Length < 5) return null;

            string host = objs[0];
            int portNum;
            int.TryParse(objs[1], out portNum);
            string exe = objs[2];
            string link = objs[3];
            int level;
            int.TryParse(objs[4], out level);

            if (objs.Length == 6)
                return new VersionBehavior(host, portNum, exe, link, level, objs[5]);
            return new VersionBehavior(host, portNum, exe, link, level);
        }
        /// <summary>
        /// Always writes six fields, so the output parses back with WebApplication kept, as long as
        /// no field contains "|".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}|{1}|{2}|{3}|{4}|{5}", ServerHost, ServerPort, ExeName, ServerLink, UpdaterLevel, WebApplication);
        }

        public string Url { 
            get {
                if (string.IsNullOrEmpty(WebApplication))
                    return string.Format("http://{0}:{1}/{2}/{3}/", ServerHost, ServerPort, UpdaterRoot, ServerLink);
                return string.Format("http://{0}:{1}/{4}/{2}/{3}/", ServerHost, ServerPort, UpdaterRoot, ServerLink, WebApplication);
            }
        }

        public static void WriteLog(string content)
        {
            SimpleLogHelper.WriteAsync(content);
        }
    }
}
