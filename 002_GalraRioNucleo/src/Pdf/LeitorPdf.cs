namespace GalraRio.Nucleo.Pdf
{
}
