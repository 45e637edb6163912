using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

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

		/// <summary>What find returns once done accepts it, or after 15 seconds.</summary>
		internal static T Within<T>(Func<T> find, Func<T, bool> done)
		{
			var value = find();
			for (var i = 0; i < 150 && !done(value); i++) { Thread.Sleep(100); value = find(); }
			return value;
		}
	}
}
