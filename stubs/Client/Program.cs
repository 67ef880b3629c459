// Stand-in for the PriroTia client app: listens on 127.0.0.1:58430 and serves one game at a time (it
// stops listening while one is connected). Each stdin line "CODE [VIEWER]" is sent as a request with
// a rising id; every response is printed with its id and code.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace StandInClient
{
    public static class Program
    {
        private const int PORT = 58430;

        private static readonly ConcurrentDictionary<uint, string> s_codes = new();
        private static volatile StreamWriter s_game;
        private static uint s_nextId = 1;

        public static void Main()
        {
            new Thread(Serve) { IsBackground = true }.Start();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                if (words[0] == "quit") return;
                var game = s_game;
                if (game == null) { Console.WriteLine("No game is connected."); continue; }

                var id = s_nextId++;
                s_codes[id] = words[0];
                var request = new JsonObject { ["id"] = id, ["code"] = words[0], ["viewer"] = words.Length > 1 ? words[1] : "viewer" };
                try { game.WriteLine(request.ToJsonString()); Console.WriteLine($"-> {id} {words[0]}"); }
                catch (IOException e) { Console.WriteLine($"Send failed: {e.Message}"); }
            }
        }

        private static void Serve()
        {
            while (true)
            {
                var listener = new TcpListener(IPAddress.Loopback, PORT);
                listener.Start();
                Console.WriteLine($"Listening on 127.0.0.1:{PORT}");
                using var game = listener.AcceptTcpClient();
                listener.Stop();
                Console.WriteLine("Game connected.");

                var stream = game.GetStream();
                s_game = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
                try
                {
                    var reader = new StreamReader(stream, new UTF8Encoding(false));
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        var response = JsonNode.Parse(line);
                        var id = response["id"].GetValue<uint>();
                        Console.WriteLine($"<- {id} {(s_codes.TryGetValue(id, out var code) ? code : "?")}: {response["status"]} {response["message"]}".TrimEnd());
                    }
                }
                catch (Exception e) when (e is IOException || e is JsonException) { }
                s_game = null;
                Console.WriteLine("Game disconnected.");
            }
        }
    }
}
