/*
 * Stand-in for the Microsoft.Web.WebView2 package off Windows, where the Edge WebView2 runtime
 * cannot run: pages are fetched over HTTP and shown as one button per link.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
  public class WebView2RuntimeNotFoundException : Exception
  {
  }

  public class CoreWebView2Environment
  {
    /// <summary>
    /// Ignores browserExecutableFolder and never throws WebView2RuntimeNotFoundException, unlike
    /// the real CreateAsync, which throws it when no WebView2 runtime is installed.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(String browserExecutableFolder, String userDataFolder)
    {
      // An unusable profile path fails here, as it would with the runtime.
      return Task.Run(delegate
      {
        Directory.CreateDirectory(userDataFolder);
        return new CoreWebView2Environment();
      });
    }
  }

  public class CoreWebView2Settings
  {
    /// <summary>
    /// These flags change nothing in this stub, while in WebView2 they switch the default context
    /// menu, the developer tools and the status bar on or off.
    /// </summary>
    public Boolean AreDefaultContextMenusEnabled;
    public Boolean AreDevToolsEnabled;
    public Boolean IsStatusBarEnabled;
  }

  public class CoreWebView2NavigationStartingEventArgs : EventArgs
  {
    public String Uri;
    public Boolean Cancel;
  }

  public class CoreWebView2NavigationCompletedEventArgs : EventArgs
  {
    public Boolean IsSuccess;
  }

  public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
  {
    public String Uri;
    public Boolean IsUserInitiated;
    public Boolean Handled;
  }

  public class CoreWebView2DownloadStartingEventArgs : EventArgs
  {
    public String ResultFilePath;
    public Boolean Cancel;
  }

  public class CoreWebView2
  {
    private readonly Control host;

    internal CoreWebView2(Control host)
    {
      this.host = host;
    }

    public readonly CoreWebView2Settings Settings = new CoreWebView2Settings();
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;

    public void Navigate(String uri)
    {
      CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
      NavigationStarting?.Invoke(this, starting);
      if (!starting.Cancel)
      {
        Load(uri);
      }
    }

    private async void Load(String uri)
    {
      String page;
      try
      {
        using (WebResponse response = await WebRequest.CreateHttp(uri).GetResponseAsync())
        {
          // An attachment is saved and leaves the current page in place.
          Match attachment = Regex.Match(response.Headers["Content-Disposition"] ?? "", "^attachment(?:.*filename=\"?([^\";]+))?", RegexOptions.IgnoreCase);
          if (attachment.Success)
          {
            String name = Path.GetFileName(attachment.Groups[1].Value);
            CoreWebView2DownloadStartingEventArgs download = new CoreWebView2DownloadStartingEventArgs { ResultFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", name) };
            DownloadStarting?.Invoke(this, download);
            if (!download.Cancel)
            {
              using (Stream file = File.Create(download.ResultFilePath))
              {
                await response.GetResponseStream().CopyToAsync(file);
              }
            }
            return;
          }
          page = await new StreamReader(response.GetResponseStream()).ReadToEndAsync();
        }
      }
      catch (WebException)
      {
        // A refused connection or an error status fails the navigation.
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = false });
        return;
      }
      if (host.IsDisposed)
      {
        return;
      }
      host.Controls.Clear();
      foreach (Match link in Regex.Matches(page, "<a [^>]*href=\"([^\"]*)\"[^>]*>([^<]*)</a>"))
      {
        String target = new Uri(new Uri(uri), link.Groups[1].Value).AbsoluteUri;
        Boolean blank = link.Value.Contains("target=\"_blank\"");
        Button button = new Button { Text = link.Groups[2].Value, AutoSize = true, BackColor = SystemColors.Control, Location = new Point(12, 12 + 36 * host.Controls.Count) };
        button.Click += delegate
        {
          // Only a click opens a window, so every request is user-initiated.
          CoreWebView2NewWindowRequestedEventArgs request = new CoreWebView2NewWindowRequestedEventArgs { Uri = target, IsUserInitiated = true };
          if (blank)
          {
            NewWindowRequested?.Invoke(this, request);
          }
          if (!request.Handled)
          {
            Navigate(target);
          }
        };
        host.Controls.Add(button);
      }
      NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = true });
    }
  }
}

namespace Microsoft.Web.WebView2.WinForms
{
  using Microsoft.Web.WebView2.Core;

  public class WebView2 : Control
  {
    public Color DefaultBackgroundColor
    {
      set { BackColor = value; }
    }

    public CoreWebView2 CoreWebView2;

    /// <summary>
    /// Ignores the environment and completes at once, unlike WebView2, which creates its
    /// CoreWebView2 from that environment asynchronously.
    /// </summary>
    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
      CoreWebView2 = new CoreWebView2(this);
      return Task.CompletedTask;
    }
  }
}
