using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace DigiSync {
public class ScaleProduct {
    public int Plu;
    /// <summary>The quick key of the product on the scale, when it has one.</summary>
    public int? ScalesPlu;
    public string Name = "";
    public decimal Price;
    public string Unit = "";
    public string Barcode = "";
}

public static class SyncCore {
    /// <summary>The shop's goods for the scales, authenticated by the same headers as the sync report.</summary>
    public static string FetchProductsJson(AppConfig config) {
        using (var wc = new WebClient()) {
            wc.Encoding = Encoding.UTF8;
            wc.Headers["X-Shop-Code"] = config.ShopCode;
            wc.Headers["X-Scales-Token"] = config.Token;
            return wc.DownloadString(config.ApiUrl.TrimEnd('/') + "/api/scales-app/products");
        }
    }

    /// <summary>
    /// Reads {success, products: [{plu, scales_plu, name, price, unit, barcode}]}. When the server
    /// refuses, serverError carries its error text and the list is empty; otherwise serverError is null
    /// and fileHash is the MD5 of the text received.
    /// </summary>
    public static List<ScaleProduct> ParseProducts(string json, out string serverError, out string fileHash) {
        var list = new List<ScaleProduct>();
        serverError = null;
        fileHash = null;
        Dictionary<string, object> root = Json.ParseObject(json);
        if (!Json.Bool(root, "success")) {
            string err = Json.Str(root, "error");
            serverError = err.Length > 0 ? err : "сервер не вернул список товаров";
            return list;
        }
        foreach (Dictionary<string, object> d in (root["products"] as ArrayList) ?? new ArrayList()) {
            list.Add(new ScaleProduct {
                Plu = Json.Int(d, "plu"),
                ScalesPlu = d.ContainsKey("scales_plu") && d["scales_plu"] != null ? Json.Int(d, "scales_plu") : (int?)null,
                Name = Json.Str(d, "name"),
                Price = Convert.ToDecimal(d["price"], CultureInfo.InvariantCulture),
                Unit = Json.Str(d, "unit"),
                Barcode = Json.Str(d, "barcode")
            });
        }
        using (MD5 md5 = MD5.Create())
            fileHash = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(json))).Replace("-", "").ToLowerInvariant();
        return list;
    }
}
}
