/*
 * Builds the text of a static Pix BR Code. Payload concatenates EMV tag-length-value fields for
 * the key, an optional amount, the cleaned name and city, and a transaction id. It then appends
 * the CRC16 that Crc16 computes over everything up to and including the "6304" header.
 */
using System.Globalization;
using System.Text;

namespace GalraRio.Nucleo
{
    public static class Pix
    {
        // EMV BR Code do Pix estático para recebimento (padrão do Banco Central).
        // valor <= 0 gera o código sem valor fixo (o pagador informa).
        public static string Payload(string chave, string nome, string cidade,
                                     double valor, string? txid = null)
        {
            // Each field is id, then a two-digit length, then the value, e.g. Tlv("58", "BR")
            // gives "5802BR". The length counts characters.
            string Tlv(string id, string v) => id + v.Length.ToString("00") + v;
            static string Limpa(string s, int max)
            {
                // Decomposes accented letters and drops the combining marks, so "São" becomes
                // "Sao" before the ASCII filter.
                string sem = new string(s.Normalize(NormalizationForm.FormD)
                                         .Where(c => char.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                                         .ToArray());
                // Keeps printable ASCII 32–126, trims and uppercases, then cuts to max: 25 for the
                // name and 15 for the city.
                string txt = new string(sem.Where(c => c >= 32 && c <= 126).ToArray())
                             .Trim().ToUpperInvariant();
                return txt.Length <= max ? txt : txt[..max];
            }

            // Keeps only ASCII letters and digits. An empty result becomes "***", and anything
            // longer is cut to 25.
            string tx = new string((txid ?? "").Where(char.IsAsciiLetterOrDigit).ToArray());
            if (tx.Length == 0) tx = "***";
            if (tx.Length > 25) tx = tx[..25];

            string info = Tlv("00", "br.gov.bcb.pix") + Tlv("01", chave.Trim());
            string p = Tlv("00", "01")                              // formato
                     + Tlv("26", info)                              // conta
                     + Tlv("52", "0000") + Tlv("53", "986")         // MCC + moeda BRL
                     + (valor > 0 ? Tlv("54", valor.ToString("0.00", CultureInfo.InvariantCulture)) : "")
                     + Tlv("58", "BR") + Tlv("59", Limpa(nome, 25))
                     + Tlv("60", Limpa(cidade, 15))
                     + Tlv("62", Tlv("05", tx))                     // identificador da cobrança
                     + "6304";                                      // CRC16 calculado abaixo
            // The CRC is appended as four uppercase hex digits.
            return p + Crc16(p).ToString("X4");
        }

        public static int Crc16(string s)
        {
            // Polynomial 0x1021, starting at 0xFFFF, feeding each UTF-8 byte from its high bit.
            // The 0xFFFF mask keeps the value at 16 bits after each shift.
            int crc = 0xFFFF;
            foreach (byte b in Encoding.UTF8.GetBytes(s))
            {
                crc ^= b << 8;
                for (int i = 0; i < 8; i++)
                    crc = ((crc & 0x8000) != 0) ? ((crc << 1) ^ 0x1021) & 0xFFFF : (crc << 1) & 0xFFFF;
            }
            return crc;
        }
    }
}
