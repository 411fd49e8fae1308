/*
 * Moves output, proxy and step settings between the database and a key-value data file.
 * ImportSettings starts from the constructor defaults, overrides only the keys present, stores the
 * result and then replaces every stored step. ExportSettings writes the same keys plus the step
 * list through Util.SaveJsonDataFile.
 */
using System;
using System.Collections;
using Valrania.XMLPrinter.Lib;
namespace Valrania.XMLPrinter.Utils {
  class Settings {
    public string OutputDir, OutputFlags, ProxyServer, ProxyUser, ProxyPwd;

    public Settings() {
      OutputDir = "C:\\";
      OutputFlags = "111000";
      ProxyServer = "";
      ProxyUser = "";
      ProxyPwd = "";
    }

    public static void ImportSettings(Hashtable data) {
      Settings set = new Settings();
      if (data.Contains("outputdir"))
        set.OutputDir = (string)data["outputdir"];
      if (data.Contains("outputflags"))
        set.OutputFlags = (string)data["outputflags"];
      if (data.Contains("proxypwd"))
        set.ProxyPwd = (string)data["proxypwd"];
      if (data.Contains("proxyserver"))
        set.ProxyServer = (string)data["proxyserver"];
      if (data.Contains("proxyuser"))
        set.ProxyUser = (string)data["proxyuser"];
      DB.Singleton.SetSettings(set);

      // Existing steps are removed first, so an import replaces the step list instead of merging;
      // a missing "steps" key leaves steps null and the loop throws after the settings are already
      // stored.
      DB.Singleton.RemoveAllSteps();
      ArrayList steps = (ArrayList)data["steps"];
      foreach (Hashtable entry in steps) {
        // The type value must be a boxed double; it is unboxed, truncated to long and then cast to
        // Step.
        DB.Singleton.AddStep((string)entry["printer"], (Step)(long)(double)entry["type"], (string)entry["command"]);
      }
    }

    public static void ExportSettings(string fileName) {
      Settings set = DB.Singleton.GetSettings();
      Hashtable data = new Hashtable();
      data["type"] = "settings";
      data["outputdir"] = set.OutputDir;
      data["outputflags"] = set.OutputFlags;
      data["proxypwd"] = set.ProxyPwd;
      data["proxyserver"] = set.ProxyServer;
      data["proxyuser"] = set.ProxyUser;

      ArrayList steps = new ArrayList();
      using (System.Data.IDataReader reader = DB.Singleton.GetSteps()) {
        while (reader.Read()) {
          Hashtable step = new Hashtable();
          step["printer"] = reader["printer"];
          // The type column must hold a boxed long, or this cast throws.
          step["type"] = (long)reader["type"];
          step["command"] = reader["command"];
          steps.Add(step);
        }
      }

      data["steps"] = steps;
      Util.SaveJsonDataFile(fileName, data);
    }

  }
}
