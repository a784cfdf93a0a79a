/*
 * Entry point that turns its single command-line argument, a URL, into a dictionary and hands it
 * to Worker.Run. The URL host becomes the "operation" entry and each query pair becomes its own
 * entry. A new GUID per run tags every log line so one run's lines can be told apart from
 * another's. Any exception from parsing or from the worker is logged by message only, and the
 * rolling file appenders are flushed before the process exits.
 */
using MisaLio.Api.Core;
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using System;
using System.Collections.Generic;

namespace MisaLio.Worker
{
    public partial class Program
    {
        static string LOG_FILE_PATH = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MisaLio", "worker-log.txt");

        public static ILog Logger;

        static void Main(string[] args)
        {
            EnableLogger();
            // Logging is enabled first because every other member, including ParseArgs, writes
            // through the static Logger.
            var executableId = Guid.NewGuid();
            Logger.InfoFormat("[{0}] Start ", executableId);
            try
            {
                // A missing argument throws IndexOutOfRangeException inside this try, so it is
                // logged like any other failure rather than crashing the process.
                Worker.Run(ParseArgs(args[0], executableId), executableId);
            }
            catch (Exception e)
            {
                Logger.ErrorFormat(" [{0}] {1}", executableId, e.Message);
            }
            Logger.InfoFormat("[{0}] Finish ", executableId);
            FlushLogger();
        }

        private static IDictionary<string, string> ParseArgs(string url, Guid executableId)
        {
            Logger.Info($"[{executableId}] Parsing {url}");
            Uri uri = CreateUri(url);
            IDictionary<string, string> dict = new Dictionary<string, string>() { { "operation", uri.Host } };
            if (uri.Query.Length > 0)
            {
                // Substring(1) drops the leading '?'. A repeated key keeps its last value, and an
                // empty segment such as in "a=1&&b=2" adds an empty key.
                foreach (string pair in uri.Query.Substring(1).Split(new char[] { '&' }))
                {
                    // The limit of 2 keeps any further '=' inside the value, and a pair with no
                    // '=' gets an empty value.
                    string[] parts = pair.Split(new char[] { '=' }, 2);
                    string key = Uri.UnescapeDataString(parts[0]);
                    string value = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : string.Empty;
                    dict[key] = value;
                }
            }
            return dict;
        }

        private static Uri CreateUri(string url)
        {
            try
            {
                return new Uri(url);
            }
            catch (Exception)
            {
                // Every parse failure is replaced by this fixed message, and the original
                // exception is discarded.
                throw new Exception("vstupní parametr musí být url");
            }
        }

        private static void FlushLogger()
        {
            // Only RollingFileAppender instances are flushed, so their buffered lines reach the
            // file before Main returns.
            foreach (IAppender appender in ((Logger)Logger.Logger).Appenders)
            {
                var rollingAppender = appender as RollingFileAppender;
                if (rollingAppender != null)
                {
                    rollingAppender.Flush(0);
                }
            }
        }
    }
}
