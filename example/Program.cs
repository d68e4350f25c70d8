/*
 * Reads the mail and database settings from the application config into static settings, then
 * loads each DLL in the program's base directory that matches the add-on file pattern and starts
 * every exported non-abstract type implementing IASyncWorkerTask. Before a type is created, its
 * public static AssemblyResolve method, if it has one, is hooked to the app domain's
 * AssemblyResolve event. Each started task's timer calls ExecuteTask on Elapsed, logs any
 * exception and calls Timer.Start again. The main thread then sleeps forever, so the timers do all
 * further work.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Threading;
using zenlera.ASyncWorker.Core;
using zenlera.ASyncWorker.Shared;

namespace zenlera.ASyncWorker.Host
{
  /// <summary>
  /// Does the service's part for the add-in tasks and no more: settings from App.config, the tasks
  /// found in the add-in DLLs beside it, their AssemblyResolve hooked, their timers run.
  /// </summary>
  public static class Program
  {
    public static void Main()
    {
      SqlConExt.ConnectionString = ConfigurationManager.ConnectionStrings["zenlera"].ConnectionString;
      // short.Parse, int.Parse and bool.Parse throw on a missing or malformed setting, so Main
      // stops before any add-in is loaded.
      Settings.MandantId = short.Parse(ConfigurationManager.AppSettings["MandantId"]);
      Settings.SMTPServer = ConfigurationManager.AppSettings["SMTPServer"];
      Settings.SMTPPort = int.Parse(ConfigurationManager.AppSettings["SMTPPort"]);
      Settings.SMTPUser = ConfigurationManager.AppSettings["SMTPUser"];
      string password = ConfigurationManager.AppSettings["SMTPPassword"];
      // The password goes into the SecureString one character at a time, and only when it is set;
      // otherwise Settings.SMTPPassword is not touched.
      if (!string.IsNullOrEmpty(password))
      {
        Settings.SMTPPassword = new SecureString();
        foreach (char c in password) Settings.SMTPPassword.AppendChar(c);
      }
      Settings.EnableSSL = bool.Parse(ConfigurationManager.AppSettings["EnableSSL"]);

      foreach (string addin in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "zenlera.ASyncWorker.Addon.*.dll"))
        foreach (Type type in Assembly.LoadFrom(addin).GetExportedTypes().Where(t => t.GetInterfaces().Contains(typeof(IASyncWorkerTask)) && !t.IsAbstract))
        {
          MethodInfo resolve = type.GetMethod("AssemblyResolve", BindingFlags.Public | BindingFlags.Static);
          if (resolve != null)
          {
            var resolver = (AssemblyResolverDelegate)Delegate.CreateDelegate(typeof(AssemblyResolverDelegate), resolve);
            // The resolver stays hooked even if starting the task below fails.
            AppDomain.CurrentDomain.AssemblyResolve += (_Sender, _Args) => resolver(_Sender, _Args);
          }
          // A type whose constructor or Start throws is only logged, and the loop goes on with the
          // next type and file.
          try
          {
            Start((IASyncWorkerTask)Activator.CreateInstance(type));
          }
          catch (Exception ex)
          {
            Log.Error($"{type.Name} konnte nicht gestartet werden", ex);
          }
        }
      // Main never returns; the work is done only by the timer callbacks.
      Thread.Sleep(Timeout.Infinite);
    }

    private static void Start(IASyncWorkerTask _Task)
    {
      _Task.Timer.Elapsed += (_Sender, _Args) =>
      {
        try
        {
          _Task.ExecuteTask();
        }
        catch (Exception ex)
        {
          Log.Error($"{_Task.TaskName}.ExecuteTask()", ex);
        }
        // The timer is started again after every run, whether ExecuteTask succeeded or threw.
        _Task.Timer.Start();
      };
      _Task.Timer.Start();
      Console.WriteLine($"{_Task.TaskName} läuft alle {_Task.Timer.Interval} ms");
    }
  }
}
