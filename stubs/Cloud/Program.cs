// Stands in for the cloud hosts the app reaches: starts ONE of them on 127.0.0.1:<port>.
//   dotnet run --project stubs/Cloud -- <apolo|updates|feedback|projects|recraft> <port> [--option value ...]
// Each host lives in its own folder; Http.cs holds what they share.
using System.Net;
using Cloud;

if (args.Length < 2 || !int.TryParse(args[1], out int port))
{
    Console.Error.WriteLine("usage: Cloud <apolo|updates|feedback|projects|recraft> <port> [--option value ...]");
    return 2;
}

var options = Options.Parse(args.Skip(2).ToArray());
string prefix = $"http://127.0.0.1:{port}/";
IHost host = args[0] switch
{
    "apolo" => new Cloud.Apolo.ApoloHost(options),
    "updates" => new Cloud.Updates.UpdatesHost(options),
    "feedback" => new Cloud.Feedback.FeedbackHost(options, prefix),
    "projects" => new Cloud.Projects.ProjectsHost(options),
    "recraft" => new Cloud.Recraft.RecraftHost(options, prefix),
    _ => throw new ArgumentException($"unknown host '{args[0]}'"),
};

using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"{args[0]} stand-in listening on {prefix}");

while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(async () =>
    {
        try
        {
            await host.HandleAsync(context);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            context.Response.StatusCode = 500;
        }
        finally
        {
            context.Response.Close();
        }
    });
}
