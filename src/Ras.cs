/*
 * The Windows RAS side of native profiles: dial and hang up through rasapi32, the connected
 * entries with their address and byte counters, the saved credentials, and the two phonebook
 * values that are plain text in the .pbk file. Dialling is synchronous in rasapi32, so it runs on
 * a worker thread.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace VpnDesk;

/// <summary>One connected RAS entry: the name and scope it was dialled from and its handle.</summary>
internal readonly record struct RasConnection(string Name, bool AllUsers, nint Handle)
{
    /// <summary>Entry names ignore case, as in Windows; the scope must match.</summary>
    public bool Dials(Profile p) => AllUsers == p.AllUsers && Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase);
}

internal static class Ras
{
    const int AllUsersFlag = 1, UserNameMask = 1, PasswordMask = 2, PppIp = 0x8021;
    const int BufferTooSmall = 603, AuthenticationFailure = 691;

    /// <summary>
    /// The [section] names of a phonebook; a phonebook that does not exist has none.
    /// </summary>
    public static string[] EntryNames(string phonebook) => File.Exists(phonebook)
        ? [.. File.ReadAllLines(phonebook).Select(line => Regex.Match(line, @"^\[(.+)\]\s*$")).Where(m => m.Success).Select(m => m.Groups[1].Value)]
        : [];

    public static bool ClassRouteDisabled(Profile p)
    {
        var path = WindowsVpn.Phonebook(p);
        var lines = File.Exists(path) ? File.ReadAllLines(path) : [];
        return Section(lines, p.Name) is { } section
            && lines.Skip(section.Start).Take(section.End - section.Start).Any(line => Regex.IsMatch(line, @"^\s*DisableClassBasedDefaultRoute\s*=\s*1\s*$"));
    }

    /// <summary>
    /// Replaces the key inside the entry's section, or adds it right after the section header.
    /// </summary>
    public static void ClassRouteDisabled(Profile p, bool disabled)
    {
        var path = WindowsVpn.Phonebook(p);
        var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : [];
        var (start, end) = Section([.. lines], p.Name) ?? throw new InvalidOperationException("Профиль «" + p.Name + "» не найден в телефонной книге Windows.");
        var line = "DisableClassBasedDefaultRoute=" + (disabled ? 1 : 0);
        var index = lines.FindIndex(start, end - start, text => Regex.IsMatch(text, @"^\s*DisableClassBasedDefaultRoute\s*="));
        if (index >= 0) lines[index] = line;
        else lines.Insert(start, line);
        File.WriteAllLines(path, lines);
    }

    /// <summary>
    /// The lines after the entry's header up to the next header; entry names ignore case, as in
    /// Windows.
    /// </summary>
    static (int Start, int End)? Section(string[] lines, string name)
    {
        var header = Array.FindIndex(lines, line => line.Trim().Equals("[" + name + "]", StringComparison.OrdinalIgnoreCase));
        if (header < 0) return null;
        var next = Array.FindIndex(lines, header + 1, line => line.TrimStart().StartsWith("["));
        return (header + 1, next < 0 ? lines.Length : next);
    }

    /// <summary>
    /// Saved credentials are tried first. When there are none, or Windows refuses them, the user
    /// is asked; no answer declines the dial and returns false.
    /// </summary>
    public static async Task<bool> Dial(Profile p, Func<string, string, Task<Login?>> windowsPrompt)
    {
        var phonebook = WindowsVpn.Phonebook(p);
        var saved = new RasCredentials { Size = Marshal.SizeOf<RasCredentials>(), Mask = UserNameMask | PasswordMask, UserName = "", Password = "", Domain = "" };
        if (RasGetCredentialsW(phonebook, p.Name, ref saved) != 0) saved.Mask = 0;
        if ((saved.Mask & PasswordMask) != 0 && saved.UserName.Length > 0)
        {
            var code = await Task.Run(() => DialOnce(phonebook, p.Name, saved.UserName, saved.Password));
            if (code == 0) return true;
            if (code != AuthenticationFailure) throw DialError(code);
        }
        var login = await windowsPrompt(p.Name, (saved.Mask & UserNameMask) != 0 ? saved.UserName : "");
        if (login is null) return false;
        var result = await Task.Run(() => DialOnce(phonebook, p.Name, login.User, login.Password));
        if (result != 0) throw DialError(result);
        if (login.Remember)
        {
            var credentials = new RasCredentials { Size = Marshal.SizeOf<RasCredentials>(), Mask = UserNameMask | PasswordMask, UserName = login.User, Password = login.Password, Domain = "" };
            Check(RasSetCredentialsW(phonebook, p.Name, ref credentials, false));
        }
        return true;
    }

    static InvalidOperationException DialError(int code) => new(code == AuthenticationFailure
        ? "Windows отклонила имя пользователя или пароль VPN."
        : "Windows не подключила VPN. Код " + code);

    /// <summary>
    /// A failed RasDial may still return a handle, and that handle must be hung up.
    /// </summary>
    static int DialOnce(string phonebook, string entry, string user, string password)
    {
        var parameters = new RasDialParams { Size = Marshal.SizeOf<RasDialParams>(), EntryName = entry, PhoneNumber = "", CallbackNumber = "", UserName = user, Password = password, Domain = "" };
        var code = RasDialW(IntPtr.Zero, phonebook, ref parameters, 0, IntPtr.Zero, out var handle);
        if (code != 0 && handle != IntPtr.Zero) RasHangUpW(handle);
        return code;
    }

    /// <summary>
    /// Windows wants the caller to wait until the connection is gone after RasHangUp; this waits
    /// up to 5 seconds.
    /// </summary>
    public static async Task HangUp(Profile p)
    {
        for (var index = 0; index < 20 && Find(p) is { } connection; index++)
        {
            if (index == 0) Check(RasHangUpW(connection.Handle));
            await Task.Delay(250);
        }
    }

    public static string LocalIpv4Address(Profile p)
    {
        var connection = Find(p) ?? throw new InvalidOperationException("Подключение «" + p.Name + "» не найдено.");
        var ip = new RasPppIp { Size = Marshal.SizeOf<RasPppIp>(), IpAddress = "", ServerIpAddress = "" };
        var size = ip.Size;
        Check(RasGetProjectionInfoW(connection.Handle, PppIp, ref ip, ref size));
        return ip.IpAddress;
    }

    static RasConnection? Find(Profile p) =>
        Connected().Where(c => c.Dials(p)).Cast<RasConnection?>().FirstOrDefault();

    public static RasConnection[] Connected()
    {
        var entries = new RasConn[4];
        while (true)
        {
            entries[0].Size = Marshal.SizeOf<RasConn>();
            var size = entries.Length * entries[0].Size;
            var code = RasEnumConnectionsW(entries, ref size, out var count);
            if (code == BufferTooSmall) { entries = new RasConn[size / entries[0].Size + 1]; continue; }
            Check(code);
            return [.. entries.Take(count).Select(entry => new RasConnection(entry.EntryName, (entry.Flags & AllUsersFlag) != 0, entry.Handle))];
        }
    }

    /// <summary>
    /// The 32-bit byte counters and the connection's duration in milliseconds, as TrafficMeter
    /// takes them; null when the connection is already gone.
    /// </summary>
    public static (uint Received, uint Sent, uint Duration)? Statistics(nint connection)
    {
        var stats = new RasStats { Size = Marshal.SizeOf<RasStats>() };
        return RasGetConnectionStatistics(connection, ref stats) == 0 ? (stats.BytesReceived, stats.BytesSent, stats.ConnectDuration) : null;
    }

    static void Check(int code)
    {
        if (code != 0) throw new InvalidOperationException("Ошибка RAS " + code);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct RasConn
    {
        public int Size;
        public IntPtr Handle;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)] public string EntryName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)] public string DeviceType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Phonebook;
        public int SubEntry;
        public Guid EntryId;
        public int Flags;
        public int LuidLow, LuidHigh;
        public Guid CorrelationId;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct RasDialParams
    {
        public int Size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)] public string EntryName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)] public string PhoneNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)] public string CallbackNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)] public string UserName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)] public string Password;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string Domain;
        public int SubEntry;
        public IntPtr CallbackId;
        public int IfIndex;
        public IntPtr EncPassword;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct RasCredentials
    {
        public int Size, Mask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)] public string UserName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)] public string Password;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string Domain;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct RasPppIp
    {
        public int Size, Error;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string IpAddress;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string ServerIpAddress;
        public int Options, ServerOptions;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct RasStats
    {
        public int Size;
        public uint BytesSent, BytesReceived, FramesSent, FramesReceived, CrcErrors, TimeoutErrors, AlignmentErrors,
            HardwareOverrunErrors, FramingErrors, BufferOverrunErrors, CompressionRatioIn, CompressionRatioOut, Bps, ConnectDuration;
    }

    [DllImport("rasapi32.dll", CharSet = CharSet.Unicode)]
    static extern int RasDialW(IntPtr extensions, string phonebook, ref RasDialParams parameters, int notifierType, IntPtr notifier, out IntPtr connection);
    [DllImport("rasapi32.dll")]
    static extern int RasHangUpW(IntPtr connection);
    [DllImport("rasapi32.dll", CharSet = CharSet.Unicode)]
    static extern int RasEnumConnectionsW([In, Out] RasConn[] connections, ref int size, out int count);
    [DllImport("rasapi32.dll", CharSet = CharSet.Unicode)]
    static extern int RasGetProjectionInfoW(IntPtr connection, int projection, ref RasPppIp info, ref int size);
    [DllImport("rasapi32.dll", CharSet = CharSet.Unicode)]
    static extern int RasGetCredentialsW(string phonebook, string entry, ref RasCredentials credentials);
    [DllImport("rasapi32.dll", CharSet = CharSet.Unicode)]
    static extern int RasSetCredentialsW(string phonebook, string entry, ref RasCredentials credentials, bool clear);
    [DllImport("rasapi32.dll")]
    static extern int RasGetConnectionStatistics(IntPtr connection, ref RasStats statistics);
}
