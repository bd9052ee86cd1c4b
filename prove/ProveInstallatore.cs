/*
 * Tests the installer assembly. One test runs the real setup under mono with HOME and TMPDIR
 * redirected to a temporary folder, then polls until the files appear in the local data directory.
 * During that run, an agent is started from the test directory and is killed afterwards. The other
 * two tests call nonpublic static installer methods through Chiama, then read back a label or the
 * installation log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class ProveInstallatore
{
    static readonly Type INSTALLATORE = Type.GetType("Installatore, Installatore", true);

    [Fact]
    public void IlSetupInstallaNeiDatiLocali()
    {
        Assert.False(Aiuti.Risponde(), "la porta 8790 e' gia' occupata");
        string casa = Aiuti.CartellaTemporanea();
        // With XDG_DATA_HOME removed, the local data folder falls back to HOME/.local/share, so
        // the expected target lies inside the temporary home.
        string installata = Path.Combine(casa, ".local", "share", "BelroNia", "BelroNia-1.1.2");
        ProcessStartInfo info = new ProcessStartInfo("node", "asso-agent.mjs");
        info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
        info.UseShellExecute = false;
        Process agente = Process.Start(info);
        Process setup = null;
        try
        {
            info = new ProcessStartInfo("mono", "BelroNia-setup.exe");
            info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            info.UseShellExecute = false;
            info.EnvironmentVariables["HOME"] = casa;
            // TMPDIR points at the same folder, so the polling below can see the setup's temporary
            // archive disappear there.
            info.EnvironmentVariables["TMPDIR"] = casa;
            info.EnvironmentVariables.Remove("XDG_DATA_HOME");
            setup = Process.Start(info);
            // Finito quando l'archivio temporaneo e' stato cancellato dopo la copia.
            for (int i = 0; i < 120 && !(File.Exists(Path.Combine(installata, "asso-agent.mjs"))
                                          && Directory.GetFiles(casa, "*.zip").Length == 0); i++)
                System.Threading.Thread.Sleep(500);
            // The wait gives up after 120 half-second polls, about 60 seconds, without failing by
            // itself; any missing file is then reported here, with its name as the message.
            foreach (string f in new[] { "BelroNia.exe", "versione.json", "avvio-nascosto.vbs", "asso-agent.mjs" })
                Assert.True(File.Exists(Path.Combine(installata, f)), f);
        }
        finally
        {
            // The setup can still be running after a timeout or a failed assertion.
            if (setup != null && !setup.HasExited) setup.Kill();
            agente.Kill();
            agente.WaitForExit();
            Directory.Delete(casa, true);
        }
    }

    [Fact]
    public void UnSetupTroncatoNonInstalla()
    {
        // Il file del test host, come un setup scaricato a meta', finisce senza la firma ASSOPKG1.
        Chiama("CostruisciFinestra");
        // Both calls run on the test thread in this order, and the outcome is read from the static
        // titolo label.
        Chiama("Lavora");
        Label titolo = (Label)INSTALLATORE.GetField("titolo", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        Assert.Equal("Il file di installazione non e' completo", titolo.Text);
    }

    [Fact]
    public void LaRegistrazioneFallitaFinisceInInstallazioneLog()
    {
        string cartella = Aiuti.CartellaTemporanea();
        try
        {
            // In an empty folder, the installation step returns 3 and logs the path of the missing
            // avvio-nascosto.vbs.
            Assert.Equal(3, Chiama("EseguiInstallazione", cartella));
            string log = File.ReadAllText(Path.Combine(cartella, "installazione.log"));
            Assert.Contains("manca " + Path.Combine(cartella, "avvio-nascosto.vbs"), log);
        }
        finally
        {
            Directory.Delete(cartella, true);
        }
    }

    static object Chiama(string metodo, params object[] argomenti)
    {
        // Finds only static nonpublic methods; the boxed return value is passed straight back, and
        // it is null for void methods.
        return INSTALLATORE.GetMethod(metodo, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, argomenti);
    }
}
