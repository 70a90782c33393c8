/*
 * Turns each NLog event routed here into a LogMessage by rendering the configured named layout
 * parameters, and holds it in an in-memory queue. When an event at Error level or above carries a
 * "sendToApi" property, SendToApi merges everything queued so far into one LogMessage and POSTs it
 * as JSON to Host, using a bearer token from TokenSource. Write enqueues before it sends, so the
 * triggering event is part of the batch it sends. The queue is cleared only after an HTTP 200.
 * After an empty token or any other status the events stay queued and go out with the next
 * triggering event.
 */
using NLog;
using NLog.Config;
using NLog.Targets;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net;
using System.Reflection;

namespace InstalatorCore.Commons
{
    /// <summary>
    /// The attribute registers this target under the name "ApiLogTarget", so NLog configuration can
    /// refer to it by that type name.
    /// </summary>
    [Target("ApiLogTarget")]
    public class ApiLogTarget : Target
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Base URL handed to RestClient. The request uses an empty resource, so the POST goes to
        /// this URL itself.
        /// </summary>
        [RequiredParameter]
        public string Host { get; set; }

        /// <summary>
        /// Called once per send attempt. A null or empty result skips the request and leaves the
        /// queue untouched.
        /// </summary>
        [RequiredParameter]
        public Func<string> TokenSource { get; set; }

        /// <summary>
        /// Filled from "parameter" elements in the configuration. LogMessageFactory looks them up
        /// by exact, case-sensitive Name with FirstOrDefault, so the first entry with a given name
        /// wins and names it does not ask for are ignored.
        /// </summary>
        [ArrayParameter(typeof(MethodCallParameter), "parameter")]
        public IList<MethodCallParameter> Parameters { get; private set; } = new List<MethodCallParameter>();

        /// <summary>
        /// The 100 is only the initial capacity. The queue is emptied once the API has taken it, so
        /// each send carries the events since the last one.
        /// </summary>
        private Queue<LogMessage> Buffer = new Queue<LogMessage>(100);

        /// <summary>
        /// Runs for every event routed to this target. Events below Error, or without the property,
        /// only accumulate in Buffer.
        /// </summary>
        protected override void Write(LogEventInfo logEvent)
        {
            LogMessage logMssg = LogMessageFactory(logEvent);
            Buffer.Enqueue(logMssg);
            // Only the presence of the "sendToApi" key matters, not its value. For example, an
            // Error without that property is queued but sends nothing.
            if (logEvent.Level >= LogLevel.Error && logEvent.Properties.ContainsKey("sendToApi"))
            {
                SendToApi(Buffer);
            }
        }

        /// <summary>
        /// Read once when the type is initialised and stamped into every message as
        /// ApplicationVersion.
        /// </summary>
        private static string _appVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        /// <summary>
        /// Write passes Buffer itself here, so the Clear below empties the target's own queue.
        /// </summary>
        private void SendToApi(Queue<LogMessage> buffer)
        {
            int index = 0;
            // Snapshot taken before the token check. When the token is missing, nothing is removed
            // from the queue.
            var messages = buffer.ToList();
            var token = TokenSource();
            if (string.IsNullOrEmpty(token))
                return;
            var client = new RestClient(Host);
            LogMessage logMssg = LogMessageMerge(messages);
            var request = new RestRequest("", Method.POST);
            request.RequestFormat = DataFormat.Json;
            request.AddHeader("authorization", $"Bearer {token}");
            request.AddBody(logMssg);

            // The call is synchronous, so Write waits for the response. Any status other than 200,
            // including other 2xx codes, is treated as failure and only logged at Debug.
            var response = client.Post(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                _logger.Debug("Nie udało się wysłać logów do api - " + response.ErrorMessage);
                return;
            }
            buffer.Clear();
            _logger.Debug($"wysłano {index++} log {response.StatusCode} - {logMssg.Message}");
            _logger.Debug("Wysłano logi do api");
        }

        /// <summary>
        /// Merges the messages in queue order. Scalar fields end up with the last message's value,
        /// which is the newest event. Message and Exception grow by one line per event. Email,
        /// Phone, Nip and User keep the last non-empty value, so messages A (Email "x") then B
        /// (Email "") give Email "x". With no messages, every field is left at its default.
        /// </summary>
        private LogMessage LogMessageMerge(IEnumerable<LogMessage> messages)
        {
            var result = new LogMessage();
            foreach (var m in messages)
            {
                result.ApplicationName = m.ApplicationName;
                result.ApplicationVersion = m.ApplicationVersion;
                result.SessionID = m.SessionID;
                result.Date = m.Date;
                result.WindowsVersion = m.WindowsVersion;
                result.Is64Bit = m.Is64Bit;
                result.ProcessorCount = m.ProcessorCount;
                result.Dotnet = m.Dotnet;
                result.Memory = m.Memory;
                result.Level = "ERROR";
                // Each line's timestamp is given in UTC. The Level is always forced to ERROR.
                result.Message += $"{m.Date.ToUniversalTime():yyyy-MM-dd HH:mm:ss.ffff} {m.Message} {Environment.NewLine}";
                // Exception stays null when no message has one, rather than becoming an empty
                // string.
                if (!string.IsNullOrEmpty(m.Exception))
                    result.Exception += m.Exception + Environment.NewLine;
                if (!string.IsNullOrEmpty(m.Email))
                    result.Email = m.Email;
                if (!string.IsNullOrEmpty(m.Phone))
                    result.Phone = m.Phone;
                if (!string.IsNullOrEmpty(m.Nip))
                    result.Nip = m.Nip;
                if (!string.IsNullOrEmpty(m.User))
                    result.User = m.User;
            }
            return result;
        }

        /// <summary>
        /// Each field is the rendered layout of the parameter with the matching name, or a fallback
        /// when that parameter is absent. The "guid" and "processorCount" parameters must exist and
        /// render a GUID and an integer. Without them, new Guid and int.Parse receive an empty
        /// string and throw out of Write. A missing "is64Bit" falls back to true. A missing "date"
        /// uses the current local time as text.
        /// </summary>
        private LogMessage LogMessageFactory(LogEventInfo logEvent)
        {
            var result = new LogMessage
            {
                ApplicationName = "Instalator",
                ApplicationVersion = _appVersion,
                SessionID = new Guid(Parameters.FirstOrDefault(p => p.Name == "guid")?.Layout.Render(logEvent) ?? ""),
                Date = DateTime.Parse(Parameters.FirstOrDefault(p => p.Name == "date")?.Layout.Render(logEvent) ?? DateTime.Now.ToString()),
                WindowsVersion = Parameters.FirstOrDefault(p => p.Name == "windowsVersion")?.Layout.Render(logEvent) ?? "",
                Is64Bit = bool.Parse(Parameters.FirstOrDefault(p => p.Name == "is64Bit")?.Layout.Render(logEvent) ?? bool.TrueString),
                ProcessorCount = int.Parse(Parameters.FirstOrDefault(p => p.Name == "processorCount")?.Layout.Render(logEvent) ?? ""),
                Dotnet = Parameters.FirstOrDefault(p => p.Name == "dotnet")?.Layout.Render(logEvent) ?? "",
                Memory = Parameters.FirstOrDefault(p => p.Name == "memory")?.Layout.Render(logEvent) ?? "",
                Level = Parameters.FirstOrDefault(p => p.Name == "level")?.Layout.Render(logEvent) ?? "",
                Message = Parameters.FirstOrDefault(p => p.Name == "message")?.Layout.Render(logEvent) ?? "",
                Exception = Parameters.FirstOrDefault(p => p.Name == "exception")?.Layout.Render(logEvent) ?? "",
                Email = Parameters.FirstOrDefault(p => p.Name == "email")?.Layout.Render(logEvent) ?? "",
                Phone = Parameters.FirstOrDefault(p => p.Name == "phone")?.Layout.Render(logEvent) ?? "",
                Nip = Parameters.FirstOrDefault(p => p.Name == "nip")?.Layout.Render(logEvent) ?? "",
                User = Parameters.FirstOrDefault(p => p.Name == "user")?.Layout.Render(logEvent) ?? ""
            };
            // DateTime.Parse gives a value with Local kind when the text carries an offset or "Z",
            // and ToLocalTime leaves such a value unchanged. Text without an offset gives
            // Unspecified kind, which ToLocalTime treats as UTC and shifts by the local offset.
            result.Date = result.Date.ToLocalTime();
            return result;
        }
        /// <summary>
        /// Shape of the JSON body that SendToApi serialises with AddBody. One instance is built per
        /// event and one merged instance per send.
        /// </summary>
        private class LogMessage
        {
            public string ApplicationName { get; set; }
            public string ApplicationVersion { get; set; }
            public Guid SessionID { get; set; }
            public string User { get; set; }
            public DateTime Date { get; set; }
            public string WindowsVersion { get; set; }
            public bool Is64Bit { get; set; }
            public int? ProcessorCount { get; set; }
            public string Dotnet { get; set; }
            public string Memory { get; set; }
            public string Level { get; set; }
            public string Message { get; set; }
            public string Exception { get; set; }
            public string Email { get; set; }
            public string Phone { get; set; }
            public string Nip { get; set; }
        }
    }
}
