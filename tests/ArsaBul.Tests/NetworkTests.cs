/*
 * Runs a Python script from the stubs folder as a local HTTP server for the whole test class,
 * points the ARSABUL_SOURCES environment variable at it, and calls Network.Get and
 * Network.Municipal against it. Parallel test runs are disabled for the assembly: the variable is
 * process-wide, one test rewrites it, and the browser tests share a fixed port. Sources picks a
 * free port, starts the script, waits until the port accepts connections, and kills the script on
 * Dispose. Until is the polling helper that both test classes share.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ArsaBul.Tests
{
    /// <summary>Runs stubs/sources.py on a free port and points the connection helper at it.</summary>
    public sealed class Sources : IDisposable
    {
        /// <summary>
        /// Fixed at construction; its port number is read back both to start the script and to
        /// probe readiness.
        /// </summary>
        public readonly string Address = "http://127.0.0.1:" + FreePort();
        private readonly Process process;

        public Sources()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder);
            process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(folder, "stubs", "sources.py") + "\" " + new Uri(Address).Port) { UseShellExecute = false });
            Environment.SetEnvironmentVariable("ARSABUL_SOURCES", Address);
            // Ready once a TCP connection succeeds; a SocketException means the script is not
            // listening yet.
            Until(() => { try { new TcpClient("127.0.0.1", new Uri(Address).Port).Close(); return true; } catch (SocketException) { return false; } });
        }

        public static int FreePort()
        {
            // Port 0 lets the system assign an unused port; the listener is stopped so the script
            // can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void Until(Func<bool> done)
        {
            // The condition is checked before any sleep, so it can pass at once; after 300 sleeps
            // of 100 ms, about 30 seconds, the 301st failed check throws.
            for (int i = 0; !done(); i++)
            {
                if (i == 300) throw new TimeoutException();
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            process.Kill();
        }
    }

    public class NetworkTests : IClassFixture<Sources>
    {
        public const string ParcelUrl = "https://cbsapi.tkgm.gov.tr/megsiswebapi.v3/api/parsel/";
        private readonly Sources sources;

        public NetworkTests(Sources sources)
        {
            this.sources = sources;
        }

        private static Dictionary<string, object> Json(byte[] data)
        {
            return Parcel.Obj(Parcel.Parse(Encoding.UTF8.GetString(data)));
        }

        [Fact]
        public void RequestRefusesWhatItsHostRuleRefuses()
        {
            foreach (string url in new[] { "http://cbsapi.tkgm.gov.tr/megsiswebapi.v3/", "https://example.com/" })
                Assert.Equal("Desteklenmeyen veri kaynağı.", Assert.Throws<Exception>(() => Network.Get(url, CancellationToken.None)).Message);
        }

        [Fact]
        public void PointInsideAParcelReturnsItsFeature()
        {
            var properties = Parcel.Obj(Json(Network.Get(ParcelUrl + "40.983885/37.876375/", CancellationToken.None))["properties"]);
            Assert.Equal("Altınordu", properties["ilceAd"]);
            Assert.Equal("1203/7", properties["adaNo"] + "/" + properties["parselNo"]);
        }

        [Fact]
        public void PointInNoParcelIsNotFound()
        {
            var error = Assert.Throws<ServiceException>(() => Network.Get(ParcelUrl + "40.5/37.5/", CancellationToken.None));
            Assert.Equal(404, error.Status);
            Assert.Equal("Kayıt bulunamadı. Sorgu bilgilerini kontrol edin. (HTTP 404)", error.Message);
        }

        [Fact]
        public void MunicipalReturnsTheParcelsZoning()
        {
            var parcel = new Dictionary<string, object> { { "ilceAd", "Altınordu" }, { "adaNo", "1203" }, { "parselNo", "7" } };
            Assert.Equal("0,30", Json(Network.Municipal("https://ekent.altinordu.bel.tr/", parcel, CancellationToken.None))["TAKS"]);
        }

        [Fact]
        public void SourceThatDoesNotAnswerGivesStatusZeroWithTheHelpersDetail()
        {
            // A port that was just freed has no listener, so the connection is refused.
            Environment.SetEnvironmentVariable("ARSABUL_SOURCES", "http://127.0.0.1:" + Sources.FreePort());
            try
            {
                var error = Assert.Throws<ServiceException>(() => Network.Get(ParcelUrl + "40.983885/37.876375/", CancellationToken.None));
                Assert.Equal(0, error.Status);
                string[] lines = error.Message.Split(new[] { "\r\n" }, StringSplitOptions.None);
                Assert.Equal("Bağlantı kurulamadı. İnternet, güvenlik duvarı veya ağ ayarlarını kontrol edin.", lines[0]);
                Assert.Contains("refused", lines[1]);
            }
            finally
            {
                // Restored so later tests in the class reach the running script again.
                Environment.SetEnvironmentVariable("ARSABUL_SOURCES", sources.Address);
            }
        }
    }
}
