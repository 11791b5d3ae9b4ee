// Stand-in for the outside PDF library (Aspose.Pdf), which is not to be had here: only its licence,
// which this stand-in refuses.
namespace Aspose.Pdf
{
    public class License
    {
        public void SetLicense(Stream stream) => Aspose.Cells.License.Refuse(stream);
    }
}
