// Stand-in for the outside e-mail library (Aspose.Email), which is not to be had here: only what
// the program names, its licence (which this stand-in refuses) and the Pst FolderInfo type.
namespace Aspose.Email
{
    public class License
    {
        public void SetLicense(Stream stream) => Aspose.Cells.License.Refuse(stream);
    }
}

namespace Aspose.Email.Storage.Pst
{
    /// <summary>
    /// Only declared as a property type by the program; it holds nothing.
    /// </summary>
    public class FolderInfo
    {
    }
}
