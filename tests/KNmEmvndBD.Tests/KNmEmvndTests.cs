using System.Net;
using System.Net.Sockets;
using KactusServer;
using KNmEmvndBD;
using Xunit;

namespace KNmEmvndBD.Tests {
    public class KNmEmvndTests {

        private static readonly string Puerto = Abre(0);

        private static string Abre(double inactividad) {
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            string puerto = ((IPEndPoint)libre.LocalEndpoint).Port.ToString();
            libre.Stop();
            ServidorKactus.Host(puerto, inactividad);
            return puerto;
        }

        private static KNmEmvnd Ingresa(string puerto, string usuario = "ana") {
            KNmEmvnd kactus = new KNmEmvnd();
            kactus.Set_Appserver("localhost", puerto);
            object salida;
            string error;
            Assert.Equal(0, kactus.ProgramLogin(new object[] { usuario, "clave" }, out salida, out error));
            Assert.Equal(new object[] { usuario }, salida);
            return kactus;
        }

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
                Sql(kactus, "INSERT INTO CARGOS VALUES (?, ?), (2, NULL)", 1, "Analista");
                Assert.Equal(new object[] { new object[] { 1L, "Analista" }, new object[] { 2L, null } }, Sql(kactus, "SELECT * FROM CARGOS"));

                object salida;
                string error;
                Assert.Equal(1, kactus.EjecutarSQL(new object[] { "SELECT * FROM NO_EXISTE" }, out salida, out error));
                Assert.Contains("no such table: NO_EXISTE", error);
            }
        }
    }
}
