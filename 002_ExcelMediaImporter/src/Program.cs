using System;
using System.Threading;
using ExcelMediaImporter.Jobs;
using QuasaRo.Import.Core.Models;
using log4net.Config;

namespace ExcelMediaImporter
{
  /// <summary>
  /// Runs one import job on a sheet and reports its progress on the console:
  ///   ExcelMediaImporter media|metadata &lt;sheet.xlsx&gt; [max rows] [api url client identity client password [ignore ssl errors]]
  /// The login, when given, is kept in the user settings for the next run; "true" as ignore ssl errors accepts a
  /// self-signed certificate of the web app (the login window's IgnoreSslErrors).
  /// </summary>
  internal static class Program
  {
    [STAThread]
    private static int Main(string[] args)
    {
      if (args.Length < 2 || (args[0] != "media" && args[0] != "metadata"))
      {
        Console.Error.WriteLine("Usage: ExcelMediaImporter media|metadata <sheet.xlsx> [max rows] [api url client identity client password [ignore ssl errors]]");
        return 2;
      }
      BasicConfigurator.Configure();

      if (args.Length >= 6)
      {
        LoginModel.Instance.ApiUrl = args[3];
        LoginModel.Instance.ClientIdentity = args[4];
        LoginModel.Instance.ClientPassword = args[5];
        LoginModel.Instance.IgnoreSslErrors = args.Length > 6 && bool.Parse(args[6]);
      }

      if (string.IsNullOrEmpty(LoginModel.Instance.ApiUrl))
      {
        Console.Error.WriteLine("No login saved yet: give the api url, client identity and client password.");
        return 2;
      }

      IJob job;
      if (args[0] == "media")
        job = new ImportMediaJob { InputFile = args[1], MaxNoOfItems = args.Length > 2 ? int.Parse(args[2]) : 1000 };
      else
        job = new ImportMetadataJob { InputFile = args[1] };

      var completed = new ManualResetEvent(false);
      SystemTrayModel.StatusChanged += (s, e) => { if (!string.IsNullOrEmpty(e.Message)) Console.WriteLine(e.Message); };
      JobEngine.Instance.JobStarting += (s, e) => Console.WriteLine("Job starting: " + job.GetType().Name);
      JobEngine.Instance.JobCompleted += (s, e) =>
      {
        Console.WriteLine("Job completed: " + job.GetType().Name);
        completed.Set();
      };

      JobEngine.Instance.Run(job);
      completed.WaitOne();
      return 0;
    }
  }
}
