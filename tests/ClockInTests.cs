using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Android.App;
using Microsoft.Data.Sqlite;
using Xunit;

// Xamarin.Forms' state is global, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClockInByArea.Tests
{
    public class ClockInTests : IDisposable
    {
        readonly string folder = Directory.CreateTempSubdirectory().FullName;
        HttpListener server;

        /// <summary>
        /// This must be set before any Launch, so the app's PropertyStore lands inside this test's
        /// temp folder and is deleted with it.
        /// </summary>
        public ClockInTests() => Launcher.FilesDir = Path.Combine(folder, "app");

        public void Dispose()
        {
            server?.Stop();
            Directory.Delete(folder, true);
        }

        static IDictionary<string, object> Properties => Xamarin.Forms.Application.Current.Properties;

        /// <summary>
        /// Port 0 lets the OS choose an unused port, which is read back and released; the clocking
        /// test also uses it as an address where nothing listens.
        /// </summary>
        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Starts the server stand-in and returns the IP Address setting that reaches it.
        /// </summary>
        string StartServer()
        {
            int port = FreePort();
            server = GPSService.Program.Start(port, Path.Combine(folder, "server"));
            return "127.0.0.1:" + port;
        }

        /// <summary>
        /// Launches the app as the program starts it, types the lines and quits; screens[i] is the
        /// screen after line i, screens[0] the first one.
        /// </summary>
        static string[] Launch(params string[] lines)
        {
            StringWriter output = new StringWriter();
            Launcher.Run(new StringReader(string.Join("\n", lines) + "\nquit\n"), output);
            Assert.DoesNotContain("FATAL EXCEPTION", output.ToString());
            // Draw starts every screen with a "== Page ==" line, so splitting before each such
            // line gives one screen per draw. Skip(1) drops the empty text before the first one.
            // Since quit ends the loop without a draw, there are lines.Length + 1 screens.
            return Regex.Split(output.ToString(), "(?m)^(?=== )").Skip(1).ToArray();
        }

        [Fact]
        public void MainPageStartsEmptyAndSettingsOkOutlivesARestartWhileCancelKeepsNothing()
        {
            // screens[1] is the Settings page as first opened, before 7 is typed, so UnitID still
            // shows its default of 1.
            string[] screens = Launch("tap btnSettings", "type tbUnitID 7", "type tbClientID 42", "tap btnBack");
            Assert.Contains("cbEmployees: [<Select Employee>]\n", screens[0]);
            Assert.Contains("btnClockIn: (Clock In) disabled\nbtnClockOut: (Clock Out) disabled\n", screens[0]);
            Assert.Contains("tbUnitID: 1\n", screens[1]);

            screens = Launch("tap btnSettings", "type tbUnitID 9", "tap btnCancel", "tap btnSettings");
            // This second session opens Settings with the 7 and 42 saved by the first one.
            // screens[4] shows that Cancel after typing 9 kept 7.
            Assert.Contains("tbUnitID: 7\nClient ID\ntbClientID: 42\n", screens[1]);
            Assert.Contains("tbUnitID: 7\n", screens[4]);
            Assert.Equal("7", Properties["UnitID"]);
        }

        [Fact]
        public void AreasListsTheServersAreasAndTheSelectedOnesFillThePicker()
        {
            string ip = StartServer();
            string[] screens = Launch("tap btnSettings", "type tbIP " + ip, "tap btnAreas", "toggle North Wing", "tap btnBack", "tap btnBack", "tap btnRefresh");
            // screens[3] follows "tap btnAreas", before any toggle, so both areas from the server
            // start off.
            Assert.Contains("cbAreas:\n  North Wing [off]\n  South Wing [off]\n", screens[3]);
            Assert.Equal("North Wing;;;", Properties["Areas"]);
            // Anne Brown of North Wing is a former resident.
            Assert.Contains("cbEmployees: [<Select Employee>] | John Smith\nbtnClockIn: (Clock In)\n", screens[7]);
        }

        [Fact]
        public void WorkGroupsOpenedWithAGroupSelectedKeepsItAndTogglesJustTheOneTapped()
        {
            string ip = StartServer();
            Launch("tap btnSettings", "type tbIP " + ip, "toggle swWG", "tap btnWorkGroups", "toggle Nurses", "tap btnBack", "tap btnBack");

            string[] screens = Launch("tap btnSettings", "tap btnWorkGroups", "toggle Carers", "tap btnBack", "tap btnBack", "tap btnRefresh");
            Assert.Contains("  Carers [off]\n  Nurses [on]\n", screens[2]);
            // The second session shows Nurses still on and appends Carers after it, so the stored
            // order is the order of selection.
            Assert.Equal("Nurses;;;Carers;;;", Properties["WorkGroups"]);
            Assert.Contains("cbEmployees: [<Select Employee>] | Mary Jones | John Smith | Peter Taylor\n", screens[6]);
        }

        [Fact]
        public void ImportFillsInTheServerAndProductAndRefusesALineWithoutBoth()
        {
            string[] screens = Launch("tap btnSettings", "tap btnImport", "tap btnOK", "type tbSettings 127.0.0.1:8080:::3", "tap btnOK");
            Assert.StartsWith("== Import ==", screens[3]);
            // screens[3] follows OK on an empty line: the alert shows and the page stays on
            // Import.
            Assert.Contains("!! Import Settings: Settings are not valid [Close]", screens[3]);
            Assert.Contains("tbIP: 127.0.0.1:8080\nProduct ID\ntbProduct: 3\n", screens[5]);
            Assert.Equal("127.0.0.1:8080", Properties["IPAddress"]);
            Assert.Equal("3", Properties["Project"]);
        }

        [Fact]
        public void ClockingInAndOutWithTheRightPinIsStoredAndNothingElseIs()
        {
            string ip = StartServer();
            Launch("tap btnSettings", "type tbIP " + ip, "tap btnAreas", "toggle South Wing", "tap btnBack", "tap btnBack");

            string[] screens = Launch("pick cbEmployees Mary Jones", "tap btnClockIn", "type tbPIN 1111", "tap btnOK",
                "type tbPIN 2345", "tap btnOK", "tap btnClockOut", "type tbPIN 2345", "tap btnOK",
                "tap btnSettings", "type tbIP 127.0.0.1:" + FreePort(), "tap btnBack", "tap btnClockIn", "type tbPIN 2345", "tap btnOK");
            Assert.Contains("!! Authorisation Failure: PIN is incorrect [Close]", screens[4]);
            Assert.Contains("!! Saving: Record has been saved [Close]", screens[6]);
            Assert.Contains("!! Saving: Record has been saved [Close]", screens[9]);
            Assert.Contains("!! Error: Record has not been saved [Close]", screens[15]);

            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(folder, "server", "project1.db")))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = "select EmployeeID || ' ' || direction from Clockings";
                List<string> rows = new List<string>();
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(reader.GetString(0));
                    }
                }
                // Only the two correct-PIN clockings reach the database, in order.
                Assert.Equal(new[] { "2 In", "2 Out" }, rows);
            }
        }
    }
}
