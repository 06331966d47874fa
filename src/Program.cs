// Starts the workbench: opens the window and attaches the view to the origin in the first argument.
using System;
using System.IO;
using System.Windows.Forms;

internal static class Program
{
  [STAThread]
  private static void Main(String[] args)
  {
    // The profile and the download preference are the user's own.
    String data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Workbench");
    Form form = new Form { Text = "工作台", Width = 1024, Height = 768 };
    // Attach starts once the form is loaded, so that each await returns to this thread.
    form.Load += delegate
    {
      WorkbenchView.Attach(form, new Uri(args[0]), Path.Combine(data, "Profile"), Path.Combine(data, "download-folder.txt"), delegate { }, delegate(String message)
      {
        MessageBox.Show(form, message, form.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        form.Close();
      });
    };
    Application.Run(form);
  }
}
