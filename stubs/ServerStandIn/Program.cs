// Stand-in server, not the real services: on 127.0.0.1 it answers the sign-in service's REST paths
// by refusing every sign-in, token refresh and licence read (in the service's own error shapes),
// answers a password-reset request as sent, and serves every other GET as a file from a folder
// (the update manifest). Nothing it is given makes it grant a licence.
//
//   dotnet run --project stubs/ServerStandIn -- <port> <folder>
using System.Net;
using System.Text;
using System.Text.Json;

namespace ServerStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 8787;
        string folder = args.Length > 1 ? args[1] : Directory.GetCurrentDirectory();
        using var listener = Start(port, folder);
        Console.WriteLine($"Stand-in server on http://127.0.0.1:{port}/ serving {Path.GetFullPath(folder)}");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Starts listening and answers requests on the thread pool until stopped.</summary>
    public static HttpListener Start(int port, string folder)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch { break; }
                _ = Task.Run(() => Answer(context, folder));
            }
        });
        return listener;
    }

    private static void Answer(HttpListenerContext context, string folder)
    {
        var request = context.Request;
        string path = request.Url!.AbsolutePath;
        try
        {
            // Routes are matched by path suffix only, and neither the method nor the body is read
            // on the refusing routes. Correct credentials or a live refresh token therefore get
            // the same error the real service returns only for bad ones.
            if (path.EndsWith("accounts:signInWithPassword"))
                Json(context, 400, AuthError("INVALID_LOGIN_CREDENTIALS"));
            else if (path.EndsWith("accounts:sendOobCode"))
                Json(context, 200, new { kind = "identitytoolkit#GetOobConfirmationCodeResponse", email = EmailOf(request) });
            else if (path.EndsWith("/v1/token"))
                Json(context, 400, new { error = new { code = 400, message = "INVALID_REFRESH_TOKEN", status = "INVALID_ARGUMENT" } });
            else if (path.Contains("/databases/"))
                Json(context, 403, new { error = new { code = 403, message = "Missing or insufficient permissions.", status = "PERMISSION_DENIED" } });
            else if (request.HttpMethod == "GET")
                File(context, folder, path);
            else
                Json(context, 404, new { error = new { code = 404, message = "Not found.", status = "NOT_FOUND" } });
        }
        finally
        {
            context.Response.Close();
        }
    }

    private static object AuthError(string code) => new
    {
        error = new { code = 400, message = code, errors = new[] { new { message = code, domain = "global", reason = "invalid" } } },
    };

    private static string? EmailOf(HttpListenerRequest request)
    {
        try
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            using var json = JsonDocument.Parse(reader.ReadToEnd());
            return json.RootElement.TryGetProperty("email", out var email) ? email.GetString() : null;
        }
        catch { return null; }
    }

    private static void Json(HttpListenerContext context, int status, object body)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.OutputStream.Write(bytes);
    }

    private static void File(HttpListenerContext context, string folder, string path)
    {
        string file = Path.Combine(folder, Uri.UnescapeDataString(path).TrimStart('/'));
        if (!System.IO.File.Exists(file))
        {
            context.Response.StatusCode = 404;
            return;
        }
        byte[] bytes = System.IO.File.ReadAllBytes(file);
        context.Response.ContentType = file.EndsWith(".json") ? "application/json" : "application/octet-stream";
        context.Response.OutputStream.Write(bytes);
    }
}
