// Does the Delphi client's part: creates KNmEmvnd, connects, logs in and makes a few calls.
// mono Ejemplo.exe <server> <port> <user> <password> [sql ...]
using System;
using System.Linq;
using KNmEmvndBD;

namespace Ejemplo {
    public class Ejemplo {

        public static void Main(string[] args) {
            // Disposing at the end of the using block also runs after the early return on a failed
            // login.
            using (KNmEmvnd kactus = new KNmEmvnd()) {
                kactus.Set_Appserver(args[0], args[1]);
                object salida;
                string error;
                // args[2] and args[3] go as user and password; 0 means logged in, and any other
                // code ends the program after printing it and the error.
                int codigo = kactus.ProgramLogin(new object[] { args[2], args[3] }, out salida, out error);
                Console.WriteLine("ProgramLogin: " + codigo + " " + error);
                if (codigo != 0) {
                    return;
                }
                Console.WriteLine("BuscarFechaServidor: " + kactus.BuscarFechaServidor());
                // Each argument from the fifth on is run as one SQL statement.
                foreach (string sql in args.Skip(4)) {
                    codigo = kactus.EjecutarSQL(new object[] { sql }, out salida, out error);
                    Console.WriteLine("EjecutarSQL " + sql + ": " + codigo + " " + error);
                    // A null salida counts as no rows; a row's values print joined by " | ", so a
                    // row holding only 7 prints as "  7".
                    foreach (object[] fila in (object[])salida ?? new object[0]) {
                        Console.WriteLine("  " + string.Join(" | ", fila));
                    }
                }
                Console.WriteLine("AS_GetProviderNames: " + kactus.AS_GetProviderNames());
            }
        }
    }
}
