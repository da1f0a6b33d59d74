/*
 * Lists the actions a reconnect step can choose between.
 */
namespace PritaZo.Core;

public enum ReconnectAction
{
    None,
    AskVerdict,
    Connect,
    SendTicket
}
