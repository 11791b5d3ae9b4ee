// Stand-in for the maker's licence server client (LicenseApi), which is not to be had here. There is
// no licence server behind it: it always refuses, so the program stays in its demo mode.
namespace LicenseApi
{
    public enum ToolVersion
    {
        Demo,
        Lite,
        Bussiness,
        Expired
    }

    public enum ItemStatus
    {
        OK,
        NOK
    }

    public enum PricingType
    {
        NotSet
    }

    public class SubscriptionRequestModel
    {
        public int ModuleIndex { get; set; }

        public string ModelName { get; set; }

        public PricingType pricingType { get; set; }
    }

    public class LicenseController
    {
        private const string Refusal = "No licence server is available: the licence is refused.";

        private readonly int _toolId;
        private readonly string _toolName;

        public LicenseController(int toolId, string toolName)
        {
            _toolId = toolId;
            _toolName = toolName;
        }

        public ToolVersion GetLicenceStatus(int moduleId) => ToolVersion.Demo;

        public bool ActivateLicenseByKey(string key, int moduleId, out string result)
        {
            result = Refusal;
            return false;
        }

        public bool ActivateLicense(string filePath, out string result)
        {
            result = Refusal;
            return false;
        }

        /// <summary>
        /// No item is ever added; the caller's error text is left as it is.
        /// </summary>
        public ItemStatus GetItemStatusOnAddItem(int moduleId, string moduleName, string itemPath, ref string error) => ItemStatus.NOK;

        /// <summary>
        /// Writes the request, the tool and each module asked for, to a file in the user's
        /// documents folder and returns the file's path.
        /// </summary>
        public string GenerateCustomLicenceRequest(List<SubscriptionRequestModel> models)
        {
            var lines = new List<string> { $"ToolId={_toolId}", $"ToolName={_toolName}" };
            lines.AddRange(models.Select(model => $"Module={model.ModuleIndex};{model.ModelName};{model.pricingType}"));

            string path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                $"{_toolName} licence request.txt");
            File.WriteAllLines(path, lines);
            return path;
        }
    }
}
