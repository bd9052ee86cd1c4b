/*
 * Runs a self-extracting installer: a Windows Forms window shows progress while a background
 * thread does the work. The thread copies a zip archive appended to the running executable into a
 * temporary file. It then stops node processes whose executable path contains BelroNia, unpacks
 * the archive into a writable folder, creates startup and desktop shortcuts through the
 * WScript.Shell COM object, launches the agent script and polls a local status address. The worker
 * never touches controls directly: Mostra and Concludi pass the updates to the UI thread, and
 * Concludi sets the shared riuscito flag read by the button handler.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

/*
 * INSTALLATORE DI BELRONIA
 * ----------------------------
 * Questo è il programma che l'utente scarica e fa partire con un doppio clic.
 *
 * Cosa fa, nell'ordine:
 *   1. legge se stesso: in coda all'eseguibile c'è l'archivio con tutti i file
 *      da installare, seguito da firma e dimensione dell'archivio;
 *   2. chiude un eventuale agente BelroNia già in esecuzione;
 *   3. sceglie la cartella BelroNia alla radice del disco di Windows
 *      (se non è scrivibile, quella nei dati locali dell'utente);
 *   4. scompatta l'archivio e crea i collegamenti in Esecuzione automatica
 *      e sul Desktop;
 *   5. accende subito l'agente invisibile avvio-nascosto.vbs e controlla che
 *      risponda su http://127.0.0.1:8790/stato.
 */

internal static class Installatore
{
    /// <summary>
    /// Eight ASCII bytes expected at the start of the 16-byte trailer that closes the executable;
    /// the next eight bytes hold the archive length.
    /// </summary>
    const string FIRMA = "ASSOPKG1";
    /// <summary>
    /// Polled by AspettaAgente; only an HTTP 200 answer counts as the agent being up.
    /// </summary>
    const string STATO = "http://127.0.0.1:8790/stato";
    /// <summary>
    /// Opened by the button only when riuscito is true.
    /// </summary>
    const string CASA  = "http://127.0.0.1:8790/";

    /// <summary>
    /// Palette shared by CostruisciFinestra and Concludi; Concludi switches title and button
    /// between VERDE/ORO on success and ROSSO/PANNELLO on failure.
    /// </summary>
    static readonly Color SFONDO = Color.FromArgb(18, 18, 26);
    static readonly Color PANNELLO = Color.FromArgb(26, 26, 40);
    static readonly Color LINEA = Color.FromArgb(42, 47, 74);
    static readonly Color TESTO = Color.FromArgb(241, 240, 246);
    static readonly Color TENUE = Color.FromArgb(185, 192, 214);
    static readonly Color ORO = Color.FromArgb(230, 194, 92);
    static readonly Color VERDE = Color.FromArgb(92, 214, 138);
    static readonly Color ROSSO = Color.FromArgb(224, 58, 47);

    /// <summary>
    /// Created once by CostruisciFinestra before the worker thread starts, so Mostra and Concludi
    /// always find them assigned.
    /// </summary>
    static Form finestra;
    static Label titolo, dettaglio;
    static ProgressBar barra;
    static Button pulsante;
    static string cartellaInstallata = null;
    /// <summary>
    /// Written by Concludi on the UI thread and read by the click handler on that same thread; it
    /// stays false until a successful ending.
    /// </summary>
    static bool riuscito = false;

    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the thread that runs the message loop.
    /// </summary>
    [STAThread]
    static void Main(string[] argomenti) {
        try {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Turns off the 100-Continue handshake for every HttpWebRequest made by this process.
            ServicePointManager.Expect100Continue = false;

            // The window must exist before the worker starts, because the worker's first Mostra
            // call checks finestra.InvokeRequired.
            CostruisciFinestra();

            // IsBackground lets the process end when the window closes, even if the worker is
            // still inside the status poll, which can last several minutes.
            var lavoro = new Thread(() => Lavora()) { IsBackground = true };
            lavoro.Start();

            // Blocks until the window closes; the worker reports back to it through Invoke.
            Application.Run(finestra);
        } catch (Exception e) {
            // Only setup failures on this thread reach here; errors in the worker are handled
            // inside Lavora.
            MessageBox.Show("Errore all'avvio dell'installatore:\r\n\r\n" + e.Message,
                "BelroNia", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // Tutto l'aspetto dell'installatore, con gli stessi colori dell'app.
    static void CostruisciFinestra() {
        finestra = new Form();
        finestra.Text = "Installazione di BelroNia";
        finestra.StartPosition = FormStartPosition.CenterScreen;
        finestra.FormBorderStyle = FormBorderStyle.FixedDialog;
        finestra.MaximizeBox = false;
        finestra.MinimizeBox = false;
        // Controls use a 26-pixel left margin and a 568-pixel width, so 26 + 568 leaves a matching
        // 26-pixel margin in the 620-pixel client area.
        finestra.ClientSize = new Size(620, 300);
        finestra.BackColor = SFONDO;
        finestra.ForeColor = TESTO;
        finestra.Font = new Font("Segoe UI", 9.75f);

        var logo = new Label();
        logo.Text = "BelroNia";
        logo.ForeColor = ORO;
        logo.Font = new Font("Segoe UI", 17f, FontStyle.Bold);
        logo.AutoSize = true;
        logo.Location = new Point(26, 22);
        finestra.Controls.Add(logo);

        titolo = new Label();
        titolo.Text = "Installazione in corso";
        titolo.ForeColor = TESTO;
        titolo.Font = new Font("Segoe UI", 11.5f, FontStyle.Bold);
        titolo.AutoSize = false;
        titolo.Location = new Point(26, 72);
        titolo.Size = new Size(568, 26);
        finestra.Controls.Add(titolo);

        dettaglio = new Label();
        dettaglio.Text = "Preparo i file. Non chiudere questa finestra.";
        dettaglio.ForeColor = TENUE;
        dettaglio.AutoSize = false;
        dettaglio.Location = new Point(26, 102);
        // Tall enough for the multi-paragraph final messages that Concludi writes.
        dettaglio.Size = new Size(568, 100);
        finestra.Controls.Add(dettaglio);

        barra = new ProgressBar();
        barra.Location = new Point(26, 212);
        barra.Size = new Size(568, 16);
        barra.Style = ProgressBarStyle.Continuous;
        // Percentages passed to Mostra are clamped to this maximum.
        barra.Maximum = 100;
        finestra.Controls.Add(barra);

        pulsante = new Button();
        pulsante.Text = "Apri le tue applicazioni";
        pulsante.Location = new Point(394, 244);
        pulsante.Size = new Size(200, 34);
        pulsante.FlatStyle = FlatStyle.Flat;
        pulsante.BackColor = ORO;
        pulsante.ForeColor = Color.FromArgb(26, 18, 0);
        pulsante.Font = new Font("Segoe UI", 9.75f, FontStyle.Bold);
        pulsante.FlatAppearance.BorderSize = 0;
        // Stays disabled until Concludi runs, so the button acts only after the work has ended.
        pulsante.Enabled = false;
        pulsante.Click += delegate {
            // On success it opens CASA with the shell's default handler, ignoring any launch
            // error; the window closes either way.
            if (riuscito) {
                try { Process.Start(CASA); } catch { }
            }
            finestra.Close();
        };
        finestra.Controls.Add(pulsante);
    }

    // Mostra al volo qualcosa all'utente: pensa il thread di lavoro,
    // ma il disegno si fa sul thread della finestra.
    static void Mostra(string t, string d, int percento) {
        // From the worker thread, Invoke re-enters Mostra on the UI thread and blocks the worker
        // until the update is done.
        if (finestra.InvokeRequired) {
            finestra.Invoke((MethodInvoker)delegate { Mostra(t, d, percento); });
            return;
        }
        // A null text or a negative percentage leaves that part unchanged, so callers can move
        // only the bar, as the extraction and unpacking loops do.
        if (t != null) titolo.Text = t;
        if (d != null) dettaglio.Text = d;
        // Clamped because ProgressBar.Value throws when set above Maximum.
        if (percento >= 0) barra.Value = Math.Min(100, percento);
    }

    // A fine corsa: o la pagina di casa, o il tasto per chiudere.
    static void Concludi(bool ok, string t, string d) {
        // Same marshalling as Mostra: the final state is always applied on the UI thread.
        if (finestra.InvokeRequired) {
            finestra.Invoke((MethodInvoker)delegate { Concludi(ok, t, d); });
            return;
        }
        // Set before the button is enabled, so a click always sees the final outcome.
        riuscito = ok;
        titolo.Text = t;
        titolo.ForeColor = ok ? VERDE : ROSSO;
        dettaglio.Text = d;
        barra.Value = 100;
        // On failure the bar is hidden and the button becomes a bordered dark Chiudi that only
        // closes the window.
        barra.Visible = ok;
        pulsante.Text = ok ? "Apri le tue applicazioni" : "Chiudi";
        pulsante.BackColor = ok ? ORO : PANNELLO;
        pulsante.ForeColor = ok ? Color.FromArgb(26, 18, 0) : TESTO;
        pulsante.FlatAppearance.BorderColor = LINEA;
        pulsante.FlatAppearance.BorderSize = ok ? 0 : 1;
        pulsante.Enabled = true;
    }

    // ------------------------------------------------------------------
    //  IL LAVORO VERO
    // ------------------------------------------------------------------
    static void Lavora() {
        // Declared outside the try so that finally can delete the temporary archive on every exit:
        // normal end, early return or exception.
        string zip = null;
        try {
            Mostra("Installazione in corso", "Tiro fuori i file dal programma di installazione.", 5);
            // Null means a missing signature, an impossible length or a short read, all reported
            // as an incomplete download.
            zip = EstraiArchivioDaSeStesso();
            if (zip == null) {
                Concludi(false, "Il file di installazione non e' completo",
                    "Il download si e' interrotto e questo file e' arrivato a meta'. " +
                    "Scaricalo di nuovo da sito-download.example e riprova.");
                return;
            }

            Mostra(null, "Spengo il programma, se era gia' in funzione.", 20);
            // Stopping a running agent first lets the unpacking overwrite files that agent might
            // hold open.
            SpegniAgente();

            Mostra(null, "Copio i file sul computer. Puo' volerci qualche minuto.", 30);
            string cartella = CartellaDiInstallazione();
            // Returns the archive's top-level folder inside cartella, or null when no entry has a
            // named first segment.
            string installata = Scompatta(zip, cartella);
            if (installata == null) {
                Concludi(false, "Non sono riuscito a copiare i file",
                    "Controlla di avere spazio libero sul disco e riprova. " +
                    "Se il problema resta, scrivi a supporto@assistenza.example.");
                return;
            }
            cartellaInstallata = installata;

            Mostra(null, "Registro l'avvio automatico e accendo il programma.", 70);
            // 0 means both shortcuts were made and the agent was launched; 3 means a failure whose
            // reason went to installazione.log.
            int esito = EseguiInstallazione(installata);

            Mostra(null, "Controllo che il programma risponda davvero.", 85);
            // 60 seconds means up to 120 attempts, each with a 2-second timeout followed by a
            // half-second pause.
            bool risponde = AspettaAgente(60);

            // Three endings: an answering agent; a launched but silent agent, still shown as
            // installed; or a failed registration that points to the log.
            if (risponde) {
                Concludi(true, "BelroNia e' pronto",
                    "Il programma e' installato in " + installata +
                    " e sta gia' funzionando.\r\n\r\n" +
                    "Da adesso parte da solo insieme a Windows, senza finestre aperte. " +
                    "Sulla scrivania trovi l'icona BelroNia.\r\n\r\n" +
                    "Premi il pulsante qui sotto per vedere le tue applicazioni. " +
                    "Tieni da parte l'indirizzo http://127.0.0.1:8790");
            } else if (esito == 0 || esito == 2) {
                Concludi(true, "BelroNia e' installato",
                    "I file sono in " + installata + " e l'avvio automatico e' registrato.\r\n\r\n" +
                    "Il programma non ha ancora risposto: al primo avvio deve caricare " +
                    "il modello in memoria e puo' volerci qualche minuto.\r\n\r\n" +
                    "Fra poco fai doppio clic sull'icona BelroNia sulla scrivania.");
            } else {
                Concludi(false, "L'installazione non e' andata a buon fine",
                    "I file sono stati copiati in " + installata + ", ma non sono riuscito " +
                    "a registrare l'avvio automatico.\r\n\r\n" +
                    "Trovi il dettaglio nel file installazione.log dentro quella cartella. " +
                    "Puoi scriverci a supporto@assistenza.example allegandolo.");
            }
        } catch (Exception e) {
            // Any unexpected exception ends the install with its message as the visible detail.
            Concludi(false, "L'installazione si e' fermata", e.Message);
        } finally {
            if (zip != null) {
                // Deletion errors are ignored so cleanup cannot replace the outcome already shown.
                try { File.Delete(zip); } catch { }
            }
        }
    }

    // ------------------------------------------------------------------
    //  1. l'archivio è dentro questo stesso file
    // ------------------------------------------------------------------
    static string EstraiArchivioDaSeStesso() {
        // Expected layout of the running executable: program bytes, then lungo archive bytes, then
        // the 8-byte FIRMA, then the 8-byte length.
        string io = Application.ExecutablePath;
        using (var f = new FileStream(io, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            // Anything under 32 bytes cannot hold the 16-byte trailer plus a program and an
            // archive, so it counts as incomplete.
            if (f.Length < 32) return null;
            f.Seek(-16, SeekOrigin.End);
            byte[] coda = new byte[16];
            if (f.Read(coda, 0, 16) != 16) return null;
            if (Encoding.ASCII.GetString(coda, 0, 8) != FIRMA) return null;
            // Read in the machine's byte order as a signed 64-bit count.
            long lungo = BitConverter.ToInt64(coda, 8);
            // The archive must be non-empty and fit before the trailer: a 10,000,016-byte file
            // allows at most 10,000,000 archive bytes.
            if (lungo <= 0 || lungo > f.Length - 16) return null;

            // A GUID in the name keeps separate runs from sharing the same temporary file.
            string zip = Path.Combine(Path.GetTempPath(), "BelroNia-" + Guid.NewGuid().ToString("N") + ".zip");
            // Start of the archive: with a 1,000,016-byte file and lungo 400,000, copying starts
            // at offset 600,000.
            f.Seek(f.Length - 16 - lungo, SeekOrigin.Begin);
            using (var uscita = new FileStream(zip, FileMode.Create, FileAccess.Write)) {
                byte[] buffer = new byte[512 * 1024];
                long daCopiare = lungo;
                long copiati = 0;
                while (daCopiare > 0) {
                    // Each pass reads at most 512 KiB and never past the remaining archive bytes.
                    int letti = f.Read(buffer, 0, (int)Math.Min(buffer.Length, daCopiare));
                    if (letti <= 0) return null;
                    uscita.Write(buffer, 0, letti);
                    daCopiare -= letti;
                    copiati += letti;
                    // Maps copy progress to 5–15 percent with integer division: halfway through
                    // gives 5 + 10 * 0.5 = 10.
                    Mostra(null, null, 5 + (int)(10 * copiati / lungo));
                }
            }
            return zip;
        }
    }

    // ------------------------------------------------------------------
    //  2. si ferma prima, se c'è già
    // ------------------------------------------------------------------
    static void SpegniAgente() {
        try {
            // Riconosce il processo dal percorso dell'eseguibile in uso:
            // chiude solo l'agente di BelroNia, mai altri node.exe sulla macchina.
            foreach (var p in Process.GetProcessesByName("node")) {
                try {
                    // Reading MainModule can throw for some processes; the inner catch skips that
                    // one and moves on to the next.
                    string exe = p.MainModule.FileName;
                    // Case-insensitive match of BelroNia anywhere in the full executable path.
                    if (exe != null && exe.IndexOf("BelroNia", StringComparison.OrdinalIgnoreCase) >= 0) {
                        p.Kill();
                        // Waits up to 5 seconds per killed process for it to exit.
                        p.WaitForExit(5000);
                    }
                } catch { }
            }
        } catch { }
        // This pause runs even when no process matched.
        Thread.Sleep(1200);
    }

    // ------------------------------------------------------------------
    //  3. dove mettere i file
    // ------------------------------------------------------------------
    // La cartella va alla radice del disco di Windows (per solito C:); se
    // lì non si riesce a scrivere si usa la cartella dei dati locali
    // dell'utente, così il messaggio finale punta sempre a qualcosa di reale.
    static string CartellaDiInstallazione() {
        try {
            // Root of the drive that holds the System folder, e.g. C:\ when that folder is
            // C:\Windows\System32.
            string radice = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
            string cartella = Path.Combine(radice, "BelroNia");
            Directory.CreateDirectory(cartella);
            string prova = Path.Combine(cartella, "prova-scrittura.tmp");
            // Writing and deleting a probe file tests real write access, which CreateDirectory
            // does not show when the folder already exists.
            File.WriteAllText(prova, "x");
            File.Delete(prova);
            return cartella;
        } catch {
            // If this fallback also fails, the exception reaches the catch in Lavora.
            string piano = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelroNia");
            Directory.CreateDirectory(piano);
            return piano;
        }
    }

    // ------------------------------------------------------------------
    //  4. scompatta nella cartella di installazione
    // ------------------------------------------------------------------
    static string Scompatta(string archivio, string destinazione) {
        string radice = null;
        using (var zip = ZipFile.OpenRead(archivio)) {
            // La prima voce dell'archivio dichiara la cartella principale
            // (es. "BelroNia-1.1.2/"): la installiamo dentro destinazione.
            foreach (var voce in zip.Entries) {
                // Backslashes are normalized so the first segment is found either way; an entry
                // such as "/x" gives an empty segment and is passed over.
                string primo = voce.FullName.Replace('\\', '/').Split('/')[0];
                if (primo.Length > 0) { radice = primo; break; }
            }
            // An archive with no entries, or none with a named first segment, returns null, which
            // Lavora reports as a copy failure.
            if (radice == null) return null;
            // Only the first named entry decides the returned folder; every entry is still
            // extracted relative to destinazione by its own path.
            string cartella = Path.Combine(destinazione, radice);

            // tot counts every entry, skipped ones included, so the bar can stop short of 70.
            int tot = zip.Entries.Count;
            int fatti = 0;
            foreach (var voce in zip.Entries) {
                string rel = voce.FullName.Replace('/', Path.DirectorySeparatorChar);
                if (rel.Contains("..")) continue;        // nessun percorso che esce da destinazione
                string dove = Path.Combine(destinazione, rel);
                // An empty Name marks a directory entry, whose FullName ends with a separator.
                if (voce.Name.Length == 0) {              // voce di cartella
                    Directory.CreateDirectory(dove);
                } else {
                    Directory.CreateDirectory(Path.GetDirectoryName(dove));
                    // true overwrites files left by a previous installation.
                    voce.ExtractToFile(dove, true);
                }
                fatti++;
                // Maps entries to 30–70 percent: 50 of 200 entries gives 30 + 40 * 0.25 = 40.
                if (tot > 0) Mostra(null, null, 30 + (int)(40.0 * fatti / tot));
            }
            return cartella;
        }
    }

    // ------------------------------------------------------------------
    //  5. avvio automatico e accensione
    // ------------------------------------------------------------------
    // Crea i due collegamenti (uno in Esecuzione automatica con wscript.exe e
    // avvio-nascosto.vbs, uno sul Desktop) e accende subito l'agente senza
    // finestre visibili.
    static int EseguiInstallazione(string cartella) {
        // Returns 0 once the startup shortcut is saved and the agent launched, otherwise 3 after
        // writing the reason to installazione.log.
        try {
            string vbsAvvio = Path.Combine(cartella, "avvio-nascosto.vbs");
            string eseguibile = Path.Combine(cartella, "BelroNia.exe");
            string icona = Path.Combine(cartella, "BelroNia.ico");
            string wscript = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "wscript.exe");

            // Checked first because both the startup shortcut and the immediate launch run this
            // script.
            if (!File.Exists(vbsAvvio)) {
                Registra(cartella, "manca " + vbsAvvio);
                return 3;
            }

            object shell = CreaWScriptShell();
            if (shell == null) {
                Registra(cartella, "WScript.Shell non disponibile: impossibile creare i collegamenti");
                return 3; // WScript.Shell non disponibile (raro ma possibile)
            }

            // Collegamento in Esecuzione automatica: wscript.exe con lo .vbs, finestra minima.
            string collegamentoAvvio = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "BelroNia.lnk");
            // Not caught locally: a failure here jumps to the outer catch and returns 3 with no
            // launch.
            CreaCollegamento(shell, collegamentoAvvio, wscript, "\"" + vbsAvvio + "\"", cartella, icona, "Agente locale BelroNia: gestisce dati e AI su questo computer.", 7);
            try {
                // Collegamento sul Desktop con l'eseguibile del programma, se esiste;
                // altrimenti wscript.exe con lo .vbs.
                string collegamentoDesktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "BelroNia.lnk");
                if (File.Exists(eseguibile)) {
                    CreaCollegamento(shell, collegamentoDesktop, eseguibile, "", cartella, icona, "BelroNia: avvia il programma che fa funzionare le web app.", 1);
                } else {
                    CreaCollegamento(shell, collegamentoDesktop, wscript, "\"" + vbsAvvio + "\"", cartella, icona, "BelroNia.", 1);
                }
            } catch {
                // Se il Desktop non è disponibile, almeno l'avvio automatico è a posto.
            }

            // Accende subito l'agente, senza finestra.
            Process.Start(new ProcessStartInfo {
                FileName = wscript,
                Arguments = "\"" + vbsAvvio + "\"",
                WorkingDirectory = cartella,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            // The launch is not confirmed here; AspettaAgente checks later whether the agent
            // answers.
            return 0;
        } catch (Exception e) {
            // The full exception text, stack trace included, goes to the log.
            Registra(cartella, e.ToString());
            return 3; // eccezione non prevista -> errore
        }
    }

    // Il dettaglio di un'installazione non riuscita, in installazione.log nella cartella
    // installata: e' il file che il messaggio finale chiede di allegare.
    static void Registra(string cartella, string motivo) {
        // Logging errors are swallowed so they cannot raise a new exception from
        // EseguiInstallazione's catch block.
        try {
            File.AppendAllText(Path.Combine(cartella, "installazione.log"),
                DateTime.Now + "  " + motivo + Environment.NewLine);
        } catch { }
    }

    /// <summary>
    /// Late-bound COM creation from the ProgID; it returns null when that ProgID is not registered,
    /// so the caller can log and return 3.
    /// </summary>
    static object CreaWScriptShell() {
        Type t = Type.GetTypeFromProgID("WScript.Shell");
        if (t == null) return null;
        return Activator.CreateInstance(t);
    }

    static void CreaCollegamento(object shell, string percorsoLnk, string destinazione, string argomenti, string cartellaLavoro, string icona, string descrizione, int stileFinestra) {
        // Calls go through reflection on the COM object, so no interop assembly is referenced; the
        // shortcut reaches disk only when Save runs.
        object link = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { percorsoLnk });
        Type t = link.GetType();
        Imposta(t, link, "TargetPath", destinazione);
        Imposta(t, link, "Arguments", argomenti);
        Imposta(t, link, "WorkingDirectory", cartellaLavoro);
        Imposta(t, link, "Description", descrizione);
        Imposta(t, link, "WindowStyle", stileFinestra);          // 7 = minima, 1 = normale
        // Index 0 of the icon file, set only when the .ico exists.
        if (File.Exists(icona)) Imposta(t, link, "IconLocation", icona + ",0");
        t.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
    }

    /// <summary>
    /// Sets one property by name; a misspelled name throws only at run time.
    /// </summary>
    static void Imposta(Type t, object o, string proprieta, object valore) {
        t.InvokeMember(proprieta, BindingFlags.SetProperty, null, o, new object[] { valore });
    }

    // Aspetta che l'agente risponda davvero, finché non passano i
    // secondi: il primo avvio deve caricare in memoria il modello
    // locale e può servire qualche decina di secondi.
    static bool AspettaAgente(int secondi) {
        for (int t = 0; t < secondi * 2; t++) {
            try {
                var r = (HttpWebRequest)WebRequest.Create(STATO);
                r.Timeout = 2000;
                using (var risposta = (HttpWebResponse)r.GetResponse()) {
                    // Error status codes make GetResponse throw, and the catch treats that like no
                    // answer.
                    if (risposta.StatusCode == HttpStatusCode.OK) return true;
                }
            } catch { }
            Thread.Sleep(500);
        }
        return false;
    }
}
