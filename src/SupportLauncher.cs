using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class SupportLauncher : Form
{
    const string ServiceName = "LORRORIX-Remote-Agent";
    const string ExpectedHash = "4864927EBD1185AA33BE3E245FD036522A953E17DD803D596C0D5E56DD62D22D";

    Process temporary;
    string work;
    Label status;
    Button once;
    Button permanent;
    Button stop;
    bool installing;

    static byte[] Resource(string name)
    {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        {
            if (stream == null) throw new InvalidOperationException("Programmbestandteil fehlt.");
            using (MemoryStream memory = new MemoryStream()) { stream.CopyTo(memory); return memory.ToArray(); }
        }
    }

    static string Hash(byte[] bytes)
    {
        // Produces uppercase hex without separators, the same form as ExpectedHash, so a plain
        // string comparison works.
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
    }

    static byte[] VerifiedAgent()
    {
        byte[] data = Resource("LORRORIX.NativeAgent");
        // Size, the "MZ" executable header and the SHA-256 must all match before the bytes are
        // ever written to disk; any mismatch aborts with no file created.
        if (data.Length < 100000 || data[0] != 'M' || data[1] != 'Z' || Hash(data) != ExpectedHash)
            throw new InvalidOperationException("Die Integritätsprüfung des Supportprogramms ist fehlgeschlagen.");
        return data;
    }

    static bool Installed()
    {
        foreach (ServiceController controller in ServiceController.GetServices())
            using (controller) if (controller.ServiceName == ServiceName) return true;
        return false;
    }

    string Agent()
    {
        if (work == null)
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LORRORIX Quick Support");
            Directory.CreateDirectory(root);
            // A fresh GUID folder per run keeps two open launchers from overwriting or deleting
            // each other's agent copy.
            work = Path.Combine(root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            // The agent is only written once per launcher instance; later calls reuse the same
            // random subfolder, so Cleanup has exactly one folder to remove.
            File.WriteAllBytes(Path.Combine(work, "LORRORIXRemote.exe"), VerifiedAgent());
        }
        return Path.Combine(work, "LORRORIXRemote.exe");
    }

    Label TextLabel(string text, int x, int y, int width, int height, float size, Color color)
    {
        Label label = new Label
        {
            Text = text,
            Location = new Point(x, y),
            Size = new Size(width, height),
            Font = new Font("Segoe UI", size),
            ForeColor = color,
        };
        Controls.Add(label);
        return label;
    }

    Button ActionButton(string text, int y, Color background, Color foreground)
    {
        Button button = new Button
        {
            Text = text,
            Location = new Point(30, y),
            Size = new Size(432, 43),
            FlatStyle = FlatStyle.Flat,
            BackColor = background,
            ForeColor = foreground,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            Cursor = Cursors.Hand,
        };
        button.FlatAppearance.BorderColor = Color.FromArgb(218, 225, 234);
        Controls.Add(button);
        return button;
    }

    SupportLauncher(bool preview)
    {
        Text = "LORRORIX GROUP · Quick Support";
        ClientSize = new Size(492, 537);
        MinimumSize = MaximumSize = Size;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(246, 248, 251);
        Font = new Font("Segoe UI", 9);
        AutoScaleMode = AutoScaleMode.Dpi;

        Panel header = new Panel { Location = new Point(0, 0), Size = new Size(492, 111), BackColor = Color.FromArgb(25, 28, 36) };
        Controls.Add(header);
        Panel divider = new Panel { Dock = DockStyle.Top, Height = 3, BackColor = Color.FromArgb(177, 50, 88) };
        header.Controls.Add(divider);
        PictureBox logo = new PictureBox { Location = new Point(29, 23), Size = new Size(195, 54), SizeMode = PictureBoxSizeMode.Zoom };
        using (MemoryStream stream = new MemoryStream(Resource("LORRORIX.Logo")))
        using (Image image = Image.FromStream(stream))
            logo.Image = new Bitmap(image);
        header.Controls.Add(logo);
        header.Controls.Add(new Label { Text = "REMOTE SUPPORT", ForeColor = Color.FromArgb(198, 208, 222), Font = new Font("Segoe UI", 8, FontStyle.Regular), Location = new Point(31, 82), Size = new Size(230, 20) });

        TextLabel("Wie dürfen wir helfen?", 27, 134, 440, 32, 20, Color.FromArgb(30, 40, 55));
        TextLabel("Du entscheidest, wie lange dieser Rechner erreichbar ist.", 30, 177, 432, 25, 9, Color.FromArgb(104, 118, 137));
        once = ActionButton("Einmalige Hilfe starten", 221, Color.FromArgb(173, 54, 90), Color.White);
        TextLabel("Zugriff nur solange dieses Programm läuft. Kein Autostart.", 31, 270, 430, 22, 8, Color.FromArgb(104, 118, 137));
        permanent = ActionButton("Dauerhaften Zugriff einrichten", 310, Color.White, Color.FromArgb(40, 52, 69));
        TextLabel("Im Hintergrund erreichbar, auch nach einem Neustart.\nErfordert Zustimmung und Administratorfreigabe.", 31, 359, 430, 42, 8, Color.FromArgb(104, 118, 137));
        status = TextLabel("Bereit. Noch kein Fernzugriff gestartet.", 31, 421, 430, 38, 9, Color.FromArgb(104, 118, 137));
        var legal = new LinkLabel { Text = "Open-Source-Hinweise", Location = new Point(31, 403), Size = new Size(210, 16), Font = new Font("Segoe UI", 8), LinkColor = Color.FromArgb(104, 118, 137) };
        Controls.Add(legal);
        legal.LinkClicked += delegate
        {
            using (Form notices = new Form { Text = "Open-Source-Hinweise", Size = new Size(760, 580), StartPosition = FormStartPosition.CenterParent })
            {
                notices.Controls.Add(new TextBox { Text = Encoding.UTF8.GetString(Resource("LORRORIX.NativeLicense")), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Font = new Font("Consolas", 9) });
                notices.ShowDialog(this);
            }
        };

        stop = ActionButton("Hilfe beenden", 470, Color.White, Color.FromArgb(40, 52, 69));
        stop.Enabled = false;
        once.Click += delegate { StartOnce(); };
        permanent.Click += delegate { InstallPermanent(); };
        stop.Click += delegate { StopOnce(); };
        FormClosing += delegate(object sender, FormClosingEventArgs e)
        {
            // Closing is refused while the elevated install is pending, because Cleanup would
            // delete the agent the installer is still running from.
            if (installing) { e.Cancel = true; return; }
            StopOnce();
            Cleanup();
        };

        if (preview)
        {
            once.Enabled = false;
            permanent.Enabled = false;
            status.Text = "Vorschau · Es wird keine Verbindung hergestellt.";
        }
    }

    void StartOnce()
    {
        try
        {
            // A running one-time session is never started twice.
            if (temporary != null && !temporary.HasExited) return;
            DialogResult confirmed = MessageBox.Show(this,
                "Die einmalige Hilfe erlaubt LORRORIX-Administratoren die Bedienung des Desktops sowie Zugriff auf Terminal und Dateien. Der Zugriff endet, wenn du dieses Programm beendest.\n\nNur mit Zustimmung des Gerätebetreibers starten.",
                "Einmalige Unterstützung erlauben", MessageBoxButtons.OKCancel, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2);
            if (confirmed != DialogResult.OK) return;

            // A session that ended by itself is released and cleared before the next one takes its
            // place, so a failed start leaves no disposed process behind.
            temporary?.Dispose(); temporary = null;
            temporary = new Process
            {
                StartInfo = new ProcessStartInfo(Agent(), "connect") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = work },
                EnableRaisingEvents = true,
            };
            temporary.Exited += delegate
            {
                // Exited fires on a thread-pool thread, so UI updates are marshalled back; the
                // guard skips them once the window is gone or has no handle.
                if (!IsDisposed && IsHandleCreated) BeginInvoke((Action)(() => { status.Text = "Der Support-Client wurde beendet."; once.Enabled = true; permanent.Enabled = true; stop.Enabled = false; }));
            };
            temporary.Start();
            status.Text = "Support-Client gestartet. Dieses Fenster geöffnet lassen.";
            once.Enabled = false;
            permanent.Enabled = false;
            stop.Enabled = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Support konnte nicht starten", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    void StopOnce()
    {
        if (temporary != null)
        {
            // Kill can throw if the process exits between the check and the call; the error is
            // ignored so Dispose and the button reset still run.
            try { if (!temporary.HasExited) { temporary.Kill(); temporary.WaitForExit(5000); } } catch { }
            temporary.Dispose(); temporary = null;
        }
        // StopOnce also runs from FormClosing; the null check keeps it from touching controls that
        // were never created.
        if (status != null)
        {
            status.Text = "Einmalige Hilfe beendet.";
            once.Enabled = true; permanent.Enabled = true; stop.Enabled = false;
        }
    }

    async void InstallPermanent()
    {
        try
        {
            // An existing service of this name is left untouched rather than reinstalled.
            if (Installed())
            {
                MessageBox.Show(this, "Ein LORRORIX-Dienst ist bereits vorhanden. Er wird nicht überschrieben. Bitte den bestehenden Zugang in der LORRORIX-Konsole prüfen.", "Dauerhafter Zugriff", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "LORRORIX Remote Management");
            // A non-empty install folder also stops the install, so no foreign files are mixed
            // with or overwritten by the agent.
            if (Directory.Exists(folder) && Directory.GetFileSystemEntries(folder).Length > 0)
                throw new InvalidOperationException("Der vorgesehene LORRORIX-Ordner ist bereits belegt. Keine Änderung. Bitte LORRORIX kontaktieren.");

            DialogResult confirmed = MessageBox.Show(this,
                "Dauerhafter Zugriff erlaubt LORRORIX-Administratoren Desktopbedienung, Terminal und Dateien – auch bei geschlossenem Fenster und nach einem Neustart.\n\nDer eigene LORRORIX-Dienst startet automatisch mit Windows. Andere Fernwartungsprogramme werden nicht verändert.\n\nStimmt der Gerätebetreiber diesem dauerhaften Zugriff zu?",
                "Dauerhaften Fernzugriff erlauben", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (confirmed != DialogResult.Yes) return;

            // installing stays true until the finally block, which blocks closing the window for
            // the whole elevated run.
            installing = true; once.Enabled = false; permanent.Enabled = false;
            status.Text = "Warte auf Administratorfreigabe und Installation …";
            // The service name comes from the same constant that Installed and the
            // ServiceController below look up, so the later checks find what this install created.
            string arguments = "-fullinstall --meshServiceName=\"" + ServiceName + "\" --displayName=\"LORRORIX Remote Support\" --installPath=\"" + folder + "\"";
            var start = new ProcessStartInfo(Agent(), arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = work,
            };
            using (var process = Process.Start(start))
            {
                // Waiting runs off the UI thread so the window stays responsive; the 90-second
                // limit turns a hung installer into an error without retrying.
                await Task.Run(delegate
                {
                    if (!process.WaitForExit(90000))
                        throw new System.TimeoutException("Die Installation läuft länger als erwartet. Kein erneuter Versuch gestartet. Bitte LORRORIX kontaktieren.");
                    if (process.ExitCode != 0) throw new InvalidOperationException("Installation nicht abgeschlossen. Ergebniscode: " + process.ExitCode);
                });
            }
            // A zero exit code alone is not taken as success; the service must exist and report
            // Running.
            if (!Installed()) throw new InvalidOperationException("Der LORRORIX-Dienst wurde noch nicht bestätigt. Bitte im Portal prüfen.");
            using (ServiceController controller = new ServiceController(ServiceName))
            {
                // Refresh reads the current status from the service manager instead of the value
                // cached when the controller was built.
                controller.Refresh();
                // A service that is still starting gets up to 30 seconds to report Running.
                if (controller.Status == ServiceControllerStatus.StartPending)
                    await Task.Run(delegate { try { controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30)); } catch (System.ServiceProcess.TimeoutException) { } });
                if (controller.Status != ServiceControllerStatus.Running)
                    throw new InvalidOperationException("Der LORRORIX-Dienst wurde installiert, läuft aber noch nicht. Bitte LORRORIX kontaktieren.");
            }
            status.Text = "LORRORIX-Dienst installiert und gestartet. Verbindung im Portal prüfen.";
            MessageBox.Show(this,
                "Der dauerhafte LORRORIX-Agent wurde eingerichtet und läuft. Der Rechner soll jetzt in der Gruppe Externe Kunden erscheinen. Dieses Fenster darf geschlossen werden.\n\nEntfernen: Windows-Einstellungen > Apps > LORRORIX Remote Support, sofern eingetragen; andernfalls über LORRORIX betreuen lassen.",
                "Lokale Einrichtung abgeschlossen", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // Native error 1223 is reported when the user cancels the UAC prompt, shown here as an
            // information message rather than a failure.
            MessageBox.Show(this, ex.NativeErrorCode == 1223 ? "Administratorfreigabe abgebrochen. Keine erneute Installation gestartet." : ex.Message, "LORRORIX Remote Support", MessageBoxButtons.OK, MessageBoxIcon.Information);
            status.Text = "Einrichtung nicht abgeschlossen.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Einrichtung prüfen", MessageBoxButtons.OK, MessageBoxIcon.Error);
            status.Text = "Einrichtung muss geprüft werden.";
        }
        finally { installing = false; once.Enabled = true; permanent.Enabled = true; }
    }

    void Cleanup()
    {
        if (work == null) return;
        // Only these known agent files are removed; Directory.Delete without recursion then fails
        // quietly if anything else is left, so unknown files are never deleted.
        string[] names = { "LORRORIXRemote.exe", "LORRORIXRemote.msh", "LORRORIXRemote.db", "LORRORIXRemote.db.db", "LORRORIXRemote.log" };
        // Each delete is tried on its own so one locked or missing file does not stop the rest.
        foreach (string name in names) { try { File.Delete(Path.Combine(work, name)); } catch { } }
        try { Directory.Delete(work, false); } catch { }
    }

    [STAThread]
    static void Main(string[] args)
    {
        try
        {
            // The self-test checks the embedded agent hash and the logo, writes a report to the
            // given path and exits without showing a window, starting a service or touching the
            // network.
            if (args.Length == 2 && args[0] == "--selftest")
            {
                VerifiedAgent();
                using (MemoryStream stream = new MemoryStream(Resource("LORRORIX.Logo")))
                using (Image logo = Image.FromStream(stream))
                    if (logo.Width < 30) throw new Exception("Logo fehlt");
                File.WriteAllText(args[1], "Embedded native agent hash and LORRORIX logo verified. No service or network action performed.");
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // In preview mode the form shows but both access buttons stay disabled, so no
            // connection can start.
            Application.Run(new SupportLauncher(args.Length == 1 && args[0] == "--preview"));
        }
        catch (Exception ex)
        {
            // Any startup failure, including a failed self-test, is shown in a message box instead
            // of ending with an unhandled exception.
            MessageBox.Show(ex.Message, "LORRORIX Quick Support", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
