/*
 * Main window of a desktop tool that downloads a product list from a server and pushes it to
 * networked scales, or reads their product tables back. The constructor loads settings from a JSON
 * file beside the executable, creates the `wtcp` wrapper and builds a four-row layout: header bar,
 * toolbar, a split area with the product grid above the log, and a status bar. A sync fetches and
 * parses products on a worker thread and fills `products` and the grid. It builds the product and
 * optional button payloads once, then for each configured scale either writes them as files (dry
 * run) or clears, writes and adds buttons through `wtcp`, and finally posts a summary to the
 * server. `Log`, `SetStatus` and `SetProgress` marshal themselves onto the UI thread, which lets
 * the `Task.Run` bodies call them directly, while `SetBusy` disables the two action buttons for
 * the duration of an operation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Media;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DigiSync
{
    public class MainForm : Form
    {
        /// <summary>
        /// After `LoadConfig` this is never null, and neither are its `Digi` and `Scales` members.
        /// The settings dialog receives this same object, and `OpenSettings` rereads the scale
        /// count and timeout from it afterwards.
        /// </summary>
        private AppConfig config;
        /// <summary>
        /// Always `config.json` in the executable's folder. It is read by `LoadConfig` and handed
        /// to the settings dialog.
        /// </summary>
        private string configPath;
        /// <summary>
        /// Folder of the running executable. It is the base for the config file, the `digisync.log`
        /// file and the `wtcp` wrapper.
        /// </summary>
        private string appDir;
        /// <summary>
        /// Created once in the constructor. Its `Log` callback points at this form's `Log`, and its
        /// `TimeoutSec` is refreshed whenever the settings dialog closes.
        /// </summary>
        private DigiWtcp wtcp;

        /// <summary>
        /// Only `btnSync` and `btnRead` are toggled by `SetBusy`; the folder button stays usable
        /// during an operation.
        /// </summary>
        private Button btnSync, btnRead, btnFolder;
        /// <summary>
        /// Both boxes are read once at the start of `SyncToScales`, so ticking them while a sync
        /// runs has no effect on that run.
        /// </summary>
        private CheckBox chkClearBefore, chkDryRun;
        /// <summary>
        /// `lblProductCount` is reset by `SyncToScales` and set by `FetchProducts`; `lblScaleCount`
        /// is set at build time and after the settings dialog.
        /// </summary>
        private Label lblProductCount, lblScaleCount;
        private DataGridView gridProducts;
        private RichTextBox logBox;
        private Button btnClearLog;
        private Label lblStatus;
        private ProgressBar progressBar;
        private SplitContainer mainSplit;

        /// <summary>
        /// Cleared and refilled by `FetchProducts`. Its contents feed the payload builders, and its
        /// count is reported to the server.
        /// </summary>
        private List<ScaleProduct> products = new List<ScaleProduct>();

        // --- Material You ---
        private static readonly Color Primary = Color.FromArgb(39, 174, 96);
        private static readonly Color PrimaryDark = Color.FromArgb(30, 145, 80);
        private static readonly Color PrimaryHover = Color.FromArgb(35, 162, 90);
        private static readonly Color Surface = Color.FromArgb(247, 249, 251);
        private static readonly Color SurfaceCard = Color.White;
        private static readonly Color SurfaceVariant = Color.FromArgb(241, 244, 247);
        private static readonly Color OnSurface = Color.FromArgb(32, 33, 36);
        private static readonly Color OnSurfaceMuted = Color.FromArgb(95, 103, 112);
        private static readonly Color OnSurfaceFaint = Color.FromArgb(140, 148, 158);
        private static readonly Color Outline = Color.FromArgb(220, 224, 230);
        private static readonly Color OutlineFaint = Color.FromArgb(236, 239, 242);
        private static readonly Color RowAlt = Color.FromArgb(250, 251, 253);
        private static readonly Color GridHeader = Color.FromArgb(248, 250, 252);
        private static readonly Color SelectionBg = Color.FromArgb(232, 247, 238);

        /// <summary>
        /// Dark palette for the log card; `ClassifyLogColor` picks one of these per message and
        /// `Log` uses `LogTimestamp` for the time prefix.
        /// </summary>
        private static readonly Color LogBg = Color.FromArgb(22, 24, 28);
        private static readonly Color LogHeaderBg = Color.FromArgb(28, 31, 36);
        private static readonly Color LogBorder = Color.FromArgb(38, 42, 48);
        private static readonly Color LogText = Color.FromArgb(220, 226, 232);
        private static readonly Color LogTimestamp = Color.FromArgb(115, 125, 138);
        private static readonly Color LogSuccess = Color.FromArgb(102, 210, 132);
        private static readonly Color LogError = Color.FromArgb(248, 113, 113);
        private static readonly Color LogWarning = Color.FromArgb(251, 191, 36);
        private static readonly Color LogSection = Color.FromArgb(125, 211, 252);
        private static readonly Color LogSubsection = Color.FromArgb(186, 215, 255);
        private static readonly Color LogMuted = Color.FromArgb(155, 163, 173);

        /// <summary>
        /// The call order matters. `LoadConfig` must run first because the `wtcp` constructor needs
        /// `CommandTimeoutSec` and `BuildToolbar` reads `config.Scales.Count`.
        /// </summary>
        public MainForm()
        {
            appDir = Path.GetDirectoryName(Application.ExecutablePath);
            configPath = Path.Combine(appDir, "config.json");
            LoadConfig();
            wtcp = new DigiWtcp(appDir, config.Digi.CommandTimeoutSec);
            wtcp.Log = Log;
            InitializeUI();

            // The startup messages come only after `InitializeUI`, because `Log` writes into
            // `logBox`, which does not exist before that.
            Log("DigiSync 1.0.2 — весы DIGI SM-100/300");
            if (!wtcp.IsAvailable)
                Log("ВНИМАНИЕ: digiwtcp.exe не найден рядом с программой — отправка на весы невозможна");
            else
                Log("Утилита digiwtcp.exe найдена, папка обмена: " + wtcp.WorkDir);
            // An empty token only produces a warning line. Syncing is still allowed and will fail
            // later at the server request.
            if (string.IsNullOrEmpty(config.Token))
                Log("Не настроены данные подключения — откройте настройки (⚙)");
        }

        /// <summary>
        /// Any read or parse failure is swallowed, so a missing or broken file silently yields
        /// defaults; the file itself is not rewritten here.
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                if (File.Exists(configPath))
                    config = Json.Parse<AppConfig>(File.ReadAllText(configPath));
            }
            catch { }
            // Filling in null sub-objects lets the rest of the form dereference `config.Digi` and
            // `config.Scales` without checks.
            if (config == null) config = new AppConfig();
            if (config.Digi == null) config.Digi = new DigiSettings();
            if (config.Scales == null) config.Scales = new List<ScaleInfo>();
        }

        /// <summary>
        /// The root table stacks four rows: fixed 76 px header, fixed 104 px toolbar, a content row
        /// taking all remaining height, and a fixed 36 px status bar.
        /// </summary>
        private void InitializeUI()
        {
            Text = "BrivoRia Весы DIGI";
            Size = new Size(1060, 740);
            MinimumSize = new Size(900, 600);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9.25F);
            BackColor = Surface;
            DoubleBuffered = true;
            // If the executable's icon cannot be extracted, the default form icon is kept.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 4,
                ColumnCount = 1,
                BackColor = Surface,
                Padding = new Padding(0)
            };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 104));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            root.Controls.Add(BuildAppBar(), 0, 0);
            root.Controls.Add(BuildToolbar(), 0, 1);
            root.Controls.Add(BuildContentSplit(), 0, 2);
            root.Controls.Add(BuildStatusBar(), 0, 3);
            Controls.Add(root);
        }

        /// <summary>
        /// The brand text is drawn as two strings. The second starts at the measured width of the
        /// first minus 2 px, so both words sit together in different colours.
        /// </summary>
        private Panel BuildAppBar()
        {
            Panel bar = new Panel { Dock = DockStyle.Fill, BackColor = SurfaceCard };
            bar.Paint += delegate(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                using (Pen pen = new Pen(Outline))
                    g.DrawLine(pen, 0, bar.Height - 1, bar.Width, bar.Height - 1);

                // A 40×40 badge at (20,18) with 10 px corner rounding, filled with a diagonal
                // gradient between the two primary greens.
                RectangleF badge = new RectangleF(20, 18, 40, 40);
                using (GraphicsPath path = UI.RoundPath(badge, 10))
                using (LinearGradientBrush brush = new LinearGradientBrush(Rectangle.Round(badge), Primary, PrimaryDark, 135F))
                    g.FillPath(brush, path);
                using (Font fontBadge = new Font("Segoe UI", 16F, FontStyle.Bold))
                using (SolidBrush sb = new SolidBrush(Color.White))
                    g.DrawString("S", fontBadge, sb, badge, new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });

                float tx = 72;
                using (Font fontBrand = new Font("Segoe UI Semibold", 15F, FontStyle.Bold))
                {
                    SizeF sz = g.MeasureString("BrivoRia", fontBrand);
                    using (SolidBrush onSurf = new SolidBrush(OnSurface))
                        g.DrawString("BrivoRia", fontBrand, onSurf, tx, 14);
                    using (SolidBrush prim = new SolidBrush(Primary))
                        g.DrawString("Весы", fontBrand, prim, tx + sz.Width - 2, 14);
                }
                using (Font fontSub = new Font("Segoe UI", 9F))
                using (SolidBrush sub = new SolidBrush(OnSurfaceMuted))
                    g.DrawString("Синхронизация весов DIGI SM-100 / SM-300 (Teraoka)", fontSub, sub, tx, 42);
            };

            Button btnSettings = new Button
            {
                Text = "⚙",
                Font = new Font("Segoe UI Symbol", 14F),
                Size = new Size(40, 40),
                FlatStyle = FlatStyle.Flat,
                BackColor = SurfaceCard,
                ForeColor = OnSurfaceMuted,
                Cursor = Cursors.Hand,
                TabStop = false
            };
            btnSettings.FlatAppearance.BorderSize = 0;
            btnSettings.FlatAppearance.MouseOverBackColor = SurfaceVariant;
            btnSettings.FlatAppearance.MouseDownBackColor = Outline;
            btnSettings.MouseEnter += delegate { btnSettings.ForeColor = Primary; };
            btnSettings.MouseLeave += delegate { btnSettings.ForeColor = OnSurfaceMuted; };
            // The rounded region depends on the button size, so it is rebuilt on each resize;
            // radius 20 on a 40×40 button gives a circle.
            btnSettings.Resize += delegate { UI.SetRoundRegion(btnSettings, 20); };
            btnSettings.Click += delegate { OpenSettings(); };
            btnSettings.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // At build time `bar.Width` is not yet final, so the `Resize` handler below recomputes
            // the position to keep the button 60 px from the right edge.
            btnSettings.Location = new Point(bar.Width - 60, 18);
            bar.Resize += delegate { btnSettings.Location = new Point(bar.Width - 60, 18); };
            bar.Controls.Add(btnSettings);
            return bar;
        }

        /// <summary>
        /// Toolbar controls are placed at fixed pixel positions: the three buttons at x 20, 258 and
        /// 414, the check boxes on a second line at y 66.
        /// </summary>
        private Panel BuildToolbar()
        {
            Panel wrap = new Panel { Dock = DockStyle.Fill, BackColor = Surface, Padding = new Padding(20, 14, 20, 6) };

            btnSync = new Button
            {
                Text = "▶   СИНХРОНИЗИРОВАТЬ",
                Size = new Size(230, 44),
                Location = new Point(20, 14),
                BackColor = Primary,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold),
                Cursor = Cursors.Hand,
                TabStop = false
            };
            btnSync.FlatAppearance.BorderSize = 0;
            btnSync.FlatAppearance.MouseOverBackColor = PrimaryHover;
            btnSync.FlatAppearance.MouseDownBackColor = PrimaryDark;
            btnSync.Resize += delegate { UI.SetRoundRegion(btnSync, 10); };
            // The handler awaits `SyncToScales` on the UI thread. The per-scale work inside it
            // runs in `Task.Run`, so the window keeps repainting during a sync.
            btnSync.Click += async delegate { await SyncToScales(); };
            wrap.Controls.Add(btnSync);

            btnRead = MakeOutlineBtn("Прочитать с весов", new Point(258, 14), 150);
            btnRead.Click += async delegate { await ReadFromScales(); };
            wrap.Controls.Add(btnRead);

            btnFolder = MakeOutlineBtn("Папка обмена", new Point(414, 14), 120);
            btnFolder.Click += delegate { OpenExchangeFolder(); };
            wrap.Controls.Add(btnFolder);

            // Clearing before writing is on by default; together with a real send it triggers the
            // confirmation prompt in `SyncToScales`.
            chkClearBefore = new CheckBox
            {
                Text = "Очистить PLU перед записью", Checked = true, AutoSize = true,
                Location = new Point(20, 66), ForeColor = OnSurface, BackColor = Surface,
                Font = new Font("Segoe UI", 9F), Cursor = Cursors.Hand
            };
            wrap.Controls.Add(chkClearBefore);
            chkDryRun = new CheckBox
            {
                Text = "Только подготовить файлы, не отправлять", Checked = false, AutoSize = true,
                Location = new Point(250, 66), ForeColor = OnSurface, BackColor = Surface,
                Font = new Font("Segoe UI", 9F), Cursor = Cursors.Hand
            };
            wrap.Controls.Add(chkDryRun);

            // Each chip hands back its value label through `out`, so the counters can be updated
            // later without searching the control tree.
            Panel chipProducts = BuildStatChip("Товары", "0", out lblProductCount);
            Panel chipScales = BuildStatChip("Весы", config.Scales.Count.ToString(), out lblScaleCount);
            chipProducts.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            chipScales.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // The chips are right-aligned by hand: the scales chip sits 20 px from the right edge
            // and the products chip 8 px to its left. With a 1020 px wrap, that puts scales at x
            // 892 and products at x 776.
            Action reposition = delegate
            {
                chipScales.Location = new Point(wrap.Width - chipScales.Width - 20, 18);
                chipProducts.Location = new Point(chipScales.Left - chipProducts.Width - 8, 18);
            };
            wrap.Resize += delegate { reposition(); };
            wrap.Controls.Add(chipProducts);
            wrap.Controls.Add(chipScales);
            // Called once here so the chips have a position before the first `Resize` event
            // arrives.
            reposition();
            return wrap;
        }

        /// <summary>
        /// Secondary action button with a one-pixel primary-colour border. The height is always 44
        /// px, matching the main sync button.
        /// </summary>
        private Button MakeOutlineBtn(string text, Point location, int width)
        {
            Button b = new Button
            {
                Text = text, Size = new Size(width, 44), Location = location,
                BackColor = SurfaceCard, ForeColor = Primary, FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold), Cursor = Cursors.Hand,
                TabStop = false
            };
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.BorderColor = Primary;
            b.FlatAppearance.MouseOverBackColor = SelectionBg;
            b.Resize += delegate { UI.SetRoundRegion(b, 10); };
            return b;
        }

        /// <summary>
        /// A 108×40 rounded card showing a small caption above a bold value. `valueLabel` returns
        /// the value label to the caller.
        /// </summary>
        private Panel BuildStatChip(string caption, string value, out Label valueLabel)
        {
            Panel chip = new Panel { Size = new Size(108, 40), BackColor = SurfaceCard };
            chip.Resize += delegate { UI.SetRoundRegion(chip, 10); };
            chip.Paint += delegate(object s, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Insetting by half a pixel and shrinking by one keeps the one-pixel outline
                // within the panel's bounds instead of losing half of it at the edge.
                using (GraphicsPath path = UI.RoundPath(new RectangleF(0.5F, 0.5F, chip.Width - 1, chip.Height - 1), 10))
                using (Pen pen = new Pen(Outline))
                    e.Graphics.DrawPath(pen, path);
            };
            Label lblCap = new Label
            {
                Text = caption, AutoSize = true, ForeColor = OnSurfaceFaint,
                Font = new Font("Segoe UI", 8F), Location = new Point(12, 5), BackColor = SurfaceCard
            };
            Label lblVal = new Label
            {
                Text = value, AutoSize = true, ForeColor = OnSurface,
                Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold), Location = new Point(12, 18), BackColor = SurfaceCard
            };
            chip.Controls.Add(lblCap);
            chip.Controls.Add(lblVal);
            valueLabel = lblVal;
            return chip;
        }

        /// <summary>
        /// The split area holds the product card on top and the log card below, each at least 60 px
        /// tall.
        /// </summary>
        private Control BuildContentSplit()
        {
            Panel wrap = new Panel { Dock = DockStyle.Fill, BackColor = Surface, Padding = new Padding(20, 8, 20, 8) };

            mainSplit = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Horizontal,
                BackColor = Surface,
                SplitterWidth = 10,
                Panel1MinSize = 60,
                Panel2MinSize = 60,
                FixedPanel = FixedPanel.None
            };
            mainSplit.Panel1.BackColor = Surface;
            mainSplit.Panel2.BackColor = Surface;
            mainSplit.Panel1.Controls.Add(BuildProductsCard());
            mainSplit.Panel2.Controls.Add(BuildLogCard());
            // The splitter is moved to half the height once the handle exists. It is guarded by
            // both minimum sizes because `SplitterDistance` throws when out of range. For example,
            // a 400 px height gives 200; a 100 px height gives 50, below 60, so the default
            // distance is kept.
            mainSplit.HandleCreated += delegate
            {
                try
                {
                    int desired = (int)(mainSplit.Height * 0.5);
                    if (desired >= mainSplit.Panel1MinSize && (mainSplit.Height - desired) >= mainSplit.Panel2MinSize)
                        mainSplit.SplitterDistance = desired;
                }
                catch { }
            };
            wrap.Controls.Add(mainSplit);
            return wrap;
        }

        /// <summary>
        /// The grid is read-only and filled only by `FetchProducts`, row by row.
        /// </summary>
        private Panel BuildProductsCard()
        {
            Panel card = new Panel { Dock = DockStyle.Fill, BackColor = SurfaceCard };
            card.Resize += delegate { UI.SetRoundRegion(card, 12); };
            card.Paint += delegate(object s, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (GraphicsPath path = UI.RoundPath(new RectangleF(0.5F, 0.5F, card.Width - 1, card.Height - 1), 12))
                using (Pen pen = new Pen(Outline))
                    e.Graphics.DrawPath(pen, path);
            };

            gridProducts = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false,
                Margin = new Padding(0),
            };
            // Column order must match the argument order of `Rows.Add` in `FetchProducts`: number,
            // button, name, price, unit, label barcode.
            gridProducts.Columns.Add("PLU", "PLU");
            gridProducts.Columns.Add("Button", "Кнопка");
            gridProducts.Columns.Add("ProductName", "Название");
            gridProducts.Columns.Add("ProductPrice", "Цена");
            gridProducts.Columns.Add("ProductUnit", "Ед.");
            gridProducts.Columns.Add("ProductEan", "ШК на этикетке");
            gridProducts.Columns["PLU"].Width = 55;
            gridProducts.Columns["Button"].Width = 60;
            gridProducts.Columns["ProductPrice"].Width = 75;
            gridProducts.Columns["ProductUnit"].Width = 45;
            gridProducts.Columns["ProductEan"].Width = 130;
            StyleGrid(gridProducts);

            // One pixel of padding keeps the grid inside the card's painted outline.
            Panel inner = new Panel { Dock = DockStyle.Fill, BackColor = SurfaceCard, Padding = new Padding(1) };
            inner.Controls.Add(gridProducts);
            card.Controls.Add(inner);
            return card;
        }

        /// <summary>
        /// Log card: a fixed 36 px header with a clear button, above a padded read-only rich text
        /// box.
        /// </summary>
        private Panel BuildLogCard()
        {
            Panel card = new Panel { Dock = DockStyle.Fill, BackColor = LogBg };
            card.Resize += delegate { UI.SetRoundRegion(card, 12); };

            Panel header = new Panel { Dock = DockStyle.Top, Height = 36, BackColor = LogHeaderBg };
            header.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen pen = new Pen(LogBorder))
                    e.Graphics.DrawLine(pen, 0, header.Height - 1, header.Width, header.Height - 1);
            };
            Label lblHeader = new Label
            {
                Text = "  Журнал", AutoSize = false, Dock = DockStyle.Left, Width = 120,
                ForeColor = LogText, BackColor = LogHeaderBg, Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0)
            };
            header.Controls.Add(lblHeader);
            btnClearLog = new Button
            {
                Text = "Очистить", Dock = DockStyle.Right, Width = 90, FlatStyle = FlatStyle.Flat,
                BackColor = LogHeaderBg, ForeColor = LogMuted, Font = new Font("Segoe UI", 8.75F),
                Cursor = Cursors.Hand, TabStop = false
            };
            btnClearLog.FlatAppearance.BorderSize = 0;
            btnClearLog.FlatAppearance.MouseOverBackColor = LogBorder;
            btnClearLog.MouseEnter += delegate { btnClearLog.ForeColor = LogText; };
            btnClearLog.MouseLeave += delegate { btnClearLog.ForeColor = LogMuted; };
            btnClearLog.Click += delegate { ClearLog(); };
            header.Controls.Add(btnClearLog);
            card.Controls.Add(header);

            // `Log` colours text by selecting ranges in this box, so it must stay a `RichTextBox`;
            // `ReadOnly` blocks only user edits, not `AppendText`.
            logBox = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BackColor = LogBg,
                ForeColor = LogText,
                Font = new Font("Consolas", 9.75F),
                BorderStyle = BorderStyle.None,
                DetectUrls = false,
                HideSelection = false
            };
            Panel logPad = new Panel { Dock = DockStyle.Fill, BackColor = LogBg, Padding = new Padding(8, 6, 4, 8) };
            logPad.Controls.Add(logBox);
            card.Controls.Add(logPad);
            // Docking is laid out in reverse z-order. Putting the fill panel at index 0 docks the
            // header first, and the log box then takes only the remaining space.
            card.Controls.SetChildIndex(logPad, 0);
            return card;
        }

        /// <summary>
        /// Status text on the left and a progress bar on the right, hidden until `SetProgress`
        /// shows it.
        /// </summary>
        private Panel BuildStatusBar()
        {
            Panel bar = new Panel { Dock = DockStyle.Fill, BackColor = Surface, Padding = new Padding(20, 0, 20, 6) };
            bar.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen pen = new Pen(OutlineFaint))
                    e.Graphics.DrawLine(pen, 0, 0, bar.Width, 0);
            };
            lblStatus = new Label
            {
                Dock = DockStyle.Left, AutoSize = false, Width = 420, Text = "Готов",
                ForeColor = OnSurfaceMuted, BackColor = Surface, Font = new Font("Segoe UI", 9F),
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(2, 0, 0, 0)
            };
            progressBar = new ProgressBar
            {
                Dock = DockStyle.Right, Width = 240, Visible = false,
                Style = ProgressBarStyle.Continuous
            };
            bar.Controls.Add(lblStatus);
            bar.Controls.Add(progressBar);
            return bar;
        }

        /// <summary>
        /// `EnableHeadersVisualStyles` must be off, or the header colours and font set below are
        /// ignored in favour of the system theme.
        /// </summary>
        private void StyleGrid(DataGridView grid)
        {
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = GridHeader;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = OnSurfaceMuted;
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold);
            grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(8, 0, 0, 0);
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersHeight = 38;
            grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            grid.DefaultCellStyle.ForeColor = OnSurface;
            grid.DefaultCellStyle.BackColor = SurfaceCard;
            grid.DefaultCellStyle.SelectionBackColor = SelectionBg;
            grid.DefaultCellStyle.SelectionForeColor = OnSurface;
            grid.DefaultCellStyle.Font = new Font("Segoe UI", 9.25F);
            grid.DefaultCellStyle.Padding = new Padding(8, 0, 0, 0);
            grid.AlternatingRowsDefaultCellStyle.BackColor = RowAlt;
            grid.GridColor = OutlineFaint;
            grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            grid.BackgroundColor = SurfaceCard;
            grid.BorderStyle = BorderStyle.None;
            grid.RowTemplate.Height = 34;
            grid.RowTemplate.DefaultCellStyle.SelectionBackColor = SelectionBg;
        }

        /// <summary>
        /// The dialog is modal and gets the `Log` callback. Once it closes, the scale counter and
        /// the `wtcp` timeout are refreshed from `config`.
        /// </summary>
        private void OpenSettings()
        {
            using (SettingsForm form = new SettingsForm(config, configPath, Log))
                form.ShowDialog(this);
            lblScaleCount.Text = config.Scales.Count.ToString();
            wtcp.TimeoutSec = config.Digi.CommandTimeoutSec;
        }

        /// <summary>
        /// The folder is created first, so Explorer opens an existing directory even before any
        /// file has been written. Any failure only goes to the log.
        /// </summary>
        private void OpenExchangeFolder()
        {
            try
            {
                Directory.CreateDirectory(wtcp.WorkDir);
                Process.Start("explorer.exe", wtcp.WorkDir);
            }
            catch (Exception ex) { Log("Ошибка: " + ex.Message); }
        }

        /// <summary>
        /// Safe to call from any thread. Off the UI thread it reposts itself with `BeginInvoke` and
        /// returns at once, so worker code never waits for the UI.
        /// </summary>
        private void Log(string message)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(delegate { Log(message); }));
                return;
            }
            string ts = DateTime.Now.ToString("HH:mm:ss");
            Color c = ClassifyLogColor(message);

            // The timestamp and message are appended separately, and each appended span is
            // selected and coloured. For example, "  Запись PLU: OK" shows a grey "[hh:mm:ss]  "
            // prefix followed by a green message.
            int tsStart = logBox.TextLength;
            logBox.AppendText("[" + ts + "]  ");
            logBox.Select(tsStart, logBox.TextLength - tsStart);
            logBox.SelectionColor = LogTimestamp;

            int msgStart = logBox.TextLength;
            logBox.AppendText(message + "\r\n");
            logBox.Select(msgStart, logBox.TextLength - msgStart);
            logBox.SelectionColor = c;

            // Collapsing the selection to the end and resetting its colour keeps the next append
            // from inheriting the last message colour, then scrolls the new line into view.
            logBox.Select(logBox.TextLength, 0);
            logBox.SelectionColor = LogText;
            logBox.ScrollToCaret();

            // Each message is also appended to `digisync.log` with a full date prefix. Write
            // errors are ignored so that logging never throws.
            try
            {
                File.AppendAllText(Path.Combine(appDir, "digisync.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + "\r\n", Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// The checks run in a fixed order and the first match wins: section, subsection, error,
        /// warning, success, indented, then default. The startup line that contains both the
        /// warning word and "не найден" is therefore coloured as an error.
        /// </summary>
        private static Color ClassifyLogColor(string message)
        {
            if (string.IsNullOrEmpty(message)) return LogText;
            // Matching is done on the trimmed text, so an indented line such as "  Запись PLU: OK"
            // still ends with " OK" and is classed as success.
            string t = message.TrimStart();
            if (t.StartsWith("===")) return LogSection;
            if (t.StartsWith("---")) return LogSubsection;
            if (t.IndexOf("ОШИБКА", StringComparison.Ordinal) >= 0 ||
                t.StartsWith("Ошибка", StringComparison.Ordinal) ||
                t.IndexOf("ПРЕРВАНО", StringComparison.Ordinal) >= 0 ||
                t.IndexOf("не удалось", StringComparison.OrdinalIgnoreCase) >= 0 ||
                t.IndexOf("не найден", StringComparison.OrdinalIgnoreCase) >= 0) return LogError;
            if (t.IndexOf("ВНИМАНИЕ", StringComparison.Ordinal) >= 0 ||
                t.StartsWith("Не настроены", StringComparison.Ordinal)) return LogWarning;
            if (t.IndexOf(": OK", StringComparison.Ordinal) >= 0 ||
                t.EndsWith(" OK", StringComparison.Ordinal) ||
                t.IndexOf("найдена", StringComparison.OrdinalIgnoreCase) >= 0 ||
                t.IndexOf("Загружено ", StringComparison.OrdinalIgnoreCase) >= 0 ||
                t.IndexOf("завершена", StringComparison.OrdinalIgnoreCase) >= 0 ||
                t.IndexOf("сохранён", StringComparison.OrdinalIgnoreCase) >= 0) return LogSuccess;
            // The indentation test uses the untrimmed message; it only applies to lines that
            // matched none of the keyword rules above.
            if (message.StartsWith("  ")) return LogMuted;
            return LogText;
        }

        /// <summary>
        /// Clears only the on-screen log; lines already written to `digisync.log` stay.
        /// </summary>
        private void ClearLog()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(delegate { ClearLog(); }));
                return;
            }
            logBox.Clear();
        }

        private void SetStatus(string text)
        {
            if (InvokeRequired)
                BeginInvoke(new Action(delegate { SetStatus(text); }));
            else
                lblStatus.Text = text;
        }

        /// <summary>
        /// `Maximum` is forced to at least 1 and set before `Value`, which is then clamped to it.
        /// For example, `SetProgress(true, 3, 2)` shows 2 of 2, and `SetProgress(false)` resets to
        /// 0 of 100.
        /// </summary>
        private void SetProgress(bool visible, int value = 0, int max = 100)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(delegate { SetProgress(visible, value, max); }));
                return;
            }
            progressBar.Visible = visible;
            progressBar.Maximum = Math.Max(1, max);
            progressBar.Value = Math.Min(value, progressBar.Maximum);
        }

        /// <summary>
        /// Has no thread check. It is called only from `SyncToScales` and `ReadFromScales`, outside
        /// their `Task.Run` bodies, so always on the UI thread.
        /// </summary>
        private void SetBusy(bool busy)
        {
            btnSync.Enabled = !busy;
            btnRead.Enabled = !busy;
        }

        /// <summary>
        /// The network request runs on a worker thread; parsing and grid filling run after the
        /// `await`, back on the UI thread. It returns false on a server error or any exception, and
        /// true otherwise, even for an empty list.
        /// </summary>
        private async Task<bool> FetchProducts()
        {
            SetStatus("Загрузка товаров...");
            Log("Запрос товаров с сервера...");
            try
            {
                string json = await Task.Run(() => FetchProductsJson());
                string serverError, fileHash;
                // A non-null serverError is logged as the error text and ends the fetch with false.
                // In that case the existing list and grid are left untouched.
                List<ScaleProduct> parsed = SyncCore.ParseProducts(json, out serverError, out fileHash);
                if (serverError != null)
                {
                    Log("Ошибка: " + serverError);
                    return false;
                }
                // The list and grid are replaced only after the server answered without error.
                products.Clear();
                gridProducts.Rows.Clear();
                foreach (ScaleProduct prod in parsed)
                {
                    products.Add(prod);
                    // Only the first seven characters of the generated label data are shown,
                    // followed by fixed placeholder text. Data shorter than seven characters makes
                    // `Substring` throw, which the catch below reports as a load error.
                    string ean = DigiPlu.EanData(config.Digi.BarcodePrefix, config.Digi.Department, prod.Plu, prod.Barcode);
                    // A product with no `ScalesPlu` shows "-" in the button column. The price is
                    // formatted with `N0`, so it has no decimals and uses the current culture's
                    // digit grouping.
                    gridProducts.Rows.Add(prod.Plu, prod.ScalesPlu.HasValue ? prod.ScalesPlu.ToString() : "-", prod.Name, prod.Price.ToString("N0"), prod.Unit, ean.Substring(0, 7) + " WWWWW X");
                }
                lblProductCount.Text = products.Count.ToString();
                // Only the first eight characters of the hash are logged, or fewer if the hash is
                // shorter.
                Log("Загружено " + products.Count + " товаров (хеш: " + fileHash.Substring(0, Math.Min(8, fileHash.Length)) + ")");
                return true;
            }
            catch (Exception ex)
            {
                Log("Ошибка загрузки: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs on a worker thread, started through `Task.Run` at the end of a sync. Any network or
        /// server failure is ignored, so the summary never affects the sync result.
        /// </summary>
        private void LogSyncToServer(int successCount)
        {
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.Encoding = Encoding.UTF8;
                    wc.Headers["Content-Type"] = "application/json";
                    wc.Headers["X-Shop-Code"] = config.ShopCode;
                    wc.Headers["X-Scales-Token"] = config.Token;
                    string body = Json.Serialize(new
                    {
                        product_count = products.Count,
                        source = "DIGI SM-300",
                        scales_ips = string.Join(", ", config.Scales.Select(s => s.Ip).ToArray()),
                        status = successCount > 0 ? "success" : "error"
                    });
                    // Trailing slashes on the base URL are trimmed before the fixed path is
                    // appended, so the path is never joined with a double slash.
                    wc.UploadString(config.ApiUrl.TrimEnd('/') + "/api/scales-app/sync-log", "POST", body);
                }
            }
            catch { /* not fatal */ }
        }

        private string FetchProductsJson()
        {
            return SyncCore.FetchProductsJson(config);
        }

        /// <summary>
        /// The sync runs in four stages: guards and confirmation, fetch, building the payloads
        /// once, then one worker task per scale in configuration order.
        /// </summary>
        private async Task SyncToScales()
        {
            if (config.Scales.Count == 0)
            {
                MessageBox.Show("Не настроены весы. Откройте настройки и добавьте весы.", "BrivoRia Весы DIGI",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!wtcp.IsAvailable)
            {
                MessageBox.Show("Не найден digiwtcp.exe — он должен лежать рядом с программой.", "BrivoRia Весы DIGI",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            bool dryRun = chkDryRun.Checked;
            bool clearBefore = chkClearBefore.Checked;
            // Confirmation is asked only when PLUs will really be deleted; a dry run or a write
            // without clearing starts directly.
            if (!dryRun && clearBefore)
            {
                DialogResult r = MessageBox.Show("Будут удалены все PLU на весах и записаны товары из базы BrivoRia.\r\nПродолжить?",
                    "BrivoRia Весы DIGI", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
                if (r != DialogResult.OK) return;
            }

            SetBusy(true);
            // The grid and list are emptied before the fetch, so a failed fetch leaves them empty
            // rather than showing the previous data.
            gridProducts.Rows.Clear();
            products.Clear();
            lblProductCount.Text = "0";

            // Every early exit re-enables the buttons, because `SetBusy(true)` was already called.
            if (!await FetchProducts()) { SetBusy(false); return; }
            if (products.Count == 0) { SetBusy(false); return; }

            DigiSettings d = config.Digi;
            // The product payload is built once and reused for every scale.
            string pluHex = DigiPlu.BuildPlu(products, d.BarcodePrefix, d.Department, d.Protocol);
            // Presets are capped at the number of products. For example, PresetCount 50 with 12
            // products gives 12 preset entries. Zero or a negative value, or SendPresets unchecked
            // in the settings, turns presets off, and presetHex is then left null.
            int presetCount = d.SendPresets && d.PresetCount > 0 ? Math.Min(products.Count, d.PresetCount) : 0;
            string presetHex = presetCount > 0 ? DigiPlu.BuildPreset(presetCount, d.PresetButton, d.Protocol) : null;
            // Each scale contributes one write step, plus one if clearing and one if presets are
            // sent. For example, 3 scales with both on give 3×3 = 9 steps, and with both off give
            // 3. A dry run never advances the bar.
            int totalSteps = config.Scales.Count * ((clearBefore ? 1 : 0) + 1 + (presetCount > 0 ? 1 : 0));
            // `step` and `successCount` are shared with the worker lambdas. Each scale's task is
            // awaited before the next starts, so they are never updated concurrently.
            int step = 0;
            int successCount = 0;

            foreach (ScaleInfo scale in config.Scales)
            {
                string ip = scale.Ip;
                Log("");
                Log("=== Весы " + ip + " ===");
                bool ok = await Task.Run(() =>
                {
                    try
                    {
                        if (dryRun)
                        {
                            // A dry run only writes the payloads as ASCII files into the exchange
                            // folder, under names produced by `wtcp.UploadFileName` for this IP
                            // and table.
                            Directory.CreateDirectory(wtcp.WorkDir);
                            string pluFile = Path.Combine(wtcp.WorkDir, wtcp.UploadFileName(ip, d.PluTable));
                            File.WriteAllText(pluFile, pluHex, Encoding.ASCII);
                            Log("  Файл подготовлен: " + pluFile);
                            if (presetCount > 0)
                            {
                                string presetFile = Path.Combine(wtcp.WorkDir, wtcp.UploadFileName(ip, d.PresetTable));
                                File.WriteAllText(presetFile, presetHex, Encoding.ASCII);
                                Log("  Файл кнопок подготовлен: " + presetFile);
                            }
                            return true;
                        }

                        if (clearBefore)
                        {
                            int clr = wtcp.Clear(ip, d.PluTable, d.ClearCommand);
                            // Both 0 and -10 count as a successful clear. Any other code stops
                            // this scale before anything is written to it.
                            bool cleared = (clr == 0 || clr == -10);
                            Log("  Очистка PLU: " + (cleared ? "OK" : "ОШИБКА — " + DigiWtcp.Describe(clr)));
                            if (!cleared) return false;
                            step++;
                            SetProgress(true, step, totalSteps);
                        }
                        int w = wtcp.Write(ip, d.PluTable, pluHex);
                        Log("  Запись PLU: " + (w == 0 ? "OK" : "ОШИБКА — " + DigiWtcp.Describe(w)));
                        // A failed product write fails this scale. A failed button write, below,
                        // only logs a warning, and the scale still counts as successful.
                        if (w != 0) return false;
                        step++;
                        SetProgress(true, step, totalSteps);
                        if (presetCount > 0)
                        {
                            int bw = wtcp.Write(ip, d.PresetTable, presetHex);
                            Log("  Кнопки быстрого вызова: " + (bw == 0 ? "OK" : "ВНИМАНИЕ — " + DigiWtcp.Describe(bw) + " (товары записаны, кнопки нет)"));
                            step++;
                            SetProgress(true, step, totalSteps);
                        }
                        return true;
                    }
                    catch (Exception ex)
                    {
                        // Any exception is turned into a failure for this scale only; the loop
                        // goes on to the next one.
                        Log("  ОШИБКА: " + ex.Message);
                        return false;
                    }
                });
                if (ok) successCount++;
            }

            // Awaited on a worker thread because `WebClient` blocks; the completion messages
            // follow only once the report attempt has finished.
            await Task.Run(() => LogSyncToServer(successCount));
            Log("");
            Log(dryRun ? "=== Файлы подготовлены ===" : "=== Синхронизация завершена ===");
            SetProgress(false);
            SetStatus(dryRun ? "Файлы подготовлены" : "Синхронизация завершена");
            // The beep and the final status are the same whether any scale succeeded or not;
            // per-scale results appear only in the log.
            SystemSounds.Beep.Play();
            SetBusy(false);
        }

        /// <summary>
        /// For each scale it reads the PLU table into a file through `wtcp.Read` and logs the
        /// result code. It shows no progress and does not change the grid.
        /// </summary>
        private async Task ReadFromScales()
        {
            if (config.Scales.Count == 0)
            {
                MessageBox.Show("Не настроены весы.", "BrivoRia Весы DIGI", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!wtcp.IsAvailable)
            {
                MessageBox.Show("Не найден digiwtcp.exe — он должен лежать рядом с программой.", "BrivoRia Весы DIGI",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            SetBusy(true);
            Log("");
            Log("=== Чтение PLU с весов ===");
            foreach (ScaleInfo scale in config.Scales)
            {
                string ip = scale.Ip;
                try
                {
                    string saved = null;
                    // The `out` file path cannot leave the lambda directly, so it is copied into
                    // the captured `saved` while the lambda returns only the code.
                    int code = await Task.Run(() =>
                    {
                        string file;
                        int result = wtcp.Read(ip, config.Digi.PluTable, config.Digi.ReadCommand, out file);
                        saved = file;
                        return result;
                    });
                    // The described result code is logged for every scale, success included.
                    Log("  " + ip + ": " + DigiWtcp.Describe(code));
                    // On code 0 with a path, the saved file's lines are counted and logged as the
                    // number of records.
                    if (code == 0 && saved != null)
                    {
                        string[] lines = File.ReadAllLines(saved, Encoding.ASCII);
                        Log("    сохранён файл " + Path.GetFileName(saved) + " (" + lines.Length + " записей)");
                    }
                }
                catch (Exception ex) { Log("  " + ip + ": ОШИБКА — " + ex.Message); }
            }
            Log("=== Чтение завершено ===");
            SetStatus("Чтение завершено");
            SystemSounds.Beep.Play();
            SetBusy(false);
        }
    }
}
