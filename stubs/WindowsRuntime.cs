// Stand-in for the Windows share broker and the Windows.winmd types that
// atshare.exe calls, built in on non-Windows builds only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Windows.Forms;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;

namespace System.Runtime.InteropServices.WindowsRuntime
{
  public static class WindowsRuntimeMarshal
  {
    static readonly Dictionary<IntPtr, DataTransferManager> managers = new Dictionary<IntPtr, DataTransferManager>();

    /// <summary>
    /// The type argument is ignored and every call gives a new broker proxy, unlike Windows, which
    /// gives the factory of the named class.
    /// </summary>
    public static object GetActivationFactory(Type type)
    {
      return new Broker().GetTransparentProxy();
    }

    // Its transparent proxy casts to the program's own IDataTransferManagerInterop.
    class Broker : RealProxy, System.Runtime.Remoting.IRemotingTypeInfo
    {
      public Broker() : base(typeof(MarshalByRefObject)) { }

      public string TypeName { get; set; }

      public bool CanCastTo(Type fromType, object o)
      {
        return true;
      }

      public override IMessage Invoke(IMessage msg)
      {
        var call = (IMethodCallMessage)msg;
        var window = (IntPtr)call.Args[0];
        object result = null;
        if (call.MethodName == "GetForWindow")
        {
          if (!managers.ContainsKey(window)) managers[window] = new DataTransferManager();
          result = Marshal.GetIUnknownForObject(managers[window]);
        }
        else managers[window].ShowShareUI();
        return new ReturnMessage(result, null, 0, null, call);
      }
    }
  }
}

namespace Windows.Foundation
{
  public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

  /// <summary>
  /// Windows also has Canceled and Error. Here Status is always Completed, and a failing look-up
  /// throws from GetResults.
  /// </summary>
  public enum AsyncStatus { Started, Completed }

  // Done at once: the stand-in's look-ups never wait.
  public class AsyncOperation<TResult>
  {
    internal Func<TResult> Get;

    public AsyncStatus Status { get { return AsyncStatus.Completed; } }

    public TResult GetResults()
    {
      return Get();
    }
  }
}

namespace Windows.Storage
{
  public interface IStorageItem
  {
    string Path { get; }
  }

  public class StorageFile : IStorageItem
  {
    public string Path { get; private set; }

    public static AsyncOperation<StorageFile> GetFileFromPathAsync(string path)
    {
      return new AsyncOperation<StorageFile>
      {
        Get = () => File.Exists(path) ? new StorageFile { Path = path } : throw new FileNotFoundException(null, path),
      };
    }
  }
}

namespace Windows.ApplicationModel.DataTransfer
{
  public class DataTransferManager
  {
    public event TypedEventHandler<DataTransferManager, DataRequestedEventArgs> DataRequested;
    public event TypedEventHandler<DataTransferManager, TargetApplicationChosenEventArgs> TargetApplicationChosen;

    // The pane takes the focus, asks for the data once shown and delivers it
    // when the deferral completes; closing it gives the focus back.
    internal void ShowShareUI()
    {
      var pane = new Form { Text = "Share", TopMost = true };
      var request = new DataRequest();
      request.Deferral.Completed = () =>
      {
        Deliver(request);
        pane.Close();
      };
      // Unlike a plain event call in Windows, this stub throws when the pane shows if no
      // DataRequested handler is attached.
      pane.Shown += (s, e) => DataRequested(this, new DataRequestedEventArgs { Request = request });
      pane.Show();
    }

    void Deliver(DataRequest request)
    {
      var target = Environment.GetEnvironmentVariable("ATSHARE_TARGET");
      if (request.Failure != null || !Directory.Exists(target)) return;
      var names = new List<string>();
      foreach (var item in request.Data.Items)
      {
        var name = Path.GetFileName(item.Path);
        File.Copy(item.Path, Path.Combine(target, name), true);
        names.Add(name);
      }
      var properties = request.Data.Properties;
      Console.WriteLine("{0} | {1} | {2}", properties.Title, properties.ApplicationName, string.Join(", ", names));
      TargetApplicationChosen(this, new TargetApplicationChosenEventArgs());
    }
  }

  public class DataRequestedEventArgs
  {
    public DataRequest Request;
  }

  public class TargetApplicationChosenEventArgs { }

  public class DataRequest
  {
    internal DataRequestDeferral Deferral = new DataRequestDeferral();
    internal string Failure;
    public DataPackage Data = new DataPackage();

    public DataRequestDeferral GetDeferral()
    {
      return Deferral;
    }

    public void FailWithDisplayText(string value)
    {
      // Windows shows this text in the share pane. This stub keeps it to skip delivery and writes
      // it to the error stream.
      Failure = value;
      Console.Error.WriteLine(value);
    }
  }

  public class DataRequestDeferral
  {
    internal Action Completed;

    public void Complete()
    {
      Completed();
    }
  }

  public class DataPackage
  {
    internal IEnumerable<IStorageItem> Items;
    public DataPackagePropertySet Properties = new DataPackagePropertySet();

    public void SetStorageItems(IEnumerable<IStorageItem> value)
    {
      Items = value;
    }
  }

  public class DataPackagePropertySet
  {
    public string Title, ApplicationName;
  }
}
