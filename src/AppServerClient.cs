/*
 * Exposes a COM object that forwards each call to a session-based WCF service contract and turns
 * every failure into a COMException for the COM caller. Callers must run Set_Appserver to build
 * the channel and then ProgramLogin, whose input is kept so a lost connection can be rebuilt.
 * Incoming COM variants such as DBNull or a bare value are reshaped into the object arrays the
 * contract expects. On connection or timeout errors several methods reconnect through
 * InicializaServer, which replays the saved host, port and login input. Some of them then repeat
 * the call once, while others only report the error.
 */
using System;
using KactusDiscovery;
using System.Runtime.InteropServices;

using System.ServiceModel;

using System.ServiceModel.Channels;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace AppServerBridge
{
    /// <summary>
    /// The class interface is AutoDual, so COM clients can bind to every public member through a
    /// dual interface, including the Midas.IAppServer ones. IAppServerClient declares the rest of
    /// the public methods.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual), Guid("82FE268A-8349-459C-8E33-2842992EA45F"), ProgId("KNmDisnoBD.KNmDisno")]
    public class AppServerClient : IAppServerClient, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Null until Set_Appserver runs. A call made before that throws a NullReferenceException
        /// inside the try, and the catch-all blocks wrap it in a COMException.
        /// </summary>
        private ServiceReference.IAppServerWcf com;

        /// <summary>
        /// Login input from the most recent ProgramLogin call. InicializaServer replays it after a
        /// reconnect, together with g_host and g_port.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// These two receive the output and error text of the login that InicializaServer replays.
        /// g_Txterror becomes the COMException message when that login returns 1.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Host and port last passed to Set_Appserver, kept so the channel can be rebuilt with the
        /// same endpoint.
        /// </summary>
        private string g_host;
        private string g_port;

        /// <summary>
        /// Fixed user-facing text saying the inactivity time was exceeded and asking the user to
        /// log in again. It is appended to the exception type name for connection and timeout
        /// errors. For example, a timeout gives "System.TimeoutException" followed directly by this
        /// text, while the methods from BuscarFechaServidor onward put two spaces between them.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        #region Midas.IAppServer Members

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            // FaultException derives from CommunicationException, so its catch must stay ahead of
            // the CommunicationException one. TimeoutException is unrelated to both and needs its
            // own catch.
            try
            {
                object _retorno;
                _retorno = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is returned as DBNull.Value, so the COM caller receives a Null
                // variant instead of an Empty one.
                if (_retorno == null)
                    return DBNull.Value;
                else
                    return _retorno;
            }
            catch (FaultException ex)
            {
                // Faults carry a server-side message and are passed on unchanged. Connection and
                // timeout errors reconnect, but the delta is not sent again: the server may have
                // applied it before the reply was lost.
                throw new COMException(ex.Message);
            }
            catch(CommunicationException e)
            {
                // The reconnect runs outside the try, so its failure escapes as a raw WCF
                // exception rather than a COMException.
                InicializaServer();
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (TimeoutException e)
            {
                InicializaServer();
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
           
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null)
                CommandText = "";

            // A DBNull Params becomes an empty string, which the next step wraps, so the server
            // gets a one-element array holding "". An object array is sent as it is, and any other
            // value, say 5, is wrapped as { 5 }.
            if (Params is System.DBNull)
                Params = "";

            object[] _params;

            if (Params is object[] && ((Params is System.DBNull) == false))
            {
                _params = ((object[])Params);
            }
            else
            {
                _params = new object[1];
                _params[0] = Params;
            }

            try
            {
                object _retorno;
                _retorno = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref _params, ref OwnerData);
                // Params is cleared after the call, so values the server returns in _params do
                // not reach the caller.
                Params = "";
                return _retorno;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException e)
            {
                // Unlike AS_ApplyUpdates, a lost connection here reconnects and repeats the read
                // once with the same arguments. An exception from this second attempt leaves the
                // method unwrapped, because it is thrown inside the catch block.
                InicializaServer();
                object _retorno;
                _retorno = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref _params, ref OwnerData);
                Params = "";
                return _retorno;
            }
            catch (TimeoutException e)
            {
                // A timeout is handled the same way: reconnect, then one more attempt.
                InicializaServer();
                object _retorno;
                _retorno = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref _params, ref OwnerData);
                Params = "";
                return _retorno;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
            
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] _data;
            
            // Data must be DBNull or an object array. The cast runs before the try, so any other
            // value raises an InvalidCastException that is not turned into a COMException. DBNull
            // becomes a one-element array holding an empty string.
            if (!(Data is System.DBNull))
            {
                _data = (object[])Data;
            }
            else
            {
                _data = new object[1];
                _data[0] = "";
            }

            try
            {

                return com.AS_DataRequest(ProviderName, _data);
                
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException e)
            {
                // Only a connection error reconnects and retries once; a timeout is reported
                // without reconnecting. AS_GetProviderNames, AS_GetParams and AS_RowRequest follow
                // this same pattern.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, _data);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
            
        }

        public object AS_GetProviderNames()
        {
            try
            {

                return com.AS_GetProviderNames();
                
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException e)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
            
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {

                // OwnerData is passed by reference to the service call, so a value the server
                // sends back reaches the COM caller.
                return com.AS_GetParams(ProviderName, ref OwnerData);
               
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException e)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
            
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
               
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException e)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
            
        }

        /// <summary>
        /// Unlike the other Midas calls, AS_Execute never reconnects. A connection error passes on
        /// only its own message, without the type name or the inactivity text.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {

                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
               
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
            
        }

        #endregion

        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // The raw input is stored before the cast, so it is kept for InicializaServer even
                // if the cast below fails.
                g_data_in = p_data_in;
                object[] _in = (object[])p_data_in;
                object[] _from_server;
                int _return;

                _return = com.ProgramLogin(_in, out _from_server, out p_txtError);
                p_data_out = _from_server;

                return _return;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException e)
            {               
                // Connection and timeout errors do not throw here. They return 0, with a boxed 0
                // as output and the error text in p_txtError. InicializaServer treats only a
                // result of 1 as a failed login, so a replayed login over a still broken
                // connection passes without an exception.
                p_data_out = 0;
                p_txtError = e.Message;
                return 0;
            }
            catch (TimeoutException e)
            {                
                p_data_out = 0;
                p_txtError = e.Message;
                return 0;
            }
            catch (Exception e)
            {
                // This catch-all passes only the message, without the exception type name the
                // other methods add.
                throw new COMException(e.Message);
            }
        }

        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] _in;
            // A DBNull input becomes a one-element array holding an empty string. Any other value
            // must be an object array, and this cast happens outside the try.
            if (pDataIN is System.DBNull)
            {
                _in = new object[1];
                _in[0] = "";
            }
            else
            {
                _in = (object[])pDataIN;
            }

            // Generic does not reconnect, and neither do BuscarFechaServidor through
            // AsignaEmpresa. Connection and timeout errors both report the inactivity text.
            try
            {
                object[] _from_server;
                int _return;
                _return = com.Generic(_in, out _from_server);
                pDataOUT = _from_server;
                return _return;
                
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
            
        }

        public DateTime BuscarFechaServidor()
        {
            try
            {

                return com.BuscarFechaServidor();
                
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
            
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
           
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
           
            try
            {
                // The cast sits inside the try here, as in GenerarRMT, AsignaEmpresa and
                // EjecutarSQL. A non-array argument is therefore reported as a COMException naming
                // InvalidCastException.
                object[] _in = (object[])pArrPrograma;
                object[] _from_server;
                com.BuscarPathProgramaArreglo(_in, pStParams, pStTipUsua, pStCodUsua, out _from_server);
                pDataOUT = _from_server;

            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] _in = (object[])pDataIN;
                return com.GenerarRMT(_in);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                 object[] _in = (object[])pDataIN;
                com.AsignaEmpresa(_in);
               
 	        }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
           
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] _in = (object[])pDataIN;
                object[] _from_server;
                int _return;
                _return = com.EjecutarSQL(_in,out  _from_server, out pStError);
                pDataOUT = _from_server;
                return _return;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException e)
            {
                // The SQL is not sent again after reconnecting, since the server may already have
                // run it before the reply was lost.
                InicializaServer();
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                InicializaServer();
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
            

        }
        /// <summary>
        /// Rebuilds the channel from the saved host and port and repeats the last login on it. The
        /// contract requires a session, so the new channel starts a new one. A login result of 1
        /// becomes a COMException carrying the server's error text. Callers go on to throw their
        /// own COMException, or to retry, only when this returns normally.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_host, g_port);

            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        public void Set_Appserver(string host, string port)
        {
            g_host = host;
            g_port = port;
            

            // Each call replaces the channel. Host and port are stored first so InicializaServer
            // can rebuild it later with the same endpoint.
            com = new ServiceWrapper<AppServerBridge.ServiceReference.IAppServerWcf>(host, port).Channel;
        }

        private void OnChannelFaulted(object sender, System.EventArgs e)
        {
        }

        #region IDisposable Members

        public void Dispose()
        {
            if (com != null)
            {
               
                    // A faulted WCF channel can only be aborted, because Close on it throws. A
                    // channel in any other state is closed normally.
                    if (((IClientChannel)com).State == CommunicationState.Faulted)
                        ((IClientChannel)com).Abort();
                    else
                        ((IClientChannel)com).Close();
            }
          
        }

        #endregion

    }
}
