// Plays the COM client's part: Example.exe host port user password
using System;
using System.Linq;
using AppServerBridge;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Builds readable text recursively: an object array becomes "{ a, b }" with each element
        /// passed through Show again, null gives "null", DBNull gives "DBNull" and anything else
        /// uses ToString; for example { "Ana", { 1 } } prints "{ Ana, { 1 } }".
        /// </summary>
        private static string Show(object value)
        {
            object[] array = value as object[];
            if (array != null)
                return "{ " + string.Join(", ", array.Select(Show)) + " }";
            return value == null ? "null" : value is DBNull ? "DBNull" : value.ToString();
        }

        /// <summary>
        /// Needs four arguments (host, port, user, password); fewer make args[...] throw. Returns 1
        /// when the login is refused and 0 after running every call in turn on the one client.
        /// </summary>
        public static int Main(string[] args)
        {
            AppServerClient client = new AppServerClient();
            client.Set_Appserver(args[0], args[1]);
            object dataOut;
            string error;
            // A nonzero return means the server refused the login and error holds its text; the
            // client is disposed before exiting with 1.
            if (client.ProgramLogin(new object[] { args[2], args[3] }, out dataOut, out error) != 0)
            {
                Console.WriteLine("ProgramLogin refused: " + error);
                client.Dispose();
                return 1;
            }
            Console.WriteLine("ProgramLogin: " + Show(dataOut));

            client.AsignaEmpresa(new object[] { "01", "Empresa uno" });
            Console.WriteLine("AsignaEmpresa: { 01, Empresa uno }");

            int errorCount;
            // One ownerData is passed by ref through every AS_ call that takes it, starting as
            // null.
            object ownerData = null;
            object result = client.AS_ApplyUpdates("Clientes", new object[] { "Ana", "Luis" }, 0, out errorCount, ref ownerData);
            Console.WriteLine("AS_ApplyUpdates: " + Show(result) + ", ErrorCount " + errorCount);

            int recsOut;
            // DBNull params with Count -1 and a null command text, the same combination the tests
            // send; there -1 returns every row.
            object parameters = DBNull.Value;
            result = client.AS_GetRecords("Clientes", -1, out recsOut, 0, null, ref parameters, ref ownerData);
            Console.WriteLine("AS_GetRecords: " + Show(result) + ", RecsOut " + recsOut);

            Console.WriteLine("AS_GetProviderNames: " + Show(client.AS_GetProviderNames()));

            parameters = new object[] { "pais", "CO" };
            // AS_GetParams on the next line reads back what this call stored, so the two must run
            // in this order.
            client.AS_Execute("Clientes", "UPDATE", ref parameters, ref ownerData);
            Console.WriteLine("AS_Execute then AS_GetParams: " + Show(client.AS_GetParams("Clientes", ref ownerData)));

            Console.WriteLine("AS_RowRequest: " + Show(client.AS_RowRequest("Clientes", 1, 0, ref ownerData)));
            Console.WriteLine("AS_DataRequest: " + Show(client.AS_DataRequest("Clientes", new object[] { "dato", 7 })));

            int count = client.Generic(new object[] { "a", "b", "c" }, out dataOut);
            Console.WriteLine("Generic: " + count + ", " + Show(dataOut));

            Console.WriteLine("BuscarFechaServidor: " + client.BuscarFechaServidor());

            client.ActualizarSalidas("NOM001");
            Console.WriteLine("ActualizarSalidas: NOM001");

            // The fourth argument is the user name from the command line, sent as the user code.
            client.BuscarPathProgramaArreglo(new object[] { "nomina", "personal" }, "", "A", args[2], out dataOut);
            Console.WriteLine("BuscarPathProgramaArreglo: " + Show(dataOut));

            Console.WriteLine("GenerarRMT: " + client.GenerarRMT(new object[] { "2026", "12" }));

            count = client.EjecutarSQL(new object[] { "UPDATE clientes SET activo = 1" }, out dataOut, out error);
            Console.WriteLine("EjecutarSQL: " + count + ", " + Show(dataOut) + ", error '" + error + "'");

            client.Dispose();
            return 0;
        }
    }
}
