/*
 * Runs AppServerClient against an in-process Stub server that StubServerFixture hosts on a free
 * loopback port and shares across every test in the class. Stub keeps its tables, parameters,
 * companies, outputs and statements in static collections that outlive sessions and hosts, so
 * parallel runs are disabled and each test uses its own provider names or counts relative to a
 * captured value. Clients are made through Connected, LoggedIn or WithRows, which list them so the
 * class's Dispose closes them after each test. Reconnection is exercised by restarting the host on
 * the same port, and lost replies by ReplyDroppingRelay, which forwards raw TCP to a second host
 * and can swallow one reply.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using AppServerBridge;
using AppServerBridge.ServiceReference;
using KactusDiscovery;
using Stub = AppServerStub.AppServerStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AppServerBridge.Tests
{
    /// <summary>
    /// xUnit builds this once for AppServerClientTests through IClassFixture and disposes it after
    /// the class's last test, closing the host.
    /// </summary>
    public class StubServerFixture : IDisposable
    {
        /// <summary>
        /// Port is kept through Restart, so clients created before a restart keep dialling the same
        /// address.
        /// </summary>
        public int Port;
        private ServiceHost host;

        public StubServerFixture()
        {
            Port = FreePort();
            host = Stub.Start(Port);
        }

        public static int FreePort()
        {
            // Binding port 0 makes the OS choose a free port; the listener is read and stopped at
            // once so that Stub.Start can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // The server goes away and comes back on the same port, so existing sessions are lost.
        public void Restart()
        {
            // The old host is closed before the new one opens, because both listen on the same
            // port.
            host.Close();
            host = Stub.Start(Port);
        }

        public void Dispose()
        {
            host.Close();
        }
    }

    // A stand-in of its own behind a relay: the relay passes connections on to it, but once
    // DropReply is set it swallows the server's next reply and closes the connection, as when a
    // reply is lost after the server ran the call.
    public class ReplyDroppingRelay : IDisposable
    {
        /// <summary>
        /// volatile because the test thread sets it while the pump threads read and clear it.
        /// </summary>
        public volatile bool DropReply;
        public readonly int Port;
        private TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// A second host of the Stub type in the same process, so it shares Stub's static tables
        /// with the fixture's host and the tests can inspect them.
        /// </summary>
        private ServiceHost host = new ServiceHost(typeof(Stub));

        public ReplyDroppingRelay()
        {
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            int serverPort = StubServerFixture.FreePort();
            // The endpoint's address is the relay's port while listenUri makes it actually listen
            // on serverPort, so the address in messages matches what the client dialled through
            // the relay.
            KnownTypesSerializerBehavior.ApplyTo(host.AddServiceEndpoint(typeof(IAppServerWcf), new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:" + Port + "/", new Uri("net.tcp://localhost:" + serverPort + "/")));
            host.Open();
            // Accept loop: each client connection gets its own connection to the server and two
            // pump threads, one per direction; Stop on the listener makes AcceptTcpClient throw
            // SocketException, which ends the loop.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        TcpClient server = new TcpClient("localhost", serverPort);
                        new Thread(() => Pump(client, server, false)) { IsBackground = true }.Start();
                        new Thread(() => Pump(server, client, true)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Copies bytes from one socket to the other until the source closes, a read or write
        /// fails, or, on the reply direction only, DropReply is set; then both sockets are closed,
        /// which also makes the opposite pump's next read fail and stop.
        /// </summary>
        private void Pump(TcpClient from, TcpClient to, bool replies)
        {
            byte[] buffer = new byte[65536];
            try
            {
                int read;
                // The read comes before the DropReply check, so once the flag is set the chunk
                // just read is discarded instead of written; that chunk is the lost reply.
                while ((read = from.GetStream().Read(buffer, 0, buffer.Length)) > 0 && !(replies && DropReply))
                    to.GetStream().Write(buffer, 0, read);
            }
            catch (Exception)
            {
            }
            // Clearing the flag means a single setting drops one reply; the client's next
            // connection passes replies through again.
            if (replies)
                DropReply = false;
            from.Close();
            to.Close();
        }

        public void Dispose()
        {
            // Stopping the listener ends the accept thread; host.Close then shuts the server
            // behind the relay.
            listener.Stop();
            host.Close();
        }
    }

    public class AppServerClientTests : IClassFixture<StubServerFixture>, IDisposable
    {
        private StubServerFixture server;
        /// <summary>
        /// Passed by ref to the AS_ calls that take OwnerData; no test checks its value.
        /// </summary>
        private object ownerData;
        /// <summary>
        /// Every client made through Connected lands here so Dispose closes it even when an
        /// assertion fails.
        /// </summary>
        private List<AppServerClient> clients = new List<AppServerClient>();

        public AppServerClientTests(StubServerFixture server)
        {
            this.server = server;
        }

        // Sessions left open would use up the host's session limit. Mono's host drops a new
        // connection from the client port of a session it has not yet finished closing, so the
        // next test waits until the stand-in has closed these.
        public void Dispose()
        {
            foreach (AppServerClient client in clients)
                client.Dispose();
            Thread.Sleep(100);
        }

        /// <summary>
        /// Only sets the server address; no login is sent, so Stub's login check still applies to
        /// calls on this client.
        /// </summary>
        private AppServerClient Connected(int port)
        {
            AppServerClient client = new AppServerClient();
            client.Set_Appserver("localhost", port.ToString());
            clients.Add(client);
            return client;
        }

        /// <summary>
        /// Stub accepts any two non-empty strings, so this login should return 0; the assertion
        /// fails the test early otherwise.
        /// </summary>
        private AppServerClient LoggedIn()
        {
            AppServerClient client = Connected(server.Port);
            object dataOut;
            string error;
            Assert.Equal(0, client.ProgramLogin(new object[] { "ana", "clave" }, out dataOut, out error));
            return client;
        }

        /// <summary>
        /// AS_ApplyUpdates in Stub creates the provider's table if absent and appends the rows;
        /// tables persist across tests, so each test names its own provider.
        /// </summary>
        private AppServerClient WithRows(string provider, params object[] rows)
        {
            AppServerClient client = LoggedIn();
            int errorCount;
            client.AS_ApplyUpdates(provider, rows, 0, out errorCount, ref ownerData);
            return client;
        }

        /// <summary>
        /// Sends DBNull params and a null command text; in Stub a count of -1 returns every row and
        /// a count of 0 or more returns at most that many from the start.
        /// </summary>
        private static object GetRecords(AppServerClient client, string provider, int count, out int recsOut)
        {
            object parameters = DBNull.Value;
            object ownerData = null;
            return client.AS_GetRecords(provider, count, out recsOut, 0, null, ref parameters, ref ownerData);
        }

        [Fact]
        public void ConnectAndLoginReturnsServerData()
        {
            AppServerClient client = Connected(server.Port);
            object dataOut;
            string error;
            Assert.Equal(0, client.ProgramLogin(new object[] { "ana", "clave" }, out dataOut, out error));
            // Stub answers a successful login with an array holding just the user name.
            Assert.Equal(new object[] { "ana" }, dataOut);
            Assert.Equal("", error);
        }

        [Fact]
        public void RefusedLoginReturnsOneAndServerText()
        {
            AppServerClient client = Connected(server.Port);
            object dataOut;
            string error;
            // An empty password makes Stub refuse with 1 and its error text.
            Assert.Equal(1, client.ProgramLogin(new object[] { "ana", "" }, out dataOut, out error));
            Assert.Equal("Usuario o clave vacios", error);
        }

        [Fact]
        public void LoginOnBrokenConnectionReturnsZeroWithError()
        {
            // Every connection to this listener is accepted and closed at once, so the login's
            // connection breaks before any reply.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Thread closer = new Thread(() =>
            {
                try
                {
                    while (true)
                        listener.AcceptTcpClient().Close();
                }
                catch (SocketException)
                {
                }
            });
            closer.Start();
            try
            {
                AppServerClient client = Connected(((IPEndPoint)listener.LocalEndpoint).Port);
                object dataOut;
                string error;
                // A broken connection is expected to give 0 with a non-empty error, unlike a
                // refusal, which gives 1.
                Assert.Equal(0, client.ProgramLogin(new object[] { "ana", "clave" }, out dataOut, out error));
                Assert.False(string.IsNullOrEmpty(error));
            }
            finally
            {
                // Stopping the listener makes AcceptTcpClient throw SocketException, ending the
                // closer thread so Join returns.
                listener.Stop();
                closer.Join();
            }
        }

        [Fact]
        public void GetRecordsWithDBNullParamsAndNullCommandText()
        {
            AppServerClient client = WithRows("GetRecords", "uno", "dos", "tres");
            int recsOut;
            Assert.Equal(new object[] { "uno", "dos", "tres" }, GetRecords(client, "GetRecords", -1, out recsOut));
            Assert.Equal(3, recsOut);
            // Count 2 takes the first two of the three rows, and RecsOut reports 2.
            Assert.Equal(new object[] { "uno", "dos" }, GetRecords(client, "GetRecords", 2, out recsOut));
            Assert.Equal(2, recsOut);
        }

        [Fact]
        public void ApplyUpdatesStoresRowsAndReturnsDBNull()
        {
            AppServerClient client = LoggedIn();
            int errorCount;
            object result = client.AS_ApplyUpdates("Apply", new object[] { "a", 2 }, 0, out errorCount, ref ownerData);
            // Stub returns null here, yet the client is expected to hand back DBNull.Value.
            Assert.Same(DBNull.Value, result);
            Assert.Equal(0, errorCount);
            Assert.Equal(new object[] { "a", 2 }, Stub.Tables["Apply"]);
        }

        [Fact]
        public void DataRequestSendsArrayAndDBNullAsEmptyString()
        {
            AppServerClient client = LoggedIn();
            Assert.Equal(new object[] { "x", 1 }, client.AS_DataRequest("Data", new object[] { "x", 1 }));
            // DBNull.Value sent as data is expected to reach the server as a one-element array
            // holding an empty string, which Stub echoes back.
            Assert.Equal(new object[] { "" }, client.AS_DataRequest("Data", DBNull.Value));
        }

        [Fact]
        public void ProviderNamesListTheTables()
        {
            AppServerClient client = WithRows("Names", "fila");
            // Stub returns the names as one comma-joined string in ordinal order; Contains is used
            // because tables from other tests are listed too.
            Assert.Contains("Names", ((string)client.AS_GetProviderNames()).Split(','));
        }

        [Fact]
        public void ExecuteKeepsParamsOnTheServer()
        {
            AppServerClient client = LoggedIn();
            object parameters = new object[] { "p", 1 };
            client.AS_Execute("Execute", "UPDATE", ref parameters, ref ownerData);
            Assert.Equal(new object[] { "p", 1 }, Stub.Params["Execute"]);
        }

        [Fact]
        public void GetParamsReturnsTheExecutedParams()
        {
            AppServerClient client = LoggedIn();
            object parameters = new object[] { "q", 2 };
            client.AS_Execute("Params", "UPDATE", ref parameters, ref ownerData);
            Assert.Equal(new object[] { "q", 2 }, client.AS_GetParams("Params", ref ownerData));
        }

        [Fact]
        public void RowRequestReturnsTheRowAtIndex()
        {
            AppServerClient client = WithRows("Row", "cero", "uno");
            // Index 1 of the table {"cero", "uno"} gives "uno".
            Assert.Equal("uno", client.AS_RowRequest("Row", 1, 0, ref ownerData));
        }

        [Fact]
        public void GenericSendsArrayAndDBNullAsEmptyString()
        {
            AppServerClient client = LoggedIn();
            object dataOut;
            Assert.Equal(2, client.Generic(new object[] { "a", "b" }, out dataOut));
            Assert.Equal(new object[] { "a", "b" }, dataOut);
            // DBNull.Value becomes {""} on the way in, so Stub counts one element.
            Assert.Equal(1, client.Generic(DBNull.Value, out dataOut));
            Assert.Equal(new object[] { "" }, dataOut);
        }

        [Fact]
        public void ServerDateIsNow()
        {
            // Stub reads its own clock with DateTime.Now, so a minute either side allows for the
            // round trip.
            Assert.InRange(LoggedIn().BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidasReachesTheServer()
        {
            LoggedIn().ActualizarSalidas("PRG42");
            Assert.Contains("PRG42", Stub.Salidas);
        }

        [Fact]
        public void ProgramPathsComeBackPerProgram()
        {
            object dataOut;
            LoggedIn().BuscarPathProgramaArreglo(new object[] { "nomina", "personal" }, "", "A", "ana", out dataOut);
            // Stub appends ".exe" to each program name in order.
            Assert.Equal(new object[] { "nomina.exe", "personal.exe" }, dataOut);
        }

        [Fact]
        public void GenerarRMTReturnsTheServerCount()
        {
            Assert.Equal(3, LoggedIn().GenerarRMT(new object[] { "a", "b", "c" }));
        }

        [Fact]
        public void AsignaEmpresaReachesTheServer()
        {
            LoggedIn().AsignaEmpresa(new object[] { "E77" });
            // Matched by the first element because Empresas keeps the entries of every test.
            Assert.Contains(Stub.Empresas, empresa => "E77".Equals(empresa[0]));
        }

        [Fact]
        public void EjecutarSQLRunsTheStatementOrReportsTheError()
        {
            AppServerClient client = LoggedIn();
            object dataOut;
            string error;
            // Statements is shared and static; Stub returns the new count, so one more than before
            // is expected.
            int before = Stub.Statements.Count;
            Assert.Equal(before + 1, client.EjecutarSQL(new object[] { "DELETE FROM t" }, out dataOut, out error));
            Assert.Equal(new object[] { "DELETE FROM t" }, dataOut);
            Assert.Equal("", error);
            // An empty statement is not stored: Stub gives 0, an empty output array and its error
            // text.
            Assert.Equal(0, client.EjecutarSQL(new object[] { "" }, out dataOut, out error));
            Assert.Equal("Sentencia SQL vacia", error);
        }

        [Fact]
        public void LostSessionReconnectsAndReplaysTheLogin()
        {
            AppServerClient records = WithRows("Reconnect", "r1");
            AppServerClient updates = LoggedIn();
            AppServerClient sql = LoggedIn();
            // All three sessions, each logged in, are lost when the host restarts.
            server.Restart();

            int recsOut;
            // A read is expected to reconnect, replay the login and succeed; the row is still
            // there because Stub.Tables is static and survives the new host.
            Assert.Equal(new object[] { "r1" }, GetRecords(records, "Reconnect", -1, out recsOut));

            // Updates and SQL are not sent again; the lost session is reported, and the next call
            // runs on the rebuilt session with the login replayed.
            int errorCount;
            Assert.Throws<COMException>(() => updates.AS_ApplyUpdates("Reconnect", new object[] { "r2" }, 0, out errorCount, ref ownerData));
            Assert.Same(DBNull.Value, updates.AS_ApplyUpdates("Reconnect", new object[] { "r2" }, 0, out errorCount, ref ownerData));
            object dataOut;
            string error;
            Assert.Throws<COMException>(() => sql.EjecutarSQL(new object[] { "SELECT 1" }, out dataOut, out error));
            // Greater than zero rather than an exact count, since Statements holds statements from
            // earlier tests.
            Assert.True(sql.EjecutarSQL(new object[] { "SELECT 1" }, out dataOut, out error) > 0);
            Assert.Equal(new object[] { "SELECT 1" }, dataOut);
        }

        // The server ran the call but its reply was lost: the caller is told, and nothing is sent twice.
        [Fact]
        public void LostReplyIsNotSentAgain()
        {
            using (ReplyDroppingRelay relay = new ReplyDroppingRelay())
            {
                AppServerClient client = Connected(relay.Port);
                object dataOut;
                string error;
                Assert.Equal(0, client.ProgramLogin(new object[] { "ana", "clave" }, out dataOut, out error));

                // Set only after the login, so the login's reply goes through and the session is
                // open.
                relay.DropReply = true;
                int errorCount;
                Assert.Throws<COMException>(() => client.AS_ApplyUpdates("LostReply", new object[] { "d1" }, 0, out errorCount, ref ownerData));
                // The row was stored even though the caller got an exception, and only once.
                Assert.Equal(new object[] { "d1" }, Stub.Tables["LostReply"]);

                relay.DropReply = true;
                int before = Stub.Statements.Count;
                Assert.Throws<COMException>(() => client.EjecutarSQL(new object[] { "INSERT INTO t" }, out dataOut, out error));
                // Exactly one statement was added: the call ran on the server and was not sent
                // again.
                Assert.Equal(before + 1, Stub.Statements.Count);
                client.Dispose();
            }
        }

        [Fact]
        public void ExecuteDoesNotReconnect()
        {
            AppServerClient client = LoggedIn();
            // The restart drops the session before AS_Execute is called.
            server.Restart();
            object parameters = new object[] { "z" };
            Assert.Throws<COMException>(() => client.AS_Execute("NoReconnect", "UPDATE", ref parameters, ref ownerData));
            // AS_Execute is expected to fail without retrying, so the parameters never reach Stub.
            Assert.False(Stub.Params.ContainsKey("NoReconnect"));
        }

        [Fact]
        public void ServerFaultsArriveAsCOMExceptionWithTheMessage()
        {
            int recsOut;
            // Stub's FaultException text is expected to arrive as the COMException message.
            COMException unknown = Assert.Throws<COMException>(() => GetRecords(LoggedIn(), "NoSuchProvider", -1, out recsOut));
            Assert.Equal("Proveedor desconocido: NoSuchProvider", unknown.Message);

            // No login on this client, so Stub's login check faults the call.
            AppServerClient client = Connected(server.Port);
            COMException notLoggedIn = Assert.Throws<COMException>(() => client.GenerarRMT(new object[] { "a" }));
            Assert.Equal("La sesion no ha iniciado: llame primero ProgramLogin", notLoggedIn.Message);
        }

        [Fact]
        public void CallAfterDisposeThrowsCOMException()
        {
            AppServerClient client = LoggedIn();
            client.Dispose();
            // After Dispose, a call is expected to fail with a COMException.
            Assert.Throws<COMException>(() => client.GenerarRMT(new object[] { "a" }));
        }
    }
}
