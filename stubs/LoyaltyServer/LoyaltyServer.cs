// Replacement for the "Winners" loyalty service, which cannot be had here: an HttpListener on
// 127.0.0.1 serving the three calls of src/Winners.cs (GET /user/{card}, POST /sales_estimate,
// POST /orders) from a data file of token, cards and promotions. Balances and orders stay in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LoyaltyServer;

public class Card
{
	public string number { get; set; }

	public string name { get; set; }

	public decimal balance { get; set; }
}

public class Promotion
{
	public string promotion_id { get; set; }

	public string name { get; set; }

	public string description { get; set; }

	public decimal percent { get; set; }

	public decimal minimum_sum { get; set; }
}

public class LoyaltyData
{
	public string token { get; set; }

	public List<Card> cards { get; set; } = [];

	public List<Promotion> promotions { get; set; } = [];

	public List<JObject> orders { get; } = [];
}

public class LoyaltyServer(int port, LoyaltyData data, TextWriter log)
{
	private readonly HttpListener listener = new();

	public LoyaltyData Data => data;

	public static LoyaltyData Load(string path) => JsonConvert.DeserializeObject<LoyaltyData>(File.ReadAllText(path));

	public void Start()
	{
		listener.Prefixes.Add($"http://127.0.0.1:{port}/");
		listener.Start();
		new Thread(Serve) { IsBackground = true }.Start();
	}

	public void Stop() => listener.Close();

	private void Serve()
	{
		while (listener.IsListening)
		{
			HttpListenerContext context;
			try
			{
				context = listener.GetContext();
			}
			catch (Exception) when (!listener.IsListening)
			{
				return;
			}
			string request = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
			(int status, object answer) = Answer(context.Request.HttpMethod, context.Request.Url.AbsolutePath, context.Request.Headers["Authorization"], request);
			string body = JsonConvert.SerializeObject(answer);
			log.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} {request}\n  -> {status} {body}");
			byte[] bytes = Encoding.UTF8.GetBytes(body);
			context.Response.StatusCode = status;
			context.Response.ContentType = "application/json; charset=utf-8";
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		}
	}

	private static (int, object) Ok(string message, object data) => (200, new { status = "ok", code = 0, message, data });

	private static (int, object) Refuse(int code, string message) => (200, new { status = "error", code, message });

	private (int status, object answer) Answer(string method, string path, string authorization, string request)
	{
		if (authorization != "Token " + data.token)
		{
			return (401, new { status = "error", code = 401, message = "Неверный токен" });
		}
		lock (data)
		{
			if (method == "GET" && path.StartsWith("/user/"))
			{
				Card card = FindCard(path.Substring("/user/".Length));
				return card == null ? Refuse(1, "Карта не найдена") : Ok(card.name, card.balance);
			}
			JObject body = JObject.Parse(request);
			Card client = FindCard((string)body["cardNum"]);
			if (client == null)
			{
				return Refuse(1, "Карта не найдена");
			}
			if (method == "POST" && path == "/sales_estimate")
			{
				JObject order = (JObject)body["order"];
				decimal resultSum = (decimal)order["result_sum"];
				var available = new List<object>();
				var notAvailable = new List<object>();
				foreach (Promotion promotion in data.promotions)
				{
					if (resultSum < promotion.minimum_sum)
					{
						notAvailable.Add(new { promotion.name, promotion.description, availability_errors = new[] { new { code = 1, error = $"сумма заказа меньше {promotion.minimum_sum}" } } });
						continue;
					}
					JObject cart = (JObject)order.DeepClone();
					cart["full_sum"] = resultSum - Math.Round(resultSum * promotion.percent / 100, 2);
					available.Add(new { promotion.promotion_id, promotion.name, promotion.description, cart });
				}
				return Ok(null, new { available, not_available = notAvailable });
			}
			if (method == "POST" && path == "/orders")
			{
				decimal withdrawal = (decimal)body["withdrawal_amount"];
				if (withdrawal > client.balance)
				{
					return Refuse(2, "Недостаточно баллов: " + client.balance);
				}
				client.balance -= withdrawal;
				data.orders.Add(body);
				return Ok("Заказ принят", client.balance);
			}
			return (404, new { status = "error", code = 404, message = "Нет такого метода" });
		}
	}

	private Card FindCard(string number) => data.cards.FirstOrDefault(a => a.number == number);

	public static void Main(string[] args)
	{
		int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
		string path = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
		new LoyaltyServer(port, Load(path), Console.Out).Start();
		Console.WriteLine($"Loyalty stub on http://127.0.0.1:{port}/ with {path}; Ctrl+C stops it.");
		Thread.Sleep(Timeout.Infinite);
	}
}
