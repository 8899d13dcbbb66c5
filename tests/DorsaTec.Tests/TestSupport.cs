/*
 * Test doubles: an HTTP handler that serves fixed pages, a logger that keeps formatted messages,
 * and a temporary folder that is removed on dispose.
 */
namespace DorsaTec.Tests;

using System.Net;

/// <summary>Serves the pages it holds by URL and answers 404 to the rest, counting requests.</summary>
public sealed class RepositoryHandler : HttpMessageHandler
{
    public Dictionary<string, string> Pages { get; } = [];
    public Dictionary<string, int> Requests { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Unescaping lets a request for %40TFAR/ match a page stored under @TFAR/, and counts are
        // kept under the same unescaped key.
        var url = Uri.UnescapeDataString(request.RequestUri!.AbsoluteUri);
        // Parallel downloads can send requests at once, hence the lock.
        lock (Requests) Requests[url] = Requests.GetValueOrDefault(url) + 1;
        return Task.FromResult(Pages.TryGetValue(url, out var page)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(page) }
            : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    /// <summary>
    /// Builds one listing line: a link, then the date and size separated by spaces.
    /// </summary>
    public static string NginxRow(string name, string date, string size) =>
        $"<a href=\"{name}\">{name}</a>   {date}   {size}\n";
}

public sealed class ListLogger<T> : ILogger<T>
{
    public List<string> Messages { get; } = [];

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        // Locked because the services may log from parallel tasks.
        lock (Messages) Messages.Add(formatter(state, exception));
    }
}

public sealed class TempFolder : IDisposable
{
    /// <summary>
    /// Each instance gets a new folder with a dorsatec- prefix.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("dorsatec-").FullName;

    public string Write(string relativePath, string content)
    {
        var file = System.IO.Path.Combine(Path, relativePath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
        File.WriteAllText(file, content);
        return file;
    }

    /// <summary>
    /// Deletes the folder and everything in it.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, true);
}
