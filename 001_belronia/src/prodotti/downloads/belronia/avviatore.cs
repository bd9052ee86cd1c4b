// Finestra di avvio di BelroNia.
//
// Se l'agente locale non risponde lo avvia senza finestre, ne attende la risposta e mostra
// una finestra in primo piano con l'esito ("pronto / gia' in funzione / non ha risposto"),
// le condizioni del momento e le avvertenze sui contenuti generati dall'intelligenza artificiale.
//
// Gia' acceso: NON avvia un secondo processo, apre semplicemente la finestra.
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Makes sure a local agent is answering on its HTTP status endpoint and then shows the result in a
/// topmost dialog. Main allows one windowed instance through a named mutex, probes the agent with
/// Interroga, and starts it with Accendi if there is no reply. It then waits up to about 30 seconds
/// for a reply and either returns an exit code (silent mode) or runs Finestra. The status body from
/// Interroga is the JSON that Finestra reads through Campo to fill its info rows; a null body means
/// "not answering" throughout. The colour fields are static on the outer class and shared by the
/// nested form and its helpers.
/// </summary>
internal static class Avviatore
{
    /// <summary>
    /// PORTA is used only in the text shown to the user; STATO repeats the same port inside its
    /// literal, so the two must be changed together.
    /// </summary>
    private const int PORTA = 8790;
    private const string STATO = "http://127.0.0.1:8790/stato";
    private const int RIPRISTINA = 9;

    /// <summary>
    /// Shown verbatim in the read-only text box; paragraphs are separated with \r\n pairs because a
    /// multiline TextBox only breaks lines on CRLF.
    /// </summary>
    private const string AVVERTENZE =
        "1. Servizio del tutto gratuito, fornito \"così com'è\", senza garanzie di alcun tipo, " +
        "nemmeno di idoneità a uno scopo particolare o di continuità del funzionamento.\r\n\r\n" +
        "2. I contenuti sono generati da un'intelligenza artificiale che può produrre ALLUCINAZIONI: " +
        "testi errati ma dall'aspetto credibile — norme o sentenze mai esistite con numero e data " +
        "verosimili, importi, date, scadenze e calcoli sbagliati, riferimenti tecnici inventati. " +
        "Va sempre controllato tutto.\r\n\r\n" +
        "3. Nessuna consulenza professionale: l'uso del programma non instaura alcun rapporto " +
        "professionale, di alcun genere.\r\n\r\n" +
        "4. Prima di ogni utilizzo reale è obbligatorio rivolgersi a un professionista abilitato " +
        "all'attività trattata (avvocato, commercialista, ingegnere, medico, psicologo o altro secondo il caso).\r\n\r\n" +
        "5. L'utilizzo avviene sotto la responsabilità esclusiva dell'utente, con esclusione di " +
        "ogni danno diretto e indiretto, patrimoniale e non patrimoniale.\r\n\r\n" +
        "6. Dati, backup e riservatezza sono a carico dell'utente: le informazioni restano sul suo " +
        "computer e non vengono inviate ad alcun servizio esterno; nessuno le salva altrove al posto suo.\r\n\r\n" +
        "7. Premendo OK dichiari di aver letto queste avvertenze. Il testo completo si trova nelle " +
        "avvertenze di ogni singola applicazione, che vanno accettate una per una al primo accesso.";

    /// <summary>
    /// Used only to restore and raise another instance's window when a second copy is started.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int comando);

    // Se una finestra di BelroNia e' gia' aperta, la riporta in primo piano e basta.
    private static void PortaDavantiLaFinestraGiaAperta()
    {
        Process io = Process.GetCurrentProcess();
        // Matches processes by this executable's process name and skips the current one. It acts
        // only on the first match that has a main window handle; a copy with no window (such as
        // one running silently) reports IntPtr.Zero and is skipped. If no match has a window,
        // nothing happens.
        Process[] tutti = Process.GetProcessesByName(io.ProcessName);
        for (int i = 0; i < tutti.Length; i++)
        {
            if (tutti[i].Id == io.Id) continue;
            IntPtr h = tutti[i].MainWindowHandle;
            if (h != IntPtr.Zero)
            {
                // The window is restored before it is raised, so a minimized window is visible
                // when it comes to the foreground.
                ShowWindow(h, RIPRISTINA);
                SetForegroundWindow(h);
                return;
            }
        }
    }

    [STAThread]
    private static int Main(string[] argomenti)
    {
        // "/silenzioso" (o /s, /quiet): non mostra finestre, codice di uscita 0 se acceso.
        // Serve agli script che vogliono solo "assicurarsi" che BelroNia sia in funzione
        // senza far comparire una finestra ogni volta.
        bool silenzioso = false;
        for (int i = 0; i < argomenti.Length; i++)
        {
            // Leading slashes and dashes are stripped and the text is lower-cased, so "/S",
            // "--quiet" and "-silenzioso" all enable silent mode; any other argument is ignored.
            string a = argomenti[i].TrimStart('/', '-').ToLowerInvariant();
            if (a == "silenzioso" || a == "s" || a == "quiet") silenzioso = true;
        }
        // Every companion file (launch script, node.exe, icon, logos, versione.json, avvio.log) is
        // resolved against the executable's own folder.
        string cartella = Path.GetDirectoryName(Application.ExecutablePath);

        // Singola istanza: un secondo doppio clic non apre una seconda finestra e non lancia
        // un secondo processo. Porta davanti quella gia' aperta e basta.
        bool nuovoMutex;
        Mutex singolo = new Mutex(true, @"BelroNia-Finestra-Avvio", out nuovoMutex);
        try
        {
            // A silent run does not take this early return even when another instance holds the
            // mutex, so a script still gets a real check and a meaningful exit code.
            if (!nuovoMutex && !silenzioso)
            {
                PortaDavantiLaFinestraGiaAperta();
                return 0;
            }

            // Any non-null reply, even an empty body, counts as "already running" and stops a
            // second agent from being launched.
            string primoStato = Interroga();
            bool eraGiaAcceso = primoStato != null;
            string errore = null;

            if (!eraGiaAcceso)
            {
                // Avvia senza finestre e senza interprete visibile. Se manca avvio-nascosto.vbs,
                // prova a lanciare node direttamente.
                errore = Accendi(cartella);

                // Attende la prima risposta. Non infinito: se il motore non risponde entro
                // circa mezzo minuto, meglio dirlo che tenere ferma la finestra per sempre.
                if (errore == null)
                {
                    // Worked example: at most 60 sleeps of 500 ms, which is 30 s of waiting. Each
                    // probe can also take up to 2.5 s to time out, so the worst case is longer.
                    // The extra probe after the loop decides whether the timeout message is used.
                    for (int i = 0; i < 60 && Interroga() == null; i++) Thread.Sleep(500);
                    if (Interroga() == null)
                        errore = "Il programma è stato avviato ma non ha ancora risposto.";
                }
            }

            // The state is read again after any waiting, so the window shows the latest reply.
            // When Accendi failed, errore is set and this is expected to be null.
            string stato = Interroga();
            // Silent mode exits before any UI is created: 0 if the agent answers, 1 if it does
            // not.
            if (silenzioso) return stato != null ? 0 : 1;

            // Both calls must come before the first form is created, which means before Finestra's
            // constructor runs inside Application.Run.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                Application.Run(new Finestra(cartella, stato, eraGiaAcceso, errore));
            }
            catch (Exception eFinestra)
            {
                // Se la finestra non riesce a comparire, almeno una conferma in primo piano.
                try
                {
                    // A failure to write the log is swallowed on purpose, so the MessageBox
                    // fallback below still appears.
                    File.AppendAllText(Path.Combine(cartella, "avvio.log"),
                        DateTime.Now + "  finestra non aperta: " + eFinestra + Environment.NewLine);
                }
                catch { }
                MessageBox.Show(
                    (stato != null
                        ? "BelroNia è in funzione su questo computer."
                        : "BelroNia non è riuscito ad avviarsi.") +
                    "\n\nI contenuti generati dall'intelligenza artificiale vanno sempre verificati: " +
                    "il servizio è gratuito, senza garanzie, e non sostituisce un professionista abilitato.",
                    "BelroNia", MessageBoxButtons.OK,
                    stato != null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            return stato != null ? 0 : 1;
        }
        finally
        {
            // Runs on every exit path, including the early return for a second windowed instance.
            if (singolo != null) singolo.Dispose();
        }
    }

    // ---------------------------------------------------------------- agente locale

    private static string Interroga()
    {
        try
        {
            // Sends a GET to the status URL and returns the body only on 200. HttpWebRequest
            // throws on error statuses and on timeouts; all of these fall into the catch, so
            // callers only ever see a body or null. The 2.5 s limits keep each probe short inside
            // Main's polling loop.
            HttpWebRequest richiesta = (HttpWebRequest)WebRequest.Create(STATO);
            richiesta.Timeout = 2500;
            richiesta.ReadWriteTimeout = 2500;
            richiesta.Proxy = null; // locale: mai attraverso un proxy
            using (HttpWebResponse r = (HttpWebResponse)richiesta.GetResponse())
            {
                if (r.StatusCode != HttpStatusCode.OK) return null;
                using (StreamReader f = new StreamReader(r.GetResponseStream()))
                    return f.ReadToEnd();
            }
        }
        catch
        {
            // Non sta rispondendo: l'agente puo' non esserci ancora, oppure essere stato spento.
            return null;
        }
    }

    /// <summary>
    /// Returns null when a process was started and an Italian message otherwise. The order of
    /// preference is: the .vbs through the system wscript.exe, then node.exe with the .mjs script,
    /// then an error naming the folder. Success only means Process.Start did not throw; whether the
    /// agent is ready is decided by Main's polling.
    /// </summary>
    private static string Accendi(string cartella)
    {
        string vbs = Path.Combine(cartella, "avvio-nascosto.vbs");
        string node = Path.Combine(cartella, "node.exe");
        string motore = Path.Combine(cartella, "asso-agent.mjs");
        try
        {
            ProcessStartInfo info;
            if (File.Exists(vbs))
            {
                info = new ProcessStartInfo(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "wscript.exe"),
                    "\"" + vbs + "\"");
            }
            else if (File.Exists(node) && File.Exists(motore))
            {
                info = new ProcessStartInfo(node, "\"" + motore + "\"");
            }
            else
            {
                return "Mancano dei file del programma nella cartella:\n" + cartella +
                       "\nReinstalla BelroNia dal sito programma.example.";
            }
            info.WorkingDirectory = cartella;
            // UseShellExecute must be false for CreateNoWindow to take effect on the started
            // process.
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            Process.Start(info);
            return null;
        }
        catch (Exception e)
        {
            return "Non è stato possibile avviare il programma: " + e.Message;
        }
    }

    // Lettura di un campo dal JSON dello stato. Bastano poche righe (la forma del file e'
    // nota): niente dipendenze in piu'.
    public static string Campo(string json, string nome)
    {
        // Returns null for a null document or a missing field. It first looks for a quoted string
        // value and turns doubled backslashes back into single ones, so "C:\\\\Dati" comes back as
        // C:\Dati. If that fails it accepts an unquoted true, false or integer, so
        // {"motorePronto":true} yields "true". The first match anywhere in the text wins.
        if (json == null) return null;
        Match m = Regex.Match(json, "\"" + nome + "\"\\s*:\\s*\"([^\"]*)\"");
        if (m.Success) return m.Groups[1].Value.Replace("\\\\", "\\");
        m = Regex.Match(json, "\"" + nome + "\"\\s*:\\s*(true|false|-?[0-9]+)");
        return m.Success ? m.Groups[1].Value : null;
    }

    // ---------------------------------------------------------------- la finestra

    private static readonly Color SFONDO  = Color.FromArgb(18, 18, 26);
    /// <summary>
    /// Palette for the dialog: background, panels, borders, text, muted text, accent, success,
    /// failure and warning text.
    /// </summary>
    private static readonly Color PANNELLO= Color.FromArgb(26, 26, 40);
    private static readonly Color LINEA   = Color.FromArgb(42, 47, 74);
    private static readonly Color TESTO   = Color.FromArgb(241, 240, 246);
    private static readonly Color TENUE   = Color.FromArgb(185, 192, 214);
    private static readonly Color ORO     = Color.FromArgb(230, 194, 92);
    private static readonly Color VERDE   = Color.FromArgb(92, 214, 138);
    private static readonly Color ROSSO   = Color.FromArgb(255, 122, 110);
    private static readonly Color SANGUE  = Color.FromArgb(224, 43, 43);  // rosso sangue: leggibile e da avviso

    private class Finestra : Form
    {
        public Finestra(string cartella, string stato, bool eraGiaAcceso, string errore)
        {
            // The outcome depends only on whether a status body exists; errore only changes the
            // help text when the agent is not running.
            bool acceso = stato != null;

            Text = "BelroNia";
            FormBorderStyle = FormBorderStyle.FixedDialog; // non ridimensionabile: e' un avviso, non un'app
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = SFONDO;
            ForeColor = TESTO;
            // Alta abbastanza perche' l'avvertenza si veda per intero sopra il pulsante "OK".
            ClientSize = new Size(580, 620);
            Font = new Font("Segoe UI", 9F);
            TopMost = true;          // deve comparire in primo piano
            ShowInTaskbar = true;

            string icona = Path.Combine(cartella, "BelroNia.ico");
            // A missing or unreadable icon leaves the default form icon in place.
            if (File.Exists(icona)) { try { Icon = new Icon(icona); } catch { } }

            // Fascia col marchio.
            Panel testata = new Panel();
            testata.Dock = DockStyle.Top;
            testata.Height = 86;
            testata.BackColor = PANNELLO;
            Controls.Add(testata);

            PictureBox logo = new PictureBox();
            logo.Size = new Size(54, 54);
            logo.Location = new Point(24, 16);
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            logo.BackColor = Color.Transparent;
            string[] percorsi = new string[] {
                Path.Combine(cartella, "logo-medaglione.png"),
                Path.Combine(cartella, "brand-logo.png") };
            // Logo fallback order: medallion PNG, then brand PNG, then the .ico at 32×32. The file
            // is read fully into memory and copied into a new Bitmap, so neither the file nor the
            // MemoryStream has to stay open after loading.
            foreach (string p in percorsi)
                if (logo.Image == null && File.Exists(p))
                {
                    try
                    {
                        using (MemoryStream ms = new MemoryStream(File.ReadAllBytes(p)))
                            logo.Image = new Bitmap(Image.FromStream(ms));
                    }
                    catch { }
                }
            if (logo.Image == null && File.Exists(icona))
            {
                try { logo.Image = new Icon(icona, 32, 32).ToBitmap(); } catch { }
            }
            testata.Controls.Add(logo);

            Label nome = new Label();
            nome.Text = "BelroNia";
            nome.Font = new Font("Segoe UI", 15.5F, FontStyle.Bold);
            nome.ForeColor = ORO;
            nome.AutoSize = true;
            nome.Location = new Point(91, 30);
            testata.Controls.Add(nome);

            // Esito in grande: il cliente deve sapere subito se e' a posto.
            Label esito = new Label();
            esito.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
            esito.ForeColor = acceso ? VERDE : ROSSO;
            esito.AutoSize = false;
            esito.Size = new Size(532, 26);
            esito.Location = new Point(24, 104);
            // Three outcomes: already running, just started and ready, or not running.
            esito.Text = acceso
                ? (eraGiaAcceso ? "✓  Tutto in ordine: BelroNia è già in funzione."
                                : "✓  BelroNia è stato avviato ed è pronto.")
                : "⚠  BelroNia non è riuscito ad avviarsi."; 
            Controls.Add(esito);

            Label sostegno = new Label();
            sostegno.ForeColor = TENUE;
            sostegno.AutoSize = false;
            sostegno.Size = new Size(532, 40);
            sostegno.Location = new Point(24, 132);
            // When the agent is not running, the message from Accendi or the timeout is shown; the
            // generic advice appears only when errore is null.
            sostegno.Text = acceso
                ? "Il programma lavora da solo in sottofondo: non devi tenere aperta nessuna finestra. " +
                  "Puoi chiudere questo messaggio e usare le tue applicazioni."
                : (errore != null ? errore : "Il programma non ha risposto. Prova a riavviare il computer; " +
                  "se il problema resta, reinstalla dal sito programma.example.");
            Controls.Add(sostegno);

            // Riquadro con le condizioni del momento.
            Panel riquadro = new Panel();
            riquadro.Location = new Point(24, 180);
            riquadro.Size = new Size(532, 178);
            riquadro.BackColor = PANNELLO;
            riquadro.Paint += Bordo;
            Controls.Add(riquadro);

            // With a null stato, Campo returns null for every field, so each row falls back to its
            // "not yet" text.
            string versione = LeggiVersione(cartella);
            string modello = Campo(stato, "modello");
            string dati    = Campo(stato, "radice");
            // Only the exact string "true" counts; a missing field or false shows "(in
            // caricamento)".
            bool   motore  = "true".Equals(Campo(stato, "motorePronto"));

            Riga(riquadro, 0, "Versione installata", versione);
            Riga(riquadro, 1, "Modello di intelligenza artificiale",
                 modello != null ? modello + (motore ? "  (pronto)" : "  (in caricamento)")
                                 : "non ancora scelto");
            Riga(riquadro, 2, "Cartella dei tuoi dati", dati != null ? dati
                                                                     : "verrà scelta alla prima applicazione che apri");
            Riga(riquadro, 3, "Stato del collegamento",
                 acceso ? "in ascolto sul tuo computer, porta " + PORTA + " — nessun dato esce da qui"
                        : "non attivo");

            // Avvertenza sui contenuti dell'IA, visibile e in rosso sangue.
            Label titoloAvv = new Label();
            titoloAvv.Text = "AVVERTENZE — leggere prima dell'uso";
            titoloAvv.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
            titoloAvv.ForeColor = ORO;
            titoloAvv.AutoSize = true;
            titoloAvv.Location = new Point(24, 372);
            Controls.Add(titoloAvv);

            TextBox avv = new TextBox();
            avv.Multiline = true;
            avv.ReadOnly = true;
            avv.ScrollBars = ScrollBars.Vertical;
            avv.BorderStyle = BorderStyle.None;
            avv.BackColor = PANNELLO;
            avv.ForeColor = SANGUE;
            avv.Font = new Font("Segoe UI", 8F);
            avv.Location = new Point(24, 392);
            avv.Size = new Size(532, 156);
            avv.TabStop = false;
            avv.Text = AVVERTENZE;
            avv.Select(0, 0); // nessun testo preselezionato alla comparsa
            Controls.Add(avv);

            Button ok = new Button();
            ok.Text = "OK";
            ok.Size = new Size(120, 36);
            ok.Location = new Point(436, 566);
            ok.FlatStyle = FlatStyle.Flat;
            ok.FlatAppearance.BorderSize = 0;
            ok.BackColor = ORO;
            ok.ForeColor = Color.FromArgb(26, 18, 0);
            ok.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            // Setting the button as both AcceptButton and CancelButton makes Enter and Esc close
            // the dialog the same way a click does.
            ok.Click += delegate { Close(); };
            Controls.Add(ok);
            AcceptButton = ok;
            CancelButton = ok;
            ok.Select();

            Label piede = new Label();
            piede.Text = "Servizio gratuito — programma.example";
            piede.Font = new Font("Segoe UI", 8F);
            piede.ForeColor = Color.FromArgb(125, 132, 163);
            piede.AutoSize = true;
            piede.Location = new Point(24, 577);
            Controls.Add(piede);
        }

        // Primo piano esplicito: una finestra TopMost appena creata puo' restare dietro a
        // quella in cui stava scrivendo il cliente.
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            WindowState = FormWindowState.Normal;
            Show();
            BringToFront();
            Activate();
            Focus();
        }

        /// <summary>
        /// Draws a 1 px border on the info panel. Width−1 and Height−1 are needed because
        /// DrawRectangle covers one pixel more than its given size.
        /// </summary>
        private static void Bordo(object mittente, PaintEventArgs e)
        {
            Control c = (Control)mittente;
            using (Pen p = new Pen(LINEA))
                e.Graphics.DrawRectangle(p, 0, 0, c.Width - 1, c.Height - 1);
        }

        /// <summary>
        /// Each row is 42 px tall: the label sits at 8+42·i and the value at 24+42·i. Row 3 puts
        /// its value at 150–168, inside the 178 px panel; a fifth row would not fit.
        /// </summary>
        private const int ALTEZZA_RIGA = 42;

        private static void Riga(Panel dove, int indice, string etichetta, string valore)
        {
            Label a = new Label();
            a.Text = etichetta;
            a.Font = new Font("Segoe UI", 8F);
            a.ForeColor = Color.FromArgb(143, 152, 181);
            a.AutoSize = false;
            a.Size = new Size(508, 16);
            a.Location = new Point(12, 8 + indice * ALTEZZA_RIGA);
            dove.Controls.Add(a);

            Label b = new Label();
            b.Text = valore;
            b.Font = new Font("Segoe UI", 8.75F, FontStyle.Bold);
            b.ForeColor = TESTO;
            b.AutoSize = false;
            // With AutoEllipsis off, a value wider than 508 px, such as a long data path, is
            // simply cut off at the edge.
            b.AutoEllipsis = false;
            b.Size = new Size(508, 18);
            b.Location = new Point(12, 24 + indice * ALTEZZA_RIGA);
            dove.Controls.Add(b);
        }

        /// <summary>
        /// Gives "Versione &lt;numero&gt; — &lt;nome&gt;" when both fields exist. With only nome it
        /// gives "Versione ? — &lt;nome&gt;", and with only numero it drops the dash. A missing
        /// file, neither field, or any read error gives "non indicata".
        /// </summary>
        private static string LeggiVersione(string cartella)
        {
            try
            {
                string p = Path.Combine(cartella, "versione.json");
                if (!File.Exists(p)) return "non indicata";
                string json = File.ReadAllText(p);
                string numero = Campo(json, "numero");
                string descrizione = Campo(json, "nome");
                if (numero == null && descrizione == null) return "non indicata";
                return "Versione " + (numero != null ? numero : "?") + (descrizione != null ? " — " + descrizione : "");
            }
            catch { return "non indicata"; }
        }
    }
}
