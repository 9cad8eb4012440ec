/*
 * Records that describe a VPN session: login data, the routing state captured before connecting,
 * routes added for bypass, and the identity of the launched process.
 */
namespace VpnDesk;

sealed class VpnCredentialsRequiredException(string message) : InvalidOperationException(message);
sealed record Login(string User, string Password, bool Remember);
sealed record NativeRoute(string Prefix, uint Metric);
sealed record NativeSnapshot(bool Split, bool? ClassRouteDisabled, NativeRoute[] Routes);
/// <summary>
/// NativeBefore holds the pre-connection routing so it can be restored when the session ends. It
/// is null when nothing was changed: a profile that is not native, or Original routing.
/// </summary>
sealed record Session(Profile Profile, Options Options, NativeSnapshot? NativeBefore, int? ProcessId = null, long? ProcessStarted = null, string? ProcessStopEvent = null, LiveRoute[]? Bypass = null);
sealed record LiveRoute(string Prefix, uint Index, string NextHop, bool Existing);
