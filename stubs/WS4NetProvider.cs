// Stand-in for the package Discord.Net.Providers.WS4Net, which NuGet does not serve here:
// its one member the bot uses hands on to Discord.Net's own websocket client.
using Discord.Net.WebSockets;

namespace Discord.Net.Providers.WS4Net
{
    public static class WS4NetProvider
    {
        public static readonly WebSocketProvider Instance = DefaultWebSocketProvider.Instance;
    }
}
