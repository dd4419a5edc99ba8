using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using AgentApp.Core;
using AgentApp.Service;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AgentApp.Service.Tests;

/// <summary>
/// Runs the service's host as Program builds it, against the stand-in cloud server, with a config
/// file that points every address at 127.0.0.1.
/// </summary>
public sealed class Agent : IAsyncDisposable
{
    public const string Email = "admin@example.com";
    public const string Password = "agent-pass";
    public static readonly string AuthFile = "/usr/share/EvtaRixAgentApp/Login/auth.dat";
    public static readonly string Folder = Directory.CreateTempSubdirectory("agentapp-tests").FullName;
    public static readonly string DataFile = Path.Combine(Folder, "data.json");
    public static readonly string ReceivedFile = Path.Combine(Folder, "received.jsonl");
    public static readonly int SyslogPort;
    private static readonly int serverPort;

    public IHost Host { get; }

    static Agent()
    {
        using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            SyslogPort = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        }
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        serverPort = ((IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();

        File.Copy(Path.Combine(AppContext.BaseDirectory, "data.json"), DataFile);
        var config = Path.Combine(Folder, "agent.config");
        File.WriteAllText(config, $"""
            <configuration><appSettings>
              <add key="ServerURI" value="http://127.0.0.1:{serverPort}" />
              <add key="SyslogPort" value="{SyslogPort}" />
              <add key="AgentAppVersion" value="1.0" />
              <add key="LogLevel" value="Debug" />
              <add key="InternetPingAddress" value="127.0.0.1" />
            </appSettings></configuration>
            """);
        AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", config);
        CloudServer.CloudServerApp.Create(new[]
        {
            "--urls", $"http://127.0.0.1:{serverPort}", "--data", DataFile, "--received", ReceivedFile
        }).StartAsync().Wait();
    }

    private Agent(IHost host)
    {
        Host = host;
    }

    /// <summary>
    /// Starts a host; without keepLogin any saved login is removed first.
    /// </summary>
    public static async Task<Agent> StartAsync(bool keepLogin = false)
    {
        if (!keepLogin && File.Exists(AuthFile))
        {
            File.Delete(AuthFile);
        }
        var host = Program.CreateHostBuilder(Array.Empty<string>()).Build();
        await host.StartAsync();
        // AgentWorker checks the saved login on its own thread; a login sent before that check
        // ends would be reset by it.
        await Task.Delay(500);
        return new Agent(host);
    }

    public T Service<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    /// <summary>
    /// One command over the command pipe, as ServiceControlClient sends it: the command line, an
    /// optional payload line, then one reply line.
    /// </summary>
    public static string Command(string command, string? payload = null)
    {
        using var client = new NamedPipeClientStream(".", IPCConfiguration.BackgroundCommandPipeName, PipeDirection.InOut);
        client.Connect(10000);
        using var writer = new StreamWriter(client, new UTF8Encoding(false), 1024, true);
        using var reader = new StreamReader(client, Encoding.UTF8, false, 1024, true);
        writer.WriteLine(command);
        if (payload != null)
        {
            writer.WriteLine(payload);
        }
        writer.Flush();
        return reader.ReadLine() ?? string.Empty;
    }

    public static T Command<T>(string command, string? payload = null) =>
        JsonConvert.DeserializeObject<T>(Command(command, payload))!;

    /// <summary>
    /// After a good login it waits for the first heartbeat's token refresh to be saved, so a
    /// logout or a new host does not race it.
    /// </summary>
    public static AuthenticateResponse Login(string tenant, string password = Password)
    {
        var refreshes = Received("refresh").Count;
        var response = Command<AuthenticateResponse>("Authenticate", JsonConvert.SerializeObject(
            new AuthenticateRequest(new LoginRequest { email = Email, password = password, tenant = tenant })));
        if (response.Success)
        {
            WaitFor(() => Received("refresh").Count > refreshes);
            Thread.Sleep(300);
        }
        return response;
    }

    public static EventStream Subscribe(string firstLine = "SubscribeEvents") => new EventStream(firstLine);

    public static void SendSyslog(string message)
    {
        using var udp = new UdpClient();
        var bytes = Encoding.ASCII.GetBytes(message);
        udp.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, SyslogPort));
    }

    /// <summary>
    /// What the stand-in server received of one kind, newest last.
    /// </summary>
    public static List<JsonNode> Received(string kind) =>
        !File.Exists(ReceivedFile) ? new List<JsonNode>() : File.ReadAllLines(ReceivedFile)
            .Select(line => JsonNode.Parse(line)!).Where(node => (string?)node["kind"] == kind).ToList();

    public static void EditData(Action<JsonNode> edit)
    {
        var data = JsonNode.Parse(File.ReadAllText(DataFile))!;
        edit(data);
        File.WriteAllText(DataFile, data.ToJsonString());
    }

    public static void WaitFor(Func<bool> condition, int seconds = 15)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until)
            {
                throw new TimeoutException("Condition not met in time.");
            }
            Thread.Sleep(200);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await Host.StopAsync();
        Host.Dispose();
    }
}

/// <summary>
/// A client of the event pipe that reads its lines in the background.
/// </summary>
public sealed class EventStream : IDisposable
{
    private readonly NamedPipeClientStream client = new(".", IPCConfiguration.BackgroundEventPipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
    private readonly StreamWriter writer;
    private readonly List<string> lines = new();
    private readonly Task reading;

    public EventStream(string firstLine)
    {
        client.Connect(10000);
        writer = new StreamWriter(client, new UTF8Encoding(false)) { AutoFlush = true };
        writer.WriteLine(firstLine);
        var reader = new StreamReader(client, Encoding.UTF8);
        reading = Task.Run(async () =>
        {
            string? line;
            while ((line = await reader.ReadLineAsync()) != null)
            {
                lock (lines)
                {
                    lines.Add(line);
                }
            }
        });
    }

    public bool Ended => reading.IsCompleted;

    public List<string> Lines
    {
        get
        {
            lock (lines)
            {
                return lines.ToList();
            }
        }
    }

    public List<IpcEventEnvelope> Events(string type) => Lines
        .Select(line => JsonConvert.DeserializeObject<IpcEventEnvelope>(line)!)
        .Where(envelope => envelope.EventType == type).ToList();

    public void Send(string line) => writer.WriteLine(line);

    public void Dispose() => client.Dispose();
}
