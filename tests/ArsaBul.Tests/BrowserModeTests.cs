/*
 * Launches the built ArsaBulAtlas.exe as a child process and checks its two browser modes from
 * outside. With --server-test the program writes its interface URL to a file. The test reads that
 * URL, fetches the interface, and posts an /api request whose reply carries a parcel feature as
 * base64. With --browser the test records which URL reaches a script named xdg-open placed first
 * on PATH. Each test ends through Stop, which kills the program and polls port 49171 until it
 * stops answering.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using Xunit;

namespace ArsaBul.Tests
{
    public class BrowserModeTests : IClassFixture<Sources>
    {
        /// <summary>Ends the program and waits until its server has ended too; times out when it outlives the program.</summary>
        private static void Stop(Process program)
        {
            if (!program.HasExited) program.Kill();
            // Any WebException, whether the connection is refused or an HTTP error status comes
            // back, counts as ended; only a successful download keeps the poll going.
            Sources.Until(() => { try { new WebClient().DownloadString("http://127.0.0.1:49171/index.html"); return false; } catch (WebException) { return true; } });
        }

        [Fact]
        public void ServerTestServesTheInterfaceAndAnswersUntilTheProgramEnds()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string urlFile = Path.Combine(folder, "TestSonuclari", "browser-url.txt");
            // Removed first so a URL file left by an earlier run cannot satisfy the wait before
            // this program writes its own.
            File.Delete(urlFile);
            var program = Process.Start(new ProcessStartInfo(Path.Combine(folder, "ArsaBulAtlas.exe"), "--server-test") { UseShellExecute = false });
            try
            {
                Sources.Until(() => File.Exists(urlFile));
                string url = File.ReadAllText(urlFile);
                var client = new WebClient { Encoding = Encoding.UTF8 };
                Assert.Contains("coordinate-form", client.DownloadString(url));
                // The /api path is resolved against the served URL, keeping its host and port; the
                // fixture's ARSABUL_SOURCES setting reaches the program because the child process
                // inherits the test process environment.
                string reply = client.UploadString(new Uri(new Uri(url), "/api"),
                    "{\"action\":\"http\",\"group\":\"parcel\",\"args\":{\"url\":\"" + NetworkTests.ParcelUrl + "40.983885/37.876375/\"}}");
                // The reply's value holds the fetched body in data as base64; decoding it as UTF-8
                // gives the parcel feature JSON.
                var value = Parcel.Obj(Parcel.Obj(Parcel.Parse(reply))["value"]);
                var feature = Parcel.Obj(Parcel.Parse(Encoding.UTF8.GetString(Convert.FromBase64String((string)value["data"]))));
                Assert.Equal("7", Parcel.Obj(feature["properties"])["parselNo"]);
            }
            finally
            {
                Stop(program);
            }
        }

        [Fact]
        public void BrowserFlagOpensTheServersUrlThroughXdgOpen()
        {
            // A stand-in xdg-open on PATH records the URL that the window hands to the system browser.
            string bin = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "arsabul-" + Guid.NewGuid())).FullName;
            string opened = Path.Combine(bin, "opened.txt");
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" > \"" + opened + "\"\n");
            // Waited on so the script is executable before the program can call it.
            Process.Start("chmod", "+x \"" + Path.Combine(bin, "xdg-open") + "\"").WaitForExit();
            var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ArsaBulAtlas.exe"), "--browser") { UseShellExecute = false };
            info.EnvironmentVariables["PATH"] = bin + ":" + Environment.GetEnvironmentVariable("PATH");
            var program = Process.Start(info);
            try
            {
                // The length check avoids reading the file in the moment between the redirect
                // creating it and echo writing the URL.
                Sources.Until(() => File.Exists(opened) && File.ReadAllText(opened).Length > 0);
                // Trim drops the newline that echo appends.
                Assert.Equal("http://127.0.0.1:49171/index.html", File.ReadAllText(opened).Trim());
            }
            finally
            {
                Stop(program);
            }
        }
    }
}
