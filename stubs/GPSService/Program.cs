// Stand-in for the app's web service (GPSService/Service1.asmx), which can't be had here: an HttpListener
// on 127.0.0.1 that answers the four functions the app calls, from one SQLite database per project.
// Usage: GPSService PORT DATAFOLDER
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using Microsoft.Data.Sqlite;

namespace GPSService
{
    public static class Program
    {
        // The app's key: parameters and replies are AES-256-ECB of the zero-padded text, as uppercase hex.
        static readonly Aes Aes = CreateAes(Encoding.UTF8.GetBytes("YOUR-32-CHARACTER-SECRET-KEY-XXX"));

        static Aes CreateAes(byte[] key)
        {
            Aes aes = Aes.Create();
            aes.Key = key;
            return aes;
        }

        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("GPSService listening on 127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Makes project 1 from seed.sql when it is missing, then answers requests until stopped.
        /// </summary>
        public static HttpListener Start(int port, string dataFolder)
        {
            Directory.CreateDirectory(dataFolder);
            if (!File.Exists(Database(dataFolder, 1)))
            {
                using (SqliteConnection connection = new SqliteConnection("Data Source=" + Database(dataFolder, 1)))
                {
                    connection.Open();
                    SqliteCommand command = connection.CreateCommand();
                    command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.sql"));
                    command.ExecuteNonQuery();
                }
            }
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/GPSService/Service1.asmx/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        Answer(listener.GetContext(), dataFolder);
                    }
                    catch (HttpListenerException)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static string Database(string dataFolder, int project) => Path.Combine(dataFolder, "project" + project + ".db");

        static void Answer(HttpListenerContext context, string dataFolder)
        {
            using (HttpListenerResponse response = context.Response)
            {
                try
                {
                    string reply = Call(context.Request.Url.Segments.Last(), HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd()), dataFolder);
                    byte[] body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<string xmlns=\"http://tempuri.org/\">;;;" + Encrypt(reply) + ";;;</string>");
                    response.ContentType = "text/xml; charset=utf-8";
                    response.OutputStream.Write(body, 0, body.Length);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message);
                    response.StatusCode = 500;
                }
            }
        }

        /// <summary>
        /// Runs one function on the database of project nProject. Rows come back as the app reads them:
        /// columns joined by ":::", each row followed by ";;;".
        /// </summary>
        static string Call(string function, System.Collections.Specialized.NameValueCollection form, string dataFolder)
        {
            using (SqliteConnection connection = new SqliteConnection("Mode=ReadWrite;Data Source=" + Database(dataFolder, int.Parse(form["nProject"]))))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                switch (function)
                {
                    case "GetSQLDataIncludeProject":
                        command.CommandText = Decrypt(form["szSQL"]);
                        break;
                    case "GetJobFunctionsIncludeProject":
                        command.CommandText = "select GroupDescDescription from TEMPLATE_30002 order by GroupDescDescription";
                        break;
                    case "GetAreasIncludeProject":
                        command.CommandText = "select distinct CarerAreasDescription from TEMPLATE_20119 order by CarerAreasDescription";
                        break;
                    case "MultiClientEmployeeClockingIncludeProject":
                        command.CommandText = "insert into Clockings (time, EmployeeID, ClientID, direction, term, appid) values ($time, $EmployeeID, $ClientID, $direction, $term, $appid)";
                        foreach (string name in new[] { "time", "EmployeeID", "ClientID", "direction", "term", "appid" })
                        {
                            command.Parameters.AddWithValue("$" + name, Decrypt(form[name]));
                        }
                        command.ExecuteNonQuery();
                        return "OK";
                    default:
                        throw new InvalidOperationException("No web method " + function);
                }
                StringBuilder rows = new StringBuilder();
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Append(string.Join(":::", Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i)))) + ";;;");
                    }
                }
                return rows.ToString();
            }
        }

        /// <summary>
        /// The app writes each character as one byte, so Latin-1 reads them back.
        /// </summary>
        static string Decrypt(string hex) => Encoding.Latin1.GetString(Aes.DecryptEcb(Convert.FromHexString(hex ?? ""), PaddingMode.None)).TrimEnd('\0');

        static string Encrypt(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            Array.Resize(ref data, data.Length / 16 * 16 + 16);
            return Convert.ToHexString(Aes.EncryptEcb(data, PaddingMode.None));
        }
    }
}
