/*
 * Embeds a browser control in a form, keeps it hidden while it starts, and reveals it only when
 * the first navigation to the origin succeeds. The outcome is reported through the ready and
 * failed callbacks. After start-up, navigation is held to the origin's scheme, host and port.
 * Pop-up requests are suppressed, and user-clicked HTTPS ones go to the system shell. Downloads
 * are redirected into a folder read from a preference file. Errors that IsViewError accepts become
 * user messages, and any other error is rethrown.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal static class WorkbenchView
{
  /// <summary>
  /// Because this is async void, callers cannot await it, and the only outcome signals are the
  /// callbacks.
  /// </summary>
  internal static async void Attach(Form owner, Uri origin, String profile, String downloadPreference, Action ready, Action<String> failed)
  {
    WebView2 view = new WebView2();
    view.Dock = DockStyle.Fill;
    // The view stays hidden until the first navigation succeeds, so only the background colour
    // shows before then.
    view.Visible = false;
    view.DefaultBackgroundColor = System.Drawing.Color.FromArgb(19, 14, 24);
    owner.Controls.Add(view);
    try
    {
      CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, profile);
      // The form can close during the await, so the method returns without touching it.
      if (owner.IsDisposed)
      {
        return;
      }
      await view.EnsureCoreWebView2Async(environment);
      if (owner.IsDisposed)
      {
        return;
      }
      CoreWebView2 core = view.CoreWebView2;
      core.Settings.AreDefaultContextMenusEnabled = false;
      core.Settings.AreDevToolsEnabled = false;
      core.Settings.IsStatusBarEnabled = false;
      // downloadPreference is the path of a file whose text is the download folder, not the folder
      // itself.
      core.DownloadStarting += delegate(Object sender, CoreWebView2DownloadStartingEventArgs args) { RouteDownload(owner, args, downloadPreference); };
      core.NavigationStarting += delegate(Object sender, CoreWebView2NavigationStartingEventArgs args)
      {
        if (!SameOrigin(args.Uri, origin))
        {
          args.Cancel = true;
        }
      };
      core.NewWindowRequested += delegate(Object sender, CoreWebView2NewWindowRequestedEventArgs args)
      {
        // Marking the request handled stops the view from opening its own window, so requests that
        // are not user-initiated or not HTTPS are dropped silently.
        args.Handled = true;
        if (args.IsUserInitiated && IsHttps(args.Uri))
        {
          OpenExternalLink(owner, args.Uri);
        }
      };
      // The flag is captured by the handler, so only the first completed navigation chooses
      // between ready and failed, and later page loads are ignored.
      Boolean started = false;
      core.NavigationCompleted += delegate(Object sender, CoreWebView2NavigationCompletedEventArgs args)
      {
        if (started || owner.IsDisposed)
        {
          return;
        }
        started = true;
        if (args.IsSuccess)
        {
          view.Visible = true;
          view.BringToFront();
          ready();
        }
        else
        {
          view.Dispose();
          failed("无法加载工作台。请退出后重试。");
        }
      };
      core.Navigate(origin.AbsoluteUri);
    }
    catch (WebView2RuntimeNotFoundException)
    {
      view.Dispose();
      if (!owner.IsDisposed)
      {
        failed("本机缺少 Microsoft Edge WebView2 运行时。");
      }
    }
    catch (Exception error)
    {
      // Only the exception types in IsViewError become a message, and anything else propagates.
      if (!IsViewError(error))
      {
        throw;
      }
      view.Dispose();
      if (!owner.IsDisposed)
      {
        failed("无法打开工作台。请退出后重试。");
      }
    }
  }

  private static void RouteDownload(Form owner, CoreWebView2DownloadStartingEventArgs args, String preference)
  {
    try
    {
      // A missing file raises an IOException and a relative folder is turned into one, so both
      // cancel the download in the catch below.
      String folder = File.ReadAllText(preference).Trim();
      if (!Path.IsPathRooted(folder))
      {
        throw new IOException();
      }
      Directory.CreateDirectory(folder);
      // Only the file name from the suggested path is kept, and its folder is replaced.
      String name = Path.GetFileName(args.ResultFilePath);
      if (String.IsNullOrWhiteSpace(name))
      {
        name = "download";
      }
      String candidate = Path.Combine(folder, name);
      Int32 suffix = 1;
      // For example, if report.pdf exists, the next tries are report (1).pdf and then report
      // (2).pdf, and a directory with the same name also counts as taken.
      while (File.Exists(candidate) || Directory.Exists(candidate))
      {
        candidate = Path.Combine(folder, Path.GetFileNameWithoutExtension(name) + " (" + suffix + ")" + Path.GetExtension(name));
        suffix += 1;
      }
      args.ResultFilePath = candidate;
    }
    catch (Exception error)
    {
      // ArgumentException, for example from invalid path characters in the preference text, also
      // cancels the download.
      if (!IsViewError(error) && !(error is ArgumentException))
      {
        throw;
      }
      args.Cancel = true;
      MessageBox.Show(owner, "无法保存下载。请在设置中检查下载目录。", owner.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
  }

  private static void OpenExternalLink(Form owner, String address)
  {
    if (!IsHttps(address))
    {
      return;
    }
    try
    {
      Process.Start(new ProcessStartInfo(address) { UseShellExecute = true });
    }
    catch (Exception error)
    {
      if (!(error is Win32Exception) && !(error is InvalidOperationException))
      {
        throw;
      }
      if (!owner.IsDisposed)
      {
        MessageBox.Show(owner, "无法打开系统默认浏览器。", owner.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }
    }
  }

  private static Boolean IsViewError(Exception error)
  {
    return error is COMException || error is InvalidOperationException || error is IOException || error is UnauthorizedAccessException;
  }

  private static Boolean SameOrigin(String address, Uri origin)
  {
    Uri target;
    return Uri.TryCreate(address, UriKind.Absolute, out target) && target.Scheme == origin.Scheme && target.Host == origin.Host && target.Port == origin.Port && String.IsNullOrEmpty(target.UserInfo);
  }

  private static Boolean IsHttps(String address)
  {
    Uri target;
    return Uri.TryCreate(address, UriKind.Absolute, out target) && target.Scheme == Uri.UriSchemeHttps && String.IsNullOrEmpty(target.UserInfo);
  }
}
