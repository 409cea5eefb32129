/*
 * Sends user feedback as JSON in a POST request and can attach the newest debug log file, encoded
 * in Base64. Where the logs are read from depends on the constructor: with a configuration it uses
 * its DataDir plus "Logs", and without one it asks the directory configuration provider.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using NetVerge;

public sealed class IssueReporter: IMessageSender
{
    private readonly IConfiguration _configuration;
    
    public IssueReporter(
        IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public IssueReporter()
    {
    }

    public async Task SendMessage(string text, bool sendDebugLog, string email)
    {
        var request = new FeedbackReport
        {
            Text = text,
            Email = email,
            Log = string.Empty
        };

        // Log stays an empty string when no log was asked for, when the folder is missing (null)
        // or when it holds no files (empty).
        if (sendDebugLog)
        {
            var data = GetDebugLog();

            if (!string.IsNullOrEmpty(data))
            {
                request.Log = Convert.ToBase64String(Encoding.UTF8.GetBytes(data));
            }
        }

        var httpClient = new HttpClient(AppServer.Url("https://app.example/service/reportIssue"), "POST", MiscHelpers.ToJson(request), "application/json");

        await httpClient.GetResponseAsync(true);
    }
    
    /// <summary>
    /// Puts the message in square brackets, always attaches the log and sends no email.
    /// </summary>
    public async Task SendMessage(string message)
    {
        await SendMessage($"[{message}]", true, null);
    }

    private string GetDebugLog()
    {
        // Reading the "DataDir" key relies on the configuration holding it whenever a
        // configuration was passed in.
        var folder = _configuration != null ? Path.Combine(_configuration["DataDir"], "Logs") : DirectoryConfigurationProvider.GetLogsDir();
        
        if (!Directory.Exists(folder))
        {
            return null;
        }
        
        // Takes the path that sorts last by name, so of "log1.txt" and "log2.txt" it picks
        // "log2.txt". This is the newest file only when file names sort by time.
        var file = Directory
            .EnumerateFiles(folder)
            .OrderByDescending(file => file)
            .FirstOrDefault();
        
        if (string.IsNullOrEmpty(file))
            return string.Empty;
        
        // FileShare.ReadWrite lets the file be read while the logger still has it open for
        // writing.
        using var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var streamReader = new StreamReader(fileStream);
        return streamReader.ReadToEnd();
    }
}
