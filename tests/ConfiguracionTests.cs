/*
 * Checks that Conexiones sets url_Conexion1 to the same URL the static conex1 returns, and leaves
 * url_Conexion2 empty.
 */
using VisualizaServicesCMD;
using Xunit;

public class ConfiguracionTests
{
    [Fact]
    public void ReadsServiceUrlsFromConfiguracionXml()
    {
        Program programa = new Program();
        programa.Conexiones();

        Assert.Equal("http://127.0.0.1:5080/pacientes/", Program.conex1());
        Assert.Equal(Program.conex1(), programa.url_Conexion1);
        Assert.Equal("", programa.url_Conexion2);
    }
}
