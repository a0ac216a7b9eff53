/*
 * Checks the DigiSync pieces that need no network: how DigiPlu builds EAN data, PLU records and
 * preset keys as hex text, how Json writes and reads the config, and how SyncCore.ParseProducts
 * reads the server's reply. PLU records are checked field by field at byte offsets, including the
 * length byte and the trailing checksum. Tests run one at a time, because every StandIns instance
 * starts its server on the same fixed URL and two could not listen at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DigiSync;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class RecordTests {
    /// <summary>
    /// Records are hex text with two characters per byte, so offsets double: Field(w, 4, 2) reads
    /// characters 8 to 11.
    /// </summary>
    static string Field(string record, int startByte, int bytes) { return record.Substring(startByte * 2, bytes * 2); }

    [Fact]
    public void EanDataIsPrefixDepartmentAndItemCodeZeroFilled() {
        // The value is prefix, department, the last four digits of the item code, then zeros to 14
        // digits, so 12345 keeps 2345. A barcode that starts with prefix plus department supplies
        // those four digits instead, while the other barcodes here, empty and null fall back to
        // the code.
        Assert.Equal("27600150000000", DigiPlu.EanData("27", "6", 15, ""));
        Assert.Equal("27623450000000", DigiPlu.EanData("27", "6", 12345, null));
        Assert.Equal("27601230000000", DigiPlu.EanData("27", "6", 15, "2760123000000"));
        Assert.Equal("27600150000000", DigiPlu.EanData("27", "6", 15, "4600000000104"));
        Assert.Equal("25100150000000", DigiPlu.EanData("25", "1", 15, "2760123000000"));
    }

    [Fact]
    public void IsDigitsTakesOnlyAsciiDigits() {
        // char.IsDigit accepts Arabic-Indic digits, but IsDigits rejects them, and null gives
        // false.
        Assert.True(DigiPlu.IsDigits("27"));
        Assert.False(DigiPlu.IsDigits("2a"));
        Assert.False(DigiPlu.IsDigits("٢٧"));
        Assert.False(DigiPlu.IsDigits(null));
    }

    [Fact]
    public void PluRecordCarriesTheDialogSettings() {
        var d = new DigiSettings {
            LabelFormat = "12", StatusWeighed = "7001", StatusPiece = "7101", Status2 = "0D2001",
            PriceMultiplier = 100, NameLineLength = 10, NameMaxLines = 2
        };
        // ScalesPlu 3 becomes the first record's number.
        var products = new List<ScaleProduct> {
            new ScaleProduct { Plu = 15, ScalesPlu = 3, Name = "Яблоки Голден сорт", Price = 189.9m, Unit = "кг" },
            new ScaleProduct { Plu = 104, Name = "Хлебобулочное", Price = 65, Unit = "шт", Barcode = "2760123000000" }
        };
        string[] lines = DigiPlu.BuildPlu(products, "27", "6", d.Protocol).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, lines.Length);

        string w = lines[0];
        Assert.Equal("00000003", Field(w, 0, 4));
        // Bytes 4 and 5 hold the whole record's length in bytes, checksum included.
        Assert.Equal(w.Length / 2, Convert.ToInt32(Field(w, 4, 2), 16));
        // The first product gets StatusWeighed in bytes 6 and 7, and the second gets StatusPiece.
        Assert.Equal("7001", Field(w, 6, 2));
        Assert.Equal("0D2001", Field(w, 8, 3));
        // 189.9 times PriceMultiplier 100 is 18990, written as eight decimal digits.
        Assert.Equal("00018990", Field(w, 11, 4));
        Assert.Equal("12", Field(w, 15, 1));
        // Bytes 17 to 23 carry EanData for prefix 27 and department 6.
        Assert.Equal("27600150000000", Field(w, 17, 7));
        // "Яблоки Голден сорт" wrapped at 10 characters, the first 2 lines kept
        Assert.Equal("0D" + "DFE1EBEEEAE8" + "0D" + "C3EEEBE4E5ED" + "0C", w.Substring(48, w.Length - 50));
        // The last byte is the checksum, the low eight bits of the sum of every earlier byte.
        int sum = 0;
        for (int i = 0; i < w.Length - 2; i += 2) sum += Convert.ToInt32(w.Substring(i, 2), 16);
        Assert.Equal(sum & 0xFF, Convert.ToInt32(w.Substring(w.Length - 2), 16));

        string p = lines[1];
        // This product has no ScalesPlu, so the record number comes from Plu 104.
        Assert.Equal("00000104", Field(p, 0, 4));
        Assert.Equal("7101", Field(p, 6, 2));
        // The barcode begins with 276, so its 0123 replaces the item code.
        Assert.Equal("27601230000000", Field(p, 17, 7));
        // a word longer than a line is cut at the line length
        Assert.Equal("0E" + "D5EBE5E1EEE1F3EBEEF7" + "0D" + "EDEEE5" + "0C", p.Substring(48, p.Length - 50));
    }

    [Fact]
    public void PresetFileHasOneKeyPerCountCallingPluInOrder() {
        string[] lines = DigiPlu.BuildPreset(3, 5, new DigiSettings()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        // Count 3 from first key 5 gives keys 5, 6 and 7 in bytes 0 to 3, calling PLU 1, 2 and 3
        // in bytes 6 to 9.
        Assert.Equal(new[] { "00000005", "00000006", "00000007" }, lines.Select(l => Field(l, 0, 4)));
        Assert.Equal(new[] { "00000001", "00000002", "00000003" }, lines.Select(l => Field(l, 6, 4)));
    }

    [Fact]
    public void ConfigJsonKeepsEverySettingOnceAndDefaultsWhatIsMissing() {
        // The quote in Token checks that escaping survives the round trip.
        var config = new AppConfig { ApiUrl = "http://127.0.0.1:1/", Token = "t\"1" };
        config.Scales.Add(new ScaleInfo("Весы 1", "127.0.0.21"));
        config.Digi.LabelFormat = "12";
        config.Digi.SendPresets = false;
        string text = Json.Pretty(config);
        // Protocol is not written, and writing the parsed text again must give identical output,
        // so every setting written is read back.
        Assert.DoesNotContain("Protocol", text);
        Assert.Contains("\n", text);
        AppConfig back = Json.Parse<AppConfig>(text);
        Assert.Equal(text, Json.Pretty(back));
        Assert.Equal("Весы 1", back.Scales.Single().Name);

        // Only Department is given, so the other Digi settings keep their defaults and Scales is
        // an empty list, not null.
        AppConfig partial = Json.Parse<AppConfig>("{\"Digi\":{\"Department\":\"5\"}}");
        Assert.Equal("5", partial.Digi.Department);
        Assert.Equal("27", partial.Digi.BarcodePrefix);
        Assert.Equal(37, partial.Digi.PluTable);
        Assert.Empty(partial.Scales);
    }

    [Fact]
    public void ParseProductsReadsTheListOrTheServerError() {
        string json = "{\"success\":true,\"products\":[{\"plu\":1,\"scales_plu\":2,\"name\":\"Бананы\",\"price\":149.5,\"unit\":\"кг\",\"barcode\":\"\"},"
            + "{\"plu\":104,\"scales_plu\":null,\"name\":\"Хлеб\",\"price\":65,\"unit\":\"шт\",\"barcode\":\"4600000000104\"}]}";
        string serverHash, fileHash, otherHash;
        // On success serverHash stays null, a null scales_plu stays null, and fileHash is 32
        // characters long and changes when the reply changes, as the price edit shows.
        List<ScaleProduct> list = SyncCore.ParseProducts(json, out serverHash, out fileHash);
        Assert.Null(serverHash);
        Assert.Equal(2, list.Count);
        Assert.Equal(2, list[0].ScalesPlu);
        Assert.Equal(149.5m, list[0].Price);
        Assert.Null(list[1].ScalesPlu);
        Assert.Equal("4600000000104", list[1].Barcode);
        Assert.Equal(32, fileHash.Length);
        SyncCore.ParseProducts(json.Replace("149.5", "150"), out serverHash, out otherHash);
        Assert.NotEqual(fileHash, otherHash);

        // When success is false, the server's error text comes back through serverHash and the
        // list is empty.
        list = SyncCore.ParseProducts("{\"success\":false,\"error\":\"Неверный токен\"}", out serverHash, out fileHash);
        Assert.Equal("Неверный токен", serverHash);
        Assert.Empty(list);
    }
}
