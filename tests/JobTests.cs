using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using DigiSync;
using Xunit;

public class JobTests : IClassFixture<StandIns> {
    readonly StandIns stands;
    public JobTests(StandIns stands) { this.stands = stands; }

    AppConfig Config(string token) {
        var config = new AppConfig { ApiUrl = StandIns.Url, ShopCode = "SHOP1", Token = token };
        config.Scales.Add(new ScaleInfo("Весы 21", "127.0.0.21"));
        config.Scales.Add(new ScaleInfo("Весы 22", "127.0.0.22"));
        return config;
    }

    static T Get<T>(object o, string field) { return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }

    [Fact]
    public void CheckButtonShowsTheShopOrTheServerError() {
        foreach (string token in new[] { "test-token-123", "wrong" }) {
            var log = new List<string>();
            string path = Path.Combine(stands.Dir, "config.json");
            List<string> boxes = StandIns.OnUi(() => new SettingsForm(Config(token), path, log.Add),
                form => (Task)form.GetType().GetMethod("DoTestConnection", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null));
            Assert.Equal(new[] { "OK", "Проверка" }, boxes);
            Assert.Equal(token == "wrong" ? "Ошибка: Неверный токен приложения весов" : "OK! Магазин: Магазин у дома №1, весовых товаров: 6", log.Last());
        }
    }

    [Fact]
    public void RejectedSaveKeepsTheScaleListAndTheFile() {
        string path = Path.Combine(stands.Dir, "rejected.json");
        AppConfig config = Config("t");
        var cases = new Dictionary<string, Action<Form>> {
            { "Проверьте весы", f => Get<DataGridView>(f, "gridScales").Rows.Add("Весы 23", "127.0.0.300") },
            { "Проверьте настройки", f => Get<TextBox>(f, "txtPrefix").Text = "2" },
        };
        foreach (var c in cases) {
            List<string> boxes = StandIns.OnUi(() => new SettingsForm(config, path, s => { }), form => {
                Get<DataGridView>(form, "gridScales").Rows.Insert(0, "Весы 20", "127.0.0.20");
                c.Value(form);
                Assert.False((bool)form.GetType().GetMethod("DoSave", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null));
                return Task.FromResult(0);
            });
            Assert.Equal(new[] { c.Key }, boxes);
            Assert.Equal(new[] { "127.0.0.21", "127.0.0.22" }, config.Scales.Select(s => s.Ip));
            Assert.False(File.Exists(path));
        }
    }

    [Fact]
    public void ProductsLoadFromTheServerOrGiveItsError() {
        string serverError, fileHash;
        List<ScaleProduct> products = SyncCore.ParseProducts(SyncCore.FetchProductsJson(Config("test-token-123")), out serverError, out fileHash);
        Assert.Null(serverError);
        Assert.Equal(new[] { 1, 2, 15, 27, 104, 205 }, products.Select(p => p.Plu));
        Assert.Equal("Пирожок с капустой", products.Last().Name);

        products = SyncCore.ParseProducts(SyncCore.FetchProductsJson(Config("wrong")), out serverError, out fileHash);
        Assert.Equal("Неверный токен приложения весов", serverError);
    }

    [Fact]
    public void SyncWritesEachScaleGoesOnPastOneThatIsDownAndReadsBack() {
        string serverError, fileHash, file;
        AppConfig config = Config("test-token-123");
        List<ScaleProduct> products = SyncCore.ParseProducts(SyncCore.FetchProductsJson(config), out serverError, out fileHash);
        DigiSettings d = config.Digi;
        string pluHex = DigiPlu.BuildPlu(products, d.BarcodePrefix, d.Department, d.Protocol);
        var wtcp = new DigiWtcp(stands.Dir, d.CommandTimeoutSec);
        foreach (string ip in new[] { "127.0.0.21", "127.0.0.23", "127.0.0.22" }) {
            int expected = ip == "127.0.0.23" ? -5 : 0;
            Assert.Contains(wtcp.Clear(ip, d.PluTable, d.ClearCommand), new[] { expected, -10 });
            Assert.Equal(expected, wtcp.Write(ip, d.PluTable, pluHex));
            Assert.Equal(expected, wtcp.Write(ip, d.PresetTable, DigiPlu.BuildPreset(4, d.PresetButton, d.Protocol)));
            Assert.Equal(expected, wtcp.Read(ip, d.PluTable, d.ReadCommand, out file));
            if (expected == 0) Assert.Equal(pluHex.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).OrderBy(l => l), File.ReadAllLines(file).OrderBy(l => l));
            else Assert.Null(file);
        }
        Assert.Equal("OK", DigiWtcp.Describe(0));
        Assert.Equal("весы не отвечают (ошибка подключения) (-5)", DigiWtcp.Describe(-5));

        // a cleared table answers "no record" to a second clear and to a read
        Assert.Equal(0, wtcp.Clear("127.0.0.21", d.PluTable, d.ClearCommand));
        Assert.Equal(-10, wtcp.Clear("127.0.0.21", d.PluTable, d.ClearCommand));
        Assert.Equal(-10, wtcp.Read("127.0.0.21", d.PluTable, d.ReadCommand, out file));
        Assert.Null(file);
    }

    [Fact]
    public void UtilityThatOverrunsTheTimeoutIsStopped() {
        var log = new List<string>();
        var wtcp = new DigiWtcp(stands.Dir, 0) { Log = log.Add };
        Assert.Equal(-12, wtcp.Clear("127.0.0.21", 37, "DEL"));
        Assert.Equal("  digiwtcp.exe DEL 127.0.0.21: нет ответа за 0 с — остановлена", log.Single());
    }

    [Fact]
    public void SearchFindsTheScalesOnLoopback() {
        var log = new List<string>();
        List<ScaleInfo> found = ScaleFinder.Scan(new List<string> { "127.0.0" }, log.Add, 500);
        Assert.Contains(found, f => f.Ip == "127.0.0.21" && f.Name == "DIGI");
        Assert.Contains(found, f => f.Ip == "127.0.0.22");
        Assert.DoesNotContain(found, f => f.Ip == "127.0.0.23");
        Assert.Contains("  Весы 127.0.0.22, порт 2022", log);
    }

    [Fact]
    public void AdaptersAreThePcCardsWithoutLoopback() {
        List<ScaleFinder.Adapter> adapters = ScaleFinder.LocalAdapters();
        Assert.DoesNotContain(adapters, a => a.Ip.StartsWith("127."));
        Assert.Equal(adapters.Select(a => a.Ip.Substring(0, a.Ip.LastIndexOf('.') + 1)).Distinct(), ScaleFinder.LocalSubnets());
        string line = ScaleFinder.DescribeAdapters(adapters);
        Assert.All(adapters, a => Assert.Contains(a.Name + " " + a.Ip, line));
    }
}
