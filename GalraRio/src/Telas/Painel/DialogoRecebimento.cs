/*
 * Edits the receiving data stored in Configuracoes. A Formulario is prefilled from cfg.Recebimento
 * and requires a company name and a Pix key. Only when the user confirms are the trimmed texts and
 * the reminder checkbox copied back and the configuration saved. The method returns whether that
 * save happened.
 */
using Avalonia.Controls;
using GalraRio.Nucleo;

namespace GalraRio.Telas.Painel;

/// <summary>Dados de recebimento: aparecem no relatório de cobrança e geram o Pix.</summary>
public static class DialogoRecebimento
{
    public static async Task<bool> Editar(Window dono, Configuracoes cfg)
    {
        var r = cfg.Recebimento;
        var f = new Formulario("Dados de recebimento", "Aparecem no relatório de cobrança, com o QR Code do Pix já com o valor.", 540);
        var razao = f.Texto("Razão social", r.RazaoSocial);
        var cnpj = f.Texto("CNPJ", r.CnpjExibicao);
        f.Juntar(2);
        var chave = f.Texto("Chave Pix", r.ChavePix, "CNPJ só com números, e-mail, telefone (+55…) ou chave aleatória.");
        var cidade = f.Texto("Cidade (para o Pix)", r.CidadePix);
        var banco = f.Texto("Banco", r.Banco);
        f.Juntar(2);
        var agencia = f.Texto("Agência", r.Agencia);
        var conta = f.Texto("Conta", r.Conta);
        f.Juntar(2);
        var contato = f.Texto("Contato (opcional)", r.Contato, "Telefone ou e-mail para dúvidas sobre a cobrança.");
        var cogex = f.Marcar("Incluir o lembrete da decisão COGEx (Proc. 84767/2025)", r.LembreteCogex);

        // Only the company name and the Pix key are mandatory; a null, empty or whitespace-only
        // value in either one produces the error message, and the other fields may stay blank.
        f.Validar = () => string.IsNullOrWhiteSpace(chave.Text) || string.IsNullOrWhiteSpace(razao.Text)
            ? "Informe a razão social e a chave Pix." : null;

        // On cancel, the method returns before any field of r is touched or cfg is saved.
        if (!await f.Mostrar(dono)) return false;
        // The name and the key are trimmed without a null fallback, which relies on Validar having
        // rejected blank values; the optional fields fall back to an empty string.
        r.RazaoSocial = razao.Text.Trim(); r.CnpjExibicao = (cnpj.Text ?? "").Trim(); r.ChavePix = chave.Text.Trim();
        r.CidadePix = (cidade.Text ?? "").Trim(); r.Banco = (banco.Text ?? "").Trim(); r.Agencia = (agencia.Text ?? "").Trim(); r.Conta = (conta.Text ?? "").Trim();
        // IsChecked is nullable, so an indeterminate state is stored as false.
        r.Contato = (contato.Text ?? "").Trim(); r.LembreteCogex = cogex.IsChecked == true;
        cfg.Salvar();
        return true;
    }
}
