using System;
using System.Collections.Generic;
using System.Text;

namespace DigiSync {
/// <summary>
/// DIGI files as hex text, two characters a byte, one record a line. A PLU record (file F37):
/// PLU number (4 bytes BCD), record size (2 bytes), status (2), status 2 (3), unit price (4 bytes
/// BCD), label format (1), barcode format (1), EAN data (7), the name block (length byte, the name
/// with its lines split by 0D, 0C) and a check byte, the low byte of the sum of all before it.
/// </summary>
public static class DigiPlu {
    const string BarcodeFormat = "05";
    static readonly Encoding NameEncoding = Encoding.GetEncoding(1251);

    public static bool IsDigits(string s) {
        if (s == null) return false;
        foreach (char c in s) if (c < '0' || c > '9') return false;
        return true;
    }

    /// <summary>
    /// prefix, department and the item code CCCC, zero-filled to 14 digits: the scale prints the
    /// weight or price WWWWW and the check digit X after them. The item code is the PLU, or the
    /// code of the product's own barcode when that is already a label barcode of this layout.
    /// </summary>
    public static string EanData(string prefix, string department, int plu, string barcode) {
        string head = prefix + department;
        string code = (plu % 10000).ToString("D4");
        if (IsDigits(barcode) && barcode.Length >= head.Length + 4 && barcode.StartsWith(head)) code = barcode.Substring(head.Length, 4);
        return (head + code).PadRight(14, '0');
    }

    /// <summary>A product with a quick key gets that number as its PLU on the scale, so the key calls it.</summary>
    public static string BuildPlu(List<ScaleProduct> products, string prefix, string department, DigiSettings protocol) {
        var sb = new StringBuilder();
        foreach (ScaleProduct p in products) {
            string unit = (p.Unit ?? "").Trim().ToLowerInvariant();
            long price = (long)Math.Round(p.Price * protocol.PriceMultiplier, MidpointRounding.AwayFromZero);
            byte[] name = NameEncoding.GetBytes(string.Join("\r", NameLines(p.Name, protocol.NameLineLength, protocol.NameMaxLines)));
            string body = (unit == "кг" || unit == "kg" ? protocol.StatusWeighed : protocol.StatusPiece) + protocol.Status2
                + price.ToString("D8") + protocol.LabelFormat + BarcodeFormat + EanData(prefix, department, p.Plu, p.Barcode)
                + name.Length.ToString("X2") + BitConverter.ToString(name).Replace("-", "") + "0C";
            AppendRecord(sb, p.ScalesPlu ?? p.Plu, body);
        }
        return sb.ToString();
    }

    /// <summary>Quick keys presetButton.. in order, key presetButton + i calling PLU i + 1.</summary>
    public static string BuildPreset(int count, int presetButton, DigiSettings protocol) {
        var sb = new StringBuilder();
        for (int i = 0; i < count; i++) AppendRecord(sb, presetButton + i, (i + 1).ToString("D8"));
        return sb.ToString();
    }

    static void AppendRecord(StringBuilder sb, int number, string body) {
        string record = number.ToString("D8") + (4 + 2 + body.Length / 2 + 1).ToString("X4") + body;
        int sum = 0;
        for (int i = 0; i < record.Length; i += 2) sum += Convert.ToInt32(record.Substring(i, 2), 16);
        sb.Append(record).Append((sum & 0xFF).ToString("X2")).Append("\r\n");
    }

    /// <summary>Word-wraps the name into lines of at most lineLength characters and keeps the first maxLines.</summary>
    static List<string> NameLines(string name, int lineLength, int maxLines) {
        var lines = new List<string>();
        string line = "";
        foreach (string word in (name ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) {
            string w = word;
            while (w.Length > 0) {
                if (line.Length == 0) { int n = Math.Min(lineLength, w.Length); line = w.Substring(0, n); w = w.Substring(n); }
                else if (line.Length + 1 + w.Length <= lineLength) { line += " " + w; w = ""; }
                else { lines.Add(line); line = ""; }
            }
        }
        if (line.Length > 0) lines.Add(line);
        return lines.Count > maxLines ? lines.GetRange(0, maxLines) : lines;
    }
}
}
