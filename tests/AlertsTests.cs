using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using CCU_UIMgr;
using MediaCenter.AddIn;
using Microsoft.MediaCenter.AddIn;
using Xunit;

// Run under MONO_EVENTLOG_TYPE=local:DIR with a new DIR, as the README's test command does.
public class AlertsTests : IDisposable
{
    const string TAG = "<?!EFSecurityTag!?>";
    readonly TextWriter m_Out = Console.Out;
    readonly TextReader m_In = Console.In;
    readonly StringWriter m_Printed = new StringWriter();
    readonly AddInHost m_Host = new AddInHost();
    readonly Alerts m_Alerts = new Alerts();

    public AlertsTests()
    {
        // Output is captured before Initialize and Launch. The tests that assert an empty Printed
        // therefore require both to print nothing.
        Console.SetOut(m_Printed);
        ((IAddInModule)m_Alerts).Initialize(null, null);
        // Launch runs on its own background thread, so a blocking Launch cannot hang the test or
        // keep the process alive. Tests send alerts only once Handle is non-zero.
        new Thread(() => ((IAddInEntryPoint)m_Alerts).Launch(m_Host)) { IsBackground = true }.Start();
        Assert.True(WaitFor(() => m_Alerts.Handle != IntPtr.Zero));
    }

    public void Dispose()
    {
        Console.SetOut(m_Out);
        // Send and Answers replace Console.In, so it is restored along with Console.Out.
        Console.SetIn(m_In);
    }

    /// <summary>
    /// Polls every 20 ms for up to 10 seconds. On timeout it returns false rather than throwing, so
    /// callers must assert on the result.
    /// </summary>
    static bool WaitFor(Func<bool> condition)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed > TimeSpan.FromSeconds(10))
            {
                return false;
            }
            Thread.Sleep(20);
        }
        return true;
    }

    string Printed { get { return m_Printed.ToString(); } }

    bool Logged(Func<string, bool> match)
    {
        return new EventLog("IntelDH").Entries.Cast<EventLogEntry>().Any(e => match(e.Message));
    }

    void Send(string alert, string answer = "")
    {
        // The answer must be in place before sending, because the dialog reads it from Console.In.
        Console.SetIn(new StringReader(answer));
        AlertSender.Send(m_Alerts.Handle, alert);
    }

    [Fact]
    public void AlertAnsweredWithFirstButtonNavigatesToItsUrl()
    {
        Send(TAG + "|0|http://example.com/1|Title|Text|Open|Close", "1\n");
        // Printed is the failure message, so a timeout shows what was actually printed.
        Assert.True(WaitFor(() => Printed.Contains("NavigateToPage ExtensibilityURL http://example.com/1")), Printed);
        Assert.Contains("Dialog: Title", Printed);
        Assert.DoesNotContain("IsPopUp", Printed);
    }

    // Answers a dialog only when the test gives the line, so that a first dialog is still open when the next alert comes.
    class Answers : TextReader
    {
        public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();

        public override string ReadLine()
        {
            return Lines.Take();
        }
    }

    [Fact]
    public void AlertWhileAnotherDialogIsOpenKeepsBothAlertsApart()
    {
        Answers answers = new Answers();
        Console.SetIn(answers);
        AlertSender.Send(m_Alerts.Handle, TAG + "|0|http://example.com/first|First|Text|Open|Close");
        Assert.True(WaitFor(() => Printed.Contains("Dialog: First")), Printed);
        AlertSender.Send(m_Alerts.Handle, TAG + "|0|http://example.com/second|Second|Text|Open|Close");
        Assert.True(WaitFor(() => Printed.Contains("Dialog: Second")), Printed);
        // Either dialog may take this first answer, so only the NavigateToPage count is awaited
        // and the URLs are checked without order.
        answers.Lines.Add("1");
        Assert.True(WaitFor(() => Printed.Contains("NavigateToPage")), Printed);
        answers.Lines.Add("1");
        Assert.True(WaitFor(() => Printed.Split('\n').Count(l => l.StartsWith("NavigateToPage")) == 2), Printed);
        Assert.Contains("NavigateToPage ExtensibilityURL http://example.com/first", Printed);
        Assert.Contains("NavigateToPage ExtensibilityURL http://example.com/second", Printed);
    }

    [Fact]
    public void AlertAnsweredWithSecondButtonSwitchesThePopUpOff()
    {
        Send(TAG + "|0|http://example.com/2|Title|Text|Open|Close", "2\n");
        Assert.True(WaitFor(() => Printed.Contains("IsPopUp = 0")), Printed);
        Assert.Contains("Dialog: Title", Printed);
        Assert.DoesNotContain("NavigateToPage", Printed);
    }

    [Fact]
    public void OtherTypeNavigatesWithoutDialog()
    {
        Send(TAG + "|1|http://example.com/3|Title|Text|Open|Close");
        Assert.True(WaitFor(() => Printed.Contains("NavigateToPage ExtensibilityURL http://example.com/3")), Printed);
        Assert.DoesNotContain("Dialog", Printed);
    }

    [Fact]
    public void WrongSecurityTagIsLoggedAndDropped()
    {
        Send("<?!NotTheTag!?>|1|http://example.com/4|Title|Text|Open|Close");
        Assert.True(WaitFor(() => Logged(m => m == "Not a Valid Add-in")));
        Assert.Equal("", Printed);
    }

    [Fact]
    public void FullScreenMediaSwitchesThePopUpOffWithoutDialog()
    {
        // The full-screen experience must be set before the alert arrives.
        m_Host.CurrentExperience = new MediaExperience { IsFullScreen = true };
        Send(TAG + "|0|http://example.com/5|Title|Text|Open|Close", "1\n");
        Assert.True(WaitFor(() => Printed.Contains("IsPopUp = 0")), Printed);
        Assert.DoesNotContain("Dialog", Printed);
        Assert.DoesNotContain("NavigateToPage", Printed);
    }

    [Fact]
    public void AlertWithTooFewFieldsLogsTheErrorAndShowsNothing()
    {
        Send(TAG + "|0|http://example.com/6", "1\n");
        // Three fields are too few, and the indexing error's own message is what gets logged.
        Assert.True(WaitFor(() => Logged(m => m.Contains("outside the bounds of the array"))));
        Assert.Equal("", Printed);
    }

    [Fact]
    public void UninitializeResetsFlashDetected()
    {
        ((IAddInModule)m_Alerts).Uninitialize();
        Assert.Contains("FlashDetected = 0", Printed);
    }

    [Fact]
    public void DisposeReleasesTheWindow()
    {
        m_Alerts.Dispose();
        Assert.Equal(IntPtr.Zero, m_Alerts.Handle);
    }
}
