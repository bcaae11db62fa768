// Stand-in for the SmartGuard server, which can't be had here: an HttpListener on 127.0.0.1 that answers the
// plug-in's company-configuration requests from companies.json, read anew on each request, and refuses every
// licence. Pairing a terminal is adding its ocid to that file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SmartGuardServer {
  public class Server {
    readonly HttpListener listener = new HttpListener();
    readonly string companiesPath;
    // The pairing code of each ocid, made once and kept while the server runs.
    readonly Dictionary<string, string> codes = new Dictionary<string, string>();
    readonly Random random = new Random();

    public Server(string prefix, string companiesPath) {
      listener.Prefixes.Add(prefix);
      this.companiesPath = companiesPath;
    }

    public void Start() {
      listener.Start();
      new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve() {
      while(true) {
        var context = listener.GetContext();
        try {
          Answer(context);
        } catch(Exception e) {
          Console.WriteLine("Error: " + e.Message);
          context.Response.StatusCode = 500;
        }
        context.Response.Close();
      }
    }

    void Answer(HttpListenerContext context) {
      var path = context.Request.Url.AbsolutePath;
      string ocid;
      using(var reader = new StreamReader(context.Request.InputStream)) ocid = HttpUtility.ParseQueryString(reader.ReadToEnd())["ocid"];
      Console.WriteLine($"POST {path} ocid={ocid}");
      object answer;
      if(path.StartsWith("/api/license/")) {
        answer = new { Result = false };
      } else if(path.StartsWith("/api/company-configuration/")) {
        var companies = JsonConvert.DeserializeObject<Dictionary<string, JObject>>(File.ReadAllText(companiesPath));
        if(!codes.ContainsKey(ocid)) codes[ocid] = random.Next(100000, 1000000).ToString();
        companies.TryGetValue(ocid, out var company);
        answer = new { Result = true, Peered = company != null, Code = codes[ocid], Company = company };
      } else {
        context.Response.StatusCode = 404;
        return;
      }
      var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
      context.Response.ContentType = "application/json";
      context.Response.OutputStream.Write(bytes, 0, bytes.Length);
    }

    // SmartGuardServer.exe [prefix] [companies.json]
    static void Main(string[] args) {
      var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8190/";
      new Server(prefix, args.Length > 1 ? args[1] : "stubs/SmartGuardServer/companies.json").Start();
      Console.WriteLine("SmartGuard server stand-in on " + prefix);
      Thread.Sleep(Timeout.Infinite);
    }
  }
}
