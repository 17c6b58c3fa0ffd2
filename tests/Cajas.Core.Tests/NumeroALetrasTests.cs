/*
 * Checks that `NumeroALetras.Convertir` writes peso amounts in Spanish words, with the cents as
 * "NN/100 M.N.", across singular, apocopated and plural forms.
 */
using Cajas.Core.Helpers;

namespace Cajas.Core.Tests;

public class NumeroALetrasTests
{
    [Theory]
    [InlineData("1", "UN PESO 00/100 M.N.")]
    [InlineData("21", "VEINTIÚN PESOS 00/100 M.N.")]
    [InlineData("100", "CIEN PESOS 00/100 M.N.")]
    [InlineData("1000", "MIL PESOS 00/100 M.N.")]
    [InlineData("1250.50", "MIL DOSCIENTOS CINCUENTA PESOS 50/100 M.N.")]
    [InlineData("2000000", "DOS MILLONES DE PESOS 00/100 M.N.")]
    public void Convertir_escribe_el_importe_en_letras(string monto, string esperado)
    {
        // Parsing with the invariant culture reads "1250.50" the same way regardless of the
        // machine's culture.
        Assert.Equal(esperado, NumeroALetras.Convertir(decimal.Parse(monto, System.Globalization.CultureInfo.InvariantCulture)));
    }
}
