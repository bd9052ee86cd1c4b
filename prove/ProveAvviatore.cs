/*
 * Tests the launcher assembly from outside. One test runs the copied executable under mono in
 * temporary folders, then checks its exit code and whether the local agent answers on port 8790.
 * The other tests reach the nonpublic status window and the static Campo parser by reflection. The
 * Aiuti helpers are shared with the installer tests: Risponde probes the port, Esegui runs a
 * process to completion and CartellaTemporanea makes a unique folder. Tests that use the port
 * first assert it is free, so a leftover agent makes them fail rather than pass by accident.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// Le prove che usano la porta 8790 non devono girare in parallelo.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ProveAvviatore
{
    /// <summary>
    /// Resolved once, on first use of the class; the true argument makes a missing type or assembly
    /// throw instead of yielding null.
    /// </summary>
    static readonly Type AVVIATORE = Type.GetType("Avviatore, BelroNia", true);
    static readonly string QUI = AppDomain.CurrentDomain.BaseDirectory;

    [Fact]
    public void AvvioSilenziosoAccendeLAgenteEsceConZero()
    {
        Assert.False(Aiuti.Risponde(), "la porta 8790 e' gia' occupata");
        string vuota = Aiuti.CartellaTemporanea();
        string cartella = Aiuti.CartellaTemporanea();
        try
        {
            File.Copy(Path.Combine(QUI, "BelroNia.exe"), Path.Combine(vuota, "BelroNia.exe"));
            // With only the executable in the folder, the silent start must fail with exit code 1.
            Assert.Equal(1, Aiuti.Esegui("mono", "BelroNia.exe /silenzioso", vuota));

            foreach (string f in new[] { "BelroNia.exe", "versione.json", "asso-agent.mjs" })
                File.Copy(Path.Combine(QUI, f), Path.Combine(cartella, f));
            // Puts a node.exe symlink in the folder that points at whichever node is found on
            // PATH.
            Aiuti.Esegui("/bin/sh", "-c 'ln -s \"$(command -v node)\" node.exe'", cartella);
            Assert.Equal(0, Aiuti.Esegui("mono", "BelroNia.exe /silenzioso", cartella));
            Assert.True(Aiuti.Risponde());
        }
        finally
        {
            // Matches on the full command line, so any process whose arguments contain the unique
            // folder path is ended before the folders are deleted.
            Aiuti.Esegui("pkill", "-f " + cartella, QUI);
            Directory.Delete(vuota, true);
            Directory.Delete(cartella, true);
        }
    }

    [Fact]
    public void LaFinestraMostraLoStatoRicevuto()
    {
        // The C# escapes leave JSON text with doubled backslashes, which must appear as single
        // backslashes in the window.
        string stato = "{\"modello\":\"qwen-7b\",\"radice\":\"C:\\\\Dati\\\\BelroNia\",\"motorePronto\":true}";
        List<string> testi = Testi(Finestra(stato, true, null));
        Assert.Contains("✓  Tutto in ordine: BelroNia è già in funzione.", testi);
        Assert.Contains("qwen-7b  (pronto)", testi);
        Assert.Contains("C:\\Dati\\BelroNia", testi);
        Assert.Contains("Versione 1.1.2 — BelroNia", testi);

        // A null radice and a false motorePronto must switch the window to the freshly started
        // wording.
        testi = Testi(Finestra("{\"modello\":\"qwen-7b\",\"radice\":null,\"motorePronto\":false}", false, null));
        Assert.Contains("✓  BelroNia è stato avviato ed è pronto.", testi);
        Assert.Contains("qwen-7b  (in caricamento)", testi);
        Assert.Contains("verrà scelta alla prima applicazione che apri", testi);

        testi = Testi(Finestra(null, false, "Mancano dei file"));
        Assert.Contains("⚠  BelroNia non è riuscito ad avviarsi.", testi);
        Assert.Contains("Mancano dei file", testi);
        Assert.Contains("non attivo", testi);
    }

    [Fact]
    public void CampoLeggeTestiValoriEAssenze()
    {
        // Covers a quoted string with escapes, bare true and false, a negative number returned as
        // its text, an explicit null, a missing key and a null document.
        string json = "{\"radice\": \"C:\\\\Utenti\\\\Ada\", \"pronto\":true, \"spento\":false, \"porta\": -8790, \"modello\":null}";
        Assert.Equal("C:\\Utenti\\Ada", Campo(json, "radice"));
        Assert.Equal("true", Campo(json, "pronto"));
        Assert.Equal("false", Campo(json, "spento"));
        Assert.Equal("-8790", Campo(json, "porta"));
        Assert.Null(Campo(json, "modello"));
        Assert.Null(Campo(json, "assente"));
        Assert.Null(Campo(null, "radice"));
    }

    static string Campo(string json, string nome)
    {
        // GetMethod without binding flags finds only public members, so Campo must stay public and
        // static; the null target invokes it statically.
        return (string)AVVIATORE.GetMethod("Campo").Invoke(null, new object[] { json, nome });
    }

    static Form Finestra(string stato, bool eraGiaAcceso, string errore)
    {
        // The nested type is nonpublic; its constructor receives the base directory, the raw state
        // JSON, the already-running flag and an error text, in that order.
        Type finestra = AVVIATORE.GetNestedType("Finestra", BindingFlags.NonPublic);
        return (Form)Activator.CreateInstance(finestra, QUI, stato, eraGiaAcceso, errore);
    }

    /// <summary>
    /// Walks depth-first, adding each child's text before its descendants' texts and never the
    /// root's own text; for a form holding a panel with one label, the list is the panel text, then
    /// the label text.
    /// </summary>
    static List<string> Testi(Control c)
    {
        List<string> testi = new List<string>();
        foreach (Control figlio in c.Controls)
        {
            testi.Add(figlio.Text);
            testi.AddRange(Testi(figlio));
        }
        return testi;
    }
}

static class Aiuti
{
    public static bool Risponde()
    {
        try
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:8790/stato");
            r.Timeout = 2000;
            // Without a proxy, the loopback request goes straight to the port.
            r.Proxy = null;
            // GetResponse throws WebException on a timeout, a refused connection or an error
            // status, and all three count as not answering; other exception types propagate.
            using (r.GetResponse()) return true;
        }
        catch (WebException) { return false; }
    }

    public static int Esegui(string programma, string argomenti, string cartella)
    {
        ProcessStartInfo info = new ProcessStartInfo(programma, argomenti);
        info.WorkingDirectory = cartella;
        // Starts the program directly rather than through the shell, which the environment
        // overrides in the installer test require.
        info.UseShellExecute = false;
        using (Process p = Process.Start(info))
        {
            // Waits with no timeout, so a child process that never exits hangs the test.
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    public static string CartellaTemporanea()
    {
        // The N format gives 32 hex digits with no dashes, so each call gets a fresh folder name.
        string c = Path.Combine(Path.GetTempPath(), "prova-belronia-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(c);
        return c;
    }
}
