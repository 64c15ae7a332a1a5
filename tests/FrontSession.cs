using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using FrontHost;
using Resto.Front.Api.WinnersPlugin.Properties;
using Xunit;
using Loyalty = LoyaltyServer.LoyaltyServer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// The loyalty stub on a free loopback port and the front stand-in with the plugin loaded, the
/// cashier's answers read from a string.
/// </summary>
public sealed class FrontSession : IDisposable
{
	/// <summary>
	/// The order the tests make: 500 x 2 + 300 = 1300.
	/// </summary>
	public static readonly string[] Lines = ["item 500 2 Пицца", "item 300 1 Салат"];

	public Loyalty Server { get; }

	public StringWriter Output { get; } = new();

	public Front Front { get; }

	public FrontSession(string answers, string dataFolder = null)
	{
		TcpListener probe = new(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		Server = new Loyalty(port, Loyalty.Load("data.json"), TextWriter.Null);
		Server.Start();
		Settings.Default["server"] = $"http://127.0.0.1:{port}";
		Settings.Default["token"] = Server.Data.token;
		Front = new Front(new StringReader(answers), Output, dataFolder ?? Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
	}

	public Order Order => Front.Order;

	public decimal Balance(string card) => Server.Data.cards.Find(a => a.number == card).balance;

	public void Run(params string[] commands)
	{
		foreach (string command in commands)
		{
			Front.Execute(command);
		}
	}

	public void Dispose()
	{
		Front.Plugin.Dispose();
		Server.Stop();
	}
}
