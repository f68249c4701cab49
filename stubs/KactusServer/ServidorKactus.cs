// Stand-in for the Kactus application server: hosts IKNmEmvndWCF over net.tcp, one instance per session,
// with its data in one in-memory SQLite database shared by all sessions and empty at start.
// mono KactusServer.exe <port> [inactivity seconds]
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using KactusDiscovery;
using KNmEmvndBD.ServiceReference;
using Mono.Data.Sqlite;

namespace KactusServer {
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class ServidorKactus : IKNmEmvndWCF {

        private static readonly SqliteConnection Base = Abrir();

        private string Usuario;
        private string Empresa;
        private DateTime Ultima = DateTime.Now;

        public static void Main(string[] args) {
            ServiceHost host = Host(args[0], args.Length > 1 ? double.Parse(args[1], CultureInfo.InvariantCulture) : 0);
            Console.WriteLine("Servidor Kactus escuchando en " + host.Description.Endpoints[0].Address);
            Thread.Sleep(Timeout.Infinite);
        }

        // Seconds that a session of each host may stay idle; 0, no limit.
        private static readonly Dictionary<ServiceHostBase, double> Inactividad = new Dictionary<ServiceHostBase, double>();

        public static ServiceHost Host(string puerto, double inactividad) {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            // Mono's listener can miss a connection that comes just as it starts to wait for one; it looks again after ReceiveTimeout.
            binding.ReceiveTimeout = TimeSpan.FromSeconds(1);
            ServiceHost host = new ServiceHost(typeof(ServidorKactus));
            Inactividad[host] = inactividad;
            host.AddServiceEndpoint(typeof(IKNmEmvndWCF), binding, ServiceWrapper<IKNmEmvndWCF>.Address("localhost", puerto));
            ServiceWrapper<IKNmEmvndWCF>.KnownTypes(host.Description.Endpoints[0].Contract);
            host.Open();
            return host;
        }

        private static SqliteConnection Abrir() {
            SqliteConnection conexion = new SqliteConnection("Data Source=:memory:");
            conexion.Open();
            return conexion;
        }

        // Mono keeps an idle session open: the session ends here once idle for longer than its host allows.
        private void Sesion(bool login = true) {
            double inactividad = Inactividad[OperationContext.Current.Host];
            if (inactividad > 0 && (DateTime.Now - Ultima).TotalSeconds > inactividad) {
                OperationContext.Current.Channel.Abort();
                throw new TimeoutException("Sesión vencida");
            }
            Ultima = DateTime.Now;
            if (login && Usuario == null) {
                throw new FaultException("Sesión sin ingreso: llame primero ProgramLogin");
            }
        }

        private static DbCommand Comando(string sql, object[] parametros) {
            DbCommand comando = Base.CreateCommand();
            comando.CommandText = sql;
            int marcas = sql.Count(c => c == '?');
            for (int i = 0; parametros != null && i < marcas && i < parametros.Length; i++) {
                DbParameter parametro = comando.CreateParameter();
                parametro.Value = parametros[i];
                comando.Parameters.Add(parametro);
            }
            return comando;
        }

        private static object[] Consulta(string sql, object[] parametros, int maximo = -1) {
            lock (Base) {
                List<object> filas = new List<object>();
                using (DbDataReader lector = Comando(sql, parametros).ExecuteReader()) {
                    while ((maximo < 0 || filas.Count < maximo) && lector.Read()) {
                        object[] fila = new object[lector.FieldCount];
                        lector.GetValues(fila);
                        filas.Add(fila.Select(v => v is DBNull ? null : v).ToArray());
                    }
                }
                return filas.ToArray();
            }
        }

        private static int Ejecuta(string sql, params object[] parametros) {
            lock (Base) {
                return Comando(sql, parametros).ExecuteNonQuery();
            }
        }

        private static object[] Columnas(string tabla) {
            lock (Base) {
                using (DbDataReader lector = Comando("SELECT * FROM " + tabla, null).ExecuteReader()) {
                    return Enumerable.Range(0, lector.FieldCount).Select(i => (object)lector.GetName(i)).ToArray();
                }
            }
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError) {
            Sesion(false);
            pDataOUT = null;
            pStError = "";
            string usuario = Convert.ToString(pDataIN[0]);
            if (usuario == "") {
                pStError = "Usuario o clave no válidos";
                return 1;
            }
            Usuario = usuario;
            pDataOUT = new object[] { Usuario };
            return 0;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError) {
            Sesion();
            pDataOUT = null;
            pStError = "";
            try {
                pDataOUT = Consulta((string)pDataIN[0], pDataIN.Skip(1).ToArray());
                return 0;
            }
            catch (DbException ex) {
                pStError = ex.Message;
                return 1;
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData) {
            Sesion();
            object[] filas = Consulta(CommandText == "" ? "SELECT * FROM " + ProviderName : CommandText, Params, Count);
            RecsOut = filas.Length;
            return filas;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData) {
            Sesion();
            List<object> fallidas = new List<object>();
            foreach (object[] fila in (object[])Delta) {
                try {
                    Ejecuta("INSERT INTO " + ProviderName + " VALUES (" + string.Join(",", fila.Select(v => "?")) + ")", fila);
                }
                catch (DbException) {
                    fallidas.Add(fila);
                }
            }
            ErrorCount = fallidas.Count;
            return ErrorCount == 0 ? null : fallidas.ToArray();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData) {
            Sesion();
            Params = Ejecuta(CommandText, Params as object[] ?? new[] { Params });
        }

        public object AS_GetProviderNames() {
            Sesion();
            // The contract declares no known type here: the names go as one text, comma separated.
            return string.Join(",", Consulta("SELECT name FROM sqlite_master WHERE type = 'table'", null).Select(f => ((object[])f)[0]));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData) {
            Sesion();
            return Columnas(ProviderName);
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData) {
            Sesion();
            return Consulta("SELECT * FROM " + ProviderName + " WHERE " + Columnas(ProviderName)[0] + " = ?", new[] { Row }, 1).FirstOrDefault();
        }

        public object AS_DataRequest(string ProviderName, object[] Data) {
            Sesion();
            return Data;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT) {
            Sesion();
            pDataOUT = pDataIN;
            return 0;
        }

        public DateTime BuscarFechaServidor() {
            Sesion();
            return DateTime.Now;
        }

        public void AsignaEmpresa(object[] pDataIN) {
            Sesion();
            Empresa = Convert.ToString(pDataIN[0]);
        }

        public void ActualizarSalidas(string pStCodProg) {
            Sesion();
            Ejecuta("CREATE TABLE IF NOT EXISTS SALIDAS (USUARIO, EMPRESA, PROGRAMA, FECHA)");
            Ejecuta("INSERT INTO SALIDAS VALUES (?, ?, ?, ?)", Usuario, Empresa, pStCodProg, DateTime.Now);
        }

        public int GenerarRMT(object[] pDataIN) {
            Sesion();
            Ejecuta("CREATE TABLE IF NOT EXISTS RMT (USUARIO, DATO)");
            foreach (object dato in pDataIN) {
                Ejecuta("INSERT INTO RMT VALUES (?, ?)", Usuario, dato);
            }
            return pDataIN.Length;
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT) {
            Sesion();
            string carpeta = Path.GetDirectoryName(typeof(ServidorKactus).Assembly.Location);
            pDataOUT = pArrPrograma.Select(p => (object)(Path.Combine(carpeta, p + ".exe") + (string.IsNullOrEmpty(pStParams) ? "" : " " + pStParams))).ToArray();
        }
    }
}
