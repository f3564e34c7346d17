using System.Configuration;
using System.Data.SqlClient;

namespace Abd
{
    public class Abd
    {
        /// <summary>
        /// Opens the connection with the connection string "Abd" of the program's App.config.
        /// </summary>
        public void Abrir(ref SqlConnection Conn)
        {
            Conn.ConnectionString = ConfigurationManager.ConnectionStrings["Abd"].ConnectionString;
            Conn.Open();
        }

        /// <summary>
        /// Closes the connection; closing a closed connection does nothing.
        /// </summary>
        public void Cerrar(ref SqlConnection Conn)
        {
            Conn.Close();
        }
    }
}
