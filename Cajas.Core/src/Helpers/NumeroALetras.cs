/*
 * Spells a peso amount in uppercase Spanish words, in the form "words PESOS NN/100 M.N.".
 * Convertir splits the amount into whole pesos and cents. ConvertirNumero builds the words for the
 * whole part from millions down to units, recursing for the count of millions and thousands and
 * using the lookup tables for everything below a thousand.
 */
using System;

namespace Cajas.Core.Helpers;

public static class NumeroALetras
{
    private static readonly string[] Unidades = {"", "UN", "DOS", "TRES", "CUATRO", "CINCO", "SEIS", "SIETE", "OCHO", "NUEVE"};
    private static readonly string[] Veinti = {"", "VEINTIÚN", "VEINTIDÓS", "VEINTITRÉS", "VEINTICUATRO", "VEINTICINCO", "VEINTISÉIS", "VEINTISIETE", "VEINTIOCHO", "VEINTINUEVE"};
    private static readonly string[] Once = {"", "ONCE", "DOCE", "TRECE", "CATORCE", "QUINCE", "DIECISÉIS", "DIECISIETE", "DIECIOCHO", "DIECINUEVE"};
    private static readonly string[] Decenas = {"", "DIEZ", "VEINTE", "TREINTA", "CUARENTA", "CINCUENTA", "SESENTA", "SETENTA", "OCHENTA", "NOVENTA"};
    private static readonly string[] Centenas = {"", "CIENTO", "DOSCIENTOS", "TRESCIENTOS", "CUATROCIENTOS", "QUINIENTOS", "SEISCIENTOS", "SETECIENTOS", "OCHOCIENTOS", "NOVECIENTOS"};

    public static string Convertir(decimal monto)
    {
        // The explicit decimal-to-int conversion throws OverflowException above int.MaxValue. The
        // cents come from the fractional part, so 1234.56 gives 1234 and 56 and reads "MIL
        // DOSCIENTOS TREINTA Y CUATRO PESOS 56/100 M.N.".
        int entero = (int)Math.Truncate(monto);
        int centavos = (int)Math.Round((monto - entero) * 100);

        string letrasEntero = ConvertirNumero(entero);
        // One reads "UN PESO"; whole millions take "DE", as in "DOS MILLONES DE PESOS".
        string moneda = entero == 1 ? "PESO" : entero >= 1000000 && entero % 1000000 == 0 ? "DE PESOS" : "PESOS";

        return $"{letrasEntero} {moneda} {centavos:D2}/100 M.N.";
    }

    private static string ConvertirNumero(int num)
    {
        if (num == 0) return "CERO";
        if (num == 1000) return "MIL";

        string resultado = "";

        if (num >= 1000000)
        {
            int m = num / 1000000;
            // One million reads "UN MILLÓN", while 3,000,000 recurses on 3 to give "TRES
            // MILLONES".
            if (m == 1) resultado += "UN MILLÓN";
            else resultado += ConvertirNumero(m) + " MILLONES";
            num %= 1000000;
            if (num > 0) resultado += " ";
        }

        if (num >= 1000)
        {
            int mil = num / 1000;
            // 1,500 reads "MIL QUINIENTOS"; 21,000 recurses to "VEINTIÚN MIL".
            if (mil == 1) resultado += "MIL";
            else resultado += ConvertirNumero(mil) + " MIL";
            num %= 1000;
            if (num > 0) resultado += " ";
        }

        if (num >= 100)
        {
            int c = num / 100;
            // Exactly 100 reads "CIEN", while 101 to 199 use "CIENTO" from the table.
            if (c == 1 && num % 100 == 0) resultado += "CIEN";
            else resultado += Centenas[c];
            num %= 100;
            if (num > 0) resultado += " ";
        }

        if (num > 0)
        {
            // What remains is 1 to 99: 1–9 come from Unidades, 10–15 from DIEZ or Once, 16–19 are
            // "DIECI" plus a unit, and 20–29 come from Veinti. From 30 up, the tens word is
            // followed by " Y " and a unit, so 45 gives "CUARENTA Y CINCO".
            if (num < 10) resultado += Unidades[num];
            else if (num < 16)
            {
                if (num == 10) resultado += "DIEZ";
                else resultado += Once[num - 10];
            }
            else if (num < 20)
            {
                resultado += "DIECI" + Unidades[num - 10];
            }
            else if (num < 30)
            {
                if (num == 20) resultado += "VEINTE";
                else resultado += Veinti[num - 20];
            }
            else
            {
                int d = num / 10;
                int u = num % 10;
                resultado += Decenas[d];
                if (u > 0) resultado += " Y " + Unidades[u];
            }
        }

        return resultado.Trim();
    }
}
