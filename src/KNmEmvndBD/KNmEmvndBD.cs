/*
 * Exposes a remote WCF service to COM clients. Each public method turns COM-style object arguments
 * into the object[] shapes the IKNmEmvndWCF contract expects, forwards the call through the
 * channel held in com, and passes the results back. Set_Appserver must run first to open the
 * channel, and ProgramLogin should follow so its input is kept for reconnection. Service faults,
 * timeouts and other errors reach the caller as COMException. Several methods handle a
 * CommunicationException by calling InicializaServer, which opens a new channel and logs in again
 * with the saved server, port and login data, then repeat the call once.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KNmEmvndBD.ServiceReference;
using KactusDiscovery;

namespace KNmEmvndBD {
    /// <summary>
    /// Implements the COM interface and the AS_ methods of Midas.IAppServer, and releases the
    /// channel in Dispose.
    /// </summary>
    [ComVisible(true)]
    [Guid("1D07ACD0-E1F6-4EF0-85B0-C84FB30E843F")]
    [ProgId("KNmEmvndBD.KNmEmvnd")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class KNmEmvnd : IKNmEmvnd, Midas.IAppServer, IDisposable {

        /// <summary>
        /// Fixed inactivity-timeout text that is appended after the exception type name, in place
        /// of the exception's own message, when a timeout or lost connection is reported.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Channel proxy built by Set_Appserver and replaced by each reconnect. It is null until
        /// Set_Appserver runs, so forwarding calls made before then end in a COMException.
        /// </summary>
        IKNmEmvndWCF com;

        /// <summary>
        /// Login input kept by ProgramLogin so InicializaServer can replay it after a reconnect;
        /// g_data_out and g_Txterror only receive that replayed login's outputs.
        /// </summary>
        private Object g_data_in;
        private Object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Server and port saved by Set_Appserver, which InicializaServer reuses to reopen the
        /// channel.
        /// </summary>
        private string g_servidor;
        private string g_puerto;

        public KNmEmvnd() : base() {

        }

        /// <summary>
        /// Rebuilds the channel from the saved server and port, then logs in again with the saved
        /// input. ProgramLogin returns 1 on failure, including when it absorbed a communication
        /// error or timeout, and that error text is raised as a COMException, which ends the
        /// caller's retry.
        /// </summary>
        private void InicializaServer() {
            Set_Appserver(g_servidor, g_puerto);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1) {
                throw new COMException(g_Txterror);
            }
        }

        /// <summary>
        /// Stores the address first so later reconnects reuse it, then asks ServiceWrapper for a
        /// new channel and swaps com to it.
        /// </summary>
        public void Set_Appserver(string pStServidor, string pStPuerto) {
            this.g_servidor = pStServidor;
            this.g_puerto = pStPuerto;
            ServiceWrapper<IKNmEmvndWCF> service = new ServiceWrapper<IKNmEmvndWCF>(pStServidor, pStPuerto);
            com = service.Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e) {
        }

        /// <summary>
        /// Forwards a batch of updates. A null result is returned as DBNull.Value, so COM sees a
        /// null variant.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData) {
            try {
                object result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return result;
                }

            }
            catch (FaultException ex)
            {
                // FaultException derives from CommunicationException, so this clause must come
                // before the CommunicationException one. A service fault is therefore reported
                // with its own message and never triggers a reconnect.
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Lost connection: reconnect and repeat the call once. An exception from the
                // repeated call is not caught by the sibling catch clauses, so it reaches the
                // caller without being wrapped.
                InicializaServer();
                object r = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (r == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return r;
                }
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Fetches records after normalising the COM inputs. A null CommandText becomes "", and
        /// Params always reaches the service as an object[]. For example, Params = DBNull.Value
        /// becomes "" and then the one-element array [""]; Params = 5 becomes [5]; an object[]
        /// passes through as is.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData) {

            if (CommandText == null)
            {
                CommandText = "";
            }
            if (Params == DBNull.Value)
            {
                Params = "";
            }

            object[] param;

            if (Params is object[] && Params != DBNull.Value)
            {
                param = (object[])Params;
            }
            else
            {
                param = new object[1];
                param[0] = Params;
            }

            try {
                object result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref param, ref OwnerData);
                // The caller's Params is set to "" after the call, so values the service writes
                // back into param are not returned to COM.
                Params = "";
                return result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                object rs = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref param, ref OwnerData);
                Params = "";
                return rs;
            }
            catch (TimeoutException)
            {
                // Unlike the other AS_ methods, a timeout here also reconnects and retries once
                // instead of failing with the inactivity text.
                InicializaServer();
                object res = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref param, ref OwnerData);
                Params = "";
                return res;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// DBNull.Value is replaced by the array [""]. Anything else is cast to object[] before the
        /// try, so a non-array Data raises InvalidCastException without conversion to COMException.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data) {
            object[] data;

            if (Data != DBNull.Value)
            {
                data = (object[])Data;
            }
            else
            {
                data = new object[1];
                data[0] = "";
            }
            try {
                return com.AS_DataRequest(ProviderName, data);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, data);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Returns the service's provider names, reconnecting and retrying once on a communication
        /// error.
        /// </summary>
        public object AS_GetProviderNames() {
            try {
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// OwnerData travels by reference to the service and back. A communication error triggers
        /// one reconnect and retry.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData) {
            try {

                return com.AS_GetParams(ProviderName, ref OwnerData);
                
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Forwards a row request with the same error handling as AS_GetParams, including one retry
        /// after reconnecting.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData) {
            try {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Runs a command without any retry. A communication error becomes a COMException carrying
        /// its own message rather than calling InicializaServer.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData) {
            try { com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData); }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }

        }

        /// <summary>
        /// Logs in through the service. The input is saved to g_data_in before the cast and the
        /// call, so InicializaServer later replays it even if this attempt fails. A non-array
        /// p_data_in raises InvalidCastException, which is converted to COMException.
        /// </summary>
        public Int32 ProgramLogin(Object p_data_in, out Object p_data_out, out string p_txtError) {
            try {
                g_data_in = p_data_in;
                object[] rec = (object[])p_data_in;
                object[] result;
                Int32 ReturnCode = com.ProgramLogin(rec, out result, out p_txtError);
                p_data_out = result;
                return ReturnCode;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Communication errors and timeouts are reported through the return value 1 and
                // p_txtError, with p_data_out set to 0, instead of throwing. InicializaServer
                // relies on this return code to detect a failed re-login.
                p_data_out = 0;
                p_txtError = ex.Message;
                return 1;
            }
            catch (TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 1;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.Message);
            }
        }
        /// <summary>
        /// DBNull input becomes [""], as in AS_DataRequest, and other input is cast before the try.
        /// Communication errors and timeouts are not retried; they are reported with the inactivity
        /// text.
        /// </summary>
        public Int32 Generic(Object pDataIN, out Object pDataOUT) {
            object[] pdatain;
            if (pDataIN is DBNull)
            {
                pdatain = new object[1];
                pdatain[0] = "";
            }
            else
            {
                pdatain = (object[])pDataIN;
            }

            try {
                object[] result;

                Int32 ReturnCode = com.Generic(pdatain, out result);
                pDataOUT = result;
                return ReturnCode;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Reads the server's date and time. This method and those down to AsignaEmpresa never
        /// reconnect, and their COMException messages put two spaces between the exception type
        /// name and the text.
        /// </summary>
        public DateTime BuscarFechaServidor() {
            try {
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg) {
            try {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// The cast happens inside the try, so a non-array pArrPrograma surfaces as a COMException
        /// naming InvalidCastException. The service fills pDataOUT.
        /// </summary>
        public void BuscarPathProgramaArreglo(Object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out Object pDataOUT) {
            try {
                object[] pdatain = (object[])pArrPrograma;

                object[] result;
                com.BuscarPathProgramaArreglo(pdatain, pStParams, pStTipUsua, pStCodUsua, out result);
                pDataOUT = result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the service's integer code. A non-array input becomes a COMException, as in
        /// BuscarPathProgramaArreglo.
        /// </summary>
        public Int32 GenerarRMT(Object pDataIN) {
            try {
                object[] pdatain = (object[])pDataIN;
                return com.GenerarRMT(pdatain);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the array to the service with no result. Errors are mapped as in the methods
        /// above.
        /// </summary>
        public void AsignaEmpresa(Object pDataIN) {
            try {
                object[] pdatain = (object[])pDataIN;
                com.AsignaEmpresa(pdatain);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }
        /// <summary>
        /// Runs a statement through the service and returns its code, its data and its error text.
        /// On a communication error it reconnects and repeats the call once. The cast and the
        /// locals are redone in the catch because variables declared in the try block are out of
        /// scope there.
        /// </summary>
        public Int32 EjecutarSQL(Object pDataIN, out Object pDataOUT, out string pStError) {
            
            try { 
                object[] pdatain = (object[])pDataIN;
                object[] result;
                Int32 rc = com.EjecutarSQL(pdatain, out result, out pStError);
                pDataOUT = result;
                return rc;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                object[] pdatain = (object[])pDataIN;
                object[] result;
                Int32 rc = com.EjecutarSQL(pdatain, out result, out pStError);
                pDataOUT = result;
                return rc;
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Releases the channel. A faulted channel is aborted because Close on a faulted WCF
        /// channel throws; otherwise it is closed normally. The cast throws InvalidCastException if
        /// the proxy from ServiceWrapper does not implement IClientChannel.
        /// </summary>
        public void Dispose() {
            if (com != null) {
                IClientChannel channel = (IClientChannel)com;
                if (channel.State == CommunicationState.Faulted) {
                    channel.Abort();
                    return;
                }
                channel.Close();
            }
        }
    }
}
