// Stand-in for the update server (a plain static file host) and for the cloud link that serves
// client.zip: it serves one folder as static files, with range requests, on the address given
// with --urls. Usage: dotnet run --project stubs/UpdateServer -- <folder> --urls http://127.0.0.1:<port>
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: UpdateServer <folder> --urls http://127.0.0.1:<port>");
    return 1;
}
// The folder is taken off the arguments first: an absolute path would read as a "/key" switch.
StaticFolderServer.Create(args[0], args[1..]).Run();
return 0;

/// <summary>The web application serving the folder, also started by the tests.</summary>
public static class StaticFolderServer
{
    public static WebApplication Create(string folder, string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.GetFullPath(folder)),
            ServeUnknownFileTypes = true,
            DefaultContentType = "application/octet-stream",
        });
        return app;
    }
}
