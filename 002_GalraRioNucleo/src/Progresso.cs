namespace GalraRio.Nucleo
{
}
