/*
 * Runs a console loop in which each line is a command word and an optional JSON body. The body is
 * deserialized into the matching parameter type and handed to TTaskManager, and each manager event
 * is written back as its name and JSON arguments. Input ends at end of stream or at quit.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;

namespace VELVOVIK2017
{
  /// <summary>
  /// The start of the Back end service: takes one task a line from standard input (the plain
  /// stand-in for the server that sends tasks) and prints TTaskManager's events as lines.
  /// </summary>
  static class Program
  {
    static void Print(string aEvent, object aEventArgs)
    {
      // StringEnumConverter writes enum properties by name rather than by number.
      Console.WriteLine(aEvent + " " + JsonConvert.SerializeObject(aEventArgs, new StringEnumConverter()));
    }

    static void Main()
    {
      TTaskManager lTaskManager = new TTaskManager();
      lTaskManager.OnLog += (s, e) => Console.WriteLine("Log " + e.Level + " " + e.Message);
      lTaskManager.OnDatasourceAddData += (s, e) => Print("AddData", e);
      lTaskManager.OnDatasourceCancelled += (s, e) => Print("Cancelled", e);
      lTaskManager.OnDatasourceCancelling += (s, e) => Print("Cancelling", e);
      lTaskManager.OnDatasourceCompleted += (s, e) => Print("Completed", e);
      lTaskManager.OnDatasourceDeleteData += (s, e) => Print("DeleteData", e);
      lTaskManager.OnDatasourceFailed += (s, e) => Print("Failed", e);
      lTaskManager.OnDatasourceProgressInfo += (s, e) => Print("ProgressInfo", e);
      lTaskManager.OnDatasourcePurge += (s, e) => Print("Purge", e);
      lTaskManager.OnDatasourceStatusChanged += (s, e) => Print("StatusChanged", e);
      lTaskManager.OnGetDataResult += (s, e) => Print("GetDataResult", e);
      lTaskManager.OnGetInfoResult += (s, e) => Print("GetInfoResult", e);
      // Handlers are attached before Initialize, so every event raised from then on is printed.
      lTaskManager.Initialize();

      // getdata and getinfo share one counter, so each request gets a distinct id, and the first
      // is 1.
      int lRequestId = 0;
      string lLine;
      while ((lLine = Console.ReadLine()) != null && lLine.Trim() != "quit")
      {
        // Splits at the first space only, so a body that contains spaces stays whole: export {"A":
        // 1} gives export and {"A": 1}.
        string[] lParts = lLine.Trim().Split(new[] { ' ' }, 2);
        string lJson = lParts.Length > 1 ? lParts[1] : "{}";
        try
        {
          switch (lParts[0])
          {
            case "export":
              lTaskManager.AddTaskExport(JsonConvert.DeserializeObject<TSchedulerUpdateTask>(lJson));
              break;
            case "getdata":
              // The id is incremented before the JSON is parsed, so a line with bad JSON still
              // uses up an id.
              lTaskManager.AddTaskGetData((++lRequestId).ToString(), JsonConvert.DeserializeObject<TFerbGetDataParams>(lJson));
              break;
            case "getinfo":
              lTaskManager.AddTaskGetInfo((++lRequestId).ToString(), JsonConvert.DeserializeObject<TFerbGetInfoParams>(lJson));
              break;
            case "cancel":
              lTaskManager.CancelTask(JsonConvert.DeserializeObject<TFerbCancelTasksParams>(lJson));
              break;
            case "cancelall":
              lTaskManager.CancelAll();
              break;
            case "tasks":
              List<TCurrentUpdateTask> lTasks = new List<TCurrentUpdateTask>();
              lTaskManager.FillTasks(lTasks);
              Print("Tasks", lTasks);
              break;
            // A blank or all-space line trims to the empty command and is ignored.
            case "":
              break;
            default:
              Console.WriteLine("Unknown command: " + lParts[0]);
              break;
          }
        }
        catch (JsonException vException)
        {
          // Only JSON errors are reported here, and the loop then reads the next line.
          Console.WriteLine("Bad JSON: " + vException.Message);
        }
      }
    }
  }
}
