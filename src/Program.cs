/*
 * Looks up one client by the numeric code given on the command line, turns its row into a JSON
 * patient record and posts it to a service whose URL comes from Configuracion.xml beside the
 * executable. Main runs in order: parse the arguments, read the client through a SqlDataAdapter,
 * close the connection, build the JObject, post it and, when the reply's status is success, reopen
 * the connection to set VISUALIZA = 1 for that client. Failures are printed to the console, and
 * database errors and non-success replies are also appended to Log.txt in the same folder. conex1
 * supplies Main's URL, while Conexiones loads three URLs into instance fields.
 */
using System;
using System.Linq;
using Abd;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace VisualizaServicesCMD
{
    public class Program
    {
        static void Main(string[] args)
        {
            // Cn is only used through Abrir and Cerrar, which take Conn by reference, so the same
            // connection object is opened for the read and opened again for the later update.
            Abd.Abd Cn = new Abd.Abd();
            SqlConnection Conn = new SqlConnection(); //Creamos un objeto para abrir la base de datos 
            VisualizaServices.Services VS = new VisualizaServices.Services();
            SqlDataAdapter adaptador;
            DataTable dtTable = new DataTable();
            
            // Stays 0 when no argument is given, so the query then runs with codcliente = 0.
            ulong codcliente = 0;

            Assembly asm = Assembly.GetExecutingAssembly();
            string carpeta = Path.GetDirectoryName(asm.Location);

            // Log.txt sits in the folder of the running assembly, joined with a Windows backslash
            // separator.
            string rutaArchivo = carpeta + @"\Log.txt";
            // Every argument is converted, so the last one wins; for example "15 20" queries
            // client 20. The first argument that is not an unsigned 64-bit number, such as "abc"
            // or "-1", prints the exception message and ends the program.
            foreach (string argumento in args)
            {
                try
                {
                    codcliente = Convert.ToUInt64(argumento);
                    Console.WriteLine(argumento);
                }
                catch(Exception e)
                {
                    Console.WriteLine(e.Message);
                    return;
                }
            }

             //Recuperamos la información del cliente
            string Consultar = "";

            // The query returns fixed literal values for the service's extra fields. Company is
            // always 1, sexo maps MASCULINO to 1, FEMENINO to 0 and anything else to NULL, and
            // styles 120 and 23 give "yyyy-mm-dd hh:mi:ss" and "yyyy-mm-dd". A branch without an
            // ID_VISUALIZA gets a fixed fallback literal.
            Consultar = string.Format
            (
                " -------- Verifica cliente ----------------------- \n select codvisualiza as id_paciente_alterno, \n RTRIM(ISNULL(ID_VISUALIZA,'C396C2AC31C392E280987611C3A9E280')) as id_sucursal, \n '8' as id_paciente_tipo, \n 'Consulta' as descripcion, \n Convert(VARCHAR(19), c.FECHAINGRESO, 120) as fecha_inicio, \n '15' as minuto_duracion, \n c.NOMBRE AS nombres, \n c.APELLIDO as apellidos, \n convert(VARCHAR(26), c.FECHANACIMIENTO, 23) as fecha_nacimiento, \n case c.sexo when 'MASCULINO' then 1 when 'FEMENINO' then 0 end as sexo, \n  ltrim(rtrim(c.numcliente)) AS dpi, \n rtrim(c.DIRECCION)  AS direccion, \n  c.TELEFONO telefono_1, \n '' telefono_2, \n '' AS ocupacion, \n '' AS antecedente_alergia, \n '' AS email, \n 0 AS zona, \n '' AS colonia \n from clientes c \n left join sucursal s on s.codsucursal = c.codsucursal  where c.codempresa = {0} and   codcliente = {1} "
                , 1, codcliente
            );
            try
            {
                Cn.Abrir(ref Conn);
                adaptador = new SqlDataAdapter(Consultar, Conn);
                adaptador.Fill(dtTable);

                // An empty result means the code matched no client of company 1, and the program
                // stops before calling the service.
                if (dtTable.Rows.Count > 0)
                {
                    string msg = "Se ha recuperado con éxito de la base de datos el cliente: " + dtTable.Rows[0]["id_paciente_alterno"].ToString();
                    Console.WriteLine(msg);
                }
                else
                {
                    

                    Console.WriteLine("El cliente no existe en la base de datos!");
                    Cn.Cerrar(ref Conn);

                    return;
                }
            }
            catch (Exception Exec)
            {
                Console.WriteLine("Error al intentar recuperar el cliente en la base! \n" + Exec.Message);

                // Opening the writer with append set to true adds a line to Log.txt, creating the
                // file if it does not exist.
                using (StreamWriter escritor = new StreamWriter(rutaArchivo, true))
                {
                    escritor.WriteLine(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " -- Error al intentar recuperar el cliente en la base: " + Exec.Message);
                }


                Cn.Cerrar(ref Conn);
                return;
            }
            finally
            {
                // Runs after the successful read as well, so the connection is closed while the
                // service is called and must be reopened before the update.
                Cn.Cerrar(ref Conn);
            }

            //VAMOS A CONSULTAR EN EL SERVICIO

            JObject json = null;

            // Each pass replaces json, so only the last row returned ends up in the posted object.
            foreach (DataRow dr in dtTable.Rows)
            {
                // The column id_paciente_tipo is sent under the key id_agenda_paciente_tipo; all
                // other keys match their column aliases.
                json = new JObject(
                                    new JProperty("id_paciente_alterno", dr["id_paciente_alterno"]),
                                    new JProperty("id_sucursal", dr["id_sucursal"]),
                                    new JProperty("id_agenda_paciente_tipo", dr["id_paciente_tipo"]),
                                    new JProperty("descripcion", dr["descripcion"]),
                                    new JProperty("fecha_inicio", dr["fecha_inicio"]),
                                    new JProperty("minuto_duracion", dr["minuto_duracion"]),
                                    new JProperty("nombres", dr["nombres"]),
                                    new JProperty("apellidos", dr["apellidos"]),
                                    new JProperty("fecha_nacimiento", dr["fecha_nacimiento"]),
                                    new JProperty("sexo", dr["sexo"]),
                                    new JProperty("dpi", dr["dpi"]),
                                    new JProperty("direccion", dr["direccion"]),
                                    new JProperty("telefono_1", dr["telefono_1"]),
                                    new JProperty("telefono_2", dr["telefono_2"]),
                                    new JProperty("ocupacion", dr["ocupacion"]),
                                    new JProperty("antecedente_alergia", dr["antecedente_alergia"]),
                                    new JProperty("email", dr["email"]),
                                    new JProperty("zona", dr["zona"]),
                                    new JProperty("colonia", dr["colonia"])
                                 );
            }

            if (json == null) return;

            try
            {
                string st = json.ToString();

                

                // .Result blocks until the asynchronous post finishes. A failure surfaces wrapped
                // in an AggregateException and reaches the outer catch, which only prints its
                // message. If conex1 could not read the URL, it passes an empty string here.
                string resp = VS.StrPostDatosAsync(conex1(), st).Result;
                Console.WriteLine(resp);

                // Respuesta a JObject
                JObject jsonResp = JObject.Parse(resp);

                // GetValue returns null when the reply has no "status" property; the ToString call
                // below then throws and control goes to the outer catch.
                JToken token = jsonResp.GetValue("status");

                // For a string value, JToken.ToString gives the raw text without quotes, so the
                // comparison below matches the plain word success.
                string statusResp = token.ToString();

                if (statusResp == "success")
                {
                    //ACTUALIZAMOS LOS ESTADOS
                    string Actualizar = "";

                    // The client is marked with VISUALIZA = 1 only after the service reports
                    // success, using the same company 1 and code as the lookup.
                    Actualizar = string.Format
                    (
                        " -------- Actualiza cliente ----------------------- \n UPDATE CLIENTES SET VISUALIZA = 1 \n   where codempresa = {0} and   codcliente = {1} "
                        , 1, codcliente
                    );
                    try
                    {
                        Cn.Abrir(ref Conn);
                        SqlCommand cmd1 = new SqlCommand(Actualizar, Conn);
                        cmd1.ExecuteNonQuery();
                    }
                    catch (Exception Exec)
                    {

                        Console.WriteLine("Error al intentar actualizar el estado del cliente! \n" + Exec.Message);


                        using (StreamWriter escritor = new StreamWriter(rutaArchivo, true))
                        {
                            escritor.WriteLine(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " -- Error al intentar actualizar el estado del cliente: " + Exec.Message);
                        }

                        Cn.Cerrar(ref Conn);
                        return;
                    }
                    finally
                    {
                        Cn.Cerrar(ref Conn);
                    }
                }
                else
                {
                    //GUARDAMOS EL STATUS 
                    using (StreamWriter escritor = new StreamWriter(rutaArchivo, true))
                    {
                        // Any reply other than success is kept in full in the log, and the client
                        // row is left unchanged.
                        escritor.WriteLine(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " -- Respuesta de Servicio: " + jsonResp.ToString());
                    }
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Reads the first child of the first configuration element and returns the value of the
        /// first add node whose key is urlConex1. For example,
        /// &lt;configuration&gt;&lt;appSettings&gt;&lt;add key="urlConex1"
        /// value="u"/&gt;&lt;/appSettings&gt;&lt;/configuration&gt; yields "u".
        /// </summary>
        public static string conex1()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string carpeta = Path.GetDirectoryName(asm.Location);

            FileInfo archivo = new FileInfo(carpeta + @"\Configuracion.xml");
            try
            { 
                XmlDocument doc = new XmlDocument();
                doc.Load(archivo.FullName);

                foreach (XmlNode nodo in doc.GetElementsByTagName("configuration").Item(0).ChildNodes.Item(0))
                {
                    if (nodo.Name == "add")
                    {
                        if (nodo.Attributes.GetNamedItem("key").Value == "urlConex1")
                        {
                            // Returns at the first match, so a later add with the same key is
                            // ignored.
                            return nodo.Attributes.GetNamedItem("value").Value;
                        }
                    }
                }
                // An empty string means the key was not found.
                return "";
            }
            catch(Exception ex)
            {
                Console.WriteLine("Error al leer al intentar leer el Configuracion.xml " + ex.Message);
                // A missing file, a missing configuration element or an add node without a key or
                // value attribute throws here. In each of these cases the method returns an empty
                // string instead of a URL.
                return "";
            }
        }
        /// <summary>
        /// These fields stay empty until Conexiones runs on an instance, and they keep their
        /// earlier values if a key is absent or reading fails.
        /// </summary>
        public string url_Conexion1 = "";
        public string url_Conexion2 = "";
        public string url_Conexion3 = "";
        /// <summary>
        /// Walks the same nodes as conex1 but does not stop early, so for a repeated key the last
        /// add wins. An error partway through leaves the URLs already read in place.
        /// </summary>
        public void Conexiones()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string carpeta = Path.GetDirectoryName(asm.Location);

            FileInfo archivo = new FileInfo(carpeta + @"\Configuracion.xml");
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(archivo.FullName);

                foreach (XmlNode nodo in doc.GetElementsByTagName("configuration").Item(0).ChildNodes.Item(0))
                {
                    if (nodo.Name == "add")
                    {
                        if (nodo.Attributes.GetNamedItem("key").Value == "urlConex1")
                        {
                            url_Conexion1 = nodo.Attributes.GetNamedItem("value").Value;
                        }
                        if (nodo.Attributes.GetNamedItem("key").Value == "urlConex2")
                        {
                            url_Conexion2 = nodo.Attributes.GetNamedItem("value").Value;
                        }
                        if (nodo.Attributes.GetNamedItem("key").Value == "urlConex3")
                        {
                            url_Conexion3 = nodo.Attributes.GetNamedItem("value").Value;
                        }
                    }
                }
                
            }
            catch(Exception ex)
            {
                Console.WriteLine("Error al leer al intentar leer el Configuracion.xml " + ex.Message);
            }
        }
    }
}
