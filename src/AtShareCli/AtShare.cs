using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows.Forms;

/// <summary>
/// Tiny single-shot helper: opens the Windows "Share" pane for an existing media
/// file. Pure .NET framework + the Windows.winmd projection.
///   atshare.exe <title> <full_path> [full_path ...]
/// Exit codes: 0 shared/cancelled, 2 bad args/missing file, 3 Windows refused.
/// </summary>
internal static class AtShare
{
  static readonly Guid DtmIid = new Guid("a5caee9b-8708-49d1-8d36-67d25a8da00c");

  [ComImport, Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8"),
   InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  interface IDataTransferManagerInterop
  {
    IntPtr GetForWindow([In] IntPtr appWindow, [In] ref Guid riid);
    void ShowShareUIForWindow(IntPtr appWindow);
  }

  [STAThread]
  static int Main(string[] args)
  {
    if (args.Length < 2) return 2;
    string title = args[0];
    var paths = new List<string>();
    for (int i = 1; i < args.Length; i++)
    {
      string p = Path.GetFullPath(args[i]);
      // One missing file rejects the whole run before any window is created.
      if (!File.Exists(p)) return 2;
      paths.Add(p);
    }

    int code = 0;
    bool shown = false, chosen = false;

    // The share UI is owned by a window: a 1×1 form parked in the middle of
    // the screen under the cursor, then ShowShareUIForWindow().
    var area = Screen.FromPoint(Cursor.Position).WorkingArea;
    var form = new Form
    {
      ShowInTaskbar = false,
      FormBorderStyle = FormBorderStyle.None,
      StartPosition = FormStartPosition.Manual,
      Size = new System.Drawing.Size(1, 1),
      Location = new System.Drawing.Point(area.Left + area.Width / 2, area.Top + area.Height / 2),
      TopMost = true,
      Opacity = 0.01,
      Text = "ATCapture Share",
    };

    // Hard give-up so the helper can never linger holding files open.
    var giveUp = new Timer { Interval = 600000 };
    // 600000 ms is ten minutes.
    giveUp.Tick += (s, e) => form.Close();

    form.Shown += (s, e) =>
    {
      try
      {
        var interop = (IDataTransferManagerInterop)WindowsRuntimeMarshal.GetActivationFactory(
          typeof(Windows.ApplicationModel.DataTransfer.DataTransferManager));
        Guid iid = DtmIid;
        IntPtr ptr = interop.GetForWindow(form.Handle, ref iid);
        var dtm = (Windows.ApplicationModel.DataTransfer.DataTransferManager)Marshal.GetObjectForIUnknown(ptr);
        // The runtime wrapper holds its own reference, so the pointer returned by GetForWindow is
        // released here.
        Marshal.Release(ptr);

        // Only deliver file(s) ON DataRequested — never eagerly.
        dtm.DataRequested += (sender, ev) =>
        {
          // The finally block completes the deferral, so the request ends on success and on
          // failure.
          var deferral = ev.Request.GetDeferral();
          try
          {
            ev.Request.Data.Properties.Title = title;
            ev.Request.Data.Properties.ApplicationName = "ATCapture";
            var items = new List<Windows.Storage.IStorageItem>();
            foreach (string q in paths)
            {
              var op = Windows.Storage.StorageFile.GetFileFromPathAsync(q);
              // The handler must finish synchronously, so the async lookup is polled; the loop
              // exits on Completed, Error or Canceled, and GetResults then throws for the latter
              // two, which lands in the catch below.
              while (op.Status == Windows.Foundation.AsyncStatus.Started)
                System.Threading.Thread.Sleep(5);
              items.Add(op.GetResults());
            }
            ev.Request.Data.SetStorageItems(items);
          }
          catch (Exception ex)
          {
            ev.Request.FailWithDisplayText("ATCapture couldn’t share this file: " + ex.Message);
          }
          finally { deferral.Complete(); }
        };

        // Delivery confirmation: remembers that a share target was picked.
        dtm.TargetApplicationChosen += (sender, ev) =>
        {
          chosen = true;
        };

        interop.ShowShareUIForWindow(form.Handle);
        shown = true;
        giveUp.Start();
      }
      catch (Exception)
      {
        // Any failure getting the manager or showing the pane exits with 3.
        code = 3;
        form.Close();
      }
    };

    // The pane (in its own process) took focus once it shows. Our form
    // regaining focus and keeping it means the pane is gone, so close. Wait
    // longer on a chosen target before closing so the receiving app can
    // consume the data.
    form.Activated += (s, e) =>
    {
      // Activated also fires when the form first appears, before the pane exists.
      if (!shown) return;
      var later = new Timer { Interval = chosen ? 4000 : 600 };
      later.Tick += (x, y) =>
      {
        later.Stop();
        // Closes only if our form still holds focus when the timer fires, so a brief activation
        // leaves the pane open.
        if (Form.ActiveForm == form) form.Close();
      };
      later.Start();
    };

    Application.Run(form);
    return code;
  }
}
