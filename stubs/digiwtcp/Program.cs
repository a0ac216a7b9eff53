// Stand-in for DIGI's utility digiwtcp.exe, which is not available here. Same command line,
// "digiwtcp.exe COMMAND FILE_NUMBER IP", run in the exchange folder: WR sends the file
// SM<ip>F<n>.DAT of that folder to the scale, RD receives the table into it, DEL deletes the
// table's records. The answer goes to the file "result" as "ip:code;" with the utility's codes.
// It talks to stubs/ScaleStub at <ip>, port 2000 + the IP's last byte, in a plain text protocol of
// our own: a line "COMMAND FILE_NUMBER", for WR the records after it; the scale answers a line with
// the code, for RD the records after it.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

static class DigiWtcpStub {
    static int Main(string[] args) {
        if (args.Length != 3) {
            Console.Error.WriteLine("usage: digiwtcp.exe WR|RD|DEL FILE_NUMBER IP");
            return 1;
        }
        string ip = args[2];
        int code = Exchange(args[0], args[1], ip, "SM" + ip + "F" + args[1] + ".DAT");
        File.WriteAllText("result", ip + ":" + code + ";");
        return 0;
    }

    static int Exchange(string command, string table, string ip, string file) {
        if (command != "WR" && command != "RD" && command != "DEL") return -12;
        string records = "";
        if (command == "WR") {
            if (!File.Exists(file)) return -1;
            try { records = File.ReadAllText(file, Encoding.ASCII); } catch (IOException) { return -2; }
        }
        using (var client = new TcpClient()) {
            try {
                if (!client.ConnectAsync(ip, 2000 + int.Parse(ip.Split('.')[3])).Wait(3000)) return -5;
            } catch (AggregateException) { return -5; }
            NetworkStream stream = client.GetStream();
            try {
                byte[] request = Encoding.ASCII.GetBytes(command + " " + table + "\n" + records);
                stream.Write(request, 0, request.Length);
                client.Client.Shutdown(SocketShutdown.Send);
            } catch (IOException) { return -7; }
            string answer;
            try { answer = new StreamReader(stream, Encoding.ASCII).ReadToEnd(); } catch (IOException) { return -6; }
            int nl = answer.IndexOf('\n'), code;
            if (!int.TryParse(nl < 0 ? answer : answer.Substring(0, nl), out code)) return -6;
            if (command == "RD" && code == 0) {
                try { File.WriteAllText(file, answer.Substring(nl + 1), Encoding.ASCII); } catch (IOException) { return -3; }
            }
            return code;
        }
    }
}
