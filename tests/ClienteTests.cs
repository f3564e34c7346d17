/*
 * Each test launches the built program under mono with one command-line argument and checks what
 * it printed, the part of Log.txt it added, or the client's VISUALIZA value. That value is read
 * back through the "Abd" connection string in the program's own config file. The tests depend on
 * the state the program leaves in the shared database.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using VisualizaServicesCMD;
using Xunit;

// Runs the built program as a user does, against the stand-ins that tests/run starts with stubs/Ejemplo.sql.
public class ClienteTests
{
    static readonly string Exe = typeof(Program).Assembly.Location;
    static readonly string LogTxt = Path.Combine(Path.GetDirectoryName(Exe), "Log.txt");

    static string Run(string argument)
    {
        // The executable path is quoted so that a path with spaces stays one argument, while the
        // test argument follows unquoted.
        ProcessStartInfo inicio = new ProcessStartInfo("mono", "\"" + Exe + "\" " + argument)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        inicio.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (Process proceso = Process.Start(inicio))
        {
            // Standard output is read to the end before waiting, so the child can never block on a
            // full pipe while the test waits for it to exit.
            string salida = proceso.StandardOutput.ReadToEnd();
            proceso.WaitForExit();
            return salida;
        }
    }

    static long Visualiza(int codcliente)
    {
        string cadena = ConfigurationManager.OpenExeConfiguration(Exe).ConnectionStrings.ConnectionStrings["Abd"].ConnectionString;
        using (SqlConnection conn = new SqlConnection(cadena))
        {
            conn.Open();
            // Scans every client of company 1 and returns the first row whose codcliente matches.
            // Convert.ToInt64 accepts whichever numeric form the column arrives in.
            using (SqlDataReader lector = new SqlCommand("select codcliente, VISUALIZA from clientes where codempresa = 1", conn).ExecuteReader())
            {
                while (lector.Read())
                {
                    if (Convert.ToInt64(lector["codcliente"]) == codcliente) return Convert.ToInt64(lector["VISUALIZA"]);
                }
            }
        }
        // A client that has no row fails the test with this exception instead of reading as 0.
        throw new InvalidOperationException("No client " + codcliente);
    }

    static string LogText() => File.Exists(LogTxt) ? File.ReadAllText(LogTxt) : "";

    [Fact]
    public void AcceptedClientIsMarked()
    {
        string salida = Run("1");

        Assert.Contains("Se ha recuperado con éxito de la base de datos el cliente: 1001", salida);
        Assert.Contains("\"status\":\"success\"", salida);
        Assert.Equal(1, Visualiza(1));
    }

    [Fact]
    public void RefusedClientIsLoggedAndStaysUnmarked()
    {
        string antes = LogText();

        Run("2");

        // Log.txt keeps growing across runs, so only the text written after the earlier length
        // counts. For example, 120 characters before the run gives Substring(120). This assumes
        // the log is only ever appended to.
        string nuevo = LogText().Substring(antes.Length);
        Assert.Contains("Respuesta de Servicio", nuevo);
        Assert.Contains("Falta el campo nombres", nuevo);
        Assert.Equal(0, Visualiza(2));
    }

    [Fact]
    public void UnknownClientIsReported()
    {
        Assert.Contains("El cliente no existe en la base de datos!", Run("99"));
    }

    [Fact]
    public void ArgumentThatIsNotANumberPrintsOnlyTheConversionMessage()
    {
        // The expected text comes from the runtime's own FormatException for the same input, so
        // the check holds whatever language the message is in.
        FormatException esperado = Assert.Throws<FormatException>(() => Convert.ToUInt64("abc"));

        Assert.Equal(esperado.Message, Run("abc").Trim());
    }
}
