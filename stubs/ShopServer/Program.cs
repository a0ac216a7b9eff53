// Stand-in for the shop's server, which is not available here. Listens on 127.0.0.1 only and
// answers from its data file (shop.json beside this file), read anew for every request:
//   POST /api/scales-app/connect  {shop_code, token} -> {success, shop_name, scales_products_count}
//   GET  /api/scales-app/products  headers X-Shop-Code, X-Scales-Token -> {success, products}
//   POST /api/scales-app/sync-log  same headers, {product_count, source, scales_ips, status}
// An unknown shop code or a wrong token gets {success:false, error}. Each sync report is appended
// to sync-log.txt beside the data file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public class ShopServer {
    readonly HttpListener listener = new HttpListener();
    readonly string dataFile;

    public ShopServer(string url, string dataFile) {
        this.dataFile = dataFile;
        listener.Prefixes.Add(url);
    }

    public void Start() {
        listener.Start();
        new Thread(() => {
            try {
                while (true) Handle(listener.GetContext());
            } catch (HttpListenerException) { } catch (ObjectDisposedException) { }
        }) { IsBackground = true }.Start();
    }

    public void Stop() { listener.Close(); }

    void Handle(HttpListenerContext ctx) {
        var json = new JavaScriptSerializer();
        var shop = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(dataFile, Encoding.UTF8));
        var products = (System.Collections.ArrayList)shop["products"];
        string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
        string code = ctx.Request.Headers["X-Shop-Code"], token = ctx.Request.Headers["X-Scales-Token"];
        string path = ctx.Request.Url.AbsolutePath;
        if (path == "/api/scales-app/connect") {
            var request = json.Deserialize<Dictionary<string, object>>(body);
            code = request["shop_code"] as string;
            token = request["token"] as string;
        }
        var answer = new Dictionary<string, object> { { "success", false } };
        if ((string)shop["shop_code"] != code) answer["error"] = "Магазин с кодом «" + code + "» не найден";
        else if ((string)shop["token"] != token) answer["error"] = "Неверный токен приложения весов";
        else if (path == "/api/scales-app/connect") {
            answer["success"] = true;
            answer["shop_name"] = shop["shop_name"];
            answer["scales_products_count"] = products.Count;
        } else if (path == "/api/scales-app/products") {
            answer["success"] = true;
            answer["products"] = products;
        } else if (path == "/api/scales-app/sync-log") {
            var report = json.Deserialize<Dictionary<string, object>>(body);
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataFile)), "sync-log.txt"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  shop " + code + ": product_count=" + report["product_count"]
                + ", source=" + report["source"] + ", scales_ips=" + report["scales_ips"] + ", status=" + report["status"] + "\n", Encoding.UTF8);
            answer["success"] = true;
        } else {
            ctx.Response.StatusCode = 404;
            answer["error"] = "Нет такого адреса: " + path;
        }
        Console.WriteLine(ctx.Request.HttpMethod + " " + path + " -> " + (answer.ContainsKey("error") ? answer["error"] : "OK"));
        byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(answer));
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }

    /// <summary>ShopServer.exe DATA_FILE [URL], URL by default http://127.0.0.1:8085/</summary>
    static void Main(string[] args) {
        string url = args.Length > 1 ? args[1] : "http://127.0.0.1:8085/";
        new ShopServer(url, args[0]).Start();
        Console.WriteLine("Shop server stand-in at " + url + ", data " + args[0]);
        Thread.Sleep(Timeout.Infinite);
    }
}
