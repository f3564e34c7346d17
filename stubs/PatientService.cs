// Stand-in for the patient service: HTTP on 127.0.0.1:5080 at the path of Configuracion.xml.
// Takes the JSON of one client; answers "success" with an appointment number when the
// required fields are present and not empty, otherwise "error" naming the missing field.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace Stubs
{
    static class PatientService
    {
        static readonly string[] Required = { "id_paciente_alterno", "id_sucursal", "nombres", "apellidos", "fecha_inicio" };
        static int citas;

        public static void Start()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:5080/pacientes/");
            listener.Start();
            new Thread(() => { while (true) Serve(listener.GetContext()); }).Start();
        }

        static void Serve(HttpListenerContext context)
        {
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            var answer = new JsonObject { ["status"] = "error" };
            try
            {
                var client = JsonNode.Parse(body).AsObject();
                string missing = Array.Find(Required, f => string.IsNullOrEmpty(client[f]?.ToString()));
                if (missing == null)
                {
                    answer["status"] = "success";
                    answer["id_agenda"] = Interlocked.Increment(ref citas);
                }
                else answer["message"] = "Falta el campo " + missing;
            }
            catch (Exception e) when (e is JsonException || e is InvalidOperationException || e is NullReferenceException)
            {
                answer["message"] = "JSON no valido: " + e.Message;
            }
            string text = answer.ToJsonString();
            Console.WriteLine($"HTTP {context.Request.HttpMethod} {context.Request.Url.AbsolutePath} {body}\n  -> {text}");
            context.Response.StatusCode = answer["status"].ToString() == "success" ? 200 : 400;
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
    }
}
