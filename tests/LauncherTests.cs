/*
 * Tests drive MainForm through reflection: they read its private fields, call its private methods
 * and raise clicks without showing the form. Fails unwraps the reflection wrapper, so each error
 * check compares only the InvalidDataException message. The download test pumps the message loop
 * until the download button is enabled again. The open test plants a script and its hash, then
 * changes the script so the hash no longer matches.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Needs a display (xvfb-run) and stubs/release-server.py running, as the README says.
public class LauncherTests
{
    /// <summary>
    /// GetField returns null for an unknown name, so a misspelt field fails with
    /// NullReferenceException rather than a clear message.
    /// </summary>
    private static T Field<T>(MainForm form, string name) =>
        (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

    /// <summary>
    /// Static and instance flags are both set, so this works for the static Get with a null target.
    /// </summary>
    private static string Fails(object target, string method, params object[] args)
    {
        MethodInfo info = typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
        TargetInvocationException e = Assert.Throws<TargetInvocationException>(() => info.Invoke(target, args));
        return Assert.IsType<InvalidDataException>(e.InnerException).Message;
    }

    /// <summary>
    /// OnClick is protected, so it is called through reflection to run the button's Click handlers.
    /// </summary>
    private static void Click(Button button) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(button, new object[] { EventArgs.Empty });

    [Fact]
    public void StartShowsLogoFromResourceAndDisabledOpen()
    {
        using (MainForm form = new MainForm())
        {
            Assert.NotNull(form.Controls.OfType<PictureBox>().Single().Image);
            Assert.False(Field<Button>(form, "open").Enabled);
        }
    }

    [Fact]
    public void DownloadRefusesStandInReleaseAtSignature()
    {
        using (MainForm form = new MainForm())
        {
            Button download = Field<Button>(form, "download");
            Click(download);
            // Polls for up to 300 × 100 ms, about 30 seconds, while Application.DoEvents lets the
            // form's handlers run.
            for (int i = 0; i < 300 && !download.Enabled; i++) { Application.DoEvents(); Thread.Sleep(100); }
            Assert.Equal("Không thể xác minh bản phát hành. Vui lòng kiểm tra kết nối.", Field<Label>(form, "status").Text);
            Assert.False(Field<Button>(form, "open").Enabled);
            // The label only shows a general message, so Download is called directly to get the
            // exact error.
            Assert.Equal("Invalid signature", Fails(form, "Download"));
        }
    }

    [Fact]
    public void OpenStartsSavedFileOnlyWhileItsHashMatches()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), saved = Path.Combine(folder, "app.exe");
        Directory.CreateDirectory(folder);
        // Because the result is read from folder/started, the script must be started with folder
        // as its working directory.
        File.WriteAllText(saved, "#!/bin/sh\necho started >> started\n");
        Process.Start("chmod", "+x " + saved).WaitForExit();
        using (MainForm form = new MainForm())
        {
            typeof(MainForm).GetField("saved", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, saved);
            typeof(MainForm).GetField("expectedHash", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form,
                "53ccbd4af1a02fd22d314b74a4eebc514a71043c4e129f9e0571bc5ccfcefcbe");
            Click(Field<Button>(form, "open"));
            // Waits up to 50 × 100 ms for the script to create the marker file.
            for (int i = 0; i < 50 && !File.Exists(Path.Combine(folder, "started")); i++) Thread.Sleep(100);
            Assert.Equal("started\n", File.ReadAllText(Path.Combine(folder, "started")));
            // Appending text changes the file's hash, so the second click has to be refused.
            File.AppendAllText(saved, "echo changed\n");
            Click(Field<Button>(form, "open"));
            Assert.Equal("Không thể mở ứng dụng đã xác minh.", Field<Label>(form, "status").Text);
        }
    }

    [Fact]
    public void GetRefusesOtherOriginsAndLongResponses()
    {
        // Plain http, another host and a non-default port are each rejected by the origin check.
        Assert.Equal("Invalid origin", Fails(null, "Get", "http://launcher.example/release.json", 16384));
        Assert.Equal("Invalid origin", Fails(null, "Get", "https://other.example/release.json", 16384));
        Assert.Equal("Invalid origin", Fails(null, "Get", "https://launcher.example:8443/release.json", 16384));
        Assert.Equal("Invalid response", Fails(null, "Get", "release.json", 16));
    }
}
