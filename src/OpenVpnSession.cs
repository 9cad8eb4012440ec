/*
 * One OpenVPN process for a profile, driven through its management channel. The config is written
 * into the profile's session folder, and OpenVPN is started holding, asking for passwords through
 * the channel, and connecting back to a listener on 127.0.0.1. The channel's STATE, BYTECOUNT,
 * PASSWORD and HOLD messages set the status, the traffic meter and the flags that
 * VpnEngine.PollManaged reads. Messages are handled on the caller's context, so the prompt may
 * show a window.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace VpnDesk;

internal sealed class OpenVpnSession
{
    readonly Profile profile;
    readonly Func<string, bool, bool, Task<(string Username, string Password)?>> prompt;
    readonly Func<bool> autoReconnect;
    readonly TcpListener listener = new(IPAddress.Loopback, 0);
    readonly EventWaitHandle stopEvent;
    readonly TaskCompletionSource<bool> connected = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly TrafficMeter meter = new();
    StreamWriter? writer;
    /// <summary>
    /// The first hold is always released; after that a hold marks a restart.
    /// </summary>
    bool released;
    bool failed;

    public OpenVpnSession(Profile p, string config, Func<string, bool, bool, Task<(string Username, string Password)?>> prompt, Func<bool> autoReconnect)
    {
        profile = p;
        this.prompt = prompt;
        this.autoReconnect = autoReconnect;
        StopEventName = @"Global\VpnDesk.Stop." + Guid.NewGuid().ToString("N");
        stopEvent = new EventWaitHandle(false, EventResetMode.ManualReset, StopEventName);
        var directory = LocalFiles.SessionDirectory(p);
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, p.TunnelName + ".ovpn");
        File.WriteAllText(path, config);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Relative paths inside the profile (keys, certificates) stay relative to its own folder.
        Process = Process.Start(new ProcessStartInfo(Commands.OpenVpnPath,
            $"--config {Commands.Quote(path)} --management 127.0.0.1 {port} --management-client --management-query-passwords --management-hold --service {StopEventName} 0")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(p.Source))
        })!;
        Process.EnableRaisingEvents = true;
        Process.Exited += (_, _) =>
        {
            Active = false;
            listener.Stop();
        };
        _ = Listen();
    }

    public Process Process { get; }
    public string StopEventName { get; }
    public string Status { get; private set; } = "Подключение";
    public TrafficRate? Rate => meter.Current;
    public bool Active { get; private set; } = true;
    public bool ManagementClosed { get; private set; }
    public bool Reconnecting { get; private set; }
    public bool CredentialsRequired { get; private set; }

    /// <summary>
    /// Ends at the first CONNECTED state; a refused password, an unanswered prompt or the end of
    /// the channel ends it with an error.
    /// </summary>
    public Task WaitForConnection(CancellationToken token) => connected.Task.WaitAsync(token);

    /// <summary>
    /// Signals the stop event and asks over the channel; a process that has not exited within 8
    /// seconds is killed.
    /// </summary>
    public async Task Stop()
    {
        stopEvent.Set();
        try { if (writer is not null && !ManagementClosed) await writer.WriteLineAsync("signal SIGTERM"); }
        catch (Exception error) when (error is IOException or ObjectDisposedException) { }
        try { await Process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(8)); }
        catch (TimeoutException)
        {
            Process.Kill(true);
            await Process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(8));
        }
        listener.Stop();
        stopEvent.Dispose();
    }

    async Task Listen()
    {
        Exception? failure = null;
        try
        {
            using var client = await listener.AcceptTcpClientAsync();
            listener.Stop();
            using var reader = new StreamReader(client.GetStream());
            writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
            await writer.WriteLineAsync("state on");
            await writer.WriteLineAsync("bytecount 1");
            while (await reader.ReadLineAsync() is { } line) await Handle(line);
        }
        catch (Exception error) when (error is IOException or SocketException or ObjectDisposedException) { }
        catch (Exception error) { failure = error; }
        ManagementClosed = true;
        connected.TrySetException(failure ?? new InvalidOperationException("OpenVPN завершил работу до подключения."));
    }

    async Task Handle(string line)
    {
        if (line.StartsWith(">STATE:"))
        {
            var state = line.Split(',') is { Length: > 1 } parts ? parts[1] : "";
            Reconnecting = state == "RECONNECTING" || Reconnecting && state != "CONNECTED";
            if (state == "EXITING") Active = false;
            Status = state switch
            {
                "CONNECTED" => "Подключён",
                "AUTH" or "GET_CONFIG" => "Авторизация",
                _ => Reconnecting ? "Переподключение" : "Подключение"
            };
            if (state == "CONNECTED") connected.TrySetResult(true);
        }
        else if (line.StartsWith(">BYTECOUNT:"))
        {
            var counts = line.Substring(11).Split(',');
            if (counts.Length == 2 && ulong.TryParse(counts[0], out var received) && ulong.TryParse(counts[1], out var sent))
                meter.Observe(received, sent);
        }
        else if (line.StartsWith(">HOLD:"))
        {
            // After a restart the hold is kept while automatic reconnection is off, and the poll
            // then reports the interruption.
            if (!released || autoReconnect())
            {
                released = true;
                await writer!.WriteLineAsync("hold release");
            }
            else Reconnecting = true;
        }
        else if (line.StartsWith(">PASSWORD:Verification Failed"))
        {
            failed = true;
            CredentialsRequired = true;
            connected.TrySetException(new VpnCredentialsRequiredException("OpenVPN отклонил имя пользователя или пароль."));
        }
        else if (line.StartsWith(">PASSWORD:Need '"))
        {
            var type = line.Split('\'')[1];
            var askUser = line.Contains("username/password");
            Status = "Авторизация";
            if (await prompt(profile.Name, askUser, failed) is not { } answer)
            {
                CredentialsRequired = true;
                connected.TrySetException(new VpnCredentialsRequiredException("Учётные данные OpenVPN не введены."));
                return;
            }
            if (askUser) await writer!.WriteLineAsync($"username \"{type}\" {Quote(answer.Username)}");
            await writer!.WriteLineAsync($"password \"{type}\" {Quote(answer.Password)}");
        }
    }

    static string Quote(string value) => "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
}
