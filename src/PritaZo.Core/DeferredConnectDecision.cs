/*
 * Lists the outcomes a deferred connect decision can report.
 */
namespace PritaZo.Core;

public enum DeferredConnectDecision
{
    Wait,
    AlreadyConnected,
    MainMenu,
    LinkIpc,
    WindowFallback
}
