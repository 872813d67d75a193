// Stand-in for the export engine's FlexCel.Pdf namespace, which is not in this repo. A file of the
// caches imports it and uses nothing in it.
namespace FlexCel.Pdf
{
}
