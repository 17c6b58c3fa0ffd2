/*
 * Institution name, address and logo path; the logo path defaults to Assets/logo.png.
 */
namespace Cajas.Core.Options;

public class InstitutionInfo
{
    public string Name { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string LogoPath { get; set; } = "Assets/logo.png";
}
