// Stand-in for the update-info service: answers GET /?version=V&lang=L&... on 127.0.0.1 with the
// UpdateInfo JSON that UpdateManagerBase reads, worked out from the version and settings.json beside it.
// Usage: UpdateServer [port]
using System;
using System.IO;
using System.Net;
using System.Text;
using Evsavel.Shared.Common;
using Newtonsoft.Json;

// Answers requests one at a time: an unreadable version query value gets 400; otherwise the
// UpdateInfo from settings.json is returned as JSON, typed Mandatory below MinimumVersion,
// NotMandatory below LatestVersion, else None.
var port = args.Length > 0 ? int.Parse(args[0]) : 8085;
var settings = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json")));
var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
listener.Start();
Console.WriteLine("Update-info server on http://127.0.0.1:{0}/", port);

while (true)
{
    var context = listener.GetContext();
    var query = context.Request.Url.Query;
    string body;
    if (!Version.TryParse(context.Request.QueryString["version"], out var version))
    {
        context.Response.StatusCode = 400;
        body = "missing or unreadable version";
        Console.WriteLine("{0} -> 400", query);
    }
    else
    {
        var updateType = version < settings.MinimumVersion ? UpdateType.Mandatory
            : version < settings.LatestVersion ? UpdateType.NotMandatory
            : UpdateType.None;
        settings.UpdateInfo.CurrentVersion.UpdateType = updateType;
        body = JsonConvert.SerializeObject(settings.UpdateInfo);
        context.Response.ContentType = "application/json";
        Console.WriteLine("{0} -> {1}", query, updateType);
    }
    var bytes = Encoding.UTF8.GetBytes(body);
    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
    context.Response.Close();
}

class Settings
{
    public Version LatestVersion { get; set; }
    public Version MinimumVersion { get; set; }
    public UpdateInfo UpdateInfo { get; set; }
}
