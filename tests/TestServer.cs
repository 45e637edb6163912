using System.Net;
using System.Net.Sockets;

namespace Security.Tests
{
	internal static class TestServer
	{
		internal static int FreePort()
		{
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			var port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}
	}
}
