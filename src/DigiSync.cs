/*
 * Edits the AppConfig it is given through a modal WinForms dialog: server connection, a list of
 * scales, subnets to scan and the DIGI PLU settings. InitUI builds a two-column TableLayoutPanel,
 * and each helper places its control at a shared row counter and advances it. DoSave checks the
 * input, writes the values back into the config object and saves them to disk through a temporary
 * file. The connection test saves first and then posts the shop code and token to the server. The
 * scale search parses the subnets box, scans in the background and replaces the grid rows, while
 * SyncFiles only holds counts and hex strings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DigiSync {
public class SettingsForm : Form {
    /// <summary>
    /// DoSave writes the edited values into this object and then serializes the same object to
    /// configPath.
    /// </summary>
    AppConfig config;
    string configPath;
    /// <summary>
    /// Status sink; it is also handed to ScaleFinder.Scan inside Task.Run, so it can be called off
    /// the UI thread.
    /// </summary>
    Action<string> log;
    TextBox txtApiUrl, txtShopCode, txtToken;
    DataGridView gridScales;
    TextBox txtPrefix, txtDepartment, txtLabelFormat, txtStatusWeighed, txtStatusPiece, txtStatus2, txtPriceMultiplier, txtNameLineLength, txtNameMaxLines;
    CheckBox chkPresets;
    TextBox txtSubnets;
    Label lblAdapters;
    static readonly Color Green = Color.FromArgb(39, 174, 96);
    static readonly Color Bg = Color.FromArgb(246, 248, 250);

    /// <summary>
    /// InitUI reads config.ApiUrl, config.Scales and config.Digi right away, so config must be
    /// non-null when the form is built.
    /// </summary>
    public SettingsForm(AppConfig config, string configPath, Action<string> log) {
        this.config = config;
        this.configPath = configPath;
        this.log = log;
        InitUI();
    }

    void InitUI() {
        Text = "Настройки — BrivoRia Весы DIGI";
        Size = new Size(560, 780);
        MinimumSize = new Size(480, 520);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9);
        BackColor = Bg;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;

        // The first column holds captions at a fixed 170 px and the second takes the rest;
        // AutoScroll lets content taller than the fixed-size dialog scroll.
        var tbl = new TableLayoutPanel {
            Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(16, 12, 16, 12), AutoScroll = true
        };
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Index of the next free row; AddSection, AddHint and AddField each take it by ref and add
        // one.
        int row = 0;

        // === Connection ===
        AddSection(tbl, ref row, "Подключение к BrivoRia");
        txtApiUrl = AddField(tbl, ref row, "URL сервера:", config.ApiUrl);
        txtShopCode = AddField(tbl, ref row, "Код магазина:", config.ShopCode);
        txtToken = AddField(tbl, ref row, "Токен:", config.Token);

        var connectionButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(0, 2, 0, 2), AutoSize = true };
        var btnTest = MakeBtn("Проверить", Green, true);
        // Errors here are caught and shown inside DoTestConnection itself.
        btnTest.Click += async (s, e) => await DoTestConnection();
        var btnSaveConnection = MakeBtn("Сохранить", Green, false);
        // The bool result is not needed here because DoSave shows its own warning when validation
        // fails.
        btnSaveConnection.Click += (s, e) => DoSave();
        connectionButtons.Controls.Add(btnTest);
        connectionButtons.Controls.Add(btnSaveConnection);
        // Column 1 puts the buttons under the input boxes rather than under the captions.
        tbl.Controls.Add(connectionButtons, 1, row);
        row++;

        // === Scales ===
        AddSection(tbl, ref row, "Весы (TCP/IP)");
        gridScales = new DataGridView {
            Dock = DockStyle.Fill, AllowUserToAddRows = true, AllowUserToDeleteRows = true,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            EnableHeadersVisualStyles = false, BackgroundColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
            GridColor = Color.FromArgb(220, 220, 220), RowTemplate = { Height = 26 }
        };
        gridScales.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(249, 250, 251);
        gridScales.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(80, 90, 100);
        gridScales.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9, FontStyle.Bold);
        gridScales.ColumnHeadersHeight = 28;
        gridScales.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        gridScales.Columns.Add("Name", "Название");
        gridScales.Columns.Add("IP", "IP-адрес");
        gridScales.Columns["Name"].Width = 140;
        // Column 0 is the name and column 1 is the IP; DoSave reads the cells by these indexes.
        foreach (var sc in config.Scales) gridScales.Rows.Add(sc.Name, sc.Ip);
        tbl.Controls.Add(gridScales, 0, row);
        tbl.SetColumnSpan(gridScales, 2);
        while (tbl.RowStyles.Count <= row) tbl.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tbl.RowStyles[row] = new RowStyle(SizeType.Absolute, 120);
        row++;

        // Подсети для поиска — предзаполняем со всех сетевых карт ПК
        txtSubnets = AddField(tbl, ref row, "Подсети для поиска:", string.Join(", ", ScaleFinder.LocalSubnets().ConvertAll(x => x + "0").ToArray()));

        var findButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(0, 2, 0, 2), AutoSize = true };
        var btnFind = MakeBtn("Найти весы в сети", Green, true);
        btnFind.Click += async (s, e) => await DoFindScales(btnFind);
        var btnAdapters = MakeBtn("Адаптеры ПК", Green, true);
        btnAdapters.Click += (s, e) => ShowAdapters();
        findButtons.Controls.Add(btnFind);
        findButtons.Controls.Add(btnAdapters);
        tbl.Controls.Add(findButtons, 1, row);
        row++;

        lblAdapters = new Label { ForeColor = Color.FromArgb(110, 118, 128), AutoSize = true, MaximumSize = new Size(500, 0),
            Padding = new Padding(0, 0, 0, 4), Font = new Font("Segoe UI", 8.25f) };
        // The label is filled once here; ShowAdapters refreshes it whenever the list is requested.
        RefreshAdaptersLabel();
        tbl.Controls.Add(lblAdapters, 0, row);
        tbl.SetColumnSpan(lblAdapters, 2);
        row++;

        AddHint(tbl, ref row, "Весы DIGI отвечают на порту 2000 + последний байт своего IP (SPEC 135). Подсети подставлены со всех сетевых карт ПК; впишите свою (например 192.168.2.0), если весы в другой сети, и нажмите «Найти» снова. Чтобы ПК достал до чужой подсети, дайте сетевой карте второй адрес из неё.");

        // === PLU ===
        AddSection(tbl, ref row, "Запись PLU (DIGI)");
        DigiSettings d = config.Digi;
        txtPrefix = AddField(tbl, ref row, "Префикс ШК:", d.BarcodePrefix);
        txtDepartment = AddField(tbl, ref row, "Отдел (цифра в ШК):", d.Department);
        txtLabelFormat = AddField(tbl, ref row, "Формат этикетки (11=F1):", d.LabelFormat);
        txtStatusWeighed = AddField(tbl, ref row, "Статус весового (7000):", d.StatusWeighed);
        txtStatusPiece = AddField(tbl, ref row, "Статус штучного (7100):", d.StatusPiece);
        txtStatus2 = AddField(tbl, ref row, "Статус 2 (0D2000):", d.Status2);
        // Formatted with the invariant culture so the text reads back the same way in IntField.
        txtPriceMultiplier = AddField(tbl, ref row, "Множитель цены:", d.PriceMultiplier.ToString(CultureInfo.InvariantCulture));
        AddHint(tbl, ref row, "Если весы показывают 12.50 вместо 1250 — поставьте 100. Если 125000 — 1.");
        txtNameLineLength = AddField(tbl, ref row, "Символов в строке:", d.NameLineLength.ToString(CultureInfo.InvariantCulture));
        txtNameMaxLines = AddField(tbl, ref row, "Строк названия:", d.NameMaxLines.ToString(CultureInfo.InvariantCulture));
        chkPresets = new CheckBox {
            Text = "Отправлять кнопки быстрого вызова (колонка «Кнопка»)",
            Checked = d.SendPresets, AutoSize = true
        };
        tbl.Controls.Add(chkPresets, 0, row);
        tbl.SetColumnSpan(chkPresets, 2);
        row++;
        // The example is built from the values at open time and is not redrawn after a save.
        AddHint(tbl, ref row, "Этикетка: " + d.BarcodePrefix + " " + d.Department + "CCCC WWWWW X — касса BrivoRia читает именно этот формат. Байты статуса меняйте только по итогам проверки на весах.");

        var saveButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(0, 6, 0, 2), AutoSize = true };
        var btnSave = MakeBtn("Сохранить", Green, false);
        btnSave.Click += (s, e) => DoSave();
        saveButtons.Controls.Add(btnSave);
        tbl.Controls.Add(saveButtons, 1, row);
        row++;

        Controls.Add(tbl);
    }

    /// <summary>
    /// A bold full-width title that takes one row spanning both columns.
    /// </summary>
    void AddSection(TableLayoutPanel t, ref int row, string title) {
        var lbl = new Label {
            Text = title, Font = new Font("Segoe UI", 10, FontStyle.Bold),
            ForeColor = Green, AutoSize = true, Padding = new Padding(0, 8, 0, 4)
        };
        t.Controls.Add(lbl, 0, row);
        t.SetColumnSpan(lbl, 2);
        row++;
    }

    /// <summary>
    /// The hint wraps at 500 px, because a MaximumSize height of 0 leaves the height unlimited
    /// while AutoSize grows it.
    /// </summary>
    void AddHint(TableLayoutPanel t, ref int row, string text) {
        var l = new Label {
            Text = text, ForeColor = Color.FromArgb(110, 118, 128), AutoSize = true, MaximumSize = new Size(500, 0),
            Padding = new Padding(0, 0, 0, 4), Font = new Font("Segoe UI", 8.25f)
        };
        t.Controls.Add(l, 0, row);
        t.SetColumnSpan(l, 2);
        row++;
    }

    /// <summary>
    /// Puts the caption in column 0 and a filling TextBox in column 1, with null shown as empty. It
    /// returns the box so the caller can keep it for DoSave.
    /// </summary>
    TextBox AddField(TableLayoutPanel t, ref int row, string caption, string value) {
        var lbl = new Label {
            Text = caption, Anchor = AnchorStyles.Left, AutoSize = true,
            Padding = new Padding(0, 4, 0, 0)
        };
        t.Controls.Add(lbl, 0, row);
        var txt = new TextBox { Dock = DockStyle.Fill, Text = value ?? "" };
        t.Controls.Add(txt, 1, row);
        row++;
        return txt;
    }

    /// <summary>
    /// Outline buttons are white with coloured text and a 1 px border; filled buttons use the
    /// colour as background with white text and no border.
    /// </summary>
    Button MakeBtn(string text, Color color, bool outline) {
        var b = new Button {
            Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat,
            BackColor = outline ? Color.White : color,
            ForeColor = outline ? color : Color.White,
            Font = new Font("Segoe UI", 9, FontStyle.Bold),
            Cursor = Cursors.Hand, Padding = new Padding(10, 3, 10, 3), Height = 32
        };
        b.FlatAppearance.BorderSize = outline ? 1 : 0;
        b.FlatAppearance.BorderColor = color;
        b.FlatAppearance.MouseOverBackColor = outline ? Color.FromArgb(240, 253, 244) : Color.FromArgb(30, 150, 80);
        // The rounded region is rebuilt on each resize because AutoSize changes the button size
        // after creation.
        b.Resize += (s, e) => UI.SetRoundRegion(b, 6);
        return b;
    }

    /// <summary>
    /// Returns the trimmed, upper-cased text only if it has exactly the given number of hex digits,
    /// otherwise the fallback. With 4 digits, "7a00" gives "7A00", while "7A0" or "70G0" keep the
    /// old value without any warning.
    /// </summary>
    static string HexField(TextBox tb, int digits, string fallback) {
        string v = (tb.Text ?? "").Trim().ToUpperInvariant();
        if (v.Length != digits) return fallback;
        foreach (char c in v) if (!Uri.IsHexDigit(c)) return fallback;
        return v;
    }

    /// <summary>
    /// Parses an invariant integer and clamps it to min..max, or returns the fallback if it cannot
    /// parse. With 1..1000, "5000" gives 1000, "0" gives 1 and "abc" keeps the previous value.
    /// </summary>
    static int IntField(TextBox tb, int fallback, int min, int max) {
        int v;
        if (!int.TryParse((tb.Text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) return fallback;
        return Math.Max(min, Math.Min(max, v));
    }

    /// <summary>
    /// All checks that can reject input run before anything is assigned to config, so on false the
    /// config and the file stay untouched. Hex and number fields never reject; they fall back or
    /// clamp.
    /// </summary>
    bool DoSave() {
        var scales = new List<ScaleInfo>();
        foreach (DataGridViewRow r in gridScales.Rows) {
            // Skips the blank placeholder row that AllowUserToAddRows keeps at the bottom.
            if (r.IsNewRow) continue;
            string name = (r.Cells[0].Value ?? "").ToString().Trim();
            string ip = (r.Cells[1].Value ?? "").ToString().Trim();
            // A row with no IP is dropped without notice, even if it has a name.
            if (ip.Length == 0) continue;
            IPAddress address;
            // Only parseability is checked; the IP is stored as typed, not in the parsed form.
            if (!IPAddress.TryParse(ip, out address)) {
                MessageBox.Show("Неверный IP-адрес: " + ip, "Проверьте весы", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            scales.Add(new ScaleInfo(name, ip));
        }
        // DIGI fields
        var d = config.Digi;
        string prefix = (txtPrefix.Text ?? "").Trim();
        // The barcode prefix must be exactly two digits and the department exactly one; either
        // failure stops the save.
        if (!DigiPlu.IsDigits(prefix) || prefix.Length != 2) {
            MessageBox.Show("Префикс ШК — две цифры (27)", "Проверьте настройки", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        string dept = (txtDepartment.Text ?? "").Trim();
        if (!DigiPlu.IsDigits(dept) || dept.Length != 1) {
            MessageBox.Show("Отдел — одна цифра (6)", "Проверьте настройки", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        config.ApiUrl = txtApiUrl.Text.Trim();
        config.ShopCode = txtShopCode.Text.Trim();
        config.Token = txtToken.Text.Trim();
        // The list is cleared and refilled in place rather than replaced.
        config.Scales.Clear();
        config.Scales.AddRange(scales);
        d.BarcodePrefix = prefix;
        d.Department = dept;
        d.LabelFormat = HexField(txtLabelFormat, 2, d.LabelFormat);
        d.StatusWeighed = HexField(txtStatusWeighed, 4, d.StatusWeighed);
        d.StatusPiece = HexField(txtStatusPiece, 4, d.StatusPiece);
        d.Status2 = HexField(txtStatus2, 6, d.Status2);
        d.PriceMultiplier = IntField(txtPriceMultiplier, d.PriceMultiplier, 1, 1000);
        d.NameLineLength = IntField(txtNameLineLength, d.NameLineLength, 4, 60);
        d.NameMaxLines = IntField(txtNameMaxLines, d.NameMaxLines, 1, 4);
        d.SendPresets = chkPresets.Checked;
        // Writing a temp file first means an interrupted write leaves the old config whole.
        // File.Replace needs an existing target, so the first save uses Move; the null argument
        // keeps no backup copy.
        string tmp = configPath + ".tmp";
        File.WriteAllText(tmp, Json.Pretty(config), Encoding.UTF8);
        if (File.Exists(configPath)) File.Replace(tmp, configPath, null);
        else File.Move(tmp, configPath);
        log("Настройки сохранены");
        MessageBox.Show("Настройки сохранены!", "OK", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return true;
    }

    /// <summary>
    /// Shows a one-line summary of the PC's network adapters as ScaleFinder describes them.
    /// </summary>
    void RefreshAdaptersLabel() {
        List<ScaleFinder.Adapter> adapters = ScaleFinder.LocalAdapters();
        lblAdapters.Text = "Сеть ПК — " + ScaleFinder.DescribeAdapters(adapters);
    }

    /// <summary>
    /// Refreshes the summary label and lists each adapter with its IP, and its mask when known, in
    /// a message box, logging each line as well. Adapters flagged IsApipa get a note on giving the
    /// card an address in the scales' subnet.
    /// </summary>
    void ShowAdapters() {
        List<ScaleFinder.Adapter> adapters = ScaleFinder.LocalAdapters();
        RefreshAdaptersLabel();
        var sb = new StringBuilder();
        foreach (ScaleFinder.Adapter a in adapters) {
            sb.Append(a.Name).Append(":  ").Append(a.Ip);
            if (a.Mask.Length > 0) {
                sb.Append("  маска ").Append(a.Mask);
            }
            if (a.IsApipa) {
                sb.Append("  — адреса нет (кабель есть, DHCP не выдал): задайте этой карте IP из подсети весов, например 192.168.1.250 / 255.255.255.0");
            }
            sb.Append("\n");
            log("  Адаптер " + a.Name + ": " + a.Ip + (a.IsApipa ? " (без адреса)" : ""));
        }
        // Without this line an empty adapter list would show a blank message box.
        if (adapters.Count == 0) sb.Append("Активных сетевых карт с IPv4 нет.");
        MessageBox.Show(sb.ToString(), "Сетевые карты компьютера", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    async Task DoFindScales(Button btn) {
        log("Поиск весов в локальной сети...");
        var subnets = new List<string>();
        foreach (string p in txtSubnets.Text.Split(new[] { ',', ' ', ';', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)) {
            string s = p.Trim();
            if (s.Length == 0) continue;
            s = s.Replace("/24", "");
            if (s.EndsWith(".0")) s = s.Substring(0, s.Length - 2);
            subnets.Add(s);
        }
        // The scan runs on the thread pool so the dialog stays responsive, and the await resumes
        // on the UI thread before the grid is touched.
        var found = await Task.Run(() => ScaleFinder.Scan(subnets, log, 500));
        // When nothing is found, the grid is left as it was.
        if (found.Count == 0) {
            MessageBox.Show(
                "Весы не найдены ни в режиме OPoS (порт 2000), ни SPEC/135 (порт 2006/2012).\n"
                + "Проверьте: кабель UTP, питание весов, «Адаптеры ПК», верные подсети, повторите поиск.",
                "Весы не найдены", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Found scales replace every grid row, but the config changes only on the next save.
        gridScales.Rows.Clear();
        foreach (var f in found) gridScales.Rows.Add(f.Name + "-" + f.Ip.Split('.')[3], f.Ip);
        log("Найдено " + found.Count + " весов");
        MessageBox.Show("Найдено " + found.Count + " весов."
            + "\n\nРежим OPoS — это НЕ 'ручной режим' кнопкой на весах; в этом приложении достаточно IP и порта 2000.",
            "Готово", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Saves first so the test uses the persisted values, and stops if validation fails. It then
    /// posts shop_code and token as JSON and reports either the shop name and product count or the
    /// server's error text.
    /// </summary>
    async Task DoTestConnection() {
        try {
            if (!DoSave()) return;
            log("Проверка подключения к " + config.ApiUrl + "...");
            string result = await Task.Run(() => {
                using (var wc = new WebClient()) {
                    wc.Encoding = Encoding.UTF8;
                    wc.Headers["Content-Type"] = "application/json; charset=utf-8";
                    string body = Json.Serialize(new { shop_code = config.ShopCode, token = config.Token });
                    string resp = wc.UploadString(config.ApiUrl.TrimEnd('/') + "/api/scales-app/connect", "POST", body);
                    var dict = Json.ParseObject(resp);
                    if (Json.Bool(dict, "success"))
                        return "OK! Магазин: " + Json.Str(dict, "shop_name")
                            + ", весовых товаров: " + Json.Int(dict, "scales_products_count");
                    string err = Json.Str(dict, "error");
                    return "Ошибка: " + (err.Length > 0 ? err : "неизвестная");
                }
            });
            log(result);
            // The icon depends only on whether the result text starts with "OK".
            MessageBox.Show(result, "Проверка", MessageBoxButtons.OK, result.StartsWith("OK") ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        } catch (Exception ex) {
            log("Ошибка: " + ex.Message);
            MessageBox.Show(ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}


/// <summary>
/// A plain holder of two counters plus a preset count and two hex strings. The strings start empty
/// rather than null, and the counts start at zero.
/// </summary>
public class SyncFiles {
    public int Sent;
    public int Skipped;
    public int Presets;
    public string PluHex = "";
    public string PresetHex = "";
}
}
