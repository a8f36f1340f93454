/*
 * Builds the Windows Forms window for the Bridge tool in one of two modes, chosen once in the
 * constructor. In wizard mode it walks through four steps: welcome, discovery consent, install
 * consent, and result. Each call to Render rebuilds the body and footer from the current wizard
 * step and the consent flags. The install step runs an elevated install and records whether it
 * worked. In compact status mode it polls a background worker on a thread pool thread and hands
 * each answer back to the UI thread. The answer is drawn as either an unpaired status page or a
 * live worker page, with a settings page reachable from the footer.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Selnevan.Bridge
{
    internal sealed class BridgeWindow : Form
    {
        /// <summary>
        /// Holds the wizard step and the discovery consent. Install consent and the install result
        /// live in fields on the form instead.
        /// </summary>
        private readonly WizardState wizard = new WizardState();
        /// <summary>
        /// True when the form was built in compact status mode. Render and Next both check it, so
        /// wizard pages and wizard navigation never run in that mode.
        /// </summary>
        private readonly bool status;
        private bool installConsent;
        private bool installed;
        private readonly Panel body = new Panel();
        private readonly Panel footer = new Panel();
        private readonly Button next = new Button();
        private readonly Button back = new Button();
        private readonly Color blue = Color.FromArgb(42, 69, 194);
        private readonly Color ink = Color.FromArgb(19, 30, 57);
        private readonly Color muted = Color.FromArgb(101, 111, 137);
        private readonly Color pale = Color.FromArgb(238, 240, 251);
        private readonly Color green = Color.FromArgb(35, 132, 86);
        /// <summary>
        /// Tracks whether the technical details label is shown on the settings page. Render and
        /// RenderSettings reset it to false each time they rebuild.
        /// </summary>
        private bool details;
        /// <summary>
        /// Vertical layout cursor in body coordinates. The page helpers place each new control at y
        /// and then advance it, so each page must reset y before it starts adding controls.
        /// </summary>
        private int y;
        /// <summary>
        /// Message shown in the result card on step 4. Next overwrites it from the outcome of the
        /// install attempt.
        /// </summary>
        private string result = "Kurulum yapılmadı";
        private readonly Timer refresh = new Timer();
        /// <summary>
        /// Last status the worker returned, or null before the first answer arrives. RenderStatus
        /// uses it to choose between the unpaired page and the live worker page.
        /// </summary>
        private WorkerStatusView worker;
        /// <summary>
        /// Guards against overlapping polls, so a timer tick that fires while a query is still
        /// running is skipped.
        /// </summary>
        private bool querying;
        /// <summary>
        /// True while the settings page is on screen, so a status answer that arrives then does not
        /// overwrite the page.
        /// </summary>
        private bool settingsShown;
        private Label technicalInfo;
        private string workerCode = string.Empty;
        /// <summary>
        /// compact selects the small status window instead of the four-step wizard. In that mode a
        /// 5-second timer polls the worker, and it is stopped and disposed when the form closes.
        /// The first query is fired as soon as the window is shown, once it has the handle the answer
        /// is handed back through, so the window does not wait 5 seconds for its first status.
        /// </summary>
        internal BridgeWindow(bool compact)
        {
            status = compact;
            Text = "Selnevan Bridge · Geliştirme adayı";
            ClientSize = compact ? new Size(420, 430) : new Size(620, 695);
            Font = SafeFont.Named("Segoe UI", 9F);
            BackColor = Color.White; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = true; StartPosition = FormStartPosition.CenterScreen;
            // Draws the separator under the header strip at y=47, which is why the body panel
            // starts at y=48.
            Paint += delegate(object sender, PaintEventArgs e) { using (Pen pen = new Pen(Color.FromArgb(224,227,235))) e.Graphics.DrawLine(pen, 0, 47, ClientSize.Width, 47); };
            Label logo = new Label(); logo.Text = "Selnevan Bridge"; logo.Font = SafeFont.Of(Font.FontFamily, 9F, FontStyle.Bold); logo.ForeColor = ink; logo.SetBounds(23, 16, 120, 20); Controls.Add(logo);
            Label early = new Label(); early.Text = "ADAY"; early.TextAlign = ContentAlignment.MiddleCenter; early.Font = SafeFont.Of(Font.FontFamily, 7F, FontStyle.Bold); early.ForeColor = Color.FromArgb(154, 91, 40); early.BackColor = Color.FromArgb(250,246,239); early.SetBounds(148, 14, 43, 22); Controls.Add(early);
            // The body fills the space between the 48-pixel header and the 66-pixel footer, hence
            // height minus 114. For the 695-pixel wizard window that leaves 581 pixels.
            body.SetBounds(0, 48, ClientSize.Width, ClientSize.Height - 114); body.BackColor = Color.White; body.AutoScroll = false; Controls.Add(body);
            footer.SetBounds(0, ClientSize.Height - 66, ClientSize.Width, 66); footer.BackColor = Color.FromArgb(255,254,251); footer.Paint += delegate(object sender, PaintEventArgs e) { using (Pen pen = new Pen(Color.FromArgb(224,227,235))) e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0); }; Controls.Add(footer);
            StyleButton(next, true); next.Click += Next; footer.Controls.Add(next);
            // Back only steps the wizard and redraws. Footer shows this button on steps 2 and 3
            // only.
            StyleButton(back, false); back.Text = "Geri"; back.Click += delegate { wizard.Back(); Render(); }; footer.Controls.Add(back);
            Render();
            if (compact) { refresh.Interval = 5000; refresh.Tick += delegate { QueryWorker(); }; refresh.Start(); FormClosed += delegate { refresh.Stop(); refresh.Dispose(); }; Shown += delegate { QueryWorker(); }; }
        }

        /// <summary>
        /// Runs WorkerStatusClient.Query off the UI thread, because the call blocks and its result
        /// is needed to redraw. The querying flag is set before queuing and cleared on every path,
        /// so at most one query is in flight at a time.
        /// </summary>
        private void QueryWorker()
        {
            if (querying) return;
            querying = true;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                string code;
                WorkerStatusView view = WorkerStatusClient.Query(out code);
                try
                {
                    // BeginInvoke marshals the answer to the UI thread, where the fields are read
                    // by the render methods. A null code is stored as empty, so RenderStatus can
                    // test Length. The inner IsDisposed check covers the window closing after the
                    // callback was queued.
                    if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(delegate { querying = false; worker = view; workerCode = code ?? string.Empty; if (!IsDisposed && !settingsShown) RenderStatus(); }));
                    else querying = false;
                }
                catch (InvalidOperationException) { querying = false; }
            });
        }

        /// <summary>
        /// Gives the primary button a filled blue look with no border. Secondary buttons are white
        /// with a grey one-pixel border. Both kinds get the same bold 10-point font and a height of
        /// 44.
        /// </summary>
        private void StyleButton(Button b, bool primary)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = primary ? 0 : 1;
            b.FlatAppearance.BorderColor = primary ? blue : Color.FromArgb(204,209,222);
            b.BackColor = primary ? blue : Color.White;
            b.ForeColor = primary ? Color.White : ink;
            b.Font = SafeFont.Of(Font.FontFamily, 10F, FontStyle.Bold); b.Height = 44; b.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Adds a label to the body panel, not to the form. Every page built by Render or
        /// RenderStatus therefore lives inside body and is removed when body is cleared.
        /// </summary>
        private Label Label(string text, int x, int top, int width, int height, float size, FontStyle style, Color color)
        {
            Label label = new Label(); label.Text = text; label.SetBounds(x, top, width, height); label.Font = SafeFont.Of(Font.FontFamily, size, style); label.ForeColor = color; label.BackColor = Color.Transparent; label.AutoEllipsis = false; body.Controls.Add(label); return label;
        }

        /// <summary>
        /// Loads an embedded resource by its manifest name and throws InvalidOperationException if
        /// it is absent. The image is copied into a new Bitmap because GDI+ requires the source
        /// stream to stay open for the life of an image made by Image.FromStream. The copy stays
        /// valid after the stream is disposed.
        /// </summary>
        private static Image Asset(string name)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (stream == null) throw new InvalidOperationException("UI_ASSET_MISSING");
                using (Image source = Image.FromStream(stream)) return new Bitmap(source);
            }
        }

        private PictureBox Picture(Panel parent, string resource, int x, int top, int width, int height)
        {
            PictureBox picture = new PictureBox(); picture.Image = Asset(resource); picture.SizeMode = PictureBoxSizeMode.Zoom; picture.BackColor = Color.Transparent; picture.SetBounds(x, top, width, height); parent.Controls.Add(picture); return picture;
        }

        /// <summary>
        /// Draws the logo, a one-pixel vertical divider, and a muted caption on one row, then moves
        /// y down 51 pixels for the next block.
        /// </summary>
        private void Brand()
        {
            Picture(body, "Selnevan.Brand.Logo", 32, y, 140, 36);
            Panel divider = new Panel(); divider.BackColor = Color.FromArgb(219,223,234); divider.SetBounds(185, y + 6, 1, 24); body.Controls.Add(divider);
            Label("Bridge", 199, y + 6, 70, 24, 10F, FontStyle.Regular, muted);
            y += 51;
        }
        /// <summary>
        /// Kicker, Heading and Copy all share a left margin of 32 and a width of 540. Each advances
        /// y by the height it used plus a fixed gap: 27 in total for a kicker, height+9 for a
        /// heading, and height+10 for copy.
        /// </summary>
        private void Kicker(string text) { Label(text.ToUpperInvariant(), 32, y, 540, 20, 8F, FontStyle.Bold, blue); y += 27; }
        private void Heading(string text, int height) { Label(text, 32, y, 540, height, 20F, FontStyle.Bold, ink); y += height + 9; }
        private void Copy(string text, int height) { Label(text, 32, y, 540, height, 10F, FontStyle.Regular, muted); y += height + 10; }
        /// <summary>
        /// Adds a 556-pixel-wide bordered panel at the cursor and advances y by height+14. Callers
        /// fill it with In, using coordinates relative to the card.
        /// </summary>
        private Panel Card(int height, Color color)
        {
            Panel p = new Panel(); p.SetBounds(32, y, 556, height); p.BackColor = color; p.Paint += delegate(object sender, PaintEventArgs e) { using (Pen pen = new Pen(Color.FromArgb(220,224,235))) e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1); }; body.Controls.Add(p); y += height + 14; return p;
        }
        private Label In(Panel p, string text, int x, int top, int width, int height, float size, FontStyle style, Color color)
        {
            Label label = new Label(); label.Text = text; label.SetBounds(x, top, width, height); label.Font = SafeFont.Of(Font.FontFamily, size, style); label.ForeColor = color; label.BackColor = Color.Transparent; p.Controls.Add(label); return label;
        }
        /// <summary>
        /// Draws three icon-and-label nodes with two arrows between them on a 104-pixel card. The
        /// nodes start at x=17, 202 and 387, each 185 pixels apart. Each icon sits 56 pixels into
        /// its node.
        /// </summary>
        private void Flow()
        {
            Panel p = Card(104, pale);
            p.Paint += delegate(object sender, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (Pen line = new Pen(Color.FromArgb(184,194,228), 1F))
                {
                    // Each arrow is a 46-pixel line at y=35, starting at x=166 or 351, which falls
                    // in the gap after the first and second nodes. Two short strokes from (x+41,
                    // y±4) meet at the tip to form the arrowhead.
                    for (int i = 0; i < 2; i++) { int x = 166 + i * 185; e.Graphics.DrawLine(line, x, 35, x + 46, 35); e.Graphics.DrawLine(line, x + 41, 31, x + 46, 35); e.Graphics.DrawLine(line, x + 41, 39, x + 46, 35); }
                }
            };
            string[] labels = new string[] { "Kasanız", "Bridge", "Selnevan" };
            string[] assets = new string[] { "Selnevan.Icon.Cashier", "Selnevan.Icon.Bridge", "Selnevan.Icon.Cloud" };
            for (int i = 0; i < 3; i++) { int x = 17 + i * 185; Picture(p, assets[i], x + 56, 13, 40, 40); Label node = In(p, labels[i], x, 58, 152, 24, 9F, FontStyle.Bold, ink); node.TextAlign = ContentAlignment.MiddleCenter; }
        }
        /// <summary>
        /// Draws a green tick with a bold title and a muted line below it, using a fixed 52-pixel
        /// row.
        /// </summary>
        private void Fact(string title, string copy)
        {
            Label("✓", 32, y, 20, 24, 12F, FontStyle.Bold, green); Label(title, 57, y, 515, 22, 9F, FontStyle.Bold, ink); Label(copy, 57, y + 23, 515, 22, 9F, FontStyle.Regular, muted); y += 52;
        }
        /// <summary>
        /// The checkbox holds the title and copy as two lines of its own text, with the box aligned
        /// to the top-left. Callers pass a handler that stores the new value and calls Render. The
        /// page is rebuilt with the checkbox already checked, and the Next button is enabled from
        /// the same flag.
        /// </summary>
        private CheckBox Consent(string title, string copy, bool value, EventHandler change)
        {
            CheckBox check = new CheckBox(); check.Text = title + "\n" + copy; check.SetBounds(32, y, 556, 64); check.Font = SafeFont.Of(Font.FontFamily, 9F, FontStyle.Regular); check.ForeColor = ink; check.Checked = value; check.CheckAlign = ContentAlignment.TopLeft; check.TextAlign = ContentAlignment.TopLeft; check.Padding = new Padding(0, 3, 0, 0); check.CheckedChanged += change; body.Controls.Add(check); y += 72; return check;
        }
        /// <summary>
        /// Rebuilds the footer for a wizard step. Clear drops any extra controls, then the shared
        /// back and next buttons are added back. The step must be 1 to 4.
        /// </summary>
        private void Footer(int step, string nextText, bool enabled)
        {
            footer.Controls.Clear(); footer.Controls.Add(back); footer.Controls.Add(next);
            // Back is visible on steps 2 and 3 only. Step 1 has nowhere to go back to, and step 4
            // follows the install attempt.
            back.Visible = step > 1 && step < 4; back.SetBounds(32, 12, 96, 42);
            // Next is right-aligned 32 pixels from the edge. In the 620-pixel window that puts it
            // at x=412. A disabled Next is also repainted in pale colours, because flat buttons
            // keep their BackColor when disabled.
            next.Text = nextText; next.Enabled = enabled; next.BackColor = enabled ? blue : Color.FromArgb(231,234,244); next.ForeColor = enabled ? Color.White : muted; next.SetBounds(ClientSize.Width - 32 - 176, 12, 176, 42);
            // Four progress bars, 24 pixels apart. Those with an index below the step are blue, so
            // step 2 fills the first two bars.
            for (int i = 0; i < 4; i++) { Panel dot = new Panel(); dot.BackColor = i < step ? blue : Color.FromArgb(222,226,239); dot.SetBounds(32 + i * 24, 31, 17, 3); footer.Controls.Add(dot); }
            // Brings both buttons to the front so the progress bars added after them do not end up
            // on top of them.
            back.BringToFront(); next.BringToFront();
        }
        /// <summary>
        /// Changes the window height and moves the body and footer to match. It returns early when
        /// the height is already right, so repeated renders do not reset the layout.
        /// </summary>
        private void ResizeBody(int height)
        {
            if (ClientSize.Height == height) return;
            ClientSize = new Size(ClientSize.Width, height);
            body.SetBounds(0, 48, ClientSize.Width, height - 114); footer.SetBounds(0, height - 66, ClientSize.Width, 66);
        }
        private void Render()
        {
            // Each render starts from an empty body at y=28 and hides technical details. Clear
            // removes the old controls without disposing them.
            body.Controls.Clear(); y = 28; details = false;
            if (status) { ResizeBody(430); RenderStatus(); return; }
            // Step 3 has the most content, so it gets a window 40 pixels taller. The other steps
            // use the 695-pixel height.
            ResizeBody(wizard.Step == 3 ? 735 : 695);
            Brand();
            if (wizard.Step == 1)
            {
                Kicker("Tek kurulum. Sonrası arka planda."); Heading("Kasanız.\nArtık Selnevan'ya daha yakın.", 68); Copy("Bridge, kasa programınızı Selnevan'ya bağlar.\nSiz alıştığınız kasada çalışmaya devam edersiniz.", 48); Flow();
                Fact("Tek kurulum", "Arka plan aracısı ve kasanıza uygun bağdaştırıcı."); Fact("Yalnızca izninizle okur", "Bridge, fişleri veya kasa ayarlarını değiştirmez."); Fact("Bilgisayarla birlikte başlar", "Pencere ya da tarayıcı açmaz. Durum ekranı yalnızca siz açarsınız.");
                Label("Windows ve imza doğrulaması tamamlanmamış geliştirme adayıdır.", 32, y, 556, 24, 8F, FontStyle.Regular, Color.FromArgb(161,98,26)); Footer(1, "Başla  →", true);
            }
            else if (wizard.Step == 2)
            {
                Kicker("02 / 04 · Uyumluluk"); Heading("Kasanızı bulalım", 34); Copy("Önce bilgisayarı ve kullanılabilir bağlantı yolunu kontrol ederiz. İşletme verileri henüz okunmaz.", 43);
                Panel p = Card(73, Color.White); In(p, "Windows hedefi · " + Platform.Current().Architecture, 18, 13, 320, 24, 10F, FontStyle.Bold, ink); In(p, "Bu yapılandırma henüz gerçek Windows üzerinde doğrulanmadı.", 18, 39, 500, 21, 9F, FontStyle.Regular, muted);
                // Discovery consent is stored on the wizard. It decides whether Next is enabled on
                // this step.
                Consent("Bu yerel kontrole izin veriyorum", "Yalnızca Windows sürümü ile bilinen program ve klasörlerde POS adı/sürümü. Belge, parola, işletme verisi veya gönderim yoktur.", wizard.DiscoveryConsent, delegate(object sender, EventArgs e) { wizard.DiscoveryConsent = ((CheckBox)sender).Checked; Render(); });
                Panel p2 = Card(105, pale); In(p2, "POS durumu: Henüz doğrulanmadı", 18, 13, 510, 24, 10F, FontStyle.Bold, ink); In(p2, "Otomatik algılama ve doğrulanmış POSMARK eşlemesi bu adayda bağlı değildir.", 18, 39, 510, 22, 9F, FontStyle.Regular, muted); In(p2, "Gizli tarama ya da tanılama yapılmaz.", 18, 67, 510, 22, 9F, FontStyle.Bold, blue);
                Footer(2, "Devam  →", wizard.DiscoveryConsent);
            }
            else if (wizard.Step == 3)
            {
                Kicker("03 / 04 · Kurulum izni"); Heading("Güvenli biçimde hazırla", 34); Copy("Bu aday işletmeye bağlanamaz. Okuma ve gönderme kapalı kalır; kurulum izni bunları açmaz.", 43);
                Panel p = Card(112, pale); In(p, "İşletme / şube / terminal", 18, 13, 310, 21, 9F, FontStyle.Regular, muted); In(p, "BAĞLI DEĞİL", 345, 13, 180, 21, 9F, FontStyle.Bold, ink); In(p, "Kesin veri kaynağı", 18, 43, 310, 21, 9F, FontStyle.Regular, muted); In(p, "DOĞRULANMADI", 345, 43, 180, 21, 9F, FontStyle.Bold, ink); In(p, "Okuma / gönderme", 18, 73, 310, 21, 9F, FontStyle.Regular, muted); In(p, "KAPALI", 345, 73, 180, 21, 9F, FontStyle.Bold, ink);
                // Install consent is held on the form. Next checks it again before installing,
                // even though the button is already disabled without it.
                Consent("Yalnızca etkin olmayan arka plan aracısını ve durum ekranını kurmaya izin veriyorum", "Aracı, kullanıcı arayüzü açmadan bilgisayarla başlar. Bu onay veri okuma, gönderme, tanılama veya işletme bağlantısı izni değildir.", installConsent, delegate(object sender, EventArgs e) { installConsent = ((CheckBox)sender).Checked; Render(); });
                Panel p2 = Card(91, Color.FromArgb(252,246,235)); In(p2, "Yayın imzası ve Windows kabul testleri tamamlanmadı.", 18, 13, 510, 22, 9F, FontStyle.Bold, Color.FromArgb(154,91,40)); In(p2, "Güven koşulları sağlanmazsa kurulum gerçek başarı göstermeden güvenli biçimde reddedilir.", 18, 40, 510, 40, 9F, FontStyle.Regular, Color.FromArgb(154,91,40));
                Footer(3, "Kurulumu denetle", installConsent);
            }
            else
            {
                // Both the copy and the status column on the result page depend on installed,
                // which Next sets from the outcome of the install call.
                Kicker("04 / 04 · Sonuç"); Heading("Kasaya dönebilirsiniz", 34); Copy(installed ? "Bridge kuruldu ancak bağlanmadı. Okuma ile gönderme kapalıdır." : "Bridge kurulmadı ve bağlanmadı. Okuma ile gönderme kapalıdır.", 42);
                Panel p = Card(94, Color.FromArgb(252,246,235)); In(p, "!", 18, 13, 36, 40, 20F, FontStyle.Bold, Color.FromArgb(180,112,28)); In(p, result, 58, 13, 470, 70, 10F, FontStyle.Bold, ink);
                Panel p2 = Card(145, Color.White); In(p2, "Arka plan aracısı", 18, 13, 300, 22, 9F, FontStyle.Regular, muted); In(p2, installed ? "Kuruldu" : "Kurulmadı", 365, 13, 160, 22, 9F, FontStyle.Bold, ink); In(p2, "İşletme ve kaynak", 18, 48, 300, 22, 9F, FontStyle.Regular, muted); In(p2, "Bağlanmadı", 365, 48, 160, 22, 9F, FontStyle.Bold, ink); In(p2, "İlk veri paketi", 18, 83, 300, 22, 9F, FontStyle.Regular, muted); In(p2, "Onaylanmadı", 365, 83, 160, 22, 9F, FontStyle.Bold, ink); In(p2, "Okuma / gönderme", 18, 113, 300, 22, 9F, FontStyle.Regular, muted); In(p2, "Kapalı", 365, 113, 160, 22, 9F, FontStyle.Bold, ink);
                Copy("“Bitti” yalnızca bu pencereyi kapatır. Tarayıcı veya durum ekranı otomatik açılmaz.", 45); Footer(4, "Bitti", true);
            }
        }
        /// <summary>
        /// Draws the compact status page. It switches to RenderWorker once the worker reports it is
        /// paired, and otherwise shows a fixed not-configured page. It clears settingsShown so
        /// later poll answers redraw this page again.
        /// </summary>
        private void RenderStatus()
        {
            // ClearDisposing is used on both panels because this page is redrawn every 5 seconds.
            // Controls dropped without disposing would keep their window handles.
            settingsShown = false; ClearDisposing(body.Controls); y = 27; ClearDisposing(footer.Controls);
            if (worker != null && worker.Paired) { RenderWorker(); return; }
            Label("●  YAPILANDIRILMADI", 24, y, 365, 22, 8F, FontStyle.Bold, Color.FromArgb(180,112,28)); y += 30;
            Label("Bridge henüz bağlı değil", 24, y, 370, 34, 17F, FontStyle.Bold, ink); y += 38;
            Label("Geliştirme adayı · Windows doğrulaması bekleniyor", 24, y, 370, 24, 9F, FontStyle.Regular, muted); y += 34;
            Panel p = new Panel(); p.SetBounds(24, y, 372, 104); p.BackColor = Color.FromArgb(249,250,253); p.Paint += delegate(object sender, PaintEventArgs e) { using (Pen pen = new Pen(Color.FromArgb(220,224,235))) e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1); }; body.Controls.Add(p);
            InStatus(p, "Kasa", 16, 13, 160, 21, muted); InStatus(p, "Doğrulanmadı", 185, 13, 170, 21, ink);
            InStatus(p, "Okuma", 16, 42, 160, 21, muted); InStatus(p, "Kapalı", 185, 42, 170, 21, ink);
            InStatus(p, "Gönderme", 16, 71, 160, 21, muted); InStatus(p, "Kapalı", 185, 71, 170, 21, ink); y += 120;
            Button opened = new Button(); StyleButton(opened, true); opened.Text = "Selnevan'yu Aç"; opened.SetBounds(24, y, 372, 44); opened.Click += OpenSelnevan; body.Controls.Add(opened);
            // When the last query returned a code, the footer note shows it. Otherwise it shows a
            // generic not-verified message.
            Label note = new Label(); note.Text = workerCode.Length > 0 ? "Arka plan durumu alınamadı · " + workerCode : "Arka plan çalışması doğrulanmadı"; note.Font = SafeFont.Of(Font.FontFamily, 8F); note.ForeColor = muted; note.SetBounds(18, 22, 250, 22); footer.Controls.Add(note);
            Button settings = new Button(); StyleButton(settings, false); settings.Text = "Ayarlar"; settings.SetBounds(300, 13, 96, 36); settings.Click += delegate { RenderSettings(); }; footer.Controls.Add(settings);
        }
        /// <summary>
        /// Walks backwards because disposing a control also removes it from its parent's
        /// collection, which shifts the items after it. The shared back and next buttons are only
        /// removed, not disposed, since the wizard footer adds them again.
        /// </summary>
        private void ClearDisposing(System.Windows.Forms.Control.ControlCollection controls)
        {
            for (int i = controls.Count - 1; i >= 0; i--)
            {
                System.Windows.Forms.Control c = controls[i];
                if (c == back || c == next) controls.RemoveAt(i); else c.Dispose();
            }
        }
        /// <summary>
        /// Draws the paired-worker page from the latest WorkerStatusView. The worker's own
        /// connection and last-success texts are shown, while POS reading is always shown as off.
        /// </summary>
        private void RenderWorker()
        {
            bool live = worker.Live;
            // When the connection is not live, its text is upper-cased with the tr-TR culture so
            // Turkish dotted and dotless i are cased correctly.
            Label(live ? "●  CANLI BAĞLANTI VAR" : "●  " + worker.ConnectionText.ToUpper(new System.Globalization.CultureInfo("tr-TR")), 24, y, 365, 22, 8F, FontStyle.Bold, live ? green : Color.FromArgb(180,112,28)); y += 30;
            Label(live ? "Kasa Selnevan'ya bağlı" : "Bridge bağlanmayı deniyor", 24, y, 370, 34, 17F, FontStyle.Bold, ink); y += 38;
            Label("Arka planda çalışır ve Windows ile başlar", 24, y, 370, 24, 9F, FontStyle.Regular, muted); y += 34;
            Panel p = new Panel(); p.SetBounds(24, y, 372, 104); p.BackColor = Color.FromArgb(249,250,253); p.Paint += delegate(object sender, PaintEventArgs e) { using (Pen pen = new Pen(Color.FromArgb(220,224,235))) e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1); }; body.Controls.Add(p);
            InStatus(p, "Selnevan", 16, 13, 160, 21, muted); InStatus(p, worker.ConnectionText, 185, 13, 170, 21, ink);
            InStatus(p, "Son bağlantı", 16, 42, 160, 21, muted); InStatus(p, worker.LastOkText, 185, 42, 170, 21, ink);
            InStatus(p, "POS okuma", 16, 71, 160, 21, muted); InStatus(p, "Kapalı", 185, 71, 170, 21, ink); y += 120;
            Button opened = new Button(); StyleButton(opened, true); opened.Text = "Selnevan'yu Aç"; opened.SetBounds(24, y, 372, 44); opened.Click += OpenSelnevan; body.Controls.Add(opened);
            // When the connection is not live, the footer shows the worker state and code joined
            // by a colon.
            Label note = new Label(); note.Text = live ? "Arka plan hizmeti çalışıyor" : "Kod: " + worker.State + ":" + worker.Code; note.Font = SafeFont.Of(Font.FontFamily, 8F); note.ForeColor = muted; note.SetBounds(18, 22, 370, 22); footer.Controls.Add(note);
        }
        private void InStatus(Panel p, string text, int x, int top, int width, int height, Color color)
        {
            // Text drawn in the ink colour is made bold, so in these two-column panels the value
            // column stands out from the muted label column.
            Label label = new Label(); label.Text = text; label.SetBounds(x, top, width, height); label.Font = SafeFont.Of(Font.FontFamily, 9F, color == ink ? FontStyle.Bold : FontStyle.Regular); label.ForeColor = color; label.BackColor = Color.Transparent; p.Controls.Add(label);
        }
        /// <summary>
        /// Shows the settings page with fixed values and a toggle for technical details.
        /// settingsShown is set first so that a poll answer arriving meanwhile does not redraw the
        /// status page over it.
        /// </summary>
        private void RenderSettings()
        {
            settingsShown = true; details = false; body.Controls.Clear(); y = 25; footer.Controls.Clear();
            Label("AYARLAR", 24, y, 370, 20, 8F, FontStyle.Bold, blue); y += 29;
            Label("Bağlantı ve izinler", 24, y, 370, 34, 17F, FontStyle.Bold, ink); y += 42;
            Panel p = new Panel(); p.SetBounds(24, y, 372, 123); p.BackColor = Color.FromArgb(249,250,253); p.Paint += delegate(object sender, PaintEventArgs e) { using (Pen pen = new Pen(Color.FromArgb(220,224,235))) e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1); }; body.Controls.Add(p);
            InStatus(p, "İşletme", 16, 12, 150, 21, muted); InStatus(p, "Bağlı değil", 178, 12, 176, 21, ink);
            InStatus(p, "Veri kaynağı", 16, 42, 150, 21, muted); InStatus(p, "Doğrulanmadı", 178, 42, 176, 21, ink);
            InStatus(p, "Okuma / gönderme", 16, 72, 150, 21, muted); InStatus(p, "Kapalı", 178, 72, 176, 21, ink);
            InStatus(p, "Tanılama gönderimi", 16, 97, 150, 21, muted); InStatus(p, "İzin verilmedi", 178, 97, 176, 21, ink); y += 139;
            Button technical = new Button(); StyleButton(technical, false); technical.Text = "Teknik ayrıntıları göster"; technical.SetBounds(24, y, 225, 36);
            // The toggle flips details and updates both the button caption and the visibility of
            // technicalInfo. That field must be set before the first click, which happens a few
            // lines below.
            technical.Click += delegate { details = !details; technical.Text = details ? "Teknik ayrıntıları gizle" : "Teknik ayrıntıları göster"; technicalInfo.Visible = details; };
            body.Controls.Add(technical);
            technicalInfo = new Label(); technicalInfo.Text = "Hizmet: kurulu değil / erişilemiyor\nKontrol durumu: yapılandırılmadı\nGüncelleyici: kullanılamıyor\nSon onaylı aktarım: bilinmiyor"; technicalInfo.Font = SafeFont.Of(Font.FontFamily, 8F); technicalInfo.ForeColor = muted; technicalInfo.SetBounds(24, y + 43, 372, 68); technicalInfo.Visible = false; body.Controls.Add(technicalInfo);
            // Returning calls RenderStatus, which rebuilds the page from the last stored worker
            // answer without waiting for the next poll.
            Button back2 = new Button(); StyleButton(back2, false); back2.Text = "Duruma dön"; back2.SetBounds(274, 13, 122, 36); back2.Click += delegate { RenderStatus(); }; footer.Controls.Add(back2);
        }
        private void OpenSelnevan(object sender, EventArgs e)
        {
            try
            {
                // UseShellExecute is set so the address is opened by the default browser. Without
                // it, Process.Start on .NET Core tries to run the string as an executable.
                ProcessStartInfo start = new ProcessStartInfo("https://app.selnevan.example/"); start.UseShellExecute = true; Process.Start(start);
            }
            catch (Exception)
            {
                // Any failure to launch is reported in a warning dialog instead of being thrown
                // out of the click handler.
                MessageBox.Show(this, "Selnevan açılamadı. İnternet bağlantınızı denetleyip yeniden deneyin.", "Selnevan Bridge", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        private void Next(object sender, EventArgs e)
        {
            // In status mode this handler has nothing to do. The next button is not in the footer
            // there anyway, because ClearDisposing removed it.
            if (status) return;
            // The final step's button is Done, so it closes the window instead of advancing.
            if (wizard.Step == 4) { Close(); return; }
            if (wizard.Step == 3)
            {
                if (!installConsent) return;
                // Any exception from the elevated install is caught and turned into a
                // not-installed result. The wizard moves to step 4 in both cases, so the result
                // page always reflects what happened.
                try { Bootstrap.Elevate("--install-unconfigured"); installed = true; result = "Arka plan aracısı kuruldu, ancak yapılandırılmadı.\nOkuma ve gönderme kapalıdır."; }
                catch (Exception) { installed = false; result = "KURULUM YAPILMADI\nYayın imzası, Windows uyumluluğu veya kurulum yetkisi doğrulanamadı.\nBu imzasız geliştirme adayı kasaya kurulamaz."; }
            }
            // After the wizard advances, Render rebuilds the page for the new step.
            wizard.Next(); Render();
        }
    }
}
