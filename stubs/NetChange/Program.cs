// Stand-in for the student's network-node program that CalroVex tests; the real one can't be had.
// Started as `NetChange.exe <own port> <neighbour port>...`, a link is a TCP connection on
// 127.0.0.1. Each node floods its own neighbour list with a sequence number, keeps the newest list
// of every node and computes breadth-first distances over the links that both ends hold.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace NetChange {
	class Link {
		public TcpClient Client;
		public BlockingCollection<string> Outbox = new BlockingCollection<string>();

		public Link(TcpClient client) {
			Client = client;
			var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
			// A writer thread per link, so that a full socket never blocks a reader.
			Start(() => { foreach (var line in Outbox.GetConsumingEnumerable()) writer.WriteLine(line); });
		}

		public void Close() {
			Outbox.CompleteAdding();
			Client.Close();
		}

		public static void Start(Action run) {
			new Thread(() => { try { run(); } catch { } }) { IsBackground = true }.Start();
		}
	}

	static class Program {
		static int Me;
		static readonly object Lock = new object();
		static Dictionary<int, Link> Links = new Dictionary<int, Link>();
		static Dictionary<int, int> Seq = new Dictionary<int, int>();
		static Dictionary<int, int[]> Lists = new Dictionary<int, int[]>();
		/// <summary>Per reachable port: { distance, next hop port }.</summary>
		static Dictionary<int, int[]> Route = new Dictionary<int, int[]>();

		static void Main(string[] args) {
			Me = int.Parse(args[0]);
			var listener = new TcpListener(IPAddress.Loopback, Me);
			// Ports are used again by the next test while old connections still wait to close.
			listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			listener.Start();
			Link.Start(() => { while (true) { var client = listener.AcceptTcpClient(); Link.Start(() => Serve(client, -1)); } });
			lock (Lock) NewOwnList();
			// Both ends list each other; the later started node makes the link.
			foreach (var port in args.Skip(1).Select(int.Parse).Where(port => port < Me))
				Connect(port);
			string line;
			while ((line = Console.ReadLine()) != null) {
				var p = line.Trim().Split(new[] { ' ' }, 3);
				try {
					lock (Lock) {
						if (p[0] == "R")
							foreach (var r in Route.OrderBy(r => r.Key))
								Console.WriteLine("{0} {1} {2}", r.Key, r.Value[0], r.Key == Me ? "local" : r.Value[1].ToString());
						else if (p[0] == "B")
							Send(int.Parse(p[1]), p[2]);
						else if (p[0] == "C")
							Connect(int.Parse(p[1]));
						else if (p[0] == "D" && Links.ContainsKey(int.Parse(p[1])))
							Drop(int.Parse(p[1]));
					}
				} catch { }
			}
		}

		/// <summary>Retries until the other node listens.</summary>
		static void Connect(int port) {
			Link.Start(() => {
				while (true) {
					var client = new TcpClient();
					try {
						client.Connect(IPAddress.Loopback, port);
						Serve(client, port);
						return;
					} catch (SocketException) {
						client.Close();
						Thread.Sleep(100);
					}
				}
			});
		}

		/// <summary>Runs one link: port is -1 on the accepting end, which learns it from HELLO.</summary>
		static void Serve(TcpClient client, int port) {
			var link = new Link(client);
			var reader = new StreamReader(client.GetStream());
			if (port < 0)
				port = int.Parse(reader.ReadLine().Split(' ')[1]);
			else
				link.Outbox.Add("HELLO " + Me);
			lock (Lock) {
				if (Links.ContainsKey(port)) {
					link.Close();
					return;
				}
				Links[port] = link;
				Console.WriteLine("Connected: " + port);
				foreach (var origin in Lists.Keys)
					link.Outbox.Add(Lsa(origin));
				NewOwnList();
			}
			try {
				string line;
				while ((line = reader.ReadLine()) != null) {
					var p = line.Split(' ');
					lock (Lock) {
						if (p[0] == "MSG")
							Send(int.Parse(p[1]), line.Substring(p[0].Length + p[1].Length + 2));
						else
							Receive(port, int.Parse(p[1]), int.Parse(p[2]), p[3]);
					}
				}
			} catch (IOException) { }
			lock (Lock)
				if (Links.TryGetValue(port, out var current) && current == link)
					Drop(port);
		}

		static void Drop(int port) {
			Links[port].Close();
			Links.Remove(port);
			Console.WriteLine("Disconnected: " + port);
			NewOwnList();
		}

		static string Lsa(int origin) {
			return "LSA " + origin + " " + Seq[origin] + " " + string.Join(",", Lists[origin]);
		}

		static void Flood(int origin, int from) {
			foreach (var link in Links)
				if (link.Key != from)
					link.Value.Outbox.Add(Lsa(origin));
		}

		static void NewOwnList() {
			Seq[Me] = Seq.TryGetValue(Me, out var seq) ? seq + 1 : 1;
			Lists[Me] = Links.Keys.ToArray();
			Flood(Me, -1);
			Recompute();
		}

		static void Receive(int from, int origin, int seq, string list) {
			if (origin == Me || (Seq.TryGetValue(origin, out var known) && known >= seq))
				return;
			Seq[origin] = seq;
			Lists[origin] = list.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
			Flood(origin, from);
			Recompute();
		}

		/// <summary>Delivers here, or passes the text on to the next hop; unreachable ports drop it.</summary>
		static void Send(int dest, string text) {
			if (dest == Me)
				Console.WriteLine(text);
			else if (Route.TryGetValue(dest, out var r)) {
				Console.WriteLine("Message for " + dest + " is forwarded to " + r[1]);
				Links[r[1]].Outbox.Add("MSG " + dest + " " + text);
			}
		}

		/// <summary>A link counts when both ends list it; this node's own links count as they are.</summary>
		static IEnumerable<int> Neighbours(int node) {
			if (node == Me)
				return Links.Keys;
			if (!Lists.TryGetValue(node, out var list))
				return new int[0];
			return list.Where(other => Lists.TryGetValue(other, out var back) && back.Contains(node));
		}

		static void Recompute() {
			var next = new Dictionary<int, int[]> { [Me] = new[] { 0, Me } };
			var queue = new Queue<int>();
			queue.Enqueue(Me);
			while (queue.Count > 0) {
				int node = queue.Dequeue();
				foreach (int other in Neighbours(node))
					if (!next.ContainsKey(other)) {
						next[other] = new[] { next[node][0] + 1, node == Me ? other : next[node][1] };
						queue.Enqueue(other);
					}
			}
			foreach (var r in next.OrderBy(r => r.Key))
				if (r.Key != Me && (!Route.TryGetValue(r.Key, out var old) || old[0] != r.Value[0] || old[1] != r.Value[1]))
					Console.WriteLine("Distance to {0} is now {1} via {2}", r.Key, r.Value[0], r.Value[1]);
			foreach (var port in Route.Keys.Except(next.Keys).OrderBy(port => port))
				Console.WriteLine("Unreachable: " + port);
			Route = next;
		}
	}
}
