/*
 * Decides when a connect link held back during a FiveM start may be handed to the client, and
 * which client edition takes a link while it runs.
 */
namespace PritaZo.Core;

public static class DeferredConnectRules
{
    /// <summary>
    /// How long a game window must have stood before the link is sent without other evidence.
    /// </summary>
    public static readonly TimeSpan WindowGrace = TimeSpan.FromSeconds(30);

    public static DeferredConnectDecision Decide(FiveMRuntimeStatus status, IReadOnlyList<string>? nuiUrls,
        DateTimeOffset? gameWindowSince, bool connectIpc, DateTimeOffset now)
    {
        if (status.State is "connecting" or "playing") return DeferredConnectDecision.AlreadyConnected;
        if (nuiUrls is not null && FiveMRuntimeRules.IsMainMenu(nuiUrls)) return DeferredConnectDecision.MainMenu;
        if (connectIpc) return DeferredConnectDecision.LinkIpc;
        if (gameWindowSince is { } since && now - since >= WindowGrace) return DeferredConnectDecision.WindowFallback;
        return DeferredConnectDecision.Wait;
    }
}

public static class FiveMConnectIpc
{
    /// <summary>
    /// The legacy build takes a connect link at once; the enhanced (CEF) build only on its own main
    /// window, which the main-menu rule covers.
    /// </summary>
    public static bool IsReady(string edition) => edition == "legacy";
}
