/*
 * Appends timestamped lines to a log file in the application base directory and uploads that file
 * to a remote endpoint. LogInfo and LogError write through AddToLogFile while holding one shared
 * lock, and LogError then blocks until SubmitLogFile has tried an upload. SubmitLogFile needs a
 * stored token and the static settings, and it writes its own failures to the same file instead of
 * throwing them. Write errors are printed to the console and swallowed, so neither logging method
 * throws to its caller.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace zalvimex.eid.reader
{
    public static class Logger
    {
        private static readonly object _lock = new();
        /// <summary>
        /// Evaluated once, when the class is first used, so a process that runs past midnight keeps
        /// writing to the file named for the day it started.
        /// </summary>
        private static readonly string date = DateTime.Now.ToString("yyyy-MM-dd");
        private static readonly string logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"logs-{date}.txt");
        /// <summary>
        /// Must be assigned before SubmitLogFile reaches the post. A null value throws inside the
        /// try block, and that exception is logged as a failed submit.
        /// </summary>
        public static AppSettings _settings { get; set; }

        public static void LogError(string message, Exception? e = null)
        {
            lock (_lock)
            {
                try
                {
                    // When e is null, both Message and StackTrace are null, so the line ends with
                    // the fixed "not recorded" text.
                    AddToLogFile($"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")} -*ERROR*- {message} - {e?.Message} {e?.StackTrace ?? "Exception Was Not Recorded"}");
                    // Blocks the calling thread, still inside the lock, until the upload attempt
                    // finishes. Task.Run keeps the inner awaits off the caller's synchronization
                    // context.
                    Task.Run(async () => await SubmitLogFile()).Wait();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failed to log error: " + ex.Message);
                }
            }
        }
        public static void LogInfo(string message)
        {
            lock (_lock)
            {
                try
                {
                    AddToLogFile($"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")} - INFO - {message}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failed to log info: " + ex.Message);
                }
            }
        }
        public static string GetLogFilePath()
        {
            return logFilePath;
        }
        private static void AddToLogFile(string logMessage)
        {
            // The writer opens in append mode and creates the file if it is absent. It is disposed
            // after this one line, so the file is not held open between calls.
            try
            {
                using StreamWriter writer = new StreamWriter(logFilePath, true);
                writer.WriteLine(logMessage);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to write to log file: " + ex.Message);
            }
        }
        /// <summary>
        /// Sends the whole log file as multipart form data, authorized with the stored access token
        /// as a bearer token.
        /// </summary>
        public static async Task SubmitLogFile()
        {
            if (!File.Exists(logFilePath))
            {
                Console.WriteLine("Log file does not exist.");

                return;
            }
            // Collects a failure description. The finally block appends it only after the
            // using-declared client and stream in the try block are disposed, so the file is
            // already closed when the error line is written.
            var errorMessage = string.Empty;
            try
            {
                var data = await Helper.GetExistingTokenModel();
                // With no stored token, no upload is tried and nothing is logged.
                if (data is null)
                {
                    return;
                }
                var pharmacyName = Helper.ReadData(Constants.PHARMACY_NAME);
                using var client = new HttpClient();
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", data.access_token);

                using var fileStream = File.OpenRead(logFilePath);
                using var content = new MultipartFormDataContent();
                var streamContent = new StreamContent(fileStream);
                streamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");

                // The upload name is a path made of a fixed prefix, the saved pharmacy name, the
                // machine name and the log file name, so each machine's daily file goes to its own
                // folder.
                content.Add(streamContent, "logFile", $"zalvimex-eid-reader-prd/{pharmacyName}/{Environment.MachineName}/{Path.GetFileName(logFilePath)}");
                var response = await client.PostAsync(_settings.ZalvimexCareApi + "api/Document/upload-file", content);

                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync();
                    errorMessage = $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")} -*ERROR*- Failed to submit log file: {response.StatusCode} - {error}";
                    return;
                }
            }
            catch (Exception ex)
            {
                errorMessage = $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")} -*ERROR*- Failed to submit log file: {ex.Message} {ex.StackTrace}";
            }
            finally
            {
                if (!string.IsNullOrWhiteSpace(errorMessage))
                {
                    AddToLogFile(errorMessage);
                }
            }
        }
    }

}
