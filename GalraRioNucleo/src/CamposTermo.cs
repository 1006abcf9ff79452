using System.Globalization;
using System.Text.RegularExpressions;

namespace GalraRio.Nucleo;

/// <summary>
/// Um campo do formulário do termo. Grupo separa o bloco dos cônjuges no casamento; CampoIbge é o campo
/// oculto amarrado ao de cidade.
/// </summary>
public sealed record DefinicaoCampo(string Nome, string Rotulo, TipoCampo Tipo, string? Grupo = null, string? CampoIbge = null, bool Largo = false);

/// <summary>
/// Uma célula do layout do termo: o campo que ela mostra e o peso da sua largura na linha.
/// </summary>
public sealed record CelulaFormulario(string Campo, double Peso = 1.0);

/// <summary>
/// Uma linha do formulário-base: as células, com razões de largura, e o quadro ao qual pertencem as
/// células (null cai no quadro geral).
/// </summary>
public sealed record LinhaFormulario(IReadOnlyList<CelulaFormulario> Celulas, string? Quadro = null);

/// <summary>
/// Campos dos três termos e a posição de cada um no formulário.
/// </summary>
public static class CamposTermo
{
   /// <summary>
   /// Campos que não estão nas definições mas ocupam células do layout: o livro e o tipo de casamento.
   /// </summary>
   public const string CampoLivro = "_livro";
   /// <summary>
   /// Like CampoLivro, this has no DefinicaoCampo. Code that walks the layout must not expect every
   /// cell to appear in Para().
   /// </summary>
   public const string CampoTipoCasamento = "_tipo_casamento";

   /// <summary>
   /// Any type other than CASAMENTO or OBITO, including null or a misspelling, falls back to
   /// Nascimento.
   /// </summary>
   public static IReadOnlyList<DefinicaoCampo> Para(string tipoLivro) => tipoLivro switch
   {
      TiposLivro.Casamento => Casamento,
      TiposLivro.Obito => Obito,
      _ => Nascimento
   };

   /// <summary>Posição de cada campo na grade do formulário-base, preenchida linha a linha.</summary>
   public static IReadOnlyList<LinhaFormulario> Layout(string tipoLivro) => tipoLivro switch
   {
      TiposLivro.Casamento => LayoutCasamento,
      TiposLivro.Obito => LayoutObito,
      _ => LayoutNascimento
   };

   /// <summary>
   /// The weights are relative within the row. In (2, 1), the first cell gets two thirds of the
   /// width.
   /// </summary>
   private static LinhaFormulario L(params (string Campo, double Peso)[] celulas) =>
      new(celulas.Select(c => new CelulaFormulario(c.Campo, c.Peso)).ToList());

   /// <summary>
   /// Same as L, but tags the row with a quadro. The rows of one spouse share a quadro name, which
   /// matches that spouse's Grupo in Casamento.
   /// </summary>
   private static LinhaFormulario Q(string quadro, params (string Campo, double Peso)[] celulas) =>
      L(celulas) with { Quadro = quadro };

   /// <summary>
   /// Data do termo em dd/mm/aaaa. Aceita o que o OCR costuma devolver e conserta: dígitos soltos
   /// (01041947 ou 010447) e separadores / . ou -; o que não se encaixa volta como veio.
   /// </summary>
   public static string FormatarData(string texto)
   {
      // Null becomes empty, so an absent value comes back as "" rather than null.
      string t = (texto ?? "").Trim();
      var digitos = new string(t.Where(char.IsDigit).ToArray());
      // Only an all-digit string is treated as a packed date. Any other length of bare digits
      // falls through the regex unmatched and is returned trimmed.
      if (t.Length > 0 && digitos.Length == t.Length)
      {
         // Example: 01041947 becomes 01/04/1947.
         if (digitos.Length == 8) return $"{digitos[..2]}/{digitos[2..4]}/{digitos[4..]}";
         // Example: 010447 becomes 01/04/1947 while the current year is before 2047.
         if (digitos.Length == 6) return $"{digitos[..2]}/{digitos[2..4]}/{SeculoPara(digitos[4..])}";
      }
      // Day and month may have one or two digits, and the year two or four. Separators may be
      // mixed, as in 1.4-47.
      Match m = Regex.Match(t, @"^(\d{1,2})[/.\-](\d{1,2})[/.\-](\d{2}|\d{4})$");
      if (m.Success)
      {
         // A two-digit year is given its century by SeculoPara. A four-digit year is kept
         // unchanged.
         string ano = m.Groups[3].Value.Length == 2 ? SeculoPara(m.Groups[3].Value) : m.Groups[3].Value;
         return $"{m.Groups[1].Value.PadLeft(2, '0')}/{m.Groups[2].Value.PadLeft(2, '0')}/{ano}";
      }
      return t;
   }

   /// <summary>
   /// The pivot is the current year's last two digits, so the result is never in the future by
   /// year. In 2025: "25" becomes 2025, "26" becomes 1926 and "47" becomes 1947.
   /// </summary>
   private static string SeculoPara(string aa)
   {
      // The regexes guarantee two ASCII digits here, so Parse cannot fail.
      int yy = int.Parse(aa, CultureInfo.InvariantCulture);
      int limite = DateTime.Now.Year % 100;
      return (yy > limite ? 1900 + yy : 2000 + yy).ToString(CultureInfo.InvariantCulture);
   }

    /// <summary>Hora do óbito em HH:mm. Aceita 0630, 6h30 ou 6.30 vindos do OCR.</summary>
   public static string FormatarHora(string texto)
   {
      string t = (texto ?? "").Trim();
      // Separators ":", "h", "H" and "." are optional, so 0630 also matches. A trailing "min" is
      // dropped. The hour and minute values are not range-checked, so 6h99 gives 06:99.
      Match m = Regex.Match(t, @"^(\d{1,2})\s*[:hH.]?\s*(\d{2})\s*(min)?$");
      return m.Success ? $"{m.Groups[1].Value.PadLeft(2, '0')}:{m.Groups[2].Value}" : t;
   }

    /// <summary>
    /// Valida uma data no padrão dd/mm/aaaa. Se preenchida, precisa ser um dia de calendário válido
    /// (31/02/1930 e 13/45/1930 são rejeitos) e entrar numa faixa plausível.
    /// </summary>
   public static bool DataValida(string texto, out string mensagem)
   {
      mensagem = "";
      string t = (texto ?? "").Trim();
      // An empty date counts as valid. A missing name is warned about in Avisos instead.
      if (t.Length == 0) return true;
      // ParseExact rejects impossible days such as 31/02. It also requires two-digit day and
      // month, so run FormatarData first.
      if (!DateTime.TryParseExact(t, "dd/MM/yyyy", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out DateTime d))
      {
         mensagem = "Use o formato dd/mm/aaaa.";
         return false;
      }
      // The upper bound is tomorrow rather than today, leaving a day of slack.
      if (d.Year < 1700 || d > DateTime.Today.AddDays(1))
      {
         mensagem = "Data fora do intervalo esperado.";
         return false;
      }
      return true;
   }

    /// <summary>
    /// Avisos de consistência entre os campos (datas inválidas, datas fora de ordem, nome vazio).
    /// </summary>
   public static List<string> Avisos(string tipoLivro, IReadOnlyDictionary<string, string> campos)
   {
      var avisos = new List<string>();
      // Only fields typed Data are checked. Hora and the other field types are not validated here.
      foreach (DefinicaoCampo d in Para(tipoLivro).Where(d => d.Tipo == TipoCampo.Data))
      {
         // A missing key is validated as an empty string, which passes.
         campos.TryGetValue(d.Nome, out string? v);
         if (!DataValida(v ?? "", out string msg)) avisos.Add($"{d.Rotulo}: {msg}");
      }
      // Ler returns null for absent or unparseable dates. The order checks below then skip them,
      // so an invalid date is reported only once, by the loop above.
      DateTime? registro = Ler("data_registro");
      DateTime? nascimento = Ler("data_nascimento");
      if (tipoLivro == TiposLivro.Nascimento && registro is not null && nascimento is not null
          && nascimento > registro)
         avisos.Add("A data de nascimento é depois da data do registro.");
      if (tipoLivro == TiposLivro.Obito)
      {
         DateTime? obito = Ler("data_obito");
         if (obito is not null && registro is not null && obito > registro)
            avisos.Add("A data do óbito é depois da data do registro.");
         if (obito is not null && nascimento is not null && nascimento > obito)
            avisos.Add("A data de nascimento é depois da data do óbito.");
      }
      if (tipoLivro == TiposLivro.Casamento)
      {
         DateTime? cas = Ler("data_casamento");
         // A marriage is allowed to fall one day after the registration before a warning is
         // raised.
         if (cas is not null && registro is not null && cas > registro.Value.AddDays(1)
             && tipoLivro == TiposLivro.Casamento)
            avisos.Add("A data do casamento é depois da data do registro.");
      }
      // An unrecognised book type checks nome_registrado, matching the Nascimento fallback in
      // Para.
      string nomeCampo = tipoLivro == TiposLivro.Casamento ? "conjuge1_nome" : "nome_registrado";
      // Whitespace alone counts as empty.
      if (!campos.TryGetValue(nomeCampo, out string? nome) || string.IsNullOrWhiteSpace(nome))
         avisos.Add(tipoLivro == TiposLivro.Casamento
            ? "O nome do cônjuge 1 está vazio." : "O nome está vazio.");
      return avisos;

      // This uses the same strict format as DataValida, so the two agree on what counts as a date.
      DateTime? Ler(string campo) => campos.TryGetValue(campo, out string? s)
            && DateTime.TryParseExact((s ?? "").Trim(), "dd/MM/yyyy",
               CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d) ? d : null;
   }

   // ------------------------------------------------------------------ definições

   public static readonly IReadOnlyList<DefinicaoCampo> Nascimento =
   [
      new("numero_termo", "Nº Termo", TipoCampo.Numero),
      new("folha", "Folha", TipoCampo.Texto),
      new("data_registro", "Data Registro", TipoCampo.Data),
      new("data_nascimento", "Data Nascimento", TipoCampo.Data),
      new("nome_registrado", "Nome do Registrado", TipoCampo.Texto),
      new("nome_mae", "Nome da Mãe", TipoCampo.Texto),
      new("nome_pai", "Nome do Pai", TipoCampo.Texto),
      new("naturalidade", "Naturalidade (Cidade/UF)", TipoCampo.Cidade, CampoIbge: "naturalidade_ibge"),
      new("naturalidade_ibge", "Código IBGE", TipoCampo.Oculto),
      new("sexo", "Sexo", TipoCampo.Sexo),
   ];

   public static readonly IReadOnlyList<DefinicaoCampo> Casamento =
   [
      new("numero_termo", "Nº Termo", TipoCampo.Numero),
      new("folha", "Folha", TipoCampo.Texto),
      new("data_registro", "Data Registro", TipoCampo.Data),
      new("data_casamento", "Data Casamento", TipoCampo.Data),
      new("regime_bens", "Regime de Bens", TipoCampo.Texto),
      new("conjuge1_nome", "Nome (solteiro)", TipoCampo.Texto, "Cônjuge 1"),
      new("conjuge1_nome_casado", "Nome de Casado", TipoCampo.Texto, "Cônjuge 1"),
      new("conjuge1_sexo", "Sexo", TipoCampo.Sexo, "Cônjuge 1"),
      new("conjuge2_nome", "Nome (solteiro)", TipoCampo.Texto, "Cônjuge 2"),
      new("conjuge2_nome_casado", "Nome de Casado", TipoCampo.Texto, "Cônjuge 2"),
      new("conjuge2_sexo", "Sexo", TipoCampo.Sexo, "Cônjuge 2"),
   ];

   public static readonly IReadOnlyList<DefinicaoCampo> Obito =
   [
      new("numero_termo", "Nº Termo", TipoCampo.Numero),
      new("folha", "Folha", TipoCampo.Texto),
      new("data_registro", "Data Registro", TipoCampo.Data),
      new("data_nascimento", "Data Nascimento", TipoCampo.Data),
      new("data_obito", "Data Óbito", TipoCampo.Data),
      new("hora_obito", "Hora Óbito", TipoCampo.Hora),
      new("nome_registrado", "Nome do Falecido", TipoCampo.Texto),
      new("nome_mae", "Nome da Mãe", TipoCampo.Texto),
      new("nome_pai", "Nome do Pai", TipoCampo.Texto),
      new("cidade_endereco", "Cidade Endereço (Cidade/UF)", TipoCampo.Cidade, CampoIbge: "cidade_endereco_ibge"),
      new("cidade_endereco_ibge", "Código IBGE", TipoCampo.Oculto),
      new("cidade_obito", "Cidade Óbito (Cidade/UF)", TipoCampo.Cidade, CampoIbge: "cidade_obito_ibge"),
      new("cidade_obito_ibge", "Código IBGE", TipoCampo.Oculto),
   ];

   /// <summary>
   /// Oculto IBGE fields have no cell. They are carried alongside their Cidade field through
   /// CampoIbge.
   /// </summary>
   private static readonly IReadOnlyList<LinhaFormulario> LayoutNascimento =
   [
      L(("numero_termo", 1)),
      L((CampoLivro, 1), ("folha", 1)),
      L(("data_registro", 1), ("data_nascimento", 1)),
      L(("nome_registrado", 1)),
      L(("nome_mae", 1)),
      L(("nome_pai", 1)),
      L(("naturalidade", 2), ("sexo", 1)),
   ];

   private static readonly IReadOnlyList<LinhaFormulario> LayoutCasamento =
   [
      L(("numero_termo", 1)),
      L((CampoLivro, 1), ("folha", 1)),
      L(("data_registro", 1), ("data_casamento", 1)),
      L((CampoTipoCasamento, 1), ("regime_bens", 1)),
      Q("Cônjuge 1", ("conjuge1_nome", 1)),
      Q("Cônjuge 1", ("conjuge1_nome_casado", 2), ("conjuge1_sexo", 1)),
      Q("Cônjuge 2", ("conjuge2_nome", 1)),
      Q("Cônjuge 2", ("conjuge2_nome_casado", 2), ("conjuge2_sexo", 1)),
   ];

   private static readonly IReadOnlyList<LinhaFormulario> LayoutObito =
   [
      L(("numero_termo", 1)),
      L((CampoLivro, 1), ("folha", 1)),
      L(("data_registro", 1), ("data_nascimento", 1)),
      L(("data_obito", 1), ("hora_obito", 1)),
      L(("nome_registrado", 1)),
      L(("nome_mae", 1)),
      L(("nome_pai", 1)),
      L(("cidade_endereco", 1), ("cidade_obito", 1)),
   ];

   /// <summary>
   /// The empty first entry lets Sexo stay unset.
   /// </summary>
   public static readonly string[] OpcoesSexo = ["", "Masculino", "Feminino"];
}
