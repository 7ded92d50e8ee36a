/*
 * Module codes as lowercase string constants; being const, each value is compiled into every
 * assembly using it, so a change needs those callers rebuilt.
 */
namespace br.ixvanor.produto.mensagens.consumidor
{
  public static class Modulos
  {
    public const string AC = "ac";

    public const string AO = "ao";

    public const string AP = "ap";

    public const string Central = "central";

    public const string Checklist = "checklist";

    public const string CMS = "cms";

    public const string Forum = "forum";

    public const string Geral = "geral";

    public const string LMS = "lms";

    public const string PDI = "pdi";

    /// <summary>
    /// Unlike every other member, this code is not the member name lowercased.
    /// </summary>
    public const string PainelGestor = "pg";

    public const string Portifolio = "portifolio";

    public const string RaioX = "raiox";

    public const string RH = "rh";

    public const string Survey = "survey";
  }
}
