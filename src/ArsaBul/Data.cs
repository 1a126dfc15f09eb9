/*
 * Fetches remote data through an external Python helper instead of in-process HTTP. Request and
 * Municipal build a request object, and Invoke writes it as JSON to the helper's standard input,
 * waits for it to exit, and turns its JSON reply into raw response bytes or a ServiceException.
 * Request first limits targets to HTTPS on a fixed set of hosts or any host ending in .bel.tr.
 * Each call blocks for up to 65 seconds, and cancelling the token kills the helper process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ArsaBul
{
    public static class Parcel
    {
        /// <summary>
        /// A JSON object comes back as a Dictionary&lt;string, object&gt; and a JSON array as an
        /// object array; text longer than 32,000,000 characters makes the serializer throw.
        /// </summary>
        public static object Parse(string text)
        {
            JavaScriptSerializer reader = new JavaScriptSerializer();
            reader.MaxJsonLength = 32000000;
            return reader.DeserializeObject(text);
        }

        /// <summary>
        /// Throws InvalidCastException when the parsed value is not a JSON object, such as an array
        /// or a string.
        /// </summary>
        public static Dictionary<string, object> Obj(object value)
        {
            return (Dictionary<string, object>)value;
        }
    }

    public class ServiceException : Exception
    {
        /// <summary>
        /// 0 marks failures that have no HTTP status: a timeout, a helper failure, or a zero status
        /// reported by the helper.
        /// </summary>
        public int Status;
        public ServiceException(int status, string message) : base(message)
        {
            Status = status;
        }
    }

    public static class Network
    {
        public static byte[] Get(string url, CancellationToken token)
        {
            return Request(url, "GET", null, token);
        }

        public static byte[] Request(string url, string method, string body, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // Throws UriFormatException on relative or malformed URLs before any host check runs.
            Uri u = new Uri(url);
            // Scheme and hosts are compared exactly, with no case folding, and any target outside
            // the list is rejected before a process starts.
            if (u.Scheme != "https" ||
                (u.Host != "cbsapi.tkgm.gov.tr" && u.Host != "services.arcgisonline.com" &&
                 u.Host != "eplan.csb.gov.tr" && u.Host != "webgis.kadikoy.bel.tr" &&
                 u.Host != "ekent.altinordu.bel.tr" && u.Host != "keos.besiktas.bel.tr" &&
                 u.Host != "webgis.izmit.bel.tr" &&
                 u.Host != "www.turkiye.gov.tr" &&
                 !u.Host.EndsWith(".bel.tr", StringComparison.Ordinal)))
            {
                throw new Exception("Desteklenmeyen veri kaynağı.");
            }
            return Invoke(new { url = url, method = method, body = body }, token);
        }

        /// <summary>
        /// Unlike Request, this applies no host check; baseUrl and the parcel object are serialized
        /// unchanged for the helper's municipal mode.
        /// </summary>
        public static byte[] Municipal(string baseUrl, object parcel, CancellationToken token)
        {
            return Invoke(new { mode = "municipal", baseUrl = baseUrl, parcel = parcel }, token);
        }

        private static byte[] Invoke(object request, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Runtime");
            string exe = Path.Combine(dir, "python.exe");
            string script = Path.Combine(dir, "network.py");
            if (!File.Exists(exe) || !File.Exists(script))
            {
                throw new Exception("Bağlantı bileşeni eksik. ZIP içindeki bütün dosyaları aynı klasöre çıkarın.");
            }
            // The -I switch runs Python in isolated mode, so environment variables and user
            // site-packages do not affect the script.
            ProcessStartInfo info = new ProcessStartInfo(exe, "-I \"" + script + "\" ");
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.RedirectStandardInput = true;
            info.WorkingDirectory = dir;
            using (Process p = Process.Start(info))
            {
                // Serialize throws when the request JSON exceeds 1,500,000 characters.
                string payload = new JavaScriptSerializer { MaxJsonLength = 1500000 }.Serialize(request);
                byte[] payloadBytes = Encoding.UTF8.GetBytes(payload);
                // Writing UTF-8 bytes to the base stream bypasses the writer's own encoding, and
                // closing input gives the script end-of-file so it can read the whole request.
                p.StandardInput.BaseStream.Write(payloadBytes, 0, payloadBytes.Length);
                p.StandardInput.Close();
                // Both pipes are drained asynchronously before the wait, so a helper that fills a
                // pipe buffer cannot block its own exit; stderr is read only to empty it.
                Task<string> stdoutTask = p.StandardOutput.ReadToEndAsync();
                Task<string> stderrTask = p.StandardError.ReadToEndAsync();
                Stopwatch timer = Stopwatch.StartNew();
                Action stop = delegate
                {
                    try { if (!p.HasExited) p.Kill(); }
                    catch { }
                };
                // Cancelling kills the helper at once, and the next 100 ms poll sees the token and
                // throws OperationCanceledException.
                using (token.Register(stop))
                {
                    while (!p.WaitForExit(100))
                    {
                        token.ThrowIfCancellationRequested();
                        if (timer.ElapsedMilliseconds > 65000)
                        {
                            try { p.Kill(); } catch { }
                            throw new ServiceException(0, "Bağlantı zaman aşımına uğradı (65 saniye). Yeniden deneyin.");
                        }
                    }
                    token.ThrowIfCancellationRequested();
                    string text = stdoutTask.GetAwaiter().GetResult();
                    stderrTask.GetAwaiter().GetResult();
                    // A crash or blank output becomes status 0, without the helper's error text.
                    if (p.ExitCode != 0 || string.IsNullOrWhiteSpace(text))
                    {
                        throw new ServiceException(0, "Bağlantı bileşeni başlatılamadı. Paketi yeniden çıkarıp deneyin.");
                    }
                // The reply must be a JSON object with a numeric status and, on 200, a base64 body
                // holding the response bytes.
                Dictionary<string, object> result = Parcel.Obj(Parcel.Parse(text));
                int status = Convert.ToInt32(result["status"]);
                if (status == 200)
                {
                    return Convert.FromBase64String(Convert.ToString(result["body"]));
                }
                string message;
                if (status == 404)
                {
                    message = "Kayıt bulunamadı. Sorgu bilgilerini kontrol edin.";
                }
                else if (status == 429)
                {
                    message = "Sorgu sınırına ulaşıldı. Bir süre sonra yeniden deneyin.";
                }
                else if (status == 401 || status == 403)
                {
                    message = "Kaynak erişime izin vermedi. Yetki veya servis kısıtlaması olabilir.";
                }
                else if (status >= 500)
                {
                    message = "Veri kaynağı şu anda hata veriyor. Daha sonra yeniden deneyin.";
                }
                else
                {
                    message = "Bağlantı kurulamadı. İnternet, güvenlik duvarı veya ağ ayarlarını kontrol edin.";
                }
                string detail = result.ContainsKey("error") ? Convert.ToString(result["error"]) : "";
                // Statuses other than 0 get their code appended, so 429 gives the quota message
                // plus " (HTTP 429)", while 400 falls to the connection message; status 0 instead
                // appends the helper's error text on a new line.
                throw new ServiceException(status, message + (status == 0 ? "\r\n" + detail : " (HTTP " + status + ")"));
                }
            }
        }
    }
}
