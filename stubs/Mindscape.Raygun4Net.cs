// Stand-in for the Raygun crash-report client (Mindscape.Raygun4Net). The crash-report server is
// the folder of setting ENGINE_CRASH_REPORTS: each report sent is one JSON file there.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Utilizr.Info;

namespace Mindscape.Raygun4Net
{
    public class RaygunIdentifierMessage
    {
        public RaygunIdentifierMessage(string user)
        {
            Identifier = user;
        }

        public string Identifier { get; set; }
        public bool IsAnonymous { get; set; }
        public string FullName { get; set; }
        public string UUID { get; set; }
    }

    public class RaygunCustomGroupingKeyEventArgs : EventArgs
    {
        public RaygunCustomGroupingKeyEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }

        /// <summary>
        /// Reports with the same key form one group; null leaves the grouping to the server.
        /// </summary>
        public string CustomGroupingKey { get; set; }
    }

    public class RaygunClient
    {
        /// <summary>
        /// The API key is ignored in this stub, unlike Raygun4Net, whose client sends it with every
        /// report so the server can tell which application the report belongs to.
        /// </summary>
        public RaygunClient(string apiKey)
        {
        }

        public string ApplicationVersion { get; set; }

        public RaygunIdentifierMessage UserInfo { get; set; }

        public event EventHandler<RaygunCustomGroupingKeyEventArgs> CustomGroupingKey;

        public void Send(Exception exception, IList<string> tags, IDictionary userCustomData)
        {
            var grouping = new RaygunCustomGroupingKeyEventArgs(exception);
            // Only the grouping-key event is raised here; Raygun4Net also raises SendingMessage
            // before each report, and a handler there can change or cancel it.
            CustomGroupingKey?.Invoke(this, grouping);

            var report = new
            {
                OccurredOn = DateTime.UtcNow,
                Error = new { ClassName = exception.GetType().FullName, exception.Message, exception.StackTrace },
                Version = ApplicationVersion,
                Tags = tags,
                UserCustomData = userCustomData,
                User = UserInfo,
                GroupingKey = grouping.CustomGroupingKey
            };
            var folder = AppInfo.SettingPath("ENGINE_CRASH_REPORTS", "crash-reports");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, $"{report.OccurredOn:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.json"), JsonConvert.SerializeObject(report, Formatting.Indented));
        }
    }
}
