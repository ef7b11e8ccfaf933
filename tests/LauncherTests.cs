using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LauncherTests
{
    /// <summary>
    /// One set of flags serves the non-public constructor, instance fields and static methods
    /// alike.
    /// </summary>
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    static readonly Type Launcher = Assembly.Load("SupportLauncher").GetType("SupportLauncher");

    static Form Open(bool preview)
    {
        var form = (Form)Activator.CreateInstance(Launcher, Private, null, new object[] { preview }, null);
        // Shown so the window exists and Close goes through the form's closing handling.
        form.Show();
        return form;
    }

    static T Get<T>(Form form, string field) => (T)Launcher.GetField(field, Private).GetValue(form);
    static void Set(Form form, string field, object value) => Launcher.GetField(field, Private).SetValue(form, value);
    static object Call(Form form, string method, params object[] args) => Launcher.GetMethod(method, Private).Invoke(form, args);
    static Button Button(Form form, string field) => Get<Button>(form, field);

    /// <summary>
    /// Only one answering timer lives at a time; a new Answer disposes the old one, so unused
    /// results from an earlier call cannot answer later dialogs.
    /// </summary>
    static Timer answering;

    // Answers each modal box or dialog in turn with the next result; records its caption and the text of its text boxes.
    static List<string> Answer(params DialogResult[] results)
    {
        var seen = new List<string>();
        var queue = new Queue<DialogResult>(results);
        // Ticks run on the UI thread, and the message loop keeps pumping while a modal box is
        // open, so answers arrive while PerformClick is still blocked inside it.
        var timer = new Timer { Interval = 100 };
        answering?.Dispose();
        answering = timer;
        timer.Tick += delegate
        {
            // A form whose DialogResult is already set is closing but may still be listed, so it
            // is skipped and never answered twice.
            Form modal = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.DialogResult == DialogResult.None);
            if (modal == null) return;
            seen.Add(modal.Text + string.Concat(modal.Controls.OfType<TextBox>().Select(t => "|" + t.Text)));
            modal.DialogResult = queue.Dequeue();
            // After the last result no further dialog is answered, and an unexpected one stays
            // open.
            if (queue.Count == 0) timer.Dispose();
        };
        timer.Start();
        return seen;
    }

    // What Agent() writes once the integrity check has passed: the embedded agent in a fresh folder.
    static string BehindCheck(Form form)
    {
        string work = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        // A file already in work lets StartOnce run it without Agent()'s integrity check, which
        // the embedded agent fails in these tests.
        File.WriteAllBytes(Path.Combine(work, "LORRORIXRemote.exe"), (byte[])Call(null, "Resource", "LORRORIX.NativeAgent"));
        Set(form, "work", work);
        return work;
    }

    static void StartAgent(Form form)
    {
        Answer(DialogResult.OK);
        Button(form, "once").PerformClick();
        Assert.False(Get<Process>(form, "temporary").HasExited);
    }

    static void AssertAccessOpen(Form form, bool open)
    {
        Assert.Equal(open, Button(form, "once").Enabled);
        Assert.Equal(open, Button(form, "permanent").Enabled);
        Assert.Equal(!open, Button(form, "stop").Enabled);
    }

    [Fact]
    public void WindowOpensWithLogoAndPreviewDisablesAccess()
    {
        using (Form form = Open(false))
        {
            Assert.NotNull(form.Controls[0].Controls.OfType<PictureBox>().Single().Image);
            AssertAccessOpen(form, true);
        }
        using (Form form = Open(true))
        {
            Assert.False(Button(form, "once").Enabled);
            Assert.False(Button(form, "permanent").Enabled);
            Assert.StartsWith("Vorschau", Get<Label>(form, "status").Text);
        }
    }

    [Fact]
    public void OneTimeHelpNeedsConsentAndRefusesTheStandIn()
    {
        using (Form form = Open(false))
        {
            // The second result goes unused because a refused consent opens no further box.
            List<string> seen = Answer(DialogResult.Cancel, DialogResult.OK);
            Button(form, "once").PerformClick();
            Assert.Equal(new[] { "Einmalige Unterstützung erlauben" }, seen);
            Assert.Null(Get<string>(form, "work"));

            seen = Answer(DialogResult.OK, DialogResult.OK);
            Button(form, "once").PerformClick();
            // The first box is the consent, the second the failure.
            Assert.Equal("Support konnte nicht starten", seen[1]);
            Assert.False(File.Exists(Path.Combine(Get<string>(form, "work"), "LORRORIXRemote.exe")));
            Assert.Null(Get<Process>(form, "temporary"));
            form.Close();
        }
    }

    [Fact]
    public void OneTimeHelpStartsTheAgentOnceAndEndingHelpStopsIt()
    {
        using (Form form = Open(false))
        {
            BehindCheck(form);
            StartAgent(form);
            Process agent = Get<Process>(form, "temporary");
            int id = agent.Id;
            Assert.StartsWith("Support-Client gestartet.", Get<Label>(form, "status").Text);
            AssertAccessOpen(form, false);

            // A second start while the agent runs shows no box and keeps the same process.
            List<string> seen = Answer(DialogResult.Cancel);
            Call(form, "StartOnce");
            Assert.Empty(seen);
            Assert.Same(agent, Get<Process>(form, "temporary"));

            Button(form, "stop").PerformClick();
            Assert.Null(Get<Process>(form, "temporary"));
            // Throws ArgumentException when no process with that id runs, which shows the agent
            // was ended.
            Assert.Throws<ArgumentException>(() => Process.GetProcessById(id));
            AssertAccessOpen(form, true);
            form.Close();
        }
    }

    [Fact]
    public void WindowTellsWhenTheAgentEndsByItself()
    {
        using (Form form = Open(false))
        {
            BehindCheck(form);
            StartAgent(form);
            Get<Process>(form, "temporary").Kill();
            Label status = Get<Label>(form, "status");
            // Exited is noticed through the message loop, so it is pumped here for up to 10 s.
            for (var clock = Stopwatch.StartNew(); status.Text != "Der Support-Client wurde beendet." && clock.ElapsedMilliseconds < 10000; )
                Application.DoEvents();
            Assert.Equal("Der Support-Client wurde beendet.", status.Text);
            AssertAccessOpen(form, true);
            form.Close();
        }
    }

    [Fact]
    public void PermanentAccessEndsInItsErrorPathWithoutServiceManager()
    {
        using (Form form = Open(false))
        {
            List<string> seen = Answer(DialogResult.OK);
            Button(form, "permanent").PerformClick();
            Assert.Equal(new[] { "Einrichtung prüfen" }, seen);
            Assert.Equal("Einrichtung muss geprüft werden.", Get<Label>(form, "status").Text);
            AssertAccessOpen(form, true);
            Assert.False(Get<bool>(form, "installing"));
        }
    }

    [Fact]
    public void SelfTestRefusesTheStandInAndWritesNoReport()
    {
        string report = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
        List<string> seen = Answer(DialogResult.OK);
        Call(null, "Main", (object)new[] { "--selftest", report });
        Assert.Equal(new[] { "LORRORIX Quick Support" }, seen);
        Assert.False(File.Exists(report));

        var refused = Assert.Throws<TargetInvocationException>(() => Call(null, "VerifiedAgent"));
        Assert.Equal("Die Integritätsprüfung des Supportprogramms ist fehlgeschlagen.", refused.InnerException.Message);
        // SHA-256 of "abc", in uppercase hex without separators.
        Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", Call(null, "Hash", Encoding.ASCII.GetBytes("abc")));
    }

    [Fact]
    public void NoticesLinkShowsTheEmbeddedNotices()
    {
        using (Form form = Open(false))
        {
            LinkLabel link = form.Controls.OfType<LinkLabel>().Single();
            List<string> seen = Answer(DialogResult.OK);
            // Raises LinkClicked as a real click would.
            typeof(LinkLabel).GetMethod("OnLinkClicked", Private).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
            Assert.Equal(new[] { "Open-Source-Hinweise|" + Encoding.UTF8.GetString((byte[])Call(null, "Resource", "LORRORIX.NativeLicense")) }, seen);
        }
    }

    [Fact]
    public void ClosingWaitsForTheInstallAndRemovesOnlyTheAgentsFiles()
    {
        using (Form form = Open(false))
        {
            string work = BehindCheck(form);
            // While an install runs, closing is refused and the agent file stays.
            Set(form, "installing", true);
            form.Close();
            Assert.False(form.IsDisposed);
            Assert.True(File.Exists(Path.Combine(work, "LORRORIXRemote.exe")));

            Set(form, "installing", false);
            // The agent's log is removed together with the executable, so the emptied folder goes
            // as well.
            File.WriteAllText(Path.Combine(work, "LORRORIXRemote.log"), "");
            form.Close();
            Assert.False(Directory.Exists(work));
        }
        using (Form form = Open(false))
        {
            string work = BehindCheck(form);
            // A file the agent did not write keeps the folder, which the test deletes itself.
            File.WriteAllText(Path.Combine(work, "notes.txt"), "");
            form.Close();
            Assert.False(File.Exists(Path.Combine(work, "LORRORIXRemote.exe")));
            Assert.True(File.Exists(Path.Combine(work, "notes.txt")));
            Directory.Delete(work, true);
        }
    }
}
