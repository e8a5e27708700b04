/*
 * Drives the exported web calls against a local Python HTTP stub: one shared fixture builds a
 * throwaway folder tree, serves a history file and a font file, and makes the first download call,
 * and each test then waits on files and log lines that appear later.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GalleMex;
using Xunit;

// Starts stubs/server.py over a folder of its own and, as the terminal does, makes the DLL's first
// call: the history download into a data folder, which also installs the font through the stub proxy.
// The history is filed under a culture that writes decimals with a comma.
public class WebStub : IDisposable
{
    public readonly string Root, Www, Data, Log, FirstAnswer;
    /// <summary>
    /// DeadUrl names a port that was free a moment ago and is left closed, so requests to it fail.
    /// </summary>
    public readonly string Url, DeadUrl = "http://127.0.0.1:" + FreePort() + "/";
    readonly Process server;

    public WebStub()
    {
        Root = Path.Combine(Path.GetTempPath(), "GalleMex-" + Guid.NewGuid().ToString("N"));
        Www = Directory.CreateDirectory(Path.Combine(Root, "www")).FullName;
        // The trailing slash matters because tests append file names straight onto it, and the
        // same string follows the '*' of the history URL.
        Data = Directory.CreateDirectory(Path.Combine(Root, "MQL4", "Files", "DATA")).FullName + "/";
        Log = Path.Combine(Root, "MQL4", "Files", "LOG", "log.csv");
        File.WriteAllText(Path.Combine(Www, "FontsFree-Net-Segoe-UI-Bold.ttf"), "");
        File.WriteAllText(Path.Combine(Www, "history"),
            "2026.12.01 10:00@{\"symbols\":[{\"name\":\"EURUSD\",\"shortPercentage\":40,\"longPercentage\":60,\"shortVolume\":10.5,\"longVolume\":31.5,\"shortPositions\":200,\"longPositions\":300}," +
            "{\"name\":\"EUR/GBP\",\"shortPercentage\":50,\"longPercentage\":50,\"shortVolume\":1,\"longVolume\":1,\"shortPositions\":1,\"longPositions\":1}]}!" +
            "2026.12.01 11:00@{\"symbols\":[{\"name\":\"EURUSD\",\"shortPercentage\":45,\"longPercentage\":55,\"shortVolume\":0,\"longVolume\":20,\"shortPositions\":210,\"longPositions\":290}]}!");

        int port = FreePort();
        Url = "http://127.0.0.1:" + port + "/";
        var repo = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "stubs", "server.py"))) repo = Path.GetDirectoryName(repo.TrimEnd('/'));
        server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(repo, "stubs", "server.py") + "\" " + port + " \"" + Www + "\"") { UseShellExecute = false });
        WaitFor(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; } });
        WebRequest.DefaultWebProxy = new WebProxy(Url, true);

        // New threads default to a culture with decimal commas; the lots file still expects 10.5,
        // so output written later must not follow that culture.
        CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
        // The text after '*' names the folder the history is filed into; its files may appear only
        // after the call returns, hence the waits.
        FirstAnswer = NORLANIA.WebClientHttpGetResponse(Url + "history*" + Data);
    }

    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static void WaitFor(Func<bool> done)
    {
        // Checks every 50 ms and fails the test once 20 seconds pass without the condition
        // holding.
        for (var end = DateTime.Now.AddSeconds(20); !done(); Thread.Sleep(50))
            Assert.True(DateTime.Now < end, "timed out");
    }

    public string LogText() { try { return File.ReadAllText(Log); } catch (IOException) { return ""; } }

    public void Dispose() { CultureInfo.DefaultThreadCurrentCulture = null; server.Kill(); Directory.Delete(Root, true); }
}

/// <summary>
/// xUnit builds one WebStub for the whole class, so the download and font install happen once and
/// each test waits for their results.
/// </summary>
public class WebJobsTests : IClassFixture<WebStub>
{
    readonly WebStub stub;
    public WebJobsTests(WebStub stub) { this.stub = stub; }

    string[] Lines(string file) { return File.ReadAllLines(stub.Data + file); }

    [Fact]
    public void HistoryIsFiledPerSymbol()
    {
        Assert.Equal("DOWNLOADING HISTORY FROM SERVER : " + stub.Url + "history TO FILE : " + stub.Data + " ", stub.FirstAnswer);
        WebStub.WaitFor(() => stub.LogText().Contains("Download Complete"));

        Assert.Equal(File.ReadAllText(Path.Combine(stub.Www, "history")), File.ReadAllText(stub.Data + "first_response.csv"));
        Assert.Equal(new[] { "2026.12.01 10:00,200,300#", "2026.12.01 11:00,210,290#" }, Lines("EURUSD_POSITIONS.csv"));
        Assert.Equal(new[] { "2026.12.01 10:00,40,60#", "2026.12.01 11:00,45,55#" }, Lines("EURUSD_POSITIONSPERC.csv"));
        Assert.Equal(new[] { "2026.12.01 10:00,10.5,31.5#", "2026.12.01 11:00,0,20#" }, Lines("EURUSD_LOTS.csv"));
        // Lot percentages are derived: 10.5 and 31.5 total 42, giving 25 and 75; 0 and 20 give 0
        // and 100.
        Assert.Equal(new[] { "2026.12.01 10:00,25,75#", "2026.12.01 11:00,0,100#" }, Lines("EURUSD_LOTSPERC.csv"));
        Assert.Contains("Skipping invalid symbol name : EUR/GBP", stub.LogText());
    }

    [Fact]
    public void FirstCallInstallsTheFont()
    {
        WebStub.WaitFor(() => stub.LogText().Contains("Font Installed : "));
        Assert.DoesNotContain("Font Install Failed", stub.LogText());
    }

    [Fact]
    public void FailedHistoryRequestSignalsRetry()
    {
        // The first call's work logs before the call below takes the log to another folder.
        WebStub.WaitFor(() => stub.LogText().Contains("Download Complete") && stub.LogText().Contains("Font Installed"));
        var folder = stub.Data + "new/";
        // A history request to the dead port writes failed into web_status.csv of the folder named
        // after '*'.
        NORLANIA.WebClientHttpGetResponse(stub.DeadUrl + "history*" + folder);
        var status = folder + "web_status.csv";
        WebStub.WaitFor(() => File.Exists(status) && File.ReadAllText(status) == "failed");
    }

    [Fact]
    public void PostAnswersWithTheServersReply()
    {
        // Text after '!' is posted as the body and the server's reply comes back; without '!', or
        // with nothing before it, a fixed message is returned.
        Assert.Equal("symbol=EURUSD&lots=0.1", NORLANIA.WebClientHttpGetResponse(stub.Url + "orders!symbol=EURUSD&lots=0.1"));
        Assert.Equal("INCOMPLETE URL PARAMETERS", NORLANIA.WebClientHttpGetResponse(stub.Url + "orders"));
        Assert.Equal("URL is EMPTY", NORLANIA.WebClientHttpGetResponse("!body"));
        string expected = null;
        // The expected text comes from the same failing upload through WebClient, so the test
        // holds whatever wording the runtime uses.
        try { new WebClient().UploadString(stub.DeadUrl, "body"); } catch (WebException ex) { expected = ex.Message; }
        Assert.Equal(expected, NORLANIA.WebClientHttpGetResponse(stub.DeadUrl + "!body"));
    }

    [Fact]
    public void FileDownloadLandsAtPath()
    {
        var path = stub.Data + "downloaded.csv";
        NORLANIA.getDataFromServer(stub.Url + "history", path);
        WebStub.WaitFor(() => File.Exists(path) && File.ReadAllText(path) == File.ReadAllText(Path.Combine(stub.Www, "history")));
    }
}
