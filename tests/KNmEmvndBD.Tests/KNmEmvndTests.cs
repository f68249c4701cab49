/*
 * xUnit tests that drive KNmEmvnd against two in-process ServidorKactus hosts, started once by
 * static fields: one with no inactivity limit and one whose sessions expire after 0.3 seconds
 * idle. Each test logs in through Ingresa, makes client calls and checks the results as the client
 * returns them, including errors that arrive as COMException messages. All hosts share one
 * in-memory database, so the tests use distinct table names or filter by a distinct user. Dispose
 * pauses after each test so that the server can close its sessions.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using KactusServer;
using KNmEmvndBD;
using Xunit;

namespace KNmEmvndBD.Tests {
    public class KNmEmvndTests : IDisposable {

        /// <summary>
        /// Expected text of the error on calls to an expired session, which follows the exception
        /// type name in the message.
        /// </summary>
        private const string Inactividad = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// PuertoVence's sessions expire after 0.3 seconds idle, which the 500 ms sleep in Vencida
        /// exceeds.
        /// </summary>
        private static readonly string Puerto = Abre(0);
        private static readonly string PuertoVence = Abre(0.3);

        // Mono's listener drops a connection that comes while it closes another: each test leaves the server time to close its sessions.
        public void Dispose() {
            Thread.Sleep(200);
        }

        private static string Abre(double inactividad) {
            // Port 0 makes the system pick a free port; the listener is stopped at once so that
            // the host can bind that port instead.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            string puerto = ((IPEndPoint)libre.LocalEndpoint).Port.ToString();
            libre.Stop();
            ServidorKactus.Host(puerto, inactividad);
            return puerto;
        }

        /// <summary>
        /// The server accepts any non-empty user and echoes it as the only output value; the
        /// password is not checked.
        /// </summary>
        private static KNmEmvnd Ingresa(string puerto, string usuario = "ana") {
            KNmEmvnd kactus = new KNmEmvnd();
            kactus.Set_Appserver("localhost", puerto);
            object salida;
            string error;
            Assert.Equal(0, kactus.ProgramLogin(new object[] { usuario, "clave" }, out salida, out error));
            Assert.Equal(new object[] { usuario }, salida);
            return kactus;
        }

        /// <summary>
        /// Puts the statement first and its parameters after it, as EjecutarSQL expects; for
        /// example, (k, "... USUARIO = ?", "rmt") sends { sql, "rmt" }.
        /// </summary>
        private static object[] Sql(KNmEmvnd kactus, string sql, params object[] parametros) {
            object salida;
            string error;
            object[] datos = new object[parametros.Length + 1];
            datos[0] = sql;
            parametros.CopyTo(datos, 1);
            Assert.Equal(0, kactus.EjecutarSQL(datos, out salida, out error));
            return (object[])salida;
        }

        [Fact]
        public void ConectaIngresaYEjecutaSql() {
            using (KNmEmvnd kactus = Ingresa(Puerto)) {
                Sql(kactus, "CREATE TABLE CARGOS (ID, NOMBRE)");
                // The two ? marks take 1 and "Analista"; the literal second row needs no
                // parameters.
                Sql(kactus, "INSERT INTO CARGOS VALUES (?, ?), (2, NULL)", 1, "Analista");
                // SQLite integers come back as long (1L), and a SQL NULL comes back as null, not
                // DBNull.
                Assert.Equal(new object[] { new object[] { 1L, "Analista" }, new object[] { 2L, null } }, Sql(kactus, "SELECT * FROM CARGOS"));

                object salida;
                string error;
                // A SQL error comes back as code 1 with SQLite's message in error, not as an
                // exception.
                Assert.Equal(1, kactus.EjecutarSQL(new object[] { "SELECT * FROM NO_EXISTE" }, out salida, out error));
                Assert.Contains("no such table: NO_EXISTE", error);
            }
        }

        [Fact]
        public void EjemploIngresaYEjecutaSql() {
            StringWriter salida = new StringWriter();
            Console.SetOut(salida);
            Ejemplo.Ejemplo.Main(new[] { "localhost", Puerto, "ana", "clave", "CREATE TABLE EJEMPLO (A)", "INSERT INTO EJEMPLO VALUES (7)", "SELECT * FROM EJEMPLO" });
            Assert.StartsWith("ProgramLogin: 0", salida.ToString());
            // The statement's code 0 is followed by an empty error, and the single row prints as "
            // 7".
            Assert.Contains("SELECT * FROM EJEMPLO: 0 " + Environment.NewLine + "  7" + Environment.NewLine, salida.ToString());
            // Tables that other tests created can come before EJEMPLO in the comma-separated
            // names, hence the pattern.
            Assert.Matches("AS_GetProviderNames: .*EJEMPLO", salida.ToString());
        }

        [Fact]
        public void IngresoRechazadoYLlamadaSinIngreso() {
            using (KNmEmvnd kactus = new KNmEmvnd()) {
                kactus.Set_Appserver("localhost", Puerto);
                object salida;
                string error;
                // The session keeps no user after a rejected login, so the next call is refused.
                Assert.Equal(1, kactus.ProgramLogin(new object[] { "", "clave" }, out salida, out error));
                Assert.Equal("Usuario o clave no válidos", error);
                // The server's fault reaches the caller as a COMException that carries the fault's
                // message.
                COMException ex = Assert.Throws<COMException>(() => kactus.BuscarFechaServidor());
                Assert.Equal("Sesión sin ingreso: llame primero ProgramLogin", ex.Message);
            }
        }

        [Fact]
        public void ProveedorLeeEscribeYEjecuta() {
            using (KNmEmvnd kactus = Ingresa(Puerto)) {
                object owner = null;
                object parametros = null;
                kactus.AS_Execute("AREAS", "CREATE TABLE AREAS (ID, NOMBRE)", ref parametros, ref owner);
                int errores;
                object delta = new object[] { new object[] { 1, "Ventas" }, new object[] { 2, "Compras" } };
                // With no failed rows the server returns null, which arrives here as DBNull.Value.
                Assert.Equal(DBNull.Value, kactus.AS_ApplyUpdates("AREAS", delta, -1, out errores, ref owner));
                Assert.Equal(0, errores);
                // A one-value row does not fit the two-column table, so its insert fails and the
                // row comes back with errores 1.
                delta = new object[] { new object[] { 3 } };
                Assert.Equal(delta, kactus.AS_ApplyUpdates("AREAS", delta, -1, out errores, ref owner));
                Assert.Equal(1, errores);

                parametros = new object[] { "Nómina", 2 };
                kactus.AS_Execute("AREAS", "UPDATE AREAS SET NOMBRE = ? WHERE ID = ?", ref parametros, ref owner);
                // Params comes back holding the affected row count, here one updated row.
                Assert.Equal(1, parametros);

                int leidos;
                parametros = DBNull.Value;
                // With no CommandText the provider's whole table is read, and a Count of 1 stops
                // after the first row, ID 1.
                Assert.Equal(new object[] { new object[] { 1L, "Ventas" } }, kactus.AS_GetRecords("AREAS", 1, out leidos, 0, null, ref parametros, ref owner));
                Assert.Equal(1, leidos);
                parametros = 2;
                // A Count of -1 means no row limit; the single Params value 2 binds to the one ?
                // mark.
                Assert.Equal(new object[] { new object[] { "Nómina" } }, kactus.AS_GetRecords("AREAS", -1, out leidos, 0, "SELECT NOMBRE FROM AREAS WHERE ID = ?", ref parametros, ref owner));
                Assert.Equal("", parametros);
            }
        }

        [Fact]
        public void ProveedorDescribeYDevuelveDatos() {
            using (KNmEmvnd kactus = Ingresa(Puerto)) {
                Sql(kactus, "CREATE TABLE SEDES (CODIGO, CIUDAD)");
                Sql(kactus, "INSERT INTO SEDES VALUES ('B', 'Bogotá'), ('M', 'Medellín')");
                object owner = null;
                // The provider names arrive as one comma-separated string, not as an array.
                Assert.Contains("SEDES", ((string)kactus.AS_GetProviderNames()).Split(','));
                Assert.Equal(new object[] { "CODIGO", "CIUDAD" }, kactus.AS_GetParams("SEDES", ref owner));
                // Row is matched against the first column, CODIGO, and only that row comes back,
                // not a list of rows.
                Assert.Equal(new object[] { "M", "Medellín" }, kactus.AS_RowRequest("SEDES", "M", 0, ref owner));
                Assert.Equal(new object[] { "x", 7 }, kactus.AS_DataRequest("SEDES", new object[] { "x", 7 }));
                // DBNull.Value sent as data comes back as one empty string, as it also does with
                // Generic.
                Assert.Equal(new object[] { "" }, kactus.AS_DataRequest("SEDES", DBNull.Value));
                // Unlike EjecutarSQL, a SQL error in a provider call is thrown.
                COMException ex = Assert.Throws<COMException>(() => kactus.AS_GetParams("NO_EXISTE", ref owner));
                Assert.Contains("no such table: NO_EXISTE", ex.Message);
            }
        }

        [Fact]
        public void Generic() {
            using (KNmEmvnd kactus = Ingresa(Puerto)) {
                object salida;
                Assert.Equal(0, kactus.Generic(new object[] { "a", 1 }, out salida));
                Assert.Equal(new object[] { "a", 1 }, salida);
                Assert.Equal(0, kactus.Generic(DBNull.Value, out salida));
                Assert.Equal(new object[] { "" }, salida);
            }
        }

        [Fact]
        public void BuscarFechaServidor() {
            using (KNmEmvnd kactus = Ingresa(Puerto)) {
                Assert.InRange(kactus.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            }
        }

        [Fact]
        public void AsignaEmpresaYActualizarSalidas() {
            // A user that no other test uses lets the query pick out only this test's rows in the
            // shared SALIDAS table.
            using (KNmEmvnd kactus = Ingresa(Puerto, "salidas")) {
                kactus.AsignaEmpresa(new object[] { "EMP01" });
                // The stored company is the one that AsignaEmpresa set in this session, so both
                // calls must use the same instance, in this order.
                kactus.ActualizarSalidas("NM0001");
                Assert.Equal(new object[] { new object[] { "EMP01", "NM0001" } }, Sql(kactus, "SELECT EMPRESA, PROGRAMA FROM SALIDAS WHERE USUARIO = ?", "salidas"));
            }
        }

        [Fact]
        public void GenerarRMT() {
            using (KNmEmvnd kactus = Ingresa(Puerto, "rmt")) {
                // Returns the number of values given and stores one RMT row for each.
                Assert.Equal(2, kactus.GenerarRMT(new object[] { "uno", "dos" }));
                Assert.Equal(new object[] { new object[] { "uno" }, new object[] { "dos" } }, Sql(kactus, "SELECT DATO FROM RMT WHERE USUARIO = ?", "rmt"));
            }
        }

        [Fact]
        public void BuscarPathProgramaArreglo() {
            using (KNmEmvnd kactus = Ingresa(Puerto)) {
                object rutas;
                // Each name becomes <name>.exe beside the server assembly, followed by the
                // parameters; the user arguments do not change the result.
                kactus.BuscarPathProgramaArreglo(new object[] { "KNM01", "KNM02" }, "-e 1", "U", "ana", out rutas);
                Assert.EndsWith("KNM01.exe -e 1", (string)((object[])rutas)[0]);
                Assert.EndsWith("KNM02.exe -e 1", (string)((object[])rutas)[1]);
            }
        }

        /// <summary>
        /// Logs in on the expiring host, then idles past its limit, so the next call finds the
        /// session expired.
        /// </summary>
        private static KNmEmvnd Vencida(string usuario) {
            KNmEmvnd kactus = Ingresa(PuertoVence, usuario);
            Thread.Sleep(500);
            return kactus;
        }

        [Fact]
        public void SesionVencidaIngresaDeNuevoOAvisa() {
            // Row 1 is written through the host without a limit, so the expired read below has
            // something to return.
            using (KNmEmvnd kactus = Ingresa(Puerto)) {
                Sql(kactus, "CREATE TABLE VENCE (ID)");
                Sql(kactus, "INSERT INTO VENCE VALUES (1)");
            }
            object salida;
            string error;
            // A login on an expired session fails with code 1 and an error text instead of
            // throwing.
            Assert.Equal(1, Vencida("f").ProgramLogin(new object[] { "f", "clave" }, out salida, out error));
            Assert.NotEqual("", error);

            // A timed-out write is not sent again: the server may have done it already.
            Assert.Equal("System.TimeoutException  " + Inactividad, Assert.Throws<COMException>(() => Vencida("a").EjecutarSQL(new object[] { "INSERT INTO VENCE VALUES (2)" }, out salida, out error)).Message);
            int errores;
            object owner = null;
            Assert.Equal("System.TimeoutException" + Inactividad, Assert.Throws<COMException>(() => Vencida("b").AS_ApplyUpdates("VENCE", new object[] { new object[] { 3 } }, -1, out errores, ref owner)).Message);
            int leidos;
            object parametros = DBNull.Value;
            // This read succeeds despite the expired session and returns only row 1, so the
            // timed-out inserts of rows 2 and 3 above did not happen.
            Assert.Equal(new object[] { new object[] { 1L } }, Vencida("c").AS_GetRecords("VENCE", -1, out leidos, 0, "", ref parametros, ref owner));

            // AS_GetProviderNames and BuscarFechaServidor throw on an expired session, as the
            // writes do.
            Assert.Equal("System.TimeoutException" + Inactividad, Assert.Throws<COMException>(() => Vencida("d").AS_GetProviderNames()).Message);
            Assert.Equal("System.TimeoutException  " + Inactividad, Assert.Throws<COMException>(() => Vencida("e").BuscarFechaServidor()).Message);
        }

        [Fact]
        public void DisposeCierraElCanal() {
            KNmEmvnd kactus = Ingresa(Puerto);
            kactus.Dispose();
            // After Dispose, each call fails and the COMException message names
            // ObjectDisposedException.
            Assert.Contains("ObjectDisposedException", Assert.Throws<COMException>(() => kactus.BuscarFechaServidor()).Message);
        }
    }
}
