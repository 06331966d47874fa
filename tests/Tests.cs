// Drives WorkbenchView.Attach on a real form against pages served on 127.0.0.1.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using NUnit.Framework;

[TestFixture, Apartment(System.Threading.ApartmentState.STA)]
public class Tests
{
  private ConcurrentQueue<String> requested;
  private List<String> messages;
  private HttpListener server;
  private String origin, other, folder, profile;
  private Boolean ready;
  private Int32 left;

  [SetUp]
  public void Serve()
  {
    requested = new ConcurrentQueue<String>();
    messages = new List<String>();
    left = 0;
    folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    profile = Path.Combine(folder, "Profile");
    Directory.CreateDirectory(folder);
    origin = "http://127.0.0.1:" + FreePort() + "/";
    other = "http://127.0.0.1:" + FreePort() + "/";
    // Both ports are served, so a request to either is seen.
    server = new HttpListener();
    server.Prefixes.Add(origin);
    server.Prefixes.Add(other);
    server.Start();
    Answer();
  }

  [TearDown]
  public void Stop()
  {
    server.Close();
  }

  [Test]
  public void StartShowsTheView()
  {
    Run(origin);
    Assert.That(ready && messages.Count == 0, Is.True);
  }

  [Test]
  public void StartFailuresReportAndDisposeTheView()
  {
    Run(origin + "missing");
    // A file where the profile folder should be makes the profile unusable.
    profile = Path.Combine(folder, "file");
    File.WriteAllText(profile, "");
    Run(origin);
    Assert.That(messages, Is.EqualTo(new[] { "无法加载工作台。请退出后重试。", "无法打开工作台。请退出后重试。" }));
    Assert.That(left, Is.Zero);
  }

  [Test]
  public void NavigationIsHeldToTheOrigin()
  {
    // A later page that fails to load leaves the view in place.
    Run(origin, "other", "next", "missing");
    Assert.That(requested, Is.EqualTo(new[] { origin, origin + "next", origin + "missing" }));
    Assert.That(messages, Is.Empty);
  }

  [Test]
  public void PopUpsAreSuppressedAndHttpsWarnsWithoutAShell()
  {
    // No opener such as xdg-open is installed here, so the system shell cannot run the link.
    Run(origin, "popup", "help");
    Assert.That(requested, Is.EqualTo(new[] { origin }));
    Assert.That(messages, Is.EqualTo(new[] { "无法打开系统默认浏览器。" }));
  }

  [Test]
  public void DownloadsGetUniqueNamesInThePreferredFolderOrAreCancelled()
  {
    Run(origin, "report");
    File.WriteAllText(Path.Combine(folder, "preference"), "saved");
    Run(origin, "report");
    Assert.That(messages, Is.EqualTo(new[] { "无法保存下载。请在设置中检查下载目录。", "无法保存下载。请在设置中检查下载目录。" }));
    File.WriteAllText(Path.Combine(folder, "preference"), Path.Combine(folder, "saved") + "\n");
    Run(origin, "report", "report");
    Assert.That(Directory.GetFiles(Path.Combine(folder, "saved")).Select(Path.GetFileName), Is.EquivalentTo(new[] { "report.pdf", "report (1).pdf" }));
  }

  // Runs the window as Program does, clicks the links half a second apart once the page shows, and
  // reads and closes each message box so that none hangs the run.
  private void Run(String address, params String[] links)
  {
    ready = false;
    Form form = new Form { Text = "工作台" };
    form.Load += delegate
    {
      WorkbenchView.Attach(form, new Uri(address), profile, Path.Combine(folder, "preference"), delegate { ready = form.Controls[0].Visible; }, delegate(String message)
      {
        left += form.Controls.Count;
        messages.Add(message);
        form.Close();
      });
    };
    Int32 ticks = 0;
    Int32 step = 0;
    using (Timer timer = new Timer { Interval = 100, Enabled = true })
    {
      timer.Tick += delegate
      {
        foreach (Form box in Application.OpenForms.Cast<Form>().Where(open => open.Modal).ToList())
        {
          messages.Add((String)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
          box.Close();
        }
        ticks += 1;
        step += ready ? 1 : 0;
        if (ticks == 200 || step == 5 * links.Length + 5)
        {
          form.Close();
        }
        else if (step > 0 && step % 5 == 0)
        {
          // Clicked after this tick, so that a later tick closes the message box it shows.
          form.BeginInvoke((Action)form.Controls[0].Controls.OfType<Button>().First(button => button.Text == links[step / 5 - 1]).PerformClick);
        }
      };
      Application.Run(form);
    }
  }

  private async void Answer()
  {
    String page = "<a href=\"/next\">next</a><a href=\"/missing\">missing</a><a href=\"/report\">report</a><a href=\"" + other + "\">other</a><a href=\"/popup\" target=\"_blank\">popup</a><a href=\"https://example.com/\" target=\"_blank\">help</a>";
    try
    {
      while (true)
      {
        HttpListenerContext context = await server.GetContextAsync().ConfigureAwait(false);
        String path = context.Request.Url.AbsolutePath;
        requested.Enqueue(context.Request.Url.AbsoluteUri);
        context.Response.StatusCode = path == "/missing" ? 404 : 200;
        if (path == "/report")
        {
          context.Response.AddHeader("Content-Disposition", "attachment; filename=\"report.pdf\"");
        }
        context.Response.Close(Encoding.UTF8.GetBytes(page), false);
      }
    }
    catch (Exception)
    {
      // Closing the server ends the loop.
    }
  }

  private static Int32 FreePort()
  {
    TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
    probe.Start();
    Int32 port = ((IPEndPoint)probe.LocalEndpoint).Port;
    probe.Stop();
    return port;
  }
}
