/*
 * Immutable record holding three strings: a version, a file name and a URL.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace GalraRio.Nucleo;

public sealed record AtualizacaoDisponivel(string Versao, string Arquivo, string Url);
