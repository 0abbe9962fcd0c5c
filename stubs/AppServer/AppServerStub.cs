// Stand-in application server, not the real one: every answer is computed in memory from the
// request. Tables are shared by all sessions; each session has to log in before other calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using AppServerBridge.ServiceReference;
using KactusDiscovery;

namespace AppServerStub
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class AppServerStub : IAppServerWcf
    {
        public static readonly Dictionary<string, List<object>> Tables = new Dictionary<string, List<object>>();
        public static readonly Dictionary<string, object> Params = new Dictionary<string, object>();
        public static readonly List<string> Salidas = new List<string>();
        public static readonly List<object[]> Empresas = new List<object[]>();
        public static readonly List<string> Statements = new List<string>();

        private bool loggedIn;

        public static ServiceHost Start(int port)
        {
            ServiceHost host = new ServiceHost(typeof(AppServerStub));
            ServiceEndpoint endpoint = host.AddServiceEndpoint(typeof(IAppServerWcf), new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:" + port + "/");
            KnownTypesSerializerBehavior.ApplyTo(endpoint);
            host.Open();
            return host;
        }

        private void CheckLogin()
        {
            if (!loggedIn)
                throw new FaultException("La sesion no ha iniciado: llame primero ProgramLogin");
        }

        private static List<object> Table(string ProviderName)
        {
            List<object> rows;
            if (!Tables.TryGetValue(ProviderName, out rows))
                throw new FaultException("Proveedor desconocido: " + ProviderName);
            return rows;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            CheckLogin();
            lock (Tables)
            {
                if (!Tables.ContainsKey(ProviderName))
                    Tables[ProviderName] = new List<object>();
                Tables[ProviderName].AddRange((object[])Delta);
            }
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            CheckLogin();
            lock (Tables)
            {
                List<object> rows = Table(ProviderName);
                object[] result = (Count >= 0 ? rows.Take(Count) : rows).ToArray();
                RecsOut = result.Length;
                return result;
            }
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            CheckLogin();
            return Data;
        }

        public object AS_GetProviderNames()
        {
            CheckLogin();
            lock (Tables)
            {
                // The contract names no known type for this call, so the names travel as one string.
                return string.Join(",", Tables.Keys.OrderBy(name => name, StringComparer.Ordinal));
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            CheckLogin();
            lock (Tables)
            {
                object value;
                return Params.TryGetValue(ProviderName, out value) ? value : null;
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            CheckLogin();
            lock (Tables)
            {
                return Table(ProviderName)[(int)Row];
            }
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            CheckLogin();
            lock (Tables)
            {
                AppServerStub.Params[ProviderName] = Params;
            }
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            if (pDataIN != null && pDataIN.Length == 2 && !string.IsNullOrEmpty(pDataIN[0] as string) && !string.IsNullOrEmpty(pDataIN[1] as string))
            {
                loggedIn = true;
                pDataOUT = new object[] { pDataIN[0] };
                pStError = "";
                return 0;
            }
            pDataOUT = new object[0];
            pStError = "Usuario o clave vacios";
            return 1;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            CheckLogin();
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            CheckLogin();
            lock (Tables)
            {
                Salidas.Add(pStCodProg);
            }
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            CheckLogin();
            pDataOUT = pArrPrograma.Select(program => (object)(program + ".exe")).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            CheckLogin();
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            CheckLogin();
            lock (Tables)
            {
                Empresas.Add(pDataIN);
            }
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            CheckLogin();
            string statement = pDataIN.Length > 0 ? pDataIN[0] as string : null;
            if (string.IsNullOrEmpty(statement))
            {
                pDataOUT = new object[0];
                pStError = "Sentencia SQL vacia";
                return 0;
            }
            lock (Tables)
            {
                Statements.Add(statement);
                pDataOUT = new object[] { statement };
                pStError = "";
                return Statements.Count;
            }
        }
    }
}
