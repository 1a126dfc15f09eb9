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
        [Fact]
        public void ServerTestServesTheInterfaceAndAnswersUntilTheProgramEnds()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string urlFile = Path.Combine(folder, "TestSonuclari", "browser-url.txt");
            File.Delete(urlFile);
            var program = Process.Start(new ProcessStartInfo(Path.Combine(folder, "ArsaBulAtlas.exe"), "--server-test") { UseShellExecute = false });
            try
            {
                Sources.Until(() => File.Exists(urlFile));
                string url = File.ReadAllText(urlFile);
                var client = new WebClient { Encoding = Encoding.UTF8 };
                Assert.Contains("coordinate-form", client.DownloadString(url));
                string reply = client.UploadString(new Uri(new Uri(url), "/api"),
                    "{\"action\":\"http\",\"group\":\"parcel\",\"args\":{\"url\":\"" + NetworkTests.ParcelUrl + "40.983885/37.876375/\"}}");
                var value = Parcel.Obj(Parcel.Obj(Parcel.Parse(reply))["value"]);
                var feature = Parcel.Obj(Parcel.Parse(Encoding.UTF8.GetString(Convert.FromBase64String((string)value["data"]))));
                Assert.Equal("7", Parcel.Obj(feature["properties"])["parselNo"]);
                program.Kill();
                Sources.Until(() => { try { client.DownloadString(url); return false; } catch (WebException) { return true; } });
            }
            finally
            {
                if (!program.HasExited) program.Kill();
            }
        }
    }
}
