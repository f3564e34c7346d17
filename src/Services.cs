using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace VisualizaServices
{
    public class Services
    {
        /// <summary>
        /// Posts the JSON text to the URL and returns the answer's body, whatever its status code.
        /// </summary>
        public async Task<string> StrPostDatosAsync(string url, string json)
        {
            using (HttpClient cliente = new HttpClient())
            {
                HttpResponseMessage respuesta = await cliente.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));
                return await respuesta.Content.ReadAsStringAsync();
            }
        }
    }
}
