// A stand-in for the host panel's SDK, which can't be had: only the members the plug-in calls.
namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>An outbound call failed: not reached, too slow, too large, or answered from elsewhere.</summary>
public sealed class PluginHttpException(string message, Exception? innerException = null)
    : Exception(message, innerException);
