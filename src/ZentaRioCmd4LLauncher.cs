/*
 * Downloads a signed release of one Windows application, checks it and lets the user launch it
 * from a small WinForms window. The download button runs Download on a worker thread. There,
 * Manifest fetches release.json and release.sig through Get, verifies the signature against the
 * built-in RSA public key and checks every manifest field. Download then fetches the executable,
 * compares its length and SHA-256 with the manifest, rejects revisions below the one recorded in
 * the registry and stores the file under local application data. The stored path and hash are what
 * the open button relies on, and it rehashes the file before starting it.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Fixed identity and origin for this launcher: the app and build ids the manifest must name, the
/// executable name, the single host files may come from, and the base64 RSA public key used to
/// verify release.sig.
/// </summary>
internal static class ReleaseConfig
{
    internal const string Name = "ZentaRio CMD 4Leagends";
    internal const string AppId = "cmd4l";
    internal const string BuildId = "CMD4L_V1_20261207";
    internal const string Exe = "ZentaRio_CMD_4Leagends.exe";
    internal const string BaseUrl = "https://launcher.example/";
    internal const string Modulus = "2u295+ciz/jUpyB/5WQZRt4bZR/+yHpAUUS4qy5gkXOI3ikpC4kAC76cje2NgtqnPD9OngPDr7B1MqYsvU/Sozb9Iq6Wm8Hl1DvR6+jsNGwDNbpy0OPyh6ES6UwtosRTtFfCNZ2SFjg9HDORRx2yKfoWFPbvo5NnY6tc+fGuQK9cFqKw1Fa6Yhd+OdzWL0zBC9ltZ/GXWHsDXFMMSDlO+D6RJdnU4rn0APmXm7mPtQxGx4TA6zkpyWqEXGiYtUFEdx/5Uo27TqrCureBDj5weTYP3atiZs/6hovACCWpxTWZT3/2EeNv1Sclu0R121zjttyucWJNmghw/3DcolIelXE1pYgnXW8mocYO29NLrPBI8G0tSUl9cXUgPJXLXjQIRJdsEHkvh8h2se/W3WU78jFnvErBXyFzD1NQajpCsbyUKNmT3Eid23hVpCWoEV+tQ28Tiii8r2Kjaems3vrChcFwpOdNNi2PdItl17qI7gj6Z5SZH4J5snqRPnzy1M/5";
    internal const string Exponent = "AQAB";
    internal static readonly Color Accent = Color.FromArgb(180, 156, 255);
}

/// <summary>
/// JSON shape of release.json; Manifest checks each of these fields before the values are used.
/// </summary>
[DataContract]
internal class Release
{
    [DataMember(Name = "app_id")] public string App;
    [DataMember(Name = "build_id")] public string Build;
    [DataMember(Name = "revision")] public int Revision;
    [DataMember(Name = "exe_file")] public string File;
    [DataMember(Name = "exe_sha256")] public string Hash;
    [DataMember(Name = "exe_bytes")] public long Bytes;
    [DataMember(Name = "schema")] public int Schema;
}

internal sealed class MainForm : Form
{
    /// <summary>
    /// The largest accepted executable, in bytes.
    /// </summary>
    private const int Limit = 25 * 1024 * 1024;
    /// <summary>
    /// Null until a Download call succeeds; the open handler refuses to launch while it is null.
    /// </summary>
    private string saved;
    private string expectedHash;
    private readonly Button download = new Button();
    private readonly Button open = new Button();
    private readonly Label status = new Label();

    public MainForm()
    {
        Text = ReleaseConfig.Name;
        ClientSize = new Size(500, 300);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(15, 20, 31);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 11F);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;

        PictureBox logo = new PictureBox();
        logo.Location = new Point(24, 25);
        logo.Size = new Size(64, 64);
        logo.SizeMode = PictureBoxSizeMode.Zoom;
        // A missing resource gives a null stream and the form simply shows no logo; the image is
        // copied into a new Bitmap because an image loaded from a stream needs that stream for its
        // lifetime, and this one is disposed here.
        using (Stream logoStream = typeof(MainForm).Assembly.GetManifestResourceStream("ZentaRioLogo.png"))
        {
            if (logoStream != null)
                using (Image image = Image.FromStream(logoStream)) logo.Image = new Bitmap(image);
        }
        Controls.Add(logo);

        Controls.Add(new Label { Text = ReleaseConfig.Name, Location = new Point(100, 26), Size = new Size(385, 37), Font = new Font("Segoe UI Semibold", 19F), ForeColor = Color.White });
        Controls.Add(new Label { Text = "Tải ứng dụng", Location = new Point(100, 68), Size = new Size(385, 24), ForeColor = Color.Silver });
        status.Text = "Sẵn sàng tải bản phát hành";
        status.Location = new Point(24, 118);
        status.Size = new Size(452, 58);
        Controls.Add(status);

        download.Text = "Tải và kiểm tra";
        download.Location = new Point(24, 188);
        download.Size = new Size(220, 50);
        download.FlatStyle = FlatStyle.Flat;
        download.BackColor = ReleaseConfig.Accent;
        download.ForeColor = Color.FromArgb(15, 20, 31);
        Controls.Add(download);
        open.Text = "Mở ứng dụng";
        open.Location = new Point(256, 188);
        open.Size = new Size(220, 50);
        open.FlatStyle = FlatStyle.Flat;
        open.BackColor = Color.FromArgb(41, 52, 72);
        open.ForeColor = Color.White;
        open.Enabled = false;
        Controls.Add(open);

        // Both buttons are disabled while the work runs so a second download or a launch cannot
        // overlap it; any exception from Download shows the same failure text, and open is
        // re-enabled only after a full success.
        download.Click += async (sender, e) =>
        {
            download.Enabled = false;
            open.Enabled = false;
            status.Text = "Đang tải và xác minh chữ ký…";
            try
            {
                // Download runs off the UI thread, so it touches no controls; the status updates
                // after the await resume on the UI thread.
                await Task.Run(Download);
                status.Text = "Đã xác minh bản phát hành. Bạn có thể mở ứng dụng.";
                open.Enabled = true;
            }
            catch { status.Text = "Không thể xác minh bản phát hành. Vui lòng kiểm tra kết nối."; }
            finally { download.Enabled = true; }
        };
        open.Click += (sender, e) =>
        {
            try
            {
                // The file is hashed again at launch, so a copy altered after verification is
                // refused instead of started.
                if (saved == null || Hash(File.ReadAllBytes(saved)) != expectedHash) throw new InvalidDataException();
                System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo(saved);
                info.UseShellExecute = true;
                info.WorkingDirectory = Path.GetDirectoryName(saved);
                System.Diagnostics.Process.Start(info);
            }
            catch { status.Text = "Không thể mở ứng dụng đã xác minh."; }
        };
    }

    /// <summary>
    /// Returns the full body of one file from the configured host, capped at max bytes.
    /// </summary>
    private static byte[] Get(string path, int max)
    {
        Uri baseUri = new Uri(ReleaseConfig.BaseUrl);
        // The relative path is resolved against the base, e.g. "release.json" becomes a file
        // beside the base path; the check below rejects any result on another host, scheme or
        // port.
        Uri target = new Uri(baseUri, path);
        if (target.Scheme != "https" || target.Host != baseUri.Host || target.Port != 443) throw new InvalidDataException("Invalid origin");
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(target);
        // With redirects off, a redirect response reaches the status check and is rejected because
        // only 200 passes.
        request.AllowAutoRedirect = false;
        request.Timeout = 30000;
        request.ReadWriteTimeout = 30000;
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        {
            // ContentLength is -1 when the server sends no length, which passes this test, so the
            // loop below enforces the cap as well.
            if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > max) throw new InvalidDataException("Invalid response");
            using (Stream stream = response.GetResponseStream())
            using (MemoryStream memory = new MemoryStream())
            {
                byte[] buffer = new byte[16384]; int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Checked before writing, so with max 16384 a body of 16385 bytes fails on the
                    // chunk that would cross the limit.
                    if (memory.Length + read > max) throw new InvalidDataException("File too large");
                    memory.Write(buffer, 0, read);
                }
                return memory.ToArray();
            }
        }
    }

    private static string Hash(byte[] b)
    {
        // BitConverter gives "AB-01-…" form; removing dashes and lowercasing yields the 64
        // lowercase hex characters the manifest must contain.
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Verification happens on the raw bytes before any parsing, so unsigned content never reaches
    /// the JSON reader.
    /// </summary>
    private static Release Manifest()
    {
        byte[] rawData = Get("release.json", 16384);
        // release.sig is expected to be base64 text; Trim drops a trailing newline, and bad base64
        // throws FormatException, which the click handler reports as a failure.
        byte[] sig = Convert.FromBase64String(Encoding.ASCII.GetString(Get("release.sig", 2048)).Trim());
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(3072, new CspParameters(24)))
        {
            // Keeps the imported public key from being stored in a key container.
            rsa.PersistKeyInCsp = false;
            rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(ReleaseConfig.Modulus), Exponent = Convert.FromBase64String(ReleaseConfig.Exponent) });
            if (!rsa.VerifyData(rawData, CryptoConfig.MapNameToOID("SHA256"), sig)) throw new InvalidDataException("Invalid signature");
        }
        Release release;
        using (MemoryStream stream = new MemoryStream(rawData)) release = (Release)new DataContractJsonSerializer(typeof(Release)).ReadObject(stream);
        // File must be exactly "releases/<Revision>/<Exe>", e.g. revision 7 gives
        // "releases/7/ZentaRio_CMD_4Leagends.exe". Hash must be 64 lowercase hex characters, the
        // form Hash() produces.
        if (release == null || release.Schema != 1 || release.App != ReleaseConfig.AppId || release.Build != ReleaseConfig.BuildId || release.Revision < 1 || release.File != "releases/" + release.Revision.ToString(CultureInfo.InvariantCulture) + "/" + ReleaseConfig.Exe || release.Bytes < 1024 || release.Bytes > Limit || release.Hash == null || !Regex.IsMatch(release.Hash, "^[0-9a-f]{64}$")) throw new InvalidDataException("Manifest mismatch");
        return release;
    }

    private void Download()
    {
        Release release = Manifest();
        // Limit bounds the transfer even before the manifest byte count is compared.
        byte[] file = Get(release.File, Limit);
        if (file.LongLength != release.Bytes || Hash(file) != release.Hash) throw new InvalidDataException("Hash mismatch");
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\ZentaRio\4Leagends\" + ReleaseConfig.AppId))
        {
            // An absent value reads as 0, so a first run accepts any revision of at least 1.
            int highest = Convert.ToInt32(key.GetValue("HighestRevision", 0));
            // Only strictly older revisions are refused; the same revision may be downloaded
            // again.
            if (release.Revision < highest) throw new InvalidDataException("Older revision");
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"ZentaRio\4Leagends\" + ReleaseConfig.AppId + @"\" + release.Revision.ToString());
            Directory.CreateDirectory(directory);
            string destination = Path.Combine(directory, ReleaseConfig.Exe);
            // The download lands in a uniquely named temporary file first, so a failed write never
            // leaves a partial file under the final name.
            string temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".download");
            try
            {
                File.WriteAllBytes(temporary, file);
                if (File.Exists(destination))
                {
                    // An existing file is kept only if it matches the signed hash; otherwise the
                    // whole download fails and the temporary file is removed.
                    if (Hash(File.ReadAllBytes(destination)) != release.Hash) throw new InvalidDataException("Existing file differs");
                }
                else File.Move(temporary, destination);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
            // The recorded revision rises only after the file is in place and matched, so a failed
            // attempt never raises the floor.
            key.SetValue("HighestRevision", release.Revision, RegistryValueKind.DWord);
            saved = destination; expectedHash = release.Hash;
        }
    }

    [STAThread]
    public static void Main()
    {
        // Set before the form starts, so every request made through Get uses TLS 1.2.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }
}
