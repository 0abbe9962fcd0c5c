/*
 * Declares the COM-visible methods that AppServerClient adds beyond Midas.IAppServer, each
 * forwarded to the service operation of the same name.
 */
using System;
using System.Runtime.InteropServices;

namespace AppServerBridge
{
    [ComVisible(true), Guid("F19304B6-2EC0-4A0C-A1D2-07D0FBAE2E71")]
    public interface IAppServerClient
    {
        /// <summary>
        /// Must run before the other methods, since it creates the channel they all use.
        /// </summary>
        void Set_Appserver(string host, string port);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN,out object pDataOUT, out string pStError);
    
    }
}
