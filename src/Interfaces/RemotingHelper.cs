using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

namespace Brarovo.Front.Automation.Launcher.Interfaces
{
    public static class RemotingHelper
    {
        // A server channel listens on portName; a client channel only connects.
        public static IChannel CreateAndRegisterIpcChannel(string portName, bool isServer)
        {
            var channel = isServer ? new IpcChannel(portName) : new IpcChannel();

            // ensureSecurity is not supported by Mono's ipc channel
            ChannelServices.RegisterChannel(channel, false);
            return channel;
        }
    }
}
