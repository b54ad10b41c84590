// Stand-in server for the two web services that the program calls: NBRB's exchange rates API
// (GET .../rates/{Cur_ID}) and the MNS payer register GRP (GET .../getData?unp=N&charset=UTF-8&type=json).
// It answers on 127.0.0.1 and the port it is given, from rates.tsv and payers.tsv in the data folder it is given.
// Start: mono GovServicesServer.exe PORT [DATA_FOLDER]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace GovPortalsApp.Stubs
{
    public static class GovServicesServer
    {
        private static readonly string[] PayerFields = new string[] { "vunp", "vnaimp", "vnaimk", "vpadres", "dreg", "vmns", "ckodsost", "vkods", "dlikv" };

        public static void Main(string[] args)
        {
            string dataDir = args.Length > 1 ? args[1] : ".";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            listener.Start();
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                int status = 404;
                string json = "{\"error\":\"not found\"}";
                try
                {
                    string path = ctx.Request.Url.AbsolutePath;
                    Match rate = Regex.Match(path, "/rates/(\\d+)$");
                    string[] row = null;
                    if (rate.Success)
                    {
                        row = FindRow(Path.Combine(dataDir, "rates.tsv"), rate.Groups[1].Value);
                        if (row != null)
                        {
                            json = "{\"Cur_ID\":" + row[0] + ",\"Date\":\"" + DateTime.Today.ToString("yyyy-MM-dd") + "T00:00:00\",\"Cur_Abbreviation\":\"" + Escape(row[1]) +
                                   "\",\"Cur_Scale\":" + row[2] + ",\"Cur_Name\":\"" + Escape(row[3]) + "\",\"Cur_OfficialRate\":" + row[4] + "}";
                        }
                    }
                    else if (path.EndsWith("/getData"))
                    {
                        status = 400;
                        json = "{\"error\":\"unp not found\"}";
                        row = FindRow(Path.Combine(dataDir, "payers.tsv"), ctx.Request.QueryString["unp"]);
                        if (row != null)
                        {
                            List<string> fields = new List<string>();
                            for (int i = 0; i < PayerFields.Length; i++) fields.Add("\"" + PayerFields[i] + "\":\"" + Escape(i < row.Length ? row[i] : "") + "\"");
                            json = "{\"row\":{" + string.Join(",", fields.ToArray()) + "}}";
                        }
                    }
                    if (row != null) status = 200;
                }
                catch (Exception ex)
                {
                    status = 500;
                    json = "{\"error\":\"" + Escape(ex.Message) + "\"}";
                }
                byte[] body = Encoding.UTF8.GetBytes(json);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        }

        // The row of a tab-separated file whose first column is the key; lines starting with # are comments.
        private static string[] FindRow(string file, string key)
        {
            foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
            {
                string[] cols = line.Split('\t');
                if (!line.StartsWith("#") && cols[0] == key) return cols;
            }
            return null;
        }

        private static string Escape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
