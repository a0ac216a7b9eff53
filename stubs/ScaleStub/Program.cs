// Stand-in for DIGI SM-100/300 label scales on the network, which are not available here. Every
// address 127.0.0.x given on the command line is one scale, listening on port 2000 + x. It speaks
// the plain text protocol of stubs/digiwtcp, not the scale's own: WR stores the records sent (a
// record replaces the one with the same PLU number, its first 8 characters), RD answers the records
// it holds, one a line, DEL empties the table; RD and DEL answer -10 for an empty table.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public class ScaleStub {
    readonly Dictionary<string, SortedDictionary<string, string>> tables = new Dictionary<string, SortedDictionary<string, string>>();
    readonly TcpListener listener;
    public readonly string Ip;

    public ScaleStub(string ip) {
        Ip = ip;
        listener = new TcpListener(IPAddress.Parse(ip), 2000 + int.Parse(ip.Split('.')[3]));
    }

    public void Start() {
        listener.Start();
        new Thread(() => {
            try {
                while (true) {
                    TcpClient client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => Serve(client));
                }
            } catch (SocketException) { } catch (ObjectDisposedException) { }
        }) { IsBackground = true }.Start();
    }

    public void Stop() { listener.Stop(); }

    void Serve(TcpClient client) {
        using (client) {
            var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
            string head = reader.ReadLine();
            if (head == null) return; // a search that only opened the port
            string[] words = head.Split(' ');
            var sent = new List<string>();
            for (string line; words[0] == "WR" && (line = reader.ReadLine()) != null;) if (line.Length >= 8) sent.Add(line);
            string answer;
            lock (tables) {
                SortedDictionary<string, string> table;
                if (!tables.TryGetValue(words[1], out table)) tables[words[1]] = table = new SortedDictionary<string, string>();
                if (words[0] == "WR") {
                    foreach (string record in sent) table[record.Substring(0, 8)] = record;
                    answer = "0\r\n";
                } else if (words[0] == "RD") {
                    answer = table.Count == 0 ? "-10\r\n" : "0\r\n" + string.Join("\r\n", table.Values) + "\r\n";
                } else if (words[0] == "DEL") {
                    answer = table.Count == 0 ? "-10\r\n" : "0\r\n";
                    table.Clear();
                } else answer = "-12\r\n";
                Console.WriteLine(Ip + ": " + head + " -> " + answer.Substring(0, answer.IndexOf('\r')) + ", " + table.Count + " records");
            }
            byte[] bytes = Encoding.ASCII.GetBytes(answer);
            client.GetStream().Write(bytes, 0, bytes.Length);
        }
    }

    static void Main(string[] args) {
        foreach (string ip in args) {
            new ScaleStub(ip).Start();
            Console.WriteLine("Scale stand-in at " + ip + ":" + (2000 + int.Parse(ip.Split('.')[3])));
        }
        Thread.Sleep(Timeout.Infinite);
    }
}
