/*
 * Holds the shared step that returns a book under review. It asks for confirmation, keeps a
 * non-cancellable progress window open while the review service sends pending changes and releases
 * the reservation, then reports the outcome. It returns true only when the whole return succeeded,
 * so callers can refresh their lists.
 */
using Avalonia.Controls;
using GalraRio.Nucleo;

namespace GalraRio.Telas;

/// <summary>Ações de revisão compartilhadas pelas telas.</summary>
public static class Acoes {
    /// <summary>Devolve o livro de verdade: envia o que falta, libera a reserva e apaga a cópia local.</summary>
    public static async Task<bool> DevolverAsync(JanelaPrincipal janela, LivroLocal livro) {
        if (!await Dialogo.Confirmar(janela, "Devolver o livro",
                livro.Titulo + "\n\nO que ainda não foi enviado será enviado agora e o livro fica livre de novo no Vênus (a web volta a permitir edição).\n\n"
                + "Por segurança, os dados e as imagens deste livro serão apagados deste computador.",
                "Devolver e apagar", "Cancelar", false)) {
            // Declining the confirmation leaves the book and its local copy untouched.
            return false;
        }
        var espera = new JanelaProgresso("Devolvendo o livro", podeCancelar: false);
        espera.Etapa("Enviando alterações e liberando a reserva…");
        // ShowDialog is not awaited, so the progress window stays open while the work below runs;
        // each branch closes it before showing its own dialog.
        espera.ShowDialog(janela);
        try {
            // CancellationToken.None matches the progress window being built with podeCancelar
            // false.
            await janela.Ctx.Revisao.DevolverAsync(livro, CancellationToken.None);
            espera.Close();
            await Dialogo.Mensagem(janela, "Livro devolvido",
                "Tudo foi enviado, o livro está liberado no Vênus e a cópia foi apagada deste computador.", "sucesso");
            return true;
        } catch (Exception ex) {
            espera.Close();
            await Dialogo.Erro(janela, ex);
            return false;
        }
    }
}
