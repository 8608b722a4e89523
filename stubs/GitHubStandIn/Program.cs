// Stand-in for GitHub's REST API, for running and testing the release jobs on this machine. It
// serves, under /api/v3/, the three calls the program makes, for one local git repository:
// a pull request's commits (read from refs/pull/N/head), creating a release and uploading an
// asset to it. Releases and assets are kept in memory and printed on standard output.
// Usage: GitHubStandIn PORT REPOSITORY_PATH
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

int port = int.Parse(args[0]);
string repositoryPath = args[1];
string baseUrl = $"http://127.0.0.1:{port}";
var jsonOptions = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
var releases = new Dictionary<int, JsonObject>();

var listener = new HttpListener();
listener.Prefixes.Add(baseUrl + "/");
listener.Start();
Console.WriteLine($"listening on {baseUrl} for {repositoryPath}");

while (true)
{
    HttpListenerContext context = listener.GetContext();
    string path = context.Request.Url!.AbsolutePath;
    Match match;
    object? answer = null;
    int status = 404;
    if ((match = Regex.Match(path, @"^/api/v3/repos/[^/]+/[^/]+/pulls/(\d+)/commits$")).Success)
    {
        string[]? commits = ListPullRequestCommits(match.Groups[1].Value);
        if (commits != null)
        {
            (status, answer) = (200, commits.Select(commit => commit.Split('\n', 2))
                .Select(parts => new { Sha = parts[0], Commit = new { Message = parts[1].TrimEnd() } }));
        }
    }
    else if (context.Request.HttpMethod == "POST" && (match = Regex.Match(path, @"^/api/v3/repos/[^/]+/[^/]+/releases$")).Success)
    {
        JsonObject release = JsonNode.Parse(context.Request.InputStream)!.AsObject();
        int id = releases.Count + 1;
        release["id"] = id;
        release["upload_url"] = $"{baseUrl}{path}/{id}/assets{{?name,label}}";
        releases[id] = release;
        Console.WriteLine($"release {id}: tag {release["tag_name"]}, name {release["name"]}\n{release["body"]}");
        (status, answer) = (201, release);
    }
    else if (context.Request.HttpMethod == "POST" && (match = Regex.Match(path, @"^/api/v3/repos/[^/]+/[^/]+/releases/(\d+)/assets$")).Success
        && releases.ContainsKey(int.Parse(match.Groups[1].Value)))
    {
        using var content = new MemoryStream();
        context.Request.InputStream.CopyTo(content);
        var asset = new { Id = 1, Name = context.Request.QueryString["name"], Size = content.Length, ContentType = context.Request.ContentType, State = "uploaded" };
        Console.WriteLine($"asset for release {match.Groups[1].Value}: {asset.Name}, {asset.Size} bytes, {asset.ContentType}");
        (status, answer) = (201, asset);
    }

    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    JsonSerializer.Serialize(context.Response.OutputStream, answer ?? new { Message = "Not Found" }, jsonOptions);
    context.Response.Close();
}

// The commits reachable from refs/pull/N/head and not from HEAD, oldest first, each as
// "sha\nmessage"; null when the pull request is unknown.
string[]? ListPullRequestCommits(string number)
{
    var git = Process.Start(new ProcessStartInfo("git", ["-C", repositoryPath, "log", "--reverse", "--format=%H%n%B%x00", $"refs/pull/{number}/head", "--not", "HEAD", "--"])
    {
        RedirectStandardOutput = true,
        RedirectStandardError = true
    })!;
    string output = git.StandardOutput.ReadToEnd();
    git.WaitForExit();
    return git.ExitCode == 0 ? output.Split('\0').Select(commit => commit.Trim('\n')).Where(commit => commit != "").ToArray() : null;
}
