using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Web.Script.Serialization;

namespace DigiSync {
/// <summary>config.json beside the executable; fields missing from the file keep these defaults.</summary>
public class AppConfig {
    public string ApiUrl = "";
    public string ShopCode = "";
    public string Token = "";
    public List<ScaleInfo> Scales = new List<ScaleInfo>();
    public DigiSettings Digi = new DigiSettings();
}

public class ScaleInfo {
    public string Name = "";
    public string Ip = "";
    public ScaleInfo() { }
    public ScaleInfo(string name, string ip) { Name = name; Ip = ip; }
}

public class DigiSettings {
    public string BarcodePrefix = "27";
    public string Department = "6";
    public string LabelFormat = "11";
    public string StatusWeighed = "7000";
    public string StatusPiece = "7100";
    public string Status2 = "0D2000";
    public int PriceMultiplier = 1;
    public int NameLineLength = 24;
    public int NameMaxLines = 2;
    public bool SendPresets = true;
    public int CommandTimeoutSec = 60;
    public int PluTable = 37;
    public int PresetTable = 65;
    public string ClearCommand = "DEL";
    public string ReadCommand = "RD";
    public int PresetCount = 50;
    /// <summary>Number of the first quick key; key PresetButton + i calls PLU i + 1.</summary>
    public int PresetButton = 1;
    /// <summary>The record settings that DigiPlu lays out; they are the fields above, so config.json holds them once.</summary>
    [ScriptIgnore] public DigiSettings Protocol { get { return this; } }
}

public static class Json {
    public static string Serialize(object o) { return new JavaScriptSerializer().Serialize(o); }
    public static T Parse<T>(string json) { return new JavaScriptSerializer().Deserialize<T>(json); }
    public static Dictionary<string, object> ParseObject(string json) { return Parse<Dictionary<string, object>>(json); }

    static object Get(Dictionary<string, object> d, string key) { object v; return d != null && d.TryGetValue(key, out v) ? v : null; }
    public static string Str(Dictionary<string, object> d, string key) { return Convert.ToString(Get(d, key), CultureInfo.InvariantCulture); }
    public static bool Bool(Dictionary<string, object> d, string key) { return Get(d, key) as bool? ?? false; }
    public static int Int(Dictionary<string, object> d, string key) { object v = Get(d, key); return v == null ? 0 : Convert.ToInt32(v, CultureInfo.InvariantCulture); }

    /// <summary>Serializes with one member a line, indented by two spaces a level, for a config file people edit.</summary>
    public static string Pretty(object o) {
        string s = Serialize(o);
        var sb = new StringBuilder();
        int depth = 0;
        bool inString = false;
        for (int i = 0; i < s.Length; i++) {
            char c = s[i];
            if (inString) {
                sb.Append(c);
                if (c == '\\') sb.Append(s[++i]);
                else if (c == '"') inString = false;
                continue;
            }
            if ((c == '{' || c == '[') && i + 1 < s.Length && (s[i + 1] == '}' || s[i + 1] == ']')) { sb.Append(c).Append(s[++i]); continue; }
            switch (c) {
                case '"': inString = true; sb.Append(c); break;
                case '{': case '[': sb.Append(c).AppendLine().Append(' ', ++depth * 2); break;
                case '}': case ']': sb.AppendLine().Append(' ', --depth * 2).Append(c); break;
                case ',': sb.Append(c).AppendLine().Append(' ', depth * 2); break;
                case ':': sb.Append(": "); break;
                default: sb.Append(c); break;
            }
        }
        return sb.ToString();
    }
}
}
